/*
 * Shows the profile of one form data entry from a FormDataProfileMessage. Setting the message sets
 * FormDataResult, which Icon, FormDataName and FormData read from. Load then works on a background
 * task: it fetches the entry's trait data, orders it by the form's trait sort order and builds
 * trait view models. These are split into plain traits, groups for linked entries (each with that
 * entry's summary traits), and images and attachments that are posted to the UI thread. When the
 * task ends, TraitData and RelatedData are replaced as whole collections. The Close and Edit
 * commands both act through the message.
 */
using GalaSoft.MvvmLight.Command;
using LorroMex.Logging;
using Mvvm.Core.ViewModel;
using Secretariat.Core.Common;
using Secretariat.Core.Model;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using LorroMex.Core;

namespace Secretariat.Core.ViewModel
{
    public class FormDataProfileLightboxViewModel : ScreenViewModel<FormDataProfileMessage>
    {
        private RelayCommand _closeCommand;
        private FormDataSearchResult _formDataResult;
        private bool _isProfileVisible;
        private FormDataProfileMessage _message;
        private string _name;

        private string _profileCaption;

        /// <summary>
        /// Backs both RelatedData and SummaryData, so the two properties always return the same
        /// collection.
        /// </summary>
        private ObservableCollection<TraitDataGroupViewModel> _summaryData;

        private bool _loading, _loaded;
        private ObservableCollection<TraitDataViewModel> _traitData;

        private bool _hasProfileSummary;
        private string _userName;
        private string _description;
        private RelayCommand _editCommand;
        /// <summary>
        /// Images and Attachments are created once and only cleared and refilled, so bindings keep
        /// the same instances.
        /// </summary>
        public ObservableCollection<ImageViewModel> Images { get; } = new ObservableCollection<ImageViewModel>();
        public ObservableCollection<AttachmentTraitDataViewModel> Attachments { get; } = new ObservableCollection<AttachmentTraitDataViewModel>();
        private bool _showEditIcon;

        public FormDataProfileLightboxViewModel(IApplication app, IDataStorage storage, ILogger logger)
        {
            App = app;
            Storage = storage;
            Logger = logger;
        }

        public IApplication App { get; }
        public IDataStorage Storage { get; }

        public ILogger Logger { get; }

        public bool HasProfileSummary
        {
            get { return _hasProfileSummary; }
            set { Set(ref _hasProfileSummary, value); }
        }

        public string ProfileCaption
        {
            get { return _profileCaption; }
            set { Set(ref _profileCaption, value); }
        }

        public bool IsProfileVisible
        {
            get { return _isProfileVisible; }
            set { Set(ref _isProfileVisible, value); }
        }

        public string Name
        {
            get { return _name; }
            set { Set(ref _name, value); }
        }

        public bool IsEdit { get; set; }
        public RelayCommand CloseCommand
        {
            // Created on first access and reused afterwards.
            get { return _closeCommand ?? (_closeCommand = new RelayCommand(Close)); }
        }

        public FormDataProfileMessage Message
        {
            get { return _message; }
            // Has no equality check, so every assignment re-announces IsDialog. FormDataResult is
            // updated through its own setter so that its dependent properties are notified too.
            private set
            {
                _message = value;
                FormDataResult = _message?.FormData;
                RaisePropertyChanged(nameof(IsDialog));
            }
        }

        public FormDataSearchResult FormDataResult
        {
            get => _formDataResult;
            set
            {
                // Icon and FormDataName are computed from FormDataResult, so they are re-announced
                // only when the reference actually changes.
                if(Set(ref this._formDataResult, value))
                {
                    RaisePropertyChanged(()=>Icon);
                    RaisePropertyChanged(()=>FormDataName);
                }
            }
        }

        public FormData FormData
        {
            get { return FormDataResult?.FormData; }
        }

        public string FormDataName
        {
            get { return FormDataResult?.FormDataName; }
        }

        public AppIcon Icon
        {
            // Falls back to the question icon when there is no result or the result has no icon.
            get { return FormDataResult?.Icon ?? AppIcon.Question; }
        }

        public ObservableCollection<TraitDataGroupViewModel> RelatedData { get { return _summaryData; } set { Set(ref _summaryData, value); } }

        private void Close()
        {
            // With no message set, closing does nothing.
            Message?.Hide();
        }

        /// <summary>
        /// Being async void, this cannot be awaited by its caller; Load is the awaitable entry
        /// point.
        /// </summary>
        public override async void OnLoad(FormDataProfileMessage message)
        {
            await Load(message);
        }

        public ObservableCollection<TraitDataGroupViewModel> SummaryData { get { return _summaryData; } set { Set(ref _summaryData, value); } }

        public async Task Load(FormDataProfileMessage message)
        {
            // The clearing is posted to the UI thread rather than run in place.
            App.BeginInvokeOnUI(()=>
            {
                Attachments.Clear();
                Images.Clear();
            });
            // Must come first: Name, Description and IsDialog below all read Message, and a null
            // message fails at the Name line.
            this.Message = message;

            var traitDataViewModels = new List<TraitDataViewModel>();
            var relatedViewModels = new List<TraitDataGroupViewModel>();
            HasProfileSummary = true;
            Loading = true;
            Name = Message.FormData.FormDataName;
            // The "d" format gives a short date; a null LocalCreated formats as empty, leaving
            // just "Created ".
            Description = string.Format("Created {0:d}", Message.FormData.LocalCreated?.LocalDateTime);
            // ShowEditIcon is only ever set to true here and is never reset.
            if (IsDialog)
                ShowEditIcon = true;

            // The trait lists are local to Load and are handed to the bindable properties only
            // after this task completes.
            await Task.Run(async () =>
            {
                var data = (await FormDataResult.GetTraitData()).ToList();

                var formTraits = (await FormDataResult.GetFormTraits()).ToArray(); 

                // Orders items by their form trait's SortOrder. For example, t1 at 2 and t2 at 5
                // compares 2 to 5, so t1 comes first. When t2 has no order, 1 is used in its
                // place; when t1 has none, the result is 0.
                data.Sort((t1, t2) =>
                {
                    var traitSortOrder1 = formTraits.FirstOrDefault(t => { return t.TraitId == t1.TraitId; })?.SortOrder;
                    var traitSortOrder2 = formTraits.FirstOrDefault(t => { return t.TraitId == t2.TraitId; })?.SortOrder;
                    return traitSortOrder1 == null ? 0 : traitSortOrder1.Value.CompareTo(traitSortOrder2 ?? 1);
                });

                foreach (var item in data)
                {
                    if (item.Trait == null)
                    {
                        item.Trait = await Storage.LookupAsync<Trait>(item.TraitId);
                    }

                    // Blank or whitespace-only text values are left out of the profile.
                    if (IsItemEmptyString(item))
                        continue;

                    var formTrait = formTraits.FirstOrDefault(t => t.TraitId == item.TraitId);
                    // Only an explicit false skips the item; null and true are both kept.
                    if (item.IsFirst != null && item.IsFirst == false)
                        continue;

                    var formDataTraitViewModel = TraitDataViewModel.Create(item.Trait, item, App, formTrait, FormData);

                    await formDataTraitViewModel.LoadAsync();

                    // An item that links to another entry becomes a related group showing that
                    // entry's summary traits, rather than a plain trait row.
                    if (formDataTraitViewModel is FormDataTraitDataViewModel formDataTraitDataViewModel 
                        && formDataTraitDataViewModel.SelectedFormData?.FormData != null)
                    {
                        var summaryTraits = await GetFormDataSummaryTraits(formDataTraitDataViewModel.SelectedFormData.FormData);
                        relatedViewModels.Add(new TraitDataGroupViewModel(formDataTraitDataViewModel, summaryTraits, Message));
                    }
                    else if (formDataTraitViewModel.DisplayValue != null)
                    {
                        traitDataViewModels.Add(formDataTraitViewModel);

                        if (formDataTraitViewModel is ZenbeviaUltrasoundTraitDataViewModel vm && vm.UltrasoundImages.Count > 0)
                        {
                            // Image and attachment collections are bound to the view, so they are
                            // filled on the UI thread, not on this worker.
                            App.BeginInvokeOnUI(() =>
                            {
                                foreach (var image in vm.UltrasoundImages)
                                {
                                    Images.Add(image);
                                }
                            });
                        }
                        else if (formDataTraitViewModel is AttachmentListTraitDataViewModel attachmentViewModel)
                        {
                            if(attachmentViewModel.Values.Any())
                                App.BeginInvokeOnUI(() => Attachments.AddRange(attachmentViewModel.Values.OfType<AttachmentTraitDataViewModel>()));
                        }
                    }
                }

                // Sorts by SortOrder, putting a missing right-hand order at int.MaxValue. For
                // example, 4 versus none compares 4 to int.MaxValue, so the ordered trait goes
                // first; a missing left-hand order returns 0.
                traitDataViewModels.Sort((v1,v2)=>v1.FormTrait.SortOrder == null ? 0 : v1.FormTrait.SortOrder.Value.CompareTo(v2.FormTrait.SortOrder ?? int.MaxValue));

                if (this.FormData != null)
                {
                    if (FormData.User == null && FormData.UserId != null)
                    {
                        // The looked-up user is stored on FormData, so a later load finds it
                        // already present and skips the lookup.
                        FormData.User = await Storage.LookupAsync<User>(FormData.UserId);
                    }

                    if(FormData.User != null)
                        UserName = FormData.User.Username;
                }
            });
            // The flags change only after the background work has finished.
            Loaded = true;
            Loading = false;

            TraitData = new ObservableCollection<TraitDataViewModel>(traitDataViewModels);
            // A single related entry is shown flat rather than under a group heading.
            if (relatedViewModels.Count == 1)
            {
                relatedViewModels.First().DisplayAsGroup = false;
            }
            RelatedData = new ObservableCollection<TraitDataGroupViewModel>(relatedViewModels);
        }

        public bool IsItemEmptyString(TraitData traitData)
        {
            // Only text trait data can count as empty; every other kind returns false, even
            // without a value.
            var textTrait = traitData as StringTraitData;
            if (textTrait != null)
            {
                return string.IsNullOrWhiteSpace(textTrait.Value);
            }
            return false;
        }

        private async Task<IEnumerable<TraitDataViewModel>> GetFormDataSummaryTraits(FormData formData)
        {
            var viewModels = new List<TraitDataViewModel>();
            // The output follows the order of the linked form's traits as storage returns them,
            // not the order of the data.
            var formTraits = await Storage.GetFormTraits(formData.FormId);
            var data = await Storage.GetTraitData(formData);
            foreach (var trait in formTraits)
            {
                // When the message asks for summary traits only, traits not marked as summary
                // items are skipped.
                if (!trait.IsSummaryItem && Message.SummaryTraitsOnly)
                    continue;

                if (trait.Trait == null)
                {
                    trait.Trait = await Storage.LookupAsync<Trait>(trait.TraitId);
                }

                // Only the first data item for each trait is used; traits with no data are
                // skipped.
                var item = data.FirstOrDefault(t => t.TraitId == trait.TraitId);
                if (item == null || IsItemEmptyString(item))
                    continue;

                // The view model is loaded before its DisplayValue is compared with the entry's
                // name below.
                var viewModel = TraitDataViewModel.Create(trait.Trait, item, App, trait, formData, true);
                await viewModel.LoadAsync();
                // A value already contained in the entry's Name is dropped so it is not shown
                // twice. For example, a name of "Cow 42" hides a value of "42". A null
                // DisplayValue is never contained in the name, so it is shown.
                if (viewModel.DisplayValue == null || !formData.Name.Contains(viewModel.DisplayValue))
                {
                    viewModels.Add(viewModel);                    
                }
            }
            return viewModels;
        }

        private void ShowEdit()
        {
            if (IsDialog)
            {
                // The edit message is built before this one is hidden, while FormDataResult and
                // FormData still hold the entry.
                var m = new NewFormDataMessage(FormDataResult.Form, FormData);
                Message?.Hide();
                m.Show();
            }
            else
            {
                // Outside a modal screen, editing only logs a warning and leaves the profile open.
                Logger.Warn("Showing edit from a non-dialog FormDataProfile view model is not supported");
            }
        }

        public bool Loading
        {
            get { return _loading; }
            set { Set(ref _loading, value); }
        }

        public bool Loaded
        {
            get { return _loaded; }
            set { Set(ref _loaded, value); }
        }

        public ObservableCollection<TraitDataViewModel> TraitData
        {
            get { return _traitData; }
            set { Set(ref _traitData, value); }
        }

        public string UserName
        {
            get { return _userName; }
            set { Set(ref _userName, value); }
        }

        public string Description
        {
            get { return _description; }
            set { Set(ref _description, value); }
        }

        public bool IsDialog
        {
            get
            {
                var m = Message;
                // With no message yet, the view model is treated as a dialog.
                if (m == null)
                    return true;
                return m.Type == Mvvm.Core.ScreenRequestType.Modal;
            }
        }

        public RelayCommand EditCommand
        {
            get { return _editCommand ?? (_editCommand = new RelayCommand(ShowEdit)); }
        }

        public bool ShowEditIcon
        {
            get { return _showEditIcon; }
            set { Set(ref _showEditIcon, value); }
        }
    }
}
