namespace Secretariat.Core.Model
{
    /// <summary>
    /// How a FormData trait value is shown.
    /// </summary>
    public enum FormDataValueTypes
    {
        /// <summary>
        /// Show the only the source form data's name
        /// </summary>
        Default,

        /// <summary>
        /// Show all the traits as a colon delited list in the form:
        /// <![CDATA[`Trait Name: Trait Value <b>|</b> ...`]]>
        /// To download the value, <![CDATA[: `FormData.Id` <b>|</b> `FormData.Name`]]> where FormData.Name is the
        /// `Reserved Name` field.
        /// </summary>
        List,
    }
}
