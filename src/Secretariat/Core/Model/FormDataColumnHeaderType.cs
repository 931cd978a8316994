namespace Secretariat.Core.Model
{
    /// <summary>
    /// a data column header type; specifies what type of data belongs in the column
    /// </summary>
    public enum FormDataColumnHeaderType
    {
        /// <summary>
        /// Members number from 0 in declaration order.
        /// </summary>
        Trait,
        Date,
        RelatedTrait,
        User,
        /// <summary>
        /// The column holds the record's name.
        /// </summary>
        FormDataName
    }
}
