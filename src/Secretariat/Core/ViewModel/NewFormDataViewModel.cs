/*
 * Drives a screen that creates a new form data record or edits an existing one. OnLoad runs Load
 * on a background task, which takes the edit path or the new path, settles on a concrete form and
 * builds one FormTraitViewModel per non-hidden trait in FinishLoad. SaveCommand first checks
 * stored records for a matching hash and then saves and closes. SaveAndClearCommand saves and
 * reloads a blank record for the same form. Message, FormData and FormTraits are shared by these
 * paths, so Load must set Message and FormData before FinishLoad runs, and Cleanup clears Message
 * and FormTraits when the screen is hidden.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using GalaSoft.MvvmLight.Command;
using LorroMex.Logging;
using Mvvm.Core;
using Mvvm.Core.Notification;
using Mvvm.Core.ViewModel;
using Secretariat.Core.Model;
using Secretariat.Core.Utility;
using Secretariat.Core.ViewModel.Messaging;

namespace Secretariat.Core.ViewModel
{
    /// <summary>
    /// Passes itself as the IFormDataHost to each FormTraitViewModel it creates, and takes trait
    /// selections from menu items through OnItemSelect.
    /// </summary>
    public class NewFormDataViewModel : ScreenViewModel<NewFormDataMessage>, IFormDataHost,
        IMenuItemViewModel<IMenuItem<FormTrait>>
    {
        /// <summary>
        /// FinishLoad writes the resolved form here when there is no Message; otherwise it writes
        /// it to Message.FinalForm, and BaseForm falls back to Message.Form.
        /// </summary>
        private Form _baseForm;
        private ObservableCollection<FormTraitViewModel> _formTraits;
        private bool _isDialog;
        private bool _isEdit;
        private string _name;

        private FormTraitViewModel _selected;
        private bool _showSaveAndNew;

        /// <summary>
        /// Second set of trait view models built by FinishLoad without prepopulated values; it
        /// stays null until FinishLoad reaches that step, and HasUnsavedValues compares against it.
        /// </summary>
        public List<FormTraitViewModel> FormDataWhenLoaded { get; set; }

        /// <summary>
        /// Compares only traits with a non-empty DisplayValue. For example, loaded {A:"1", B:"x"}
        /// against current {A:"1", B:"y"} has equal counts, A matches and B differs, so the result
        /// is true. When the counts are equal, a loaded trait with no current trait of the same
        /// TraitId does not by itself return true.
        /// </summary>
        public bool HasUnsavedValues
        {
            get
            {
                var currentPopulated = FormTraits
                    .Where(t => !string.IsNullOrEmpty(t.TraitData.DisplayValue)).ToList();
                var loadedPopulated = FormDataWhenLoaded
                    ?.Where(t => !string.IsNullOrEmpty(t.TraitData.DisplayValue)).ToList();

                // Before FinishLoad has built the snapshot there is nothing to compare, so the
                // form reports no unsaved values.
                if (loadedPopulated == null)
                {
                    return false;
                }

                if (currentPopulated.Count != loadedPopulated.Count)
                {
                    return true;
                }

                // For each loaded trait, scan the current traits for the same TraitId: equal
                // values stop the scan, and a different value returns true at once.
                foreach (var loaded in loadedPopulated)
                {
                    foreach (var current in currentPopulated)
                    {
                        if (loaded.FormTrait.TraitId != current.FormTrait.TraitId)
                        {
                            continue;
                        }

                        if (loaded.TraitData.DisplayValue ==
                            current.TraitData.DisplayValue)
                        {
                            break;
                        }

                        return true;
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Both save commands are gated by CanSave. FormData starts as a blank record with no Id,
        /// so the first Save inserts it.
        /// </summary>
        public NewFormDataViewModel(IApplication app, IDataStorage storage,
            ICylefenLicenseManager licenseManager, ILogger logger)
        {
            App = app;
            Storage = storage;
            LicenseManager = licenseManager;
            Logger = logger;
            PreviousCommand = new RelayCommand(GoPrevious);
            NextCommand = new RelayCommand(GoNext);
            SaveCommand = new RelayCommand(SaveCommandDuplicatCheck, CanSave);
            FormTraits = new ObservableCollection<FormTraitViewModel>();
            FormData = new FormData();
            SaveAndClearCommand = new RelayCommand(SaveAndClear, CanSave);
            ProfileData = new FormDataProfileLightboxViewModel(App, Storage, Logger);
        }

        /// <summary>
        /// One-based position of the selected trait; InvalidateSelected keeps it at 1 or more.
        /// </summary>
        private int _currentNumber = 1;

        /// <summary>
        /// Stops back navigation at the first trait that changed since load and asks the user.
        /// "Save" runs SaveCommand, so the duplicate check happens first. "Don't Save" hides the
        /// screen, and "Cancel" leaves it open.
        /// </summary>
        public override void OnNavigateBack(BackNavigationArgs args)
        {
            base.OnNavigateBack(args);

            if (FormTraits == null)
            {
                Logger.Warn("Form data screen had no form traits");
                return;
            }

            foreach (var formTrait in FormTraits)
            {
                // A trait whose TraitData is null does not match "== false", so it also triggers
                // the prompt.
                if (formTrait.TraitData?.HasChangesAfterLoad == false)
                {
                    continue;
                }

                args.Handled = true;
                UserNotification.SendWarning(
                    $"Want to save this {FinalForm?.Name ?? BaseForm.Name}?",
                    "Save?",
                    UserNotificationAction.ForCommand(SaveCommand, "Save"),
                    UserNotificationAction.ForAction(
                        () => { Message?.Hide(); }, "Don't Save"),
                    UserNotificationAction.NoOp("Cancel")
                );
                // One prompt is enough, however many traits changed.
                break;
            }
        }

        /// <summary>
        /// Replaced by Load when editing and by SaveAndClear after a successful save.
        /// </summary>
        public FormData FormData { get; internal set; }
        public ICommand NextCommand { get; }
        public IDataStorage Storage { get; }
        public ICylefenLicenseManager LicenseManager { get; }
        public ILogger Logger { get; }

        public NewFormDataMessage Message { get; private set; }

        public Form BaseForm => _baseForm ?? Message?.Form;

        public AppIcon Icon => ReservedForms.GetIcon(FinalForm);

        public string Name
        {
            get { return _name; }
            set { Set(ref _name, value); }
        }

        public string Description => FinalForm?.Description;

        /// <summary>
        /// Set returns false when the reference is unchanged; otherwise the derived trait lists and
        /// ShowHeader are notified too, because they are computed from this collection.
        /// </summary>
        public ObservableCollection<FormTraitViewModel> FormTraits
        {
            get { return _formTraits; }
            protected set
            {
                if (!Set(ref _formTraits, value))
                {
                    return;
                }

                RaisePropertyChanged(nameof(FrozenFormTraits));
                RaisePropertyChanged(nameof(UnfrozenFormTraits));
                RaisePropertyChanged(nameof(VisibleFormTraits));
                RaisePropertyChanged(nameof(ShowHeader));
            }
        }

        /// <summary>
        /// Visible traits whose display-frozen metadata is exactly true; UnfrozenFormTraits takes
        /// the rest (false or null), so the two split VisibleFormTraits between them.
        /// </summary>
        public IEnumerable<FormTraitViewModel> FrozenFormTraits =>
            FormTraits?.Where(t =>
                t.IsVisible && ReservedMetaData.GetDisplayFrozen(t.FormTrait) == true);

        public IEnumerable<FormTraitViewModel> UnfrozenFormTraits =>
            FormTraits?.Where(t =>
                t.IsVisible && (ReservedMetaData.GetDisplayFrozen(t.FormTrait) != true));

        public IEnumerable<FormTraitViewModel> VisibleFormTraits =>
            FormTraits?.Where(t => t.IsVisible);

        public string Color => FinalForm?.Color;

        public FormTraitViewModel Selected
        {
            get { return _selected; }
            set { Set(ref _selected, value); }
        }

        public ICommand PreviousCommand { get; }

        public RelayCommand SaveCommand { get; }

        public int CurrentNumber
        {
            get { return _currentNumber; }
            set { Set(ref _currentNumber, value); }
        }

        public RelayCommand SaveAndClearCommand { get; }

        public bool IsDialog
        {
            get { return _isDialog; }
            set { Set(ref _isDialog, value); }
        }

        public bool ShowSaveAndNew
        {
            get { return _showSaveAndNew; }
            set { Set(ref _showSaveAndNew, value); }
        }

        public bool IsEdit
        {
            get { return _isEdit; }
            set { Set(ref _isEdit, value); }
        }

        public IApplication App { get; }

        /// <summary>
        /// Reached from SaveAndClearCommand, which goes straight to Save without
        /// CheckIsDuplicateEntry. Validation runs on the calling thread so the warning appears
        /// before any progress message, and the save and reload run on a background task.
        /// </summary>
        private void SaveAndClear()
        {
            if (!Validate())
            {
                return;
            }

            var msg = ProgressMessage.Show();

            Task.Run(async () =>
            {
                try
                {
                    var saved = await Save();
                    // Save returns false when validation fails, and the entered values are then
                    // left in place.
                    if (saved is false)
                    {
                        return;
                    }

                    // A fresh FormData makes the next Save insert a new record instead of updating the
                    // one just saved. FinishLoad then rebuilds the traits against it.
                    FormData = new FormData();

                    // Reloads traits for the same resolved form. FinishLoad's UI block keeps the
                    // previous Selected if it is editable and otherwise advances with GoNext.
                    await FinishLoad(FinalForm);
                }
                catch (Exception e)
                {
                    Logger.Error(e.Message, e);
                    UserNotification.SendError(e.Message, "Failed to save");
                }
                finally
                {
                    msg.Hide();
                }
            });
        }


        /// <summary>
        /// Builds a new list on each read, and returns null when FormTraits is null.
        /// </summary>
        IList<ITraitDataHost> IFormDataHost.FormTraits =>
            FormTraits?.Cast<ITraitDataHost>().ToList();

        /// <summary>
        /// Message.FinalForm is set in FinishLoad once the concrete form is known; until then this
        /// is BaseForm.
        /// </summary>
        public Form FinalForm => Message?.FinalForm ?? BaseForm;

        public FormDataProfileLightboxViewModel ProfileData { get; }

        private RelayCommand _showProfileCommand;

        public RelayCommand ShowProfileCommand =>
            _showProfileCommand ?? (_showProfileCommand =
                new RelayCommand(ShowProfile));

        private string _header;

        public string Header
        {
            get { return _header; }
            set
            {
                if (Set(ref _header, value))
                {
                    RaisePropertyChanged(nameof(ShowHeader));
                }
            }
        }

        private bool? _showHeader;

        /// <summary>
        /// A value set explicitly overrides the computed one; setting null returns to the computed
        /// value.
        /// </summary>
        public bool ShowHeader
        {
            get
            {
                if (_showHeader != null)
                {
                    return _showHeader.Value;
                }

                // The header shows when there is header text, a profile summary or a frozen trait,
                // or whenever CanSave passes.
                return string.IsNullOrEmpty(Header) == false ||
                       ProfileData.HasProfileSummary ||
                       FrozenFormTraits?.Any() == true ||
                       CanSave();
            }
            set { Set(ref _showHeader, value); }
        }

        private RelayCommand _cancelCommand;

        public RelayCommand CancelCommand =>
            _cancelCommand ?? (_cancelCommand =
                new RelayCommand(Cancel, CanCancel));

        private bool _showCancel;

        public bool ShowCancel
        {
            get { return _showCancel; }
            set { Set(ref _showCancel, value); }
        }

        /// <summary>
        /// Unlike OnNavigateBack, a trait with null TraitData counts here as unchanged.
        /// </summary>
        public bool HasChanges
        {
            get
            {
                foreach (var t in FormTraits)
                {
                    if (t.TraitData?.HasChangesAfterLoad ?? false)
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Set to true at the start of GoPrevious and back to false after SelectIndex has run the
        /// trait's SelectedCommand.
        /// </summary>
        public bool NavigatingPrevious { get; protected set; }

        private void Cancel()
        {
            Message.Hide();
        }

        private bool CanCancel() => Message != null;

        private void ShowProfile()
        {
            var nav = new FormDataProfileMessage(ProfileData);
            nav.Show();
        }

        /// <summary>
        /// Callers include FinishLoad, which runs on background tasks, so the command and property
        /// refreshes are queued onto the UI thread.
        /// </summary>
        public void Invalidate()
        {
            App.BeginInvokeOnUI(() =>
            {
                SaveCommand.RaiseCanExecuteChanged();
                SaveAndClearCommand.RaiseCanExecuteChanged();
                RaisePropertyChanged(nameof(Color));
                RaisePropertyChanged(nameof(Name));
                RaisePropertyChanged(nameof(ShowHeader));
            });
        }

        public void OnItemSelect(
            IMenuItem<FormTrait>
                selected)
        {
            InvalidateSelected(selected);
        }


        /// <summary>
        /// The casts to object make the comparison a reference check. The cast to
        /// FormTraitViewModel throws if the menu item is of another type. IndexOf returns -1 for an
        /// item not in FormTraits, and Math.Max turns that into 1; the third trait (index 2) gives
        /// 3.
        /// </summary>
        private void InvalidateSelected(
            IMenuItem<FormTrait> selected)
        {
            if (selected == null)
            {
                return;
            }

            foreach (var model in FormTraits)
            {
                if ((object) model != (object) selected)
                {
                    model.IsSelected = false;
                }
            }

            Selected = (FormTraitViewModel) selected;
            Selected.IsSelected = true;
            CurrentNumber =
                Math.Max(1, FormTraits.IndexOf(Selected) + 1);
        }


        /// <summary>
        /// Checks only that the screen was opened through a message or for editing and that traits
        /// are loaded; per-trait content is checked later by Validate.
        /// </summary>
        public bool CanSave()
        {
            if (Message == null && IsEdit is false)
            {
                return false;
            }

            if (FormTraits == null)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Handler for SaveCommand. Every known status ends in SaveAndClose, either directly or
        /// through the "Yes"/"Ok" action of a warning dialog.
        /// </summary>
        private async void SaveCommandDuplicatCheck()
        {
            switch (await CheckIsDuplicateEntry())
            {
                case DuplicateEntryStatus.NoDuplicate:
                    SaveAndClose();
                    break;
                case DuplicateEntryStatus.Duplicate:
                    ShowDuplicateDialog(SaveAndClose);
                    break;
                case DuplicateEntryStatus.Edit:
                    ShowEditDuplicatDialog(SaveAndClose);
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Hashes the populated traits for the duplicate lookup. Select is lazy, so CommitSaveData
        /// runs for each trait as the sequence is enumerated, not when HashTraits is called.
        /// </summary>
        private string HashTraits() =>
            ReservedFormTrait.GenerateFormDataHash(FormTraits
                .Where(t => !string.IsNullOrEmpty(t.TraitData.DisplayValue)).Select(t =>
                {
                    t.TraitData.CommitSaveData();
                    return (t.FormTrait, t.TraitData.TraitData);
                }), Storage, FinalForm.Name);


        public enum DuplicateEntryStatus
        {
            NoDuplicate,
            Duplicate,
            Edit
        }

        /// <summary>
        /// Looks up stored records whose hash equals the current values. When not editing, any
        /// match is reported as Duplicate.
        /// </summary>
        public async Task<DuplicateEntryStatus> CheckIsDuplicateEntry()
        {
            var matches = (await Storage.FindMatchingFormData(HashTraits()))
                .ToList();

            if (!matches.Any())
                return DuplicateEntryStatus.NoDuplicate;

            // When editing, the stored record itself may match its own hash, so it is left out.
            // Any other match means the edit collides with another record.
            if (IsEdit)
            {
                // Editing record 7: matches {7} give NoDuplicate, and matches {7, 9} give Edit.
                if (matches.Any(m => m.Id != FormData.Id))
                {
                    return DuplicateEntryStatus.Edit;
                }

                return DuplicateEntryStatus.NoDuplicate;
            }

            return DuplicateEntryStatus.Duplicate;
        }

        public void ShowEditDuplicatDialog(Action saveAction)
            => UserNotification.SendWarning(
                "Your edits may create a duplicate item.",
                "Possible Duplicate Found",
                UserNotificationAction.ForAction(saveAction, "Ok"));

        /// <summary>
        /// "No" does nothing, so the screen stays open with its values.
        /// </summary>
        public void ShowDuplicateDialog(Action saveAction)
        {
            UserNotification.SendWarning(
                "You already have a record with similar data. Do you want to create a duplicate?",
                "Duplicate Entry Found",
                UserNotificationAction.ForAction(saveAction, "Yes"),
                UserNotificationAction.ForAction(() => { }, "No"));
        }


        /// <summary>
        /// Validates here and again inside Save. Cleanup runs after any save attempt that does not
        /// throw, which clears Message and FormTraits.
        /// </summary>
        private void SaveAndClose()
        {
            if (!Validate())
            {
                return;
            }

            var msg = ProgressMessage.Show();

            Task.Run(async () =>
            {
                try
                {
                    var saved = await Save();
                    if (saved)
                    {
                        Message?.Hide();
                    }
                    else
                    {
                        ToastNotification.SendSuccess("Saved", "Saved");
                    }

                    Cleanup();
                }
                catch (Exception e)
                {
                    Logger.Error(e.Message, e);
                    UserNotification.SendError(e.Message, "Failed to save");
                }
                finally
                {
                    msg.Hide();
                }
            });
        }

        /// <summary>
        /// Returns false only when validation fails; storage errors propagate to the caller's
        /// catch. The record is written before the traits, and written again afterwards with the
        /// hash and name that depend on the saved trait values.
        /// </summary>
        internal async Task<bool> Save()
        {
            if (!Validate())
            {
                return false;
            }

            // Created on first save so that the summary dictionary has somewhere to go.
            if (FormData.MetaData == null)
            {
                FormData.MetaData = new MetaData();
            }

            var summaryDict = BuildSummaryDictionary(FormTraits);

            ReservedMetaData.AddFormDataSummaryDictionary(FormData.MetaData,
                summaryDict);

            var newName = GetFormDataName(this);
            FormData.Name = newName;

            Logger.Info(
                $"Saving new {FinalForm.Name} form data: {newName}"
            );

            // A null Id means the record was never stored: it is initialized, bound to the
            // resolved form and inserted. A stored record only gets its LocalUpdated stamp before
            // the update.
            if (FormData.Id == null)
            {
                FormData.InitializeNew();
                FormData.Form = FinalForm;
                FormData.FormId = FinalForm.Id;

                await Storage.Insert(FormData);
            }
            else
            {
                FormData.LocalUpdated = DateTimeOffset.Now;
                await Storage.Update(FormData);
            }

            foreach (var trait in FormTraits)
            {
                await trait.Save();
            }

            // Computed after every trait has saved, so no CommitSaveData call is made here, unlike
            // HashTraits.
            FormData.Hash = ReservedFormTrait.GenerateFormDataHash(FormTraits
                .Where(t => !string.IsNullOrEmpty(t.TraitData.DisplayValue)).Select(t =>
                    (t.FormTrait, t.TraitData.TraitData)), Storage, FinalForm.Name);

            // The name is taken again from the saved trait values and stored with the hash by the
            // second Update.
            newName = GetFormDataName(this);
            FormData.Name = newName;
            await Storage.Update(FormData);

            if (Message != null)
            {
                Message.FormDataResult = FormData;
                // Hands back only trait data that has a display value, exists in storage and is
                // linked to a form data record.
                Message.TraitData = FormTraits
                    .Where(t => t.TraitData.DisplayValue != null &&
                                t.TraitData.ExistsInDatabase &&
                                t.TraitData.TraitData.FormDataId != null)
                    .Select(t => t.TraitData.TraitData).ToList();
                Message.Saved = true;
            }

            return true;
        }

        /// <summary>
        /// Stops at the first trait that cannot save and shows its reason with the trait name, so
        /// later traits are not checked. An empty trait list passes.
        /// </summary>
        private bool Validate()
        {
            foreach (var trait in FormTraits)
            {
                if (trait.CanSave(out var cantSaveReason))
                {
                    continue;
                }

                UserNotification.SendWarning(cantSaveReason,
                    "Unable to save " +
                    ReservedFormTrait.GetTraitName(trait.FormTrait));

                return false;
            }

            return true;
        }

        public static string GetFormDataName(IFormDataHost host)
        {
            return host.FormTraits.Select(t => t.TraitData).GetFormDataName();
        }

        /// <summary>
        /// Keys are trait Text values, and the first trait with a given Text wins. Traits with no
        /// FormTrait, not marked as summary items, or with an empty DisplayValue are skipped. For
        /// example, Name="Ann" (summary) and Age="" (summary) give {"Name":"Ann"}.
        /// </summary>
        public static Dictionary<string, string> BuildSummaryDictionary(
            ObservableCollection<FormTraitViewModel> formTraits)
        {
            var ret = new Dictionary<string, string>();
            bool hasDateValue = false;
            foreach (var formTrait in formTraits)
            {
                if (formTrait.FormTrait == null ||
                    !formTrait.FormTrait.IsSummaryItem ||
                    string.IsNullOrEmpty(formTrait.TraitData.DisplayValue))
                {
                    continue;
                }

                if (!ret.ContainsKey(formTrait.Text))
                {
                    ret.Add(formTrait.Text,
                        formTrait.TraitData.DisplayValue ?? string.Empty);
                }

                // The date flag is read from the trait's form metadata first, then from its form
                // data metadata. It is checked even for a trait whose Text key was already
                // present.
                var showDate = formTrait.Form != null &&
                               ReservedMetaData.IsDateInSummary(formTrait.Form.MetaData);

                if (showDate == false)
                {
                    showDate = formTrait.FormData != null &&
                               ReservedMetaData.IsDateInSummary(formTrait.FormData.MetaData);
                }

                if (showDate == false)
                {
                    continue;
                }

                hasDateValue = true;
            }

            // Any included trait with the date flag adds one "LocalUpdated" entry holding today's
            // short date in the current culture.
            if (hasDateValue && !ret.ContainsKey("LocalUpdated"))
            {
                ret.Add("LocalUpdated",
                    DateTime.Now.ToString("d"));
            }

            return ret;
        }

        /// <summary>
        /// Moves to the next editable, visible trait. With five traits, selected at index 1, index
        /// 2 not editable and index 3 usable, it selects 3. From the last trait it does not move.
        /// Past the end the search wraps to 0, and if it comes back to where it started it stays on
        /// the current trait. A null Selected gives IndexOf -1, so the search starts at 0.
        /// </summary>
        private void GoNext()
        {
            int index = FormTraits.IndexOf(Selected);
            if (index + 1 >= FormTraits.Count)
            {
                Logger.Debug("Auto advance has reached the last trait in the form");
                return;
            }

            index++;
            var savedIndex = index;
            while (FormTraits[index].TraitData?.IsEditable == false ||
                   !FormTraits[index].IsVisible)
            {
                index++;
                if (index >= FormTraits.Count)
                {
                    index = 0;
                }

                if (index == savedIndex)
                {
                    index = FormTraits.IndexOf(Selected);
                    break;
                }
            }

            SelectIndex(index);
        }

        /// <summary>
        /// Selection goes through the trait's own SelectedCommand. Out-of-range indexes such as -1
        /// are ignored.
        /// </summary>
        private void SelectIndex(int index)
        {
            if (index < 0 || index >= FormTraits.Count)
            {
                return;
            }

            FormTraits[index].SelectedCommand.Execute(null);
        }

        /// <summary>
        /// Searches backwards without wrapping. From index 3, with 2 hidden and 1 editable, it
        /// selects 1. If no earlier trait qualifies, it falls back to the current index.
        /// </summary>
        private void GoPrevious()
        {
            NavigatingPrevious = true;
            var index = FormTraits.IndexOf(Selected);
            index--;
            if (index < 0)
            {
                return;
            }

            while (FormTraits[index].TraitData?.IsEditable == false ||
                   !FormTraits[index].IsVisible)
            {
                index--;
                if (index < 0)
                {
                    index = FormTraits.IndexOf(Selected);
                    break;
                }
            }

            SelectIndex(index);

            NavigatingPrevious = false;
        }

        public void OnPreviewShutdownAction(ShuttingDownMessage shuttingDownMessage)
        {
            // Shutdown is blocked for as long as HasUnsavedValues is true; OnHidden removes this
            // registration.
            shuttingDownMessage.PreventShutDown = HasUnsavedValues;
        }

        /// <summary>
        /// Called when the screen is loaded or asked to show from hide.
        /// </summary>
        public override void OnLoad(NewFormDataMessage message)
        {
            // Registered before loading so that shutdown is checked for the whole time the screen
            // is shown.
            ShuttingDownMessage.Register(this, OnPreviewShutdownAction);

            var msg = ProgressMessage.Show();

            Task.Run(async () =>
            {
                try
                {
                    await Load(message);
                }
                catch (Exception e)
                {
                    Logger.Error(e.Message, e);
                    UserNotification.SendError(e.Message, "Load Failed");
                }
                finally
                {
                    msg.Hide();
                }
            });
        }

        /// <summary>
        /// Message must be set before the new or edit path runs, because FinishLoad writes the
        /// resolved form to it. The Hidden handler is attached so that hiding the screen triggers
        /// OnHidden and Cleanup.
        /// </summary>
        public async Task Load(NewFormDataMessage message)
        {
            // Checked before anything else so that a blocked Exam form is hidden without any state
            // being set.
            if (LicenseManager.IsOfficeLicense && IsExamForm(message.Form))
            {
                message.Hide();
                UserNotification.SendWarning(
                    "Office license does not allow the creation of Exam forms",
                    "Office License Restriction");
                return;
            }

            if (message.Type == ScreenRequestType.Modal)
            {
                ShowCancel = true;
            }

            Message = message;

            message.Hidden += OnHidden;
            // A null PrepopulatedFormData makes the comparison false, so "save and new" stays
            // shown; one or more entries hide it.
            ShowSaveAndNew = !(Message.PrepopulatedFormData?.Count > 0);

            IsDialog = Message.Type == ScreenRequestType.Modal;
            RaisePropertyChanged(() => Icon);

            // Editing works on the record passed in as FormDataResult, so Save updates it in place
            // rather than inserting.
            if (message.IsEdit)
            {
                ShowSaveAndNew = false;
                IsEdit = true;
                FormData = message.FormDataResult;

                if(FormData == null)
                    throw new InvalidOperationException("FormData cannot be null if this view model is to be used for editing");

                // Provisional name; FinishLoad sets it again from FormData.Name or the form name
                // and creation time.
                Name = "Edit " + (FormData.Name ?? FormData.Form.Name);
                Logger.Debug("Loading form data edit screen");
                await FinishLoad(message.FinalForm ?? message.Form);
            }
            else
            {
                IsEdit = false;
                await LoadNewFormData(message);
            }
        }

        /// <summary>
        /// Determines if the provided form is a descendent of exam, or IS the exam form
        /// </summary>
        /// <param name="form"></param>
        /// <returns></returns>
        public bool IsExamForm(Form form)
        {
            // A null form is never treated as an Exam form.
            if (form == null)
            {
                return false;
            }

            if (form.ReservedName == ReservedForms.IxriVan.Exam.ReservedName)
            {
                return true;
            }

            // Storage.IsDescendent runs on a thread-pool task, and the caller blocks on Result
            // until it returns.
            return Task.Run(() =>
            {
                if (Storage.IsDescendent(form,
                    ReservedForms.IxriVan.Exam.Id))
                {
                    return true;
                }

                return false;
            }).Result;
        }

        /// <summary>
        /// The shutdown registration is always removed. Detaching and Cleanup happen only when the
        /// sender is a ScreenChangeMessage.
        /// </summary>
        public void OnHidden(object sender, EventArgs e)
        {
            Logger.Debug($"Hiding '{Name}' form data view model ");
            ShuttingDownMessage.Unregister(this);
            if (sender is ScreenChangeMessage message)
            { message.Hidden -= OnHidden;
            Cleanup();}
        }

        /// <summary>
        /// A reshow keeps the traits already loaded and only reapplies the current selection; any
        /// other call resolves and loads the form again.
        /// </summary>
        private async Task LoadNewFormData(NewFormDataMessage message)
        {
            Name = "New " + BaseForm?.Name;

            if (message.IsReshow)
            {
                Logger.Debug($"Re-showing {Name} form data screen");
                if (Selected != null)
                {
                    InvalidateSelected(Selected);
                }
            }
            else
            {
                Logger.Debug($"Loading {BaseForm?.Name} form");
                await LoadForm();
            }

            RaisePropertyChanged(() => Color);
        }

        /// <summary>
        /// Resolves which concrete form to fill in. With no children, the base form itself is
        /// looked up by Id. With one child, one more level is checked: no grandchildren uses the
        /// child, and one grandchild uses that grandchild. Any other shape opens a selector.
        /// </summary>
        private async Task LoadForm()
        {
            ICollection<Form> childForms;

            if (BaseForm == null)
            {
                childForms = (await Storage.GetRootForms()).ToList();
            }
            else
            {
                childForms = await Storage.GetChildForms(BaseForm);
            }

            Form childForm = null;

            if (childForms.Count == 0)
            {
                childForm = await Storage.LookupAsync<Form>(BaseForm?.Id);
            }
            else if (childForms.Count == 1)
            {
                var f = childForms.First();

                // childForms now holds the grandchildren, so if BaseForm has the single child X
                // and X has children [Y, Z], the selector offers Y and Z.
                childForms = await Storage.GetChildForms(f);
                if (childForms == null || childForms.Count == 0)
                {
                    childForm = f;
                }
                else if (childForms.Count == 1)
                {
                    childForm = childForms.First();
                }
            }

            if (childForm == null)
            {
                var msg = new FormTypeSelectorMessage(childForms)
                {
                    TypeName = BaseForm?.Name
                };

                // Closing the selector without a choice closes this screen and cleans up; a choice
                // is loaded on a background task behind a progress message.
                msg.Hidden += delegate
                {
                    if (msg.Selected == null)
                    {
                        Message?.Hide();
                        Cleanup();
                        return;
                    }

                    var progress = ProgressMessage.Show();

                    Task.Run(async () =>
                    {
                        try
                        {
                            await FinishLoad(msg.Selected);
                        }
                        catch (Exception e)
                        {
                            Logger.Error(e.Message, e);
                            UserNotification.SendError(e.Message, "Load Failed");
                            throw;
                        }
                        finally
                        {
                            progress.Hide();
                        }
                    });
                };

                App.BeginInvokeOnUI(() => { msg.Show(); });

                return;
            }

            await FinishLoad(childForm);
        }

        /// <summary>
        /// Sets the screen name, records the resolved form, binds FormData to it and builds the
        /// sorted trait view models. It then replaces FormTraits and picks the first selection on
        /// the UI thread. Finally it builds the unprepopulated snapshot that HasUnsavedValues
        /// compares against.
        /// </summary>
        internal async Task FinishLoad(Form childForm)
        {
            if (IsEdit)
            {
                const string editPrefix = "Edit ";

                if (FormData.Name != null)
                {
                    Name = editPrefix + FormData.Name;
                }
                else
                {
                    // "g" gives the general short date and time, so an unnamed edit reads like
                    // "Edit <form> <date time>".
                    Name = editPrefix + childForm.Name + " " +
                           FormData.LocalCreated?.ToString("g");
                }
            }
            else
            {
                Name = "New " + childForm.Name;
            }

            if (Message != null)
            {
                Message.FinalForm = childForm;
            }
            else
            {
                _baseForm = childForm;
            }

            FormData.Form = childForm;
            FormData.FormId = childForm.Id;
            var formTraitViewModels = await GetFormTraitViewModels(childForm);
            formTraitViewModels.Sort((m1, m2) =>
                ReservedFormTrait.CompareTo(m1.FormTrait, m2.FormTrait));

            App.BeginInvokeOnUI(delegate
            {
                FormTraits = new ObservableCollection<FormTraitViewModel>(
                    formTraitViewModels);

                // After SaveAndClear the previous Selected survives the reload; if that trait is
                // not editable, selection moves on with GoNext.
                if (Selected != null)
                {
                    if (Selected.TraitData?.IsEditable == false)
                    {
                        GoNext();
                    }
                }

                RaisePropertyChanged(() => Color);
                Invalidate();

                // When editing, the first frozen trait takes the initial selection if one exists.
                if (IsEdit && FrozenFormTraits.Any())
                {
                    FrozenFormTraits.FirstOrDefault()?.SelectedCommand.Execute(null);
                    return;
                }

                // When editing, this selects the first visible, editable, unfrozen, non-computed
                // trait or the first empty one. When creating, the first clause needs IsEdit, so
                // it selects the first trait with an empty DisplayValue.
                formTraitViewModels.FirstOrDefault(f =>
                    (f.IsVisible && f.TraitData?.IsEditable == true &&
                     ReservedMetaData.GetDisplayFrozen(f.FormTrait) != true &&
                     !f.TraitData.AutoComputed && IsEdit) ||
                    string.IsNullOrEmpty(f.TraitData?.DisplayValue))
                    ?.SelectedCommand.Execute(null);
            });

            // A separate set of view models, so values filled in by LoadPrepopulatedData appear in
            // the current traits but not in this snapshot.
            FormDataWhenLoaded = await GetFormTraitViewModels(childForm, false);

            Logger.Info(
                $"Loaded {Name} screen with {formTraitViewModels.Count} traits");

            RaisePropertyChanged(nameof(Icon));
            RaisePropertyChanged(nameof(Color));
            RaisePropertyChanged(nameof(Description));
            RaisePropertyChanged(nameof(FinalForm));
        }

        /// <summary>
        /// Skips hidden traits. In edit mode it loads existing trait data once and passes each view
        /// model its matching entry. HasChangesAfterLoad is reset after loading and prepopulation,
        /// so those starting values do not count as user changes in HasChanges or OnNavigateBack.
        /// </summary>
        private async Task<List<FormTraitViewModel>> GetFormTraitViewModels(Form form, bool loadPrepopulated = true)
        {
            var traits = await Storage.GetFormTraits(form);
            var ret = new List<FormTraitViewModel>();

            if (FormData.Form == null)
            {
                FormData.Form = form;
                FormData.FormId = form.Id;
            }

            ICollection<TraitData> existingData = null;

            if (IsEdit)
            {
                existingData = await Storage.GetTraitData(FormData);
            }

            foreach (var trait in traits)
            {
                if (trait.Hidden)
                {
                    Logger.Debug("Skipping hidden form trait " + trait.Id);
                    continue;
                }

                var vm = new FormTraitViewModel(trait, FormData, Storage, Logger, this);

                ret.Add(vm);
                // Passing existingData by ref lets GetExistingTraitData fetch it and keep it when
                // the earlier read returned null.
                await vm.Load(true, IsEdit ? GetExistingTraitData(trait, ref existingData) : null);

                if (loadPrepopulated)
                {
                    await LoadPrepopulatedData(form, vm, FormData);
                }

                vm.TraitData.HasChangesAfterLoad = false;
            }

            return ret;
        }

        /// <summary>
        /// The prepopulated name goes into the first empty string trait whose Name contains the
        /// name resource, and clearing it afterwards keeps other traits from receiving it. A
        /// form-data trait takes a prepopulated record whose form equals or descends from the
        /// trait's form, and is then hidden.
        /// </summary>
        private async Task LoadPrepopulatedData(Form form, FormTraitViewModel vm, FormData formData)
        {
            if(Message?.PrepopulatedName != null)
            {
                var name = Message.PrepopulatedName;
                if (!string.IsNullOrEmpty(vm.Trait?.Name) && vm.Trait.Name.Contains(ReservedTraits.NameResource) &&
                    vm.TraitData.DisplayValue == null && vm.Trait.DataType == DataType.String)
                {
                    vm.TraitData.DisplayValue = name;
                    Message.PrepopulatedName = null;
                }
            }

            if (Message?.PrepopulatedFormData != null &&
                vm.TraitData is FormDataTraitDataViewModel formDataTrait)
            {
                var match = Message.PrepopulatedFormData.FirstOrDefault(f =>
                    IsMatchingFormData(f.FormData, formDataTrait));

                if (match != null)
                {
                    formDataTrait.SetSelected(match.FormData);

                    vm.IsVisible = false;

                    // The first matched record loads the profile and sets the header. Later
                    // matches only log, because the profile is already loading or loaded.
                    if(!ProfileData.Loading && !ProfileData.Loaded)
                    {
                        await ProfileData.Load(new FormDataProfileMessage(match));

                        if (ReservedMetaData.IsDateInSummary(form))
                        {
                            // "M" is month and day: when editing it uses the last update or else
                            // the creation time of the record, and otherwise today's date.
                            var dateSuffix = IsEdit ? ": " + 
                                (formData.LocalUpdated?.ToString("M") ??
                                 formData.LocalCreated?.ToString("M"))
                                : ": " + DateTime.Now.ToString("M");
                            Header = match.FormDataName + dateSuffix;
                        }
                        else
                        {
                            Header = match.FormDataName + " - " + FinalForm.Name;
                        }
                    }
                    else
                    {
                        Logger.Warn($"Currently only 1 prepopulated form data summary is visible. Receved: {Message.PrepopulatedFormData.Count} current: {match.FormDataName}");
                    }
                }
            }

            // Runs for every trait, but once Header is set the later calls leave it alone.
            if(Header == null)
            {
                if (Message?.PrepopulatedFormData?.Count == 1)
                {
                    var match = Message.PrepopulatedFormData.First();
                    Header = match.FormDataName + " - " + FinalForm.Name;
                }
                else if(IsDialog && !IsEdit)
                {
                    Header = "Add " + FinalForm.Name;
                }
            }
        }

        private bool IsMatchingFormData(FormData formData, FormDataTraitDataViewModel formDataTrait)
        {
            // Matches when the record's form is the trait's form or descends from it.
            if (formData.FormId == formDataTrait.FormId)
            {
                return true;
            }

            return Storage.IsDescendent(formData, formDataTrait.FormId);
        }

        /// <summary>
        /// Fetches trait data synchronously when none was passed in. It returns the first entry for
        /// this TraitId whose IsFirst is null or true, and skips entries marked false while it
        /// keeps searching.
        /// </summary>
        private TraitData GetExistingTraitData(FormTrait trait, ref ICollection<TraitData> existingData)
        {
            if(existingData == null)
            {
                var task = Storage.GetTraitData(FormData);
                task.Wait();
                existingData = task.Result;
            }
            if (existingData == null)
            {
                Logger.Warn("No existing trait data found for form data");
                return null;
            }

            foreach (var data in existingData)
            {
                if (data.TraitId == trait.TraitId)
                {
                    if (data.IsFirst == null || data.IsFirst == true)
                    {
                        return data;
                    }
                    Logger.Debug("Existing data is not the first, so will not be used as a match");
                }
            }

            Logger.Info($"No existing data found for " + (trait.Trait?.Name ?? trait.TraitId));
            return null;
        }

        /// <summary>
        /// Message is cleared and each trait cleaned up before FormTraits is set to null, which
        /// also makes CanSave false unless IsEdit is set.
        /// </summary>
        public override void Cleanup()
        {
            Logger.Debug($"Cleaning up new {Name} form data view model ");
            base.Cleanup();
            Message = null;
 
            if (FormTraits != null)
            {
                foreach (var trait in FormTraits)
                {
                    trait.Cleanup();
                }
            }

            FormTraits = null;
        }
    }
}
