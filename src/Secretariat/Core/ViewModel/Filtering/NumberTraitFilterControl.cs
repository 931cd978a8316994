/*
 * Lets the user filter a numeric trait by optional minimum and maximum bounds, with validity
 * rechecked whenever a bound changes. The bounds become a >= filter on the minimum, with a nested
 * <= filter on the maximum joined by And when both are set. Values are formatted with the
 * invariant culture, so the decimal separator is always a period.
 */
using System.Collections.Generic;
using System.Globalization;
using Secretariat.Core.Model;

namespace Secretariat.Core.ViewModel.Filtering
{
    public class NumberTraitFilterControl : TraitFilterControlViewModel
    {
        private double? _minValue;
        private double? _maxValue;

        public NumberTraitFilterControl(TraitFilterViewModel host) : base(host)
        {
            // Starts invalid because no bound has been entered.
            this.IsValid = false;
        }

        public double? MinValue
        {
            get => _minValue;
            set
            {
                if (Set(ref _minValue, value))
                {
                    this.Invalidate();
                }
            }
        }

        public double? MaxValue
        {
            get => _maxValue;
            set
            {
                if (Set(ref _maxValue, value))
                {
                    this.Invalidate();
                }
            }
        }

        /// <summary>
        /// Both bounds empty, or minimum above maximum, is invalid. A lone bound is valid because
        /// comparison with null is false.
        /// </summary>
        private void Invalidate()
        {

            if (this.MinValue == null && this.MaxValue == null)
                this.IsValid = false;
            else if (this.MinValue > this.MaxValue)
                this.IsValid = false;
            else
                this.IsValid = true;
        }

        public override ICollection<TraitFilter> GetTraitFilters()
        {
            // The comparison is chosen before the filter is created. Minimum 5 with maximum 10
            // gives a primary ">= 5" filter.
            if (this.MinValue != null)
                this.SelectComparison(Comparison.GreaterThanOrEqual);
            else if (this.MaxValue != null)
                this.SelectComparison(Comparison.LessThanOrEqual);

            var filter = this.CreateTraitFilter(this.MinValue?.ToString(CultureInfo.InvariantCulture) ??
                                                this.MaxValue?.ToString(CultureInfo.InvariantCulture) ??
                                                string.Empty);

            // Continuing that example, a nested "<= 10" filter joined by And yields an inclusive
            // range, and the label becomes "name 5-10".
            if (this.MinValue != null && this.MaxValue != null)
            {
                filter.NestedLogic = LogicOperator.And;
                var otherFilter = this.CreateTraitFilter(this.MaxValue.Value.ToString(CultureInfo.InvariantCulture),
                    comparison: Comparison.LessThanOrEqual);
                filter.NestedFilters = new []{otherFilter};

                var name = this.Host.FormTrait.GetTraitName();
                filter.DisplayName = $"{name} {this.MinValue}-{this.MaxValue}";
            }

            return new[]{filter};
        }
    }
}
