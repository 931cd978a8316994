namespace Secretariat.Core.Model
{
    /// <summary>
    /// Describes what to do with the value on clicking the relative keypad
    /// key, i.e. add or alias
    /// </summary>
    public enum KeyAction
    { 
        /// <summary>
        /// Remember the value and restore it on next click
        /// </summary>
        Alias, 

        /// <summary>
        /// Add the value to any existing content
        /// </summary>
        Append
    }
}
