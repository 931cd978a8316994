/*
 * Filter control for a two-valued trait: its labels come from the trait's selectable values, and
 * it emits one equality TraitFilter whose stored value is the character 0 or 1. TrueOptionChecked
 * holds the only state, and FalseOptionChecked is always its negation.
 */
using System.Collections.Generic;
using Secretariat.Core.Model;

namespace Secretariat.Core.ViewModel.Filtering
{
    public class BoolTraitFilterControl : TraitFilterControlViewModel
    {
        private bool _trueOptionChecked;

        public BoolTraitFilterControl(TraitFilterViewModel host) : base(host)
        {
            // Index 0 becomes the false label and index 1 the true label; with null or fewer than
            // two values the labels fall back to Yes and No.
            var values = ReservedMetaData.GetSelectableValues(host.Trait);
            if (values == null || values.Length < 2)
            {
                host.Logger.Warn($"No selectable values found for bool trait name {host.Trait.Name}");
                this.TrueOptionValue = "Yes";
                this.FalseOptionValue = "No";
            }
            else
            {
                this.FalseOptionValue = values[0];
                this.TrueOptionValue = values[1];
            }
            SelectComparison(Comparison.Equal); // default for bools is "Is"
        }

        public bool TrueOptionChecked
        {
            get => _trueOptionChecked;
            set
            {
                // Only a real change also notifies FalseOptionChecked, because that property is
                // derived from this field.
                if (Set(ref _trueOptionChecked, value))
                {
                    // invert for two-way binding convenience
                    RaisePropertyChanged("FalseOptionChecked");
                }
            }
        }

        public bool FalseOptionChecked
        {
            get => !TrueOptionChecked;
            set => TrueOptionChecked = !value;   // just invert for two-way binding convenience
        }
        public string FalseOptionValue { get; set; }
        public string TrueOptionValue { get; set; }

        public override ICollection<TraitFilter> GetTraitFilters()
        {
            // Example: with TrueOptionChecked true and labels No/Yes, the filter value is "1" and
            // the display name is "<header> = Yes".
            var expected = TrueOptionChecked ? TrueOptionValue : FalseOptionValue;
            var stored = TrueOptionChecked ? 1 : 0;    // stored as single char 0 or 1
            var filter = CreateTraitFilter($"{stored}");
            filter.DisplayName = $"{Host.HeaderText} = {expected}";
            return new []{filter};
        }
    }
}
