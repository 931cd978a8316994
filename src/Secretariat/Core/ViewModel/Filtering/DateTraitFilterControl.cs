/*
 * Lets the user filter a date trait by an optional lower bound, upper bound or both. Setting
 * either bound re-runs the validity check. GetTraitFilters turns the bounds into a trait filter
 * whose value is in Unix seconds. With both bounds, it adds a nested upper-bound filter joined
 * with And. The RelativeDate flag adds relative-date metadata to every filter produced.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Secretariat.Core.Model;

namespace Secretariat.Core.ViewModel.Filtering
{
    public class DateTraitFilterControl : TraitFilterControlViewModel
    {
        private DateTimeOffset? _minValue;
        private DateTimeOffset? _maxValue;
        private bool _relativeDate;

        public DateTraitFilterControl(TraitFilterViewModel host) : base(host)
        {
            // Starts invalid because both bounds start empty.
            this.IsValid = false;
            // Meta is null when the host has no Trait.
            this.Meta = host.Trait?.GetDateMetaData();
        }

        public DateTraitMetaData Meta { get; }

        public DateTimeOffset? MinValue
        {
            get => _minValue;
            set
            {
                if (Set(ref _minValue, value))
                    this.Invalidate();
            }
        }

        public DateTimeOffset? MaxValue
        {
            get => _maxValue;
            set
            {
                if (Set(ref _maxValue, value))
                    this.Invalidate();
            }
        }

        public bool RelativeDate
        {
            get => _relativeDate;
            // Changing this flag does not affect validity; it is read only when filters are built.
            set => Set(ref _relativeDate, value);
        }

        /// <summary>
        /// A single bound is valid: lifted nullable comparison with a null side yields false, so
        /// Min set with Max null skips the second branch and sets IsValid to true.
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
            // Without any bound there is nothing to filter on.
            if (this.MinValue == null && this.MaxValue == null)
                return null;

            // The primary filter's comparison is chosen before CreateTraitFilter runs. With a
            // lower bound it is >=, and the upper bound then goes in a nested filter. With only an
            // upper bound it is <=.
            if (this.MinValue != null)
                this.SelectComparison(Comparison.GreaterThanOrEqual);
            else if (this.MaxValue != null)
                this.SelectComparison(Comparison.LessThanOrEqual);

            // The value is the lower bound if set, otherwise the upper bound, as Unix seconds.
            var filter = this.CreateTraitFilter(this.MinValue?.ToUnixTimeSeconds().ToString() ?? this.MaxValue?.ToUnixTimeSeconds().ToString());

            var name = this.Host.FormTrait.GetTraitName();

            if (this.MinValue != null && this.MaxValue != null)
            {
                filter.NestedLogic = LogicOperator.And;
                // This nested filter carries the upper bound explicitly as <=, so together with
                // the And logic it forms an inclusive range.
                var otherFilter = this.CreateTraitFilter(
                    this.MaxValue.Value.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture),
                    comparison: Comparison.LessThanOrEqual
                    );

                if (this.RelativeDate)
                    otherFilter.AddRelativeDateMetaData();

                // The "d" specifier renders each bound as a short date in the current culture.
                filter.DisplayName = $"{name} {this.MinValue:d}-{this.MaxValue:d}";
                filter.NestedFilters = new[] { otherFilter };
            }
            else if (this.MinValue != null)
            {
                filter.DisplayName = $"{name} > {this.MinValue:d}";
            }
            else
            {
                filter.DisplayName = $"{name} < {this.MaxValue:d}";
            }

            if (this.RelativeDate)
                filter.AddRelativeDateMetaData();

            return new[] { filter };
        }
    }
}
