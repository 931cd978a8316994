/*
 * Maps each Comparison value to the short text used in filter labels: symbols for equality and
 * ordering, words for text and emptiness checks. CreateTraitFilter uses it to build default
 * display names.
 */
using System;
using Secretariat.Core.Model;

namespace Secretariat.Core.ViewModel.Filtering
{
    public static class FilterExtensions
    {
        public static string ToDisplayName(this Comparison comparison)
        {
            switch (comparison)
            {
                case Comparison.Equal:
                    return "=";
                case Comparison.GreaterThan:
                    return ">";
                case Comparison.LessThan:
                    return "<";
                case Comparison.GreaterThanOrEqual:
                    return "≥";
                case Comparison.LessThanOrEqual:
                    return "≤";
                case Comparison.Contains:
                    return "contains";
                case Comparison.DoesNotContain:
                    return "does not contain";
                case Comparison.IsNotNullOrEmpty:
                    return "not empty";
                case Comparison.IsNullOrEmpty:
                    return "is empty";
                case Comparison.NotEqual:
                    return "!=";
                default:
                    // Any value not listed, such as an integer cast to Comparison outside the
                    // enum, throws instead of producing a blank label.
                    throw new ArgumentOutOfRangeException(nameof(comparison), comparison, null);
            }
        }
    }
}
