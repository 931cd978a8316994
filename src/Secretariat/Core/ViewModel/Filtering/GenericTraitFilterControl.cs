/*
 * Presence filter for a trait with a single checkbox. Checked produces an IsNotNullOrEmpty filter
 * labelled "Has …". Unchecked produces an IsNullOrEmpty filter labelled "No …". The filter carries
 * no value.
 */
using System.Collections.Generic;
using Secretariat.Core.Model;

namespace Secretariat.Core.ViewModel.Filtering
{
    public class GenericTraitFilterControl : TraitFilterControlViewModel
    {
        public GenericTraitFilterControl(TraitFilterViewModel host) : base(host)
        {
        }

        private bool _isChecked;
        public bool IsChecked
        {
            get => _isChecked;
            set => Set(ref _isChecked, value);
        }

        public override ICollection<TraitFilter> GetTraitFilters()
        {
            var filter = this.CreateTraitFilter(
                null,
                displayName: this.IsChecked ? $"Has {this.Host.HeaderText}" : $"No {this.Host.HeaderText}",
                comparison: this.IsChecked ? Comparison.IsNotNullOrEmpty : Comparison.IsNullOrEmpty);

            return new[] { filter };
        }
    }
}
