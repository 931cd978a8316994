namespace Secretariat.Core.Model
{
    /// <summary>
    /// How a Form trait value is shown.
    /// </summary>
    public enum FormValueTypes
    {
        /// <summary>
        /// Show the only the source form's name
        /// </summary>
        Default,

        /// <summary>
        /// Show all the traits as a colon delited list in the form:
        /// <![CDATA[`Trait Name: Trait Value <b>|</b> ...`]]>
        /// To download the value, <![CDATA[: `FormData.Id` <b>|</b> `FormData.Name`]]> where FormData.Name is the
        /// `Reserved Name` field.
        /// </summary>
        List,

        /// <summary>
        /// I unknown, create a catalog of unknown values and allow the user to add values
        /// on the fly.
        /// </summary>
        Catalog
    }
}
