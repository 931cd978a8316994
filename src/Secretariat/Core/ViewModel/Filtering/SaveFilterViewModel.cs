/*
 * Dialog logic for naming, renaming and deleting a saved quick filter, stored as a setting under
 * "Filter" with the filter name as its secondary key. OnLoad must run first, because every command
 * reads the SaveFilterMessage it stores; a non-null OriginalFilterName switches to rename mode and
 * shows delete. Save checks for a name clash, asks before overwriting, then ConfirmSave either
 * renames the existing setting or stores the message's QuickFilter. Results go back through the
 * message: SavedFilterName after a save, InvalidateFilters after a rename or delete, and the
 * dialog closes by hiding the message.
 */
using System.Linq;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Command;
using LorroMex.Logging;
using Mvvm.Core.Notification;
using Mvvm.Core.ViewModel;
using Secretariat.Core.Model;
using Secretariat.Shared.Model;

namespace Secretariat.Core.ViewModel.Filtering
{
    public class SaveFilterViewModel : ScreenViewModel<SaveFilterMessage>
    {
        private RelayCommand _closeCommand;
        private string _filterName;
        private RelayCommand _saveCommand;
        private bool _showDelete;
        private RelayCommand _deleteCommand;

        public SaveFilterViewModel(IDataStorage storage, ILogger logger)
        {
            Storage = storage;
            Logger = logger;
        }

        public IDataStorage Storage { get; }
        public ILogger Logger { get; }

        public override void OnLoad(SaveFilterMessage message)
        {
            this.Message = message;
            if (Message.OriginalFilterName != null)
            {
                this.FilterName = Message.OriginalFilterName;
                ShowDelete = true;
            }
            // A default name is built only for a query with exactly one form filter and no name
            // yet, e.g. form "Orders" gives "Orders Filter"; a null FormFilters array skips this.
            if (Message.QuickFilter.Query.FormFilters?.Length == 1)
            {
                if (string.IsNullOrEmpty(FilterName))
                {
                    this.FilterName = $"{Message.QuickFilter.Query.FormFilters[0].Name} Filter";
                }
                RaisePropertyChanged("Message");
            }
        }

        public SaveFilterMessage Message { get; private set; }

        public RelayCommand CloseCommand => _closeCommand ?? (_closeCommand = new RelayCommand(Close));

        public string FilterName
        {
            get => _filterName;
            set
            {
                if (Set(ref this._filterName, value))
                {
                    // Re-evaluates CanSave so saving tracks blank names; the null check covers
                    // edits made before SaveCommand is first read.
                    _saveCommand?.RaiseCanExecuteChanged();
                }
            }
        }

        public RelayCommand SaveCommand => _saveCommand ?? (_saveCommand = new RelayCommand(Save, CanSave));

        public bool ShowDelete
        {
            get => _showDelete;
            set => Set(ref this._showDelete, value);
        }

        public RelayCommand DeleteCommand => _deleteCommand ?? (_deleteCommand = new RelayCommand(Delete, CanDelete));

        private bool CanDelete()
        {
            // Delete is offered only in rename mode; a message not yet loaded also disables it.
            return Message?.OriginalFilterName != null;
        }

        private void Delete()
        {
            // Deletion happens only through the Delete action of this warning; Cancel does
            // nothing.
            UserNotification.SendWarning("Are you sure you want to delete this quick filter?", $"Delete {Message.OriginalFilterName}", 
                UserNotificationAction.ForAction(ConfirmDelete, "Delete"), 
                UserNotificationAction.NoOp("Cancel"));
        }

        private void ConfirmDelete()
        {
            Task.Run(async () =>
            {
                // Runs on the thread pool; the dialog is hidden whether or not the filter was
                // found, and only a successful delete sets InvalidateFilters.
                var matching = await Storage.GetSettingAsync<QuickFilter>("Filter", Message.OriginalFilterName);
                if (matching != null)
                {
                    await Storage.Delete(matching.GetNonGeneric());
                    Message.InvalidateFilters = true;
                }
                else
                {
                    ToastNotification.SendError("Failed to delete filter", "Delete Failed");
                    Logger.Error($"Failed to find filter '{Message.OriginalFilterName}' to delete");
                }
                Message.Hide();
            }).DoNotAwait(Logger);
        }

        private bool CanSave()
        {
            if (string.IsNullOrWhiteSpace(FilterName))
            {
                return false;
            }
            return Message != null;
        }

        // ReSharper disable once AsyncVoidMethod, linked with event handler
        private async void Save()
        {
            // Keeping the original name in rename mode saves nothing and just closes.
            if (Message.OriginalFilterName != null && FilterName == Message.OriginalFilterName)
            {
                // no change to save
                Close();
                return;
            }

            // Any existing setting with the chosen name triggers an overwrite prompt instead of
            // saving.
            var matching = await Task.Run(async () => await Storage.GetSettingAsync<QuickFilter>("Filter", FilterName));
            if (matching != null)
            {
                UserNotification.SendWarning("A filter with this name already exists.  Would you like to overwrite the existing filter?", $"Overwrite '{FilterName}'", 
                    UserNotificationAction.ForAction(() => ConfirmSave().DoNotAwait(Logger)
                        , "Overwrite"),
                    UserNotificationAction.NoOp("Cancel"));
                return;
            }

            ConfirmSave().DoNotAwait(Logger);
        }

        private async Task ConfirmSave()
        {
            // The progress message is hidden and the dialog closed only after the storage work
            // completes.
            var progress = ProgressMessage.Show("Saving", true);
            // ugly, but old junk is setup to be async and send messages to devex ui
            await Task.Run(async () =>
            {
                // Rename mode updates the stored setting's secondary key rather than saving the
                // current QuickFilter, and flags InvalidateFilters even when the lookup fails.
                if (Message.OriginalFilterName != null)
                {
                    var matching = await Storage.GetSettingAsync<QuickFilter>("Filter", Message.OriginalFilterName);
                    if (matching != null)
                    {
                        Logger.Info($"Updating quick filter name from '{matching.SecondaryKey}' to '{FilterName}'");
                        matching.SecondaryKey = FilterName;
                        await Storage.Update(matching);
                    }
                    else
                    {
                        Logger.Error("Failed to find quick filter to rename");
                    }

                    Message.InvalidateFilters = true;
                }
                else
                {
                    await Storage.SaveSettingAsync("Filter", FilterName, Message.QuickFilter);
                }

                // Set in both modes, including a rename whose original setting was not found.
                Message.SavedFilterName = FilterName;
            });
            progress.Hide();
            Close();
        }

        private void Close()
        {
            // Tolerates being called before OnLoad, when no message is set.
            Message?.Hide();
        }
    }
}
