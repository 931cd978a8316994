/*
 * Filters a text trait by any of several predefined values picked in a multi-select list. Each
 * selected value becomes an Equal filter. The first one is the root, and the rest are nested under
 * it and joined with Or.
 */
using System.Collections.Generic;
using System.Linq;
using Secretariat.Core.Model;

namespace Secretariat.Core.ViewModel.Filtering
{
    public class SelectableTextFilterControl : TraitFilterControlViewModel
    {
        public SelectableTextFilterControl(TraitFilterViewModel host) : base(host)
        {
            this.ViewModel = new MultiSelectTraitDataViewModel(new TraitDataHost(host.FormTrait, null, host.App),
                host.Trait, new StringTraitData());
            // Equal is selected before any filter is created, so each value is matched exactly.
            this.SelectComparison(Comparison.Equal);
        }

        public MultiSelectTraitDataViewModel ViewModel { get; }

        public override ICollection<TraitFilter> GetTraitFilters()
        {
            var values = this.ViewModel.SelectableValues.Where(v => v.IsSelected);

            TraitFilter orFilter = null;
            List<TraitFilter> nestedFilters = null;
            
            foreach (var value in values)
            {
                var filter = this.CreateTraitFilter(value.Value);
                if (orFilter == null)
                {
                    // The first selected value becomes the root filter that carries the combined
                    // label.
                    orFilter = filter;
                }
                else
                {
                    if (nestedFilters == null)
                    {
                        orFilter.NestedFilters = nestedFilters = new List<TraitFilter>();
                    }

                    // With A, B and C selected, A is the root, B and C are nested, and " or 'B' or
                    // 'C'" is appended to the root's label.
                    orFilter.DisplayName += $" or '{value.Value}'";
                    filter.ChainLogic = LogicOperator.Or;

                    nestedFilters.Add(filter);
                }
            }

            // Without any selected value, no filter is produced.
            if (orFilter == null)
                return null;

            orFilter.NestedLogic = LogicOperator.Or;
            return new[] { orFilter };
        }
    }
}
