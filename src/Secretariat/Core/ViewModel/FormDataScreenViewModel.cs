/*
 * Shows one form-data record on a screen with a details/relationships toggle, an embedded editor
 * and commands to create related records, delete, save and report. OnLoad stores the message,
 * registers shutdown and hidden handlers, then runs Load on a background task. Load fills in the
 * record's form and name, hands the record to the editor, loads the profile view, refreshes the
 * relationship search when it is visible, and hides the toggle when no related forms exist. Saving
 * validates the editor and its traits, runs a duplicate check, and then SaveAndLoad saves and
 * reloads. Related forms are fetched once and cached in _relatedForms for the life of this view
 * model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Command;
using LorroMex.Logging;
using Mvvm.Core;
using Mvvm.Core.Notification;
using Mvvm.Core.ViewModel;
using Secretariat.Core.Model;
using Secretariat.Core.ViewModel.Messaging;

namespace Secretariat.Core.ViewModel
{
    /// <summary>
    /// Implements ISearchViewModelParent, and the constructor passes this instance as the parent of
    /// its SearchViewModel; OnSearchResultSelected is that interface's hook for picked results.
    /// </summary>
    public class FormDataScreenViewModel : ScreenViewModel<FormDataMessage>, ISearchViewModelParent
    {
        private string _formDataName;
        private RelayCommand _showDetailsCommand;
        private bool _showRelationships;
        private RelayCommand _showRelationshipsCommand;
        private bool _showEdit;
        /// <summary>
        /// Starts true, and Load only ever sets it to false, so once the relationships toggle is
        /// hidden it stays hidden for this view model.
        /// </summary>
        private bool _canHaveRelationships = true;
        private RelayCommand _saveCommand;
        /// <summary>
        /// Stops ShowEdit from reloading the editor every time it opens. Only the "Don't Save"
        /// choice clears it, so the next edit reloads from the stored record and drops the unsaved
        /// changes.
        /// </summary>
        private bool _loadedEditViewModel;
        private RelayCommand _deleteCommand;
        private RelayCommand _newCommand;
        /// <summary>
        /// Null means not fetched yet. An empty list is cached as well, so a record with no related
        /// forms is not queried again.
        /// </summary>
        private IList<Form> _relatedForms;
        private RelayCommand _reportCommand;

        public FormDataScreenViewModel(IApplication app, IDataStorage storage, ICylefenLicenseManager manager, ILogger logger)
        {
            App = app;
            Storage = storage;
            Logger = logger;
            LicenseManager = manager;
            Search = new SearchViewModel(this, App, Storage, Logger) {CanResultsBeSelected = true};

            Search.SearchInvalidated += OnSearchInvalidated;

            // One editor instance, in edit mode, is reused for every edit of this record.
            EditFormDataViewModel = new NewFormDataViewModel(app, storage, manager, logger) {IsEdit = true};
            FormDetails = new FormDataProfileLightboxViewModel(app, storage, logger);
            EditFormDataViewModel.ShowHeader = false;
        }

        public ICylefenLicenseManager LicenseManager { get; }

        private void OnSearchInvalidated(object sender, EventArgs e)
        {
            // The invalidation event is marshalled to the UI thread before the delete command
            // re-queries CanDelete.
            App.BeginInvokeOnUI(() => { DeleteCommand.RaiseCanExecuteChanged(); });
        }

        /// <summary>
        /// While the editor is open, back navigation closes the editor instead of leaving the
        /// screen. Marking args handled keeps the base navigation from running.
        /// </summary>
        public override void OnNavigateBack(BackNavigationArgs args)
        {
            if (ShowEdit)
            {
                args.Handled = true;
                if (EditFormDataViewModel.HasChanges)
                {
                    UserNotification.SendWarning($"Save changes to {FormDataName}?", "Save Changes?",
                        UserNotificationAction.ForAction(() =>
                            {
                                // If any trait refuses, the action returns before ShowEdit is
                                // cleared, so the editor stays open for the user to fix the
                                // problem.
                                foreach (var trait in EditFormDataViewModel.FormTraits)
                                {
                                    if (!trait.CanSave(out var message))
                                    {
                                        UserNotification.SendWarning(message, $"Cannot Save {EditFormDataViewModel.Header}");
                                        return;
                                    }
                                }

                                ShowEdit = false;
                                Save();
                            }, "Save"),
                        UserNotificationAction.ForAction(() =>
                        {
                            ShowEdit = false;
                            // Resetting this makes the next ShowEdit reload the editor, which
                            // discards the edits the user chose not to save.
                            _loadedEditViewModel = false;
                        }, "Don't Save"), UserNotificationAction.NoOp("Cancel"));
                }
                else
                {
                    ShowEdit = false;
                }
            }
            else
            {
                base.OnNavigateBack(args);
            }
        }

        public ProgressMessage ProgressSpinner { get; set; }

        public SearchViewModel Search { get; }

        public ILogger Logger { get; }

        public IDataStorage Storage { get; }

        public IApplication App { get; }

        public FormDataMessage Message { get; private set; }

        /// <summary>
        /// Null until OnLoad has stored a message.
        /// </summary>
        public FormData FormData => Message?.FormData;

        public string FormDataName
        {
            get => _formDataName;
            set => Set(ref _formDataName, value);
        }

        public bool ShowRelationships
        {
            get => _showRelationships;
            set
            {
                // Set returns true only on an actual change, so assigning the same value again
                // does not rerun the search.
                if (Set(ref _showRelationships, value))
                {
                    // ShowDetails has no backing field of its own, so it has to be raised whenever
                    // this value changes.
                    RaisePropertyChanged(() => ShowDetails);

                    if (value)
                    {
                        // Apply additional filtering since user
                        // is looking at the related form data.

                        Search.FormDataFilter = FormData;

                        // Don't wait for it to finish.
                        Search.RunSearchAsync();
                    }
                }
            }
        }

        public bool ShowDetails
        {
            // Always the inverse of ShowRelationships; setting ShowDetails to true sets
            // ShowRelationships to false.
            get => !ShowRelationships;
            set => ShowRelationships = !value;
        }

        public Form Form => FormData?.Form;

        public AppIcon Icon => Form == null ? AppIcon.Question : ReservedForms.GetIcon(Form);

        public string Color => Form?.Color ?? "#000000";

        public RelayCommand ShowDetailsCommand => _showDetailsCommand ?? (_showDetailsCommand = new RelayCommand(OnShowDetails));

        public RelayCommand ShowRelationshipsCommand => _showRelationshipsCommand ?? (_showRelationshipsCommand = new RelayCommand(OnShowRelationships));

        public string SearchText
        {
            get => Search.SearchText;
            set
            {
                // The search only reruns when the text actually differs from the current text.
                if (Search.SearchText != value)
                {
                    Search.SearchText = value;

                    // Don't wait
                    Search.RunSearchAsync();
                }
            }
        }

        public NewFormDataViewModel EditFormDataViewModel { get; }

        public FormDataProfileLightboxViewModel FormDetails { get; }

        public bool ShowEdit
        {
            get => _showEdit;
            set
            {
                // Acts only on a change from false to true. Closing the editor, or setting it to
                // true again, skips loading.
                if (Set(ref _showEdit, value) && value)
                {
                    if (_loadedEditViewModel)
                    {
                        return;
                    }
                    // When the edit is blocked, _showEdit is already true. The "Ok" action sets it
                    // back to false, which keeps the toggle consistent, and leaves
                    // _loadedEditViewModel unset so the next attempt is checked again.
                    if (LicenseManager.IsOfficeLicense && EditFormDataViewModel.IsExamForm(Form))
                    {
                        UserNotification.SendWarning("Office license does not allow the editing of Exam forms", "Office License Restriction",
                            UserNotificationAction.ForAction(() => ShowEdit = false, "Ok"));

                        return;
                    }

                    _loadedEditViewModel = true;
                    var msg = ProgressMessage.Show();
                    // The editor is loaded on the thread pool with the current form and record,
                    // and this call does not wait for it.
                    Task.Run(async () =>
                    {
                        await EditFormDataViewModel.Load(new NewFormDataMessage(Form, FormData));
                    });

                    msg.Hide();
                }
            }
        }

        public RelayCommand SaveCommand => _saveCommand ?? (_saveCommand = new RelayCommand(Save));

        public RelayCommand DeleteCommand => _deleteCommand ?? (_deleteCommand = new RelayCommand(Delete, CanDelete));

        public RelayCommand NewCommand => _newCommand ?? (_newCommand = new RelayCommand(CreateNew));

        /// <summary>
        /// Picks the form type for a new related record. With none it does nothing, with exactly
        /// one it opens that form directly, and with several (for example three) it shows a
        /// selector.
        /// </summary>
        private async void CreateNew()
        {
            var msg = ProgressMessage.Show();
            var formTypes = await Task.Run(async () => await FetchRelatedForms());
            msg.Hide();
            if (formTypes.Count == 0) return;

            if (formTypes.Count == 1)
            {
                var formType = formTypes.First();

                ShowNewFormScreen(formType);
                return;
            }

            var formTypeMsg = new FormTypeSelectorMessage(formTypes) {TypeName = "Related Data"};
            // Subscribed before Show. Selected stays null when the selector closes without a
            // choice, and in that case nothing opens.
            formTypeMsg.Hidden += (sender, args) =>
            {
                if (formTypeMsg.Selected != null)
                {
                    ShowNewFormScreen(formTypeMsg.Selected);
                }
            };
            formTypeMsg.Show();
        }

        /// <summary>
        /// Undoes the shutdown registration and the editor hookup made in OnLoad.
        /// </summary>
        private void OnHidden(object sender, EventArgs e)
        {
            ShuttingDownMessage.Unregister(this);
            EditFormDataViewModel.OnHidden(sender, e);
        }

        private async Task<IList<Form>> FetchRelatedForms()
        {
            return _relatedForms ?? (_relatedForms = await Storage.GetRelatedForms(Form));
        }

        private void ShowNewFormScreen(Form form)
        {
            // The new record starts with the current record prefilled as a search result, so it is
            // created already pointing at this record.
            var msg = new NewFormDataMessage(form) {PrepopulatedFormData = new List<FormDataSearchResult> {FormDataSearchResult.Create(Form, FormData, Storage)}};
            msg.Show();
        }

        private bool CanDelete()
        {
            return true;
        }

        private void Delete()
        {
            // Search results from the relationship search block the delete. Only an empty or null
            // result list reaches the confirmation prompt.
            if (Search.SearchResults?.Count > 0)
            {
                UserNotification.SendWarning(FormDataName + " has related data and cannot be deleted.\nDelete the related data first to delete this record.", FormDataName + " has related data");
            }
            else
            {
                UserNotification.SendWarning("Are you sure you want to permanently delete this " + Form.Name + " record?", "Delete " + FormDataName + "?",
                    UserNotificationAction.ForAction(ConfirmDelete, "Delete"), UserNotificationAction.NoOp("Cancel"));
            }
        }

        /// <summary>
        /// DeleteFormData reports whether the delete finished and, if not, which records still
        /// relate to this one. On success the message is flagged Deleted and the screen is hidden.
        /// </summary>
        private async void ConfirmDelete()
        {
            var msg = ProgressMessage.Show();
            (bool complete, ICollection<FormDataSearchResult> relatedData) relatedDataResult = await Task.Run(async () => await FormDataMultiSelectViewModel.DeleteFormData(FormData, Storage));
            msg.Hide();

            if (relatedDataResult.complete)
            {
                Message.Deleted = true;
                Message?.Hide();
            }
            else
            {
                // For example, one blocking record gives "a Visit (Jan check) relates to this
                // Patient", while four give "4 records relate to this Patient".
                var relatedDataString = relatedDataResult.relatedData?.Count == 1 
                    ? $"a {relatedDataResult.relatedData.First().FormName} ({relatedDataResult.relatedData.First().FormDataName}) relates to this {Form.Name}" 
                    : relatedDataResult.relatedData?.Count + " records relate to this " + Form.Name;

                UserNotification.SendWarning($"Cannot delete '{FormData.Name}' because {relatedDataString}", "Cannot Delete");
            }
        }

        /// <summary>
        /// Steps run in this order: editor validation, then each trait's CanSave, then closing the
        /// editor, showing the spinner and checking for duplicates. The first failure stops the
        /// save with a warning.
        /// </summary>
        private async void Save()
        {
            if (!(EditFormDataViewModel.CanSave()))
            {
                ToastNotification.SendWarning("Failed to save", "Failed to save");
                return;
            }

            foreach (var trait in EditFormDataViewModel.FormTraits)
            {
                if (!trait.CanSave(out var message))
                {
                    UserNotification.SendWarning(message, $"Cannot Save {trait.Trait?.Name}");
                    return;
                }
            }

            ShowEdit = false;

            ShowSpinner();

            var duplicatStatus = await EditFormDataViewModel.CheckIsDuplicateEntry();

            HandleDuplicatStepsDialogs(duplicatStatus);
        }

        /// <summary>
        /// NoDuplicate saves at once with the spinner still showing. Duplicate and Edit hide the
        /// spinner and show a dialog whose confirm callback re-shows it and saves. Any other value
        /// throws.
        /// </summary>
        private void HandleDuplicatStepsDialogs(NewFormDataViewModel.DuplicateEntryStatus duplicatStatus)
        {
            switch (duplicatStatus)
            {
                case NewFormDataViewModel.DuplicateEntryStatus.NoDuplicate:
                    SaveAndLoad();
                    break;
                case NewFormDataViewModel.DuplicateEntryStatus.Duplicate:
                    App.BeginInvokeOnUI(() => { ProgressSpinner.Hide(); });
                    EditFormDataViewModel.ShowDuplicateDialog(ShowSpinnerAndSave);
                    break;
                case NewFormDataViewModel.DuplicateEntryStatus.Edit:
                    App.BeginInvokeOnUI(() => { ProgressSpinner.Hide(); });
                    EditFormDataViewModel.ShowEditDuplicatDialog(ShowSpinnerAndSave);
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        private void ShowSpinnerAndSave()
        {
            ShowSpinner();
            SaveAndLoad();
        }

        private void ShowSpinner()
        {
            // A new spinner is created on each call and stored in ProgressSpinner, so the later
            // Hide calls reach this instance. It is shown on the UI thread.
            ProgressSpinner = new ProgressMessage();
            App.BeginInvokeOnUI(() =>
            {
                ((ScreenChangeMessage)ProgressSpinner).Show();
            });
        }

        /// <summary>
        /// Saves the editor and then reloads this screen from storage on a background task;
        /// DoNotAwait hands the task to the logger.
        /// </summary>
        private void SaveAndLoad()
        {
            Task.Run(async () =>
            {
                try
                {
                    await EditFormDataViewModel.Save();
                    await Load();
                }
                catch (Exception e)
                {
                    // A failure is logged and reported to the user instead of propagating, so the
                    // task still reaches the Hide call below.
                    Logger.Error(e.Message, e);
                    UserNotification.SendError(e.Message, "Failed Complete Edit");
                }

                // Runs after the try/catch, so the spinner is hidden on both success and failure.
                ProgressSpinner.Hide();
            }).DoNotAwait(Logger);
        }

        private void OnShowRelationships()
        {
           ShowRelationships = true;
        }

        private void OnShowDetails()
        {
            ShowDetails = true;
        }

        public override void OnLoad(FormDataMessage message)
        {
            Message = message;
            RaisePropertyChanged(() => FormData);

            var msg = ProgressMessage.Show();

            // Pairs with the Unregister call in OnHidden, which runs when this message's Hidden
            // event fires.
            ShuttingDownMessage.Register(this, EditFormDataViewModel.OnPreviewShutdownAction);
            message.Hidden += OnHidden;

            Task.Run(async () =>
            {
                try
                {
                    
                    await Load();
                }
                catch (Exception e)
                {
                    Logger.Error(e.Message, e);
                    UserNotification.SendError(e.Message, $"Failed to Load {FormDataName}");
                }

                msg.Hide();
            }).DoNotAwait(Logger);
            
        }

        private async Task Load()
        {
            // Must come first: it fills in Form, and the profile and related-forms steps below
            // depend on it.
            await LoadFormData();

            EditFormDataViewModel.FormData = FormData;

            await FormDetails.Load(new FormDataProfileMessage(FormDataSearchResult.Create(Form, FormData, Storage)) {Type = ScreenRequestType.Primary});

            if (ShowRelationships)
            {
                // The relationship search is forced to refresh only while it is visible.
                await Search.InvalidateSearchAsync(force: true);
            }

            // Show the relationships toggle if we actually have related data.
            var relatedData = await FetchRelatedForms();
            // A null or empty list of related forms hides the relationships toggle.
            if (relatedData == null || relatedData.Count == 0)
            {
                CanHaveRelationships = false;
            }
        }

        public bool CanHaveRelationships
        {
            get => _canHaveRelationships;
            set => Set(ref _canHaveRelationships, value);
        }

        public RelayCommand ReportCommand => _reportCommand ?? (_reportCommand = new RelayCommand(ShowGenerateReport));

        /// <summary>
        /// In the relationships view, the report uses the search's current quick filter and
        /// includes all root traits when no visible columns are set. Otherwise it uses the form's
        /// default report. Related data is fetched only in the details view.
        /// </summary>
        private async void ShowGenerateReport()
        {
            ReportGenerationPath reportPath;
            if (ShowRelationships)
            {
                var filter = Search.GetQuickFilter();
                // When the filter has neither a start nor an end date, a fixed start date is
                // filled in and the end is left open.
                if (!filter.Query.StartDate.HasValue && !filter.Query.EndDate.HasValue)
                {
                    // The query is changed on a local and then assigned back to filter.Query.
                    var query = filter.Query;
                    query.StartDate = new DateTimeOffset(2000, 1, 1, 1, 1, 1, TimeSpan.Zero);
                    filter.Query = query;
                }

                reportPath = new ReportGenerationPath(filter, null) {AllRootFormTraits = filter.VisibleColumns == null};
            }
            else
            {
                reportPath = ReportGenerationPath.CreateDefaultReport(Form);
            }

            var formData = FormDataSearchResult.Create(Form, FormData, Storage);
            (Trait, FormDataSearchResult)[] relatedData = null;
            if (ShowDetails)
            {
                var progress = ProgressMessage.Show();
                relatedData = await Task.Run(async () => await FormDataMultiSelectViewModel.GetRelatedData(formData));
                progress.Hide();
            }

            new GenerateQuickReportMessage(new[] {formData}, reportPath) {RelatedData = relatedData}.Show();
        }

        /// <summary>
        /// The form is looked up by FormId only when the record does not carry it. The form, icon
        /// and color notifications fire again at the end, so bindings refresh even when the lookup
        /// was skipped.
        /// </summary>
        public async Task LoadFormData()
        {
            Logger.Debug("Loading form data screen");
            if (FormData.Form == null)
            {
                // We need to preload the Form to give the graphical ProfileView enough information to render correctly.
                FormData.Form = await Storage.LookupAsync<Form>(FormData.FormId);
                RaisePropertyChanged(() => Form);
                RaisePropertyChanged(() => Icon);
                RaisePropertyChanged(() => Color);
            }

            // A record without a name falls back to the default name for its form.
            FormDataName = FormData.Name ?? FormData.GetDefaultFormDataName(Form);

            // Set on every load so the relationship search stays scoped to this record.
            Search.FormDataFilter = FormData;

            RaisePropertyChanged(() => Form);
            RaisePropertyChanged(() => Icon);
            RaisePropertyChanged(() => Color);
        }

        /// <summary>
        /// A result without FormData is declined with false. Otherwise a new screen opens for that
        /// record and true is returned.
        /// </summary>
        public bool OnSearchResultSelected(FormDataSearchResult result)
        {
            if (result.FormData != null)
            {
                new FormDataMessage(result.FormData).Show();
                return true;
            }

            return false;
        }
    }
}
