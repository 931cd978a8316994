/*
 * Presents one group of trait rows under a parent form-data trait, taking name, color and display
 * value from that parent. Its lazily built command opens details for the parent's selected form
 * data, choosing the screen by the optional message given at construction.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Mvvm.Core;
using Secretariat.Core.Model;
using System.Collections.Generic;

namespace Secretariat.Core.ViewModel
{
    public class TraitDataGroupViewModel : ViewModelBase
    {
        /// <summary>
        /// Null when the caller passes none, which sends ViewDetails to the plain form data screen.
        /// </summary>
        private readonly ScreenChangeMessage _hostedDialogMessage;

        private RelayCommand _viewDetailsCommand;

        public FormDataTraitDataViewModel Parent { get; }
        public IEnumerable<TraitDataViewModel> Traits { get; }

        private bool _displayAsGroup = true;

        public TraitDataGroupViewModel(FormDataTraitDataViewModel viewModel, IEnumerable<TraitDataViewModel> traits, ScreenChangeMessage hostedDialogMessage = null)
        {
            _hostedDialogMessage = hostedDialogMessage;
            Parent = viewModel;
            Traits = traits;
        }

        /// <summary>
        /// Uses the reserved name for the parent's form trait when one is returned, otherwise the
        /// trait's own name.
        /// </summary>
        public string GroupName => ReservedFormTrait.GetTraitName(Parent.FormTrait) ?? Parent.Trait.Name;

        public string Color => Parent.Color;

        public string FormDataName => Parent.DisplayValue;

        public bool DisplayAsGroup
        {
            get { return _displayAsGroup; }
            set { Set(ref _displayAsGroup, value); }
        }

        public RelayCommand ViewDetailsCommand => _viewDetailsCommand ?? (_viewDetailsCommand = new RelayCommand(ViewDetails));

        private void ViewDetails()
        {
            // Only a ChangeDialog request opens the profile view with its edit icon hidden; a null
            // message or any other type opens the form data screen.
            if (_hostedDialogMessage?.Type == ScreenRequestType.ChangeDialog)
            {
                var message = new FormDataProfileMessage(Parent.SelectedFormData);
                message.Show();
                if(message.ViewModel != null)
                {
                    message.ViewModel.ShowEditIcon = false;
                }
            }
            else
            {
                var message = new FormDataMessage(Parent.SelectedFormData.FormData);
                message.Show();
            }
        }
    }
}
