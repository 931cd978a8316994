/*
 * Backs a trait whose value links to one other form data record. It works out which form the link
 * targets, then lets the user find an existing record through a SearchViewModel, create one
 * through NewFormDataMessage, view it, clear it or delete it. The selected FormDataSearchResult is
 * the state everything else hangs on. Setting SelectedFormData refreshes the display value, icon
 * and colour, and swaps Keys between the find/new/clear set and the find/view/clear set. LoadAsync
 * restores the link from TraitData.ValueId and sets the search filters, and CommitSaveData writes
 * the selection back. Deleting the linked record happens in two steps: DeleteRelationships checks
 * for other references and stashes the record, and Save removes it afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using GalaSoft.MvvmLight.Command;
using LorroMex.Logging;
using Mvvm.Core;
using Mvvm.Core.Notification;
using Mvvm.Core.ViewModel;
using Secretariat.Core.Model;
using JetBrains.Annotations;

namespace Secretariat.Core.ViewModel
{
    /// <summary>
    /// Passes itself as the parent of its SearchViewModel, and OnSearchResultSelected is where a
    /// picked result is taken over as the trait's value.
    /// </summary>
    public class FormDataTraitDataViewModel : TraitDataViewModel<FormDataTraitData>, ISearchViewModelParent
    {
        /// <summary>
        /// Backing field for SelectedFormData. SetSelected and LoadAsync assign it directly, which
        /// skips the setter's side effects.
        /// </summary>
        private FormDataSearchResult _selectedFormData;
        private bool _canCreateNew = true;
        private RelayCommand _clearSelectedCommand;
        private bool _showAdvancedSearch;
        private RelayCommand _showWarningCommand;
        private ICommand _showSearchDialogCommand;
        /// <summary>
        /// Kept so OnSearchResultSelected can close the search dialog once a result is picked.
        /// </summary>
        private SearchDialogMessage _searchMsg;
        /// <summary>
        /// Keys shown while nothing is linked.
        /// </summary>
        private List<MenuItem> _defaultKeys;
        /// <summary>
        /// Keys shown while a record is linked. "New" is replaced by "View", which opens the linked
        /// record.
        /// </summary>
        private List<MenuItem> _unlinkKeys;
        private ICommand _editCommand;
        private ICommand _deleteCommand;
        /// <summary>
        /// Record that DeleteRelationships approved for deletion. It is held here until the next
        /// Save removes it from storage.
        /// </summary>
        private FormDataSearchResult _deleteSelected;


        public FormDataTraitDataViewModel(ITraitDataHost parent, Trait trait, [NotNull] FormDataTraitData traitData) : base(parent, trait, traitData)
        {
            var metaData = trait.GetFormTraitMetaData();
            if (metaData != null)
            {
                FormId = metaData.FormId;
                // A missing NewFormDataOnly flag counts as true. Form meta data without the flag
                // therefore allows only new records, with no search and no direct edit.
                NewOnly = metaData.NewFormDataOnly ?? true;
                if (NewOnly == true)
                {
                    PreventDirectEdit = true;
                }
            }
            else
            {
                // Without form meta data, the form id comes from the parent's form trait first and
                // then from the trait's own meta data.
                FormId = parent?.FormTrait?.GetFormDataTraitFormId() ?? trait.MetaData.GetFormDataTraitFormId();
            }

            // Only logged. A missing FormId is tolerated when a value already exists, because
            // LoadAsync can take FormId from the loaded record.
            if (string.IsNullOrEmpty(FormId) && traitData.ValueId == null)
            {
                Logger.Error($"Failed to determine form type to use for '{trait.Name}'. It was not included in the meta data!");
            }


            NewFormDataCommand = new RelayCommand(ShowNewFormDialog, CanShowNewForm);

            // No SearchViewModel is built when there is no parent.
            if (parent != null)
            {
                Search = new SearchViewModel(this, parent.App, Storage, Logger)
                {
                    CanResultsBeSelected = true
                };
                // Removes the select-all and reports entries from the search's selection menu,
                // leaving only entries that act on a single pick.
                Search.SelectionViewModel.SelectedMenuItems.RemoveAll(i => i.Key == FormDataMultiSelectViewModel.MenuItems.SelectAll || i.Key == FormDataMultiSelectViewModel.MenuItems.Reports);
            }
            
            // Spreadsheet layouts turn on advanced search, and RunSearch then drops the 20-result
            // limit.
            if (Parent.FormData?.Form?.GetLayout() == FormLayout.SingleEntrySpreadsheet ||  Parent.FormData?.Form?.GetLayout() == FormLayout.MultiEntrySpreadsheet)
            {
                ShowAdvancedSearch = true;
            }

            // The same SearchKey instance sits in both key lists.
            SearchKey = new MenuItem("Find", AppIcon.Magnify, ShowSearchDialogCommand);
            _defaultKeys = new List<MenuItem>
            {
                SearchKey,
                new MenuItem("New", AppIcon.Plus, NewFormDataCommand),
                new MenuItem("Clear", AppIcon.Close, ClearSelectedCommand),
            };
            Keys = _defaultKeys;
            _unlinkKeys = new List<MenuItem>
            {
                SearchKey,
                new MenuItem("View", AppIcon.ClipBoard, EditCommand),
                new MenuItem("Clear", AppIcon.Close, ClearSelectedCommand),
            };
        }

        public ICommand DeleteCommand => _deleteCommand ?? (_deleteCommand = new RelayCommand(DeleteSelected, CanDeleteSelected));

        private bool CanDeleteSelected() { return SelectedFormData != null; }

        private void DeleteSelected()
        {
            // Only asks for confirmation. ConfirmDelete runs only if the user chooses "Delete".
            UserNotification.SendWarning($"Are you sure you want to delete '{SelectedFormData.FormDataName}' from the database?", "Delete Record", UserNotificationAction.ForAction(ConfirmDelete, "Delete"), UserNotificationAction.NoOp("Cancel"));
        }

        private async void ConfirmDelete()
        {
            var progressMessage = ProgressMessage.Show();
            // DeleteRelationships runs on a worker thread. On success it only marks the trait and
            // stashes the record; storage removal waits for Save.
            var result = await Task.Run(() => DeleteRelationships());
            progressMessage.Hide();

            if (!result)
            {
                UserNotification.SendWarning($"Cannot delete '{SelectedFormData.FormDataName}' because other records relate to this record.", "Cannot Delete");
                return;
            }
        }


        public override async Task Save()
        {
            // The base save runs first, so the trait data and its deletion mark are stored before
            // the linked record itself is deleted.
            await base.Save();
            if( _deleteSelected != null)
            {
                Logger.Debug($"Deleting '{_deleteSelected.FormDataName}'");
                await FormDataMultiSelectViewModel.DeleteFormData(_deleteSelected);
                _deleteSelected = null;
            }
        }

        public ICommand EditCommand => _editCommand ?? (_editCommand = new RelayCommand(EditSelected, CanEditSelected));

        private bool CanEditSelected()
        {
            if (SelectedFormData == null)
            {
                return false;
            }

            return true;
        }

        private void EditSelected()
        {
            var msg = new FormDataMessage(SelectedFormData.FormData);
            // If the record is deleted from the view screen, the link is cleared when that screen
            // closes.
            msg.Hidden += (sender, args) =>
            {
                if (msg.Deleted)
                {
                    ClearSelected();
                }
            };
            msg.Show();
        }

        public ICommand ShowSearchDialogCommand => _showSearchDialogCommand ?? (_showSearchDialogCommand = new RelayCommand(ShowSearchDialog, CanShowSearch));

        private bool CanShowSearch()
        {
            // Traits limited to new records cannot search for existing ones.
            if (NewOnly == true)
            {
                return false;
            }
            return true;
        }

        public MenuItem SearchKey { get; }

        private void ShowSearchDialog()
        {
            _searchMsg = new SearchDialogMessage(Search);
            _searchMsg.Show();
        }

        public bool? NewOnly { get; }

        public Form Form { get; [Preserve] set; }

        public FormDataSearchResult SelectedFormData
        {
            get { return _selectedFormData; }
            set
            {
                // Set reports true only when the value actually changes, so assigning the same
                // record triggers none of the updates below.
                if (Set(ref _selectedFormData, value, false, nameof(SelectedFormData)))
                {
                    RaisePropertyChanged(nameof(HasSelected));
                    UpdateDisplayValue(value?.FormData);
                    RaisePropertyChanged(nameof(InvalidSelection));
                    RaisePropertyChanged(nameof(Color));

                    if (value != null)
                    {
                        // A linked record supplies its own icon. Clearing falls back to the
                        // trait's meta data icon, or the default value if it has none.
                        TraitIcon = SelectedFormData.Icon;
                    }
                    else
                    {
                        TraitIcon = Trait.MetaData.GetIcon().GetValueOrDefault();
                    }

                    // Moves on to the next trait only after loading, so a selection made during
                    // load does not advance focus.
                    if (value != null && IsLoaded)
                    {
                        GoNext();
                    }

                    // Null-conditional because the clear command is created lazily and may not
                    // exist yet.
                    _clearSelectedCommand?.RaiseCanExecuteChanged();

                    if (value == null)
                    {
                        Keys = _defaultKeys;
                    }
                    else
                    {
                        Keys = _unlinkKeys;
                    }
                }
            }
        }

        public bool HasSelected => SelectedFormData != null;
        public SearchViewModel Search { get; }

        public string FormId { get; protected set; }

        public string SearchText
        {
            get { return Search.SearchText; }
            set
            {
                // The equality guard stops repeated assignments of the same text from rerunning
                // the search.
                if (Search.SearchText == value)
                {
                    return;
                }
                Search.SearchText = value;
                RaisePropertyChanged(nameof(SearchText));
                RunSearch();
                // Raised after RunSearch, because InvalidSelection depends on both the new text
                // and the current selection.
                RaisePropertyChanged(nameof(InvalidSelection));
            }
        }

        private void RunSearch()
        {
            if (ShowAdvancedSearch)
            {
                // Advanced search has no result limit. The plain search returns at most 20
                // results.
                Search.Limit = null;
            }
            else
            {
                Search.Limit = 20;
            }
            // When the sort option must change, the method returns right after SelectSortOption
            // and does not call RunSearchAsync itself. Empty text wants the Updated sort.
            if (string.IsNullOrEmpty(SearchText) && Search.SelectedSortOption != SortOption.Updated)
            {
                Search.SelectSortOption(SortOption.Updated);
                return;
            }

            // Typed text with a sort other than the default switches to the Name sort. For
            // example, text "smi" while sorted by Updated selects Name and returns.
            if (!string.IsNullOrEmpty(SearchText) && Search.SelectedSortOption != default(SortOption))
            {
                Search.SelectSortOption(SortOption.Name);
                return;
            }
            // Reached only when the sort already fits. The search runs without being awaited, and
            // the logger is passed to DoNotAwait.
            Search.RunSearchAsync(false).DoNotAwait(Logger);
        }

        public RelayCommand NewFormDataCommand { get; }

        public RelayCommand ClearSelectedCommand => _clearSelectedCommand ?? (_clearSelectedCommand = new RelayCommand(ClearSelected, CanClearSelected));

        public bool ShowAdvancedSearch
        {
            get { return _showAdvancedSearch; }
            set { Set(ref _showAdvancedSearch, value); }
        }

        public bool InvalidSelection
        {
            get
            {
                // True when the user has typed text but no record is linked. ShowWarning uses this
                // to offer creating one.
                if (!string.IsNullOrEmpty(SearchText) && SelectedFormData == null)
                {
                    return true;
                }
                return false;
            }
        }

        public RelayCommand ShowWarningCommand => _showWarningCommand ?? (_showWarningCommand = new RelayCommand(ShowWarning));

        public bool CanCreateNew
        {
            get { return _canCreateNew; }
            set { Set(ref _canCreateNew, value); }
        }

        /// <summary>
        /// Assumes Form has been loaded.
        /// </summary>
        public string NewFormText => @"Add " + Form.Name;

        /// <summary>
        /// The linked record's colour takes precedence, then the form's colour. Both can yield
        /// null.
        /// </summary>
        public string Color => SelectedFormData?.FormColor ?? Form?.Color;

        private void ShowWarning()
        {
            if (InvalidSelection)
            {
                UserNotification.SendWarning($"Could not find a {Form.Name} matching {SearchText}. Would you like to create one?", "No Match Found", UserNotificationAction.ForCommand(NewFormDataCommand, "Create New"), UserNotificationAction.NoOp("Cancel"));
            }
        }


        private void ClearSelected()
        {
            // Marshalled to the UI thread because DeleteRelationships calls it from a worker
            // thread.
            App.BeginInvokeOnUI(() =>
            {
                // Clearing SelectedFormData first restores the default keys and icon. Setting
                // SearchText to null afterwards reruns the search when the text had been non-null,
                // and RunSearch then asks for the Updated sort.
                SelectedFormData = null;
                Search.Selected = null;
                SearchText = null;
            });
        }

        private bool CanClearSelected()
        {
            // Clearing is allowed when either this trait or the search itself holds a selection.
            if (SelectedFormData != null)
            {
                return true;
            }
            if (Search.Selected != null)
            {
                return true;
            }

            return false;
        }

        public bool OnSearchResultSelected(FormDataSearchResult result)
        {
            _searchMsg?.Hide();

            // A null result unlinks the record and reports false. Any other result becomes the
            // selection and reports true.
            if (result == null)
            {
                SelectedFormData = null;
                return false;
            }

            SelectedFormData = result;
            return true;
        }

        private void UpdateDisplayValue(FormData value)
        {
            // Display text uses the record's name when set. Otherwise a default name is derived
            // from the record together with Form.
            if (value == null)
            {
                DisplayValue = null;
                return;
            }

            if (value.Name != null)
            {
                DisplayValue = value.Name;
                return;
            }

            DisplayValue = value.GetDefaultFormDataName(Form);
        }

        public void SetSelected(FormData match)
        {
            // Makes the trait read-only and writes the backing field directly, so no
            // SelectedFormData change, GoNext or icon update takes place.
            ReadOnly = true;
            _selectedFormData = FormDataSearchResult.Create(Form, match, Storage);
            Keys = _unlinkKeys;
            UpdateDisplayValue(match);

            // This invalidates the SearchResultItem which causes the display to list the linked form data
            Parent?.Invalidate();
        }

        public override void OnSelected()
        {
            base.OnSelected();
            // With nothing linked, entering the trait runs a search so results are ready to pick
            // from.
            if (SelectedFormData == null)
            {
                RunSearch();
            }
            
        }

        private bool CanShowNewForm()
        {
            if (FormId == null)
            {
                return false;
            }

            return true;
        }

        private void ShowNewFormDialog()
        {
            if (Form == null)
            {
                Logger.Warn($"Form was not loaded for trait: {Trait.Name}");
                // Fallback lookup when LoadAsync has not set Form. Wait blocks the calling thread
                // until the lookup finishes.
                Task.Run(async () => { Form = await Storage.LookupAsync<Form>(FormId); }).Wait();
            }


            if (Form == null)
            {
                Logger.Error($"Failed to find a form for trait '{Trait.Name}' with form id: {FormId}");
                UserNotification.SendError($"Failed to load new form screen for {Trait.Name}", "Failed to Load Form");
                return;
            }

            // Text already typed into the search becomes the prepopulated name of the new record,
            // and the screen is pushed modally.
            var msg = new NewFormDataMessage(Form) { Type = ScreenRequestType.PushModal, PrepopulatedName = SearchText, Animation = AnimationType.Present};
            // If we are in a form trait on a new profile, pass in any primary selections
            // The only way this would work right now is if the new profile view model was the root of the children in the FormDataDialog
            if (Parent is FormTraitViewModel parentTrait && parentTrait.Parent is NewFormDataViewModel newProfile && newProfile.ProfileData?.FormDataResult != null)
            {
                // Pre-fills the new record with the new profile's primary selection, if it has
                // one.
                msg.PrepopulatedFormData = new List<FormDataSearchResult> { newProfile.ProfileData.FormDataResult };
            }
            // If the dialog produced a record, it becomes the only search result and is selected.
            // msg.FinalForm is used, so the result reflects the form the record was saved under.
            msg.Hidden += (sender, e) =>
            {
                if (msg.FormDataResult != null)
                {
                    Search.SearchResults = new List<FormDataSearchResult>
                    {
                        FormDataSearchResult.Create(msg.FinalForm, msg.FormDataResult, Storage)
                    };
                    SelectedFormData = Search.SearchResults.First();
                }
            };
            msg.Show();

        }

        public override async Task LoadAsync()
        {
            var timer = Stopwatch.StartNew();
            try
            {
                FormData formData = null;
                if (TraitData?.ValueId != null)
                {
                    // Restores the linked record from its stored id. Raising SelectedFormData here
                    // comes before the backing field is assigned further down.
                    formData = await Storage.LookupAsync<FormData>(TraitData.ValueId);
                    UpdateDisplayValue(formData);
                    RaisePropertyChanged(() => SelectedFormData);

                    // This shouldnt be required, but found an instance where FormId was not set
                    // I believe instances where this happens, are profiles that were not fully populated in a background sync
                    if (FormId == null)
                    {
                        FormId = formData.FormId;
                    }

                }

                if (Form == null && FormId != null)
                {
                    Form = await Storage.LookupAsync<Form>(FormId);
                }

                if (formData != null)
                {
                    var dataForm = Form;
                    // The record can belong to a different form than the trait's FormId, so its
                    // own form is looked up to build the search result.
                    if (Form?.Id != formData.FormId)
                    {
                        dataForm = await Storage.LookupAsync<Form>(formData.FormId);
                    }
                    // Assigned to the field, not the property, so loading does not trigger GoNext
                    // or the setter's other side effects.
                    _selectedFormData = FormDataSearchResult.Create(dataForm, formData, Storage);
                    Keys = _unlinkKeys;
                    Search.SearchResults = new List<FormDataSearchResult>{_selectedFormData};
                }

                if (!HasIcon)
                {
                    // Falls back to the icon reserved for the loaded form when the trait has none.
                    TraitIcon = ReservedForms.GetIcon(Form);
                }

                var formIds = new List<Form>();
                if (FormId != null)
                {
                    // While not really how we should do this, it is the easiest way to cast form IDs to forms, so useful when you don't have the whole hierarchy
                    formIds.Add(new Form { Id = FormId });
                }
                else
                {
                    // Without a form id, every root form becomes a search filter, so records of
                    // any root form can be found.
                    Logger.Warn($"No form ID found on {Trait?.Name}. All root forms will be considered selectable");
                    formIds.AddRange(await Storage.GetRootForms());
                }
                
                // These filters fix which forms the search may return.
                Search.AffixedFormFilters = formIds;
            }
            catch (Exception e)
            {
                // Any failure above is only logged, and the base load still runs afterwards.
                Logger.Error(e.Message, e);
            }

            await base.LoadAsync();
            // Loads taking over 5 ms are logged with their elapsed time.
            if (timer.ElapsedMilliseconds > 5)
            {
                Logger.Debug($"Loaded {Trait?.Name} form data view model after {timer.ElapsedMilliseconds}");
            }

        }

        protected internal override bool CommitSaveData()
        {
            // With nothing linked, the trait data is marked for deletion and false is returned.
            // Otherwise the mark is cleared and the linked record becomes the trait's value.
            if (SelectedFormData == null)
            {
                MarkForDelete();
                return false;
            }
            MarkForDelete(false);
            TraitData.Value = SelectedFormData.FormData;
            return true;
        }

        private async Task<bool> DeleteRelationships()
        {
            var selected = SelectedFormData;
            // Finds records that relate to the selected one. Deletion proceeds only when none do,
            // or when the single related record is the parent's own record. For example, a count
            // of 1 whose FormDataId equals Parent.FormData.Id passes, and a count of 2 is refused.
            var result = await Storage.SearchFormData(selected.FormData);
            if (result != null && result.Count > 1)
            {
                Logger.Debug($"Cannot delete '{selected.FormDataName}' because it relates to {result?.Count} other records");
                return false;
            }
            else if (result != null && result.Count == 1 && result.First().FormDataId != Parent.FormData.Id)
            {
                Logger.Debug($"Cannot delete '{selected.FormDataName}' because it has a relationship to {result.First().FormDataName}");
                return false;
            }

            Logger.Info($"Deleting related record '{selected.FormDataName}'");
            // Marks the trait for deletion, unlinks the record and stashes it, leaving the actual
            // delete to the next Save.
            MarkForDelete(true);
            ClearSelected();
            _deleteSelected = selected;
            return true;
        }

        public static TraitDataViewModel<FormDataTraitData> Create(ITraitDataHost parent, Trait trait, FormDataTraitData formTraitData)
        {
            // The trait's ValueType is cast to FormDataValueTypes, and a missing value means
            // Default. List logs an error but still returns a view model with advanced search on.
            // Any other value throws ArgumentOutOfRangeException.
            var valueType = trait.ValueType.HasValue ? (FormDataValueTypes)trait.ValueType.Value : FormDataValueTypes.Default;
            switch (valueType)
            {
                case FormDataValueTypes.Default:
                    return new FormDataTraitDataViewModel(parent, trait, formTraitData);
                case FormDataValueTypes.List:
                    parent.Logger.Error($"NO form data view model for value type {valueType} and trait '{trait.Name}'");
                    return new FormDataTraitDataViewModel(parent, trait, formTraitData){ShowAdvancedSearch = true};
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }
    }
}
