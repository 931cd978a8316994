namespace Secretariat.Core.Model
{
    /// <summary>
    /// An AND or OR condition to use on a filter criteria
    /// </summary>
    public enum LogicOperator
    {
        /// <summary>
        /// Or is 0, so Or is the default value.
        /// </summary>
        Or,
        And,
    }
}
