/*
 * Free-text filter for a text trait. The constructor removes the ordering comparisons from the
 * supported list and makes Contains the default. The entered search text becomes the filter value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Secretariat.Core.Model;

namespace Secretariat.Core.ViewModel.Filtering
{
    public class TextTraitFilterControl : TraitFilterControlViewModel
    {
        public TextTraitFilterControl(TraitFilterViewModel host) : base(host)
        {
            // The loop runs over a copied array because Remove changes SupportedComparisons while
            // it is being iterated.
            foreach (var c in this.SupportedComparisons.ToArray())
            {
                switch (c.Comparison)
                {
                    case Comparison.Equal:
                    case Comparison.DoesNotContain:
                    case Comparison.IsNotNullOrEmpty:
                    case Comparison.IsNullOrEmpty:
                    case Comparison.NotEqual:
                        break;
                    case Comparison.GreaterThan:
                    case Comparison.LessThan:
                    case Comparison.GreaterThanOrEqual:
                    case Comparison.LessThanOrEqual:
                        this.SupportedComparisons.Remove(c);
                        break;
                    case Comparison.Contains:
                        this.SelectedComparison = c;
                        break;
                    default:
                        // Any comparison not listed above throws, so a new Comparison member must
                        // be added to this switch.
                        throw new ArgumentOutOfRangeException();
                }
            }
        }

        private string _searchText;
        public string SearchText
        {
            get => _searchText;
            set => Set(ref _searchText, value);
        }
        
        public override ICollection<TraitFilter> GetTraitFilters()
        {
            // The search text is passed as is, including null or empty.
            var filter = this.CreateTraitFilter(this.SearchText);

            return new[] {filter};
        }
    }
}
