/*
 * Filters a trait that refers to other form data. The user picks one existing item through an
 * embedded form data view model, which is set so it cannot create new items. The filter value is
 * that item's id in single quotes, and the control is valid only while an item is selected.
 */
using System.Collections.Generic;
using System.ComponentModel;
using Secretariat.Core.Model;

namespace Secretariat.Core.ViewModel.Filtering
{
    public class FormDataTraitFilterControl : TraitFilterControlViewModel
    {
        public FormDataTraitFilterControl(TraitFilterViewModel host) : base(host)
        {
            this.FormDataViewModel = new FormDataTraitDataViewModel(
                new TraitDataHost(host.FormTrait, null, host.App),
                host.FormTrait.Trait,
                new FormDataTraitData()
            )
            {
                CanCreateNew = false
            };
            this.ViewModel = new FormTraitViewModel(host.FormTrait, null, host.Storage, host.Logger, null)
            {
                TraitData = this.FormDataViewModel
            };
            this.IsValid = false;
            this.FormDataViewModel.PropertyChanged += OnFormDataPropertyChanged;
        }

        /// <summary>
        /// The filter counts as ready only while a form data item is selected. This is re-checked
        /// on every property change of the inner view model.
        /// </summary>
        private void OnFormDataPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            this.IsValid = this.FormDataViewModel.SelectedFormData != null;
        }

        public FormTraitViewModel ViewModel { get; }

        public FormDataTraitDataViewModel FormDataViewModel { get; }

        public override ICollection<TraitFilter> GetTraitFilters()
        {
            // The id is wrapped in single quotes. If nothing is selected, the null-conditional
            // yields an empty pair of quotes.
            var filter = this.CreateTraitFilter($"'{this.FormDataViewModel.SelectedFormData?.FormDataId}'");
            filter.DisplayName = $"{this.Host.HeaderText} = {this.FormDataViewModel.SelectedFormData?.FormDataName}";

            return new[]{filter};
        }
    }
}
