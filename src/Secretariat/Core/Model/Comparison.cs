using System;
namespace Secretariat.Core.Model
{
    /// <summary>
    /// The comparison to apply between a trait value and a filter value
    /// </summary>
    public enum Comparison
    {
        /// <summary>
        /// Members number from 0 in declaration order.
        /// </summary>
        Equal,
        GreaterThan,
        LessThan,
        GreaterThanOrEqual,
        LessThanOrEqual,
        Contains,
        DoesNotContain,
        /// <summary>
        /// This and IsNullOrEmpty test the value itself, so the filter value is not needed.
        /// </summary>
        IsNotNullOrEmpty,
        IsNullOrEmpty,
        NotEqual
    }
}
