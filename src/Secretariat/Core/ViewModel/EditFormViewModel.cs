/*
 * Backs a screen for editing one form. It loads the form's child forms and traits from storage,
 * keeps the traits in order, and offers commands to add a trait, create or open a child form, edit
 * the form, or delete it. OnLoad sets Form and Message, then runs Load on a background task behind
 * a progress message. Load fills ChildForms and FormTraits and ends in SortFormTraits, which
 * renumbers sort orders and writes changed ones back to storage. Most members read Form without a
 * null check, so they depend on OnLoad having run first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using GalaSoft.MvvmLight.Command;
using LorroMex.Logging;
using Mvvm.Core;
using Mvvm.Core.ViewModel;
using Secretariat.Core.Model;
using Mvvm.Core.Notification;

namespace Secretariat.Core.ViewModel
{
    public class EditFormViewModel : ScreenViewModel<EditFormMessage>, ITitledScreenViewModel
    {
        private RelayCommand _addFieldCommand;
        private ICollection<MenuItem<Form>> _childForms;
        private bool _childFormsVisible;
        private List<EditFormTraitViewModel> _formTraits;
        private EditFormMessage _message;
        private RelayCommand _newChildFormCommand;
        private ICommand _toggleChildFormsVisibilityCommand;
        /// <summary>
        /// Placeholder title, shown until OnLoad replaces it with one built from the form's name.
        /// </summary>
        private string _title = "Edit Form";
        private RelayCommand _editFormCommand;
        private RelayCommand _deleteCommand;

        public EditFormViewModel(IApplication app, IDataStorage storage, ILogger logger)
        {
            App = app;
            Storage = storage;
            Logger = logger;
        }

        public IApplication App { get; }
        public IDataStorage Storage { get; }
        public ILogger Logger { get; }

        public EditFormMessage Message
        {
            get => _message;
            private set
            {
                // Form, Icon, Color, Name and Description are raised only when the message
                // actually changes. OnLoad assigns Form first, so they read the new form.
                if (Set(ref _message, value))
                {
                    RaisePropertyChanged(() => Form);
                    RaisePropertyChanged(() => Icon);
                    RaisePropertyChanged(() => Color);
                    RaisePropertyChanged(() => Name);
                    RaisePropertyChanged(() => Description);
                }
            }
        }

        /// <summary>
        /// Set only in OnLoad. Icon, Color, Name and Description all derive from this value.
        /// </summary>
        public Form Form { get; private set; }

        public AppIcon Icon
        {
            get
            {
                var form = Form;
                // With no form loaded, a question icon is shown instead of the form's own icon.
                return form == null ? AppIcon.Question : form.GetIcon();
            }
        }

        public string Color => Form?.Color;

        public string Name => Form?.Name;

        public List<EditFormTraitViewModel> FormTraits
        {
            get => _formTraits;
            set => Set(ref _formTraits, value);
        }

        /// <summary>
        /// Column headers come from the shared static list on EditFormTraitViewModel, so every
        /// instance shows the same headers.
        /// </summary>
        public IList<string> Headers => EditFormTraitViewModel.Headers;

        public string Description => Form?.Description;

        /// <summary>
        /// Each command is created on first access and the same instance is returned afterwards.
        /// </summary>
        public ICommand NewChildFormCommand => _newChildFormCommand ??
                                               (_newChildFormCommand = new RelayCommand(ShowCreateChildFormScreen));

        public ICommand ToggleChildFormsVisibilityCommand => _toggleChildFormsVisibilityCommand ??
                                                      (_toggleChildFormsVisibilityCommand = new RelayCommand(ToggleChildFormsVisibility));

        public bool ChildFormsVisible
        {
            get => _childFormsVisible;
            set => Set(ref _childFormsVisible, value);
        }

        /// <summary>
        /// False both when ChildForms is null and when it is empty.
        /// </summary>
        public bool HasChildForms => (ChildForms != null) && (ChildForms.Count > 0);

        public ICollection<MenuItem<Form>> ChildForms
        {
            get => _childForms;
            set
            {
                if (Set(ref _childForms, value))
                {
                    // HasChildForms is computed, so it is raised only when the collection
                    // reference changes. Adding to the existing collection raises nothing, which
                    // is why ShowCreateChildFormScreen assigns a copy afterwards.
                    RaisePropertyChanged("HasChildForms");
                }
            }
        }

        public RelayCommand AddFieldCommand => _addFieldCommand ?? (_addFieldCommand
                                          = new RelayCommand(AddField, CanAddField));

        public string Title
        {
            get => _title;
            set => Set(ref _title, value);
        }

        /// <summary>
        /// Null while no message is loaded.
        /// </summary>
        public string ParentName => Message?.Parent.Name;

        public RelayCommand EditFormCommand => _editFormCommand ?? (_editFormCommand
                                                                    = new RelayCommand(EditForm));

        public RelayCommand DeleteFormCommand => _deleteCommand ?? (_deleteCommand
                                                                    = new RelayCommand(DeleteForm));

        private void DeleteForm()
        {
            // When ChildForms is null the null-conditional comparison is false, so deletion
            // continues to the confirmation step.
            if (ChildForms?.Count > 0)
            {
                UserNotification.SendWarning($"Cannot delete {Name} because it has sub-forms",
                    "Cannot Delete Form");
                return;
            }

            // Nothing is deleted here. The Delete action calls ConfirmDelete, and Cancel does
            // nothing.
            UserNotification.SendWarning($"Are you sure you want to delete the {Name} form? This cannot be undone.",
                "Confirm Form Deletion",
                UserNotificationAction.ForAction(ConfirmDelete, "Delete"),
                UserNotificationAction.NoOp("Cancel"));
        }

        /// <summary>
        /// async void because it is invoked as a notification action. Every trait is checked for
        /// data before any is deleted, so a refused delete removes nothing.
        /// </summary>
        private async void ConfirmDelete()
        {
            if (FormTraits != null)
            {
                foreach (var trait in FormTraits)
                {
                    // Each check is scoped to this form's id, so data the trait holds under other
                    // forms does not block the delete.
                    if (await Storage.HasData(trait.Trait, Form.Id))
                    {
                        UserNotification.SendError("Form cannot be deleted because it has existing data",
                            $"Cannot Delete {Name} Form");

                        return;
                    }
                }
                foreach (var trait in FormTraits)
                {
                    Logger.Info("Deleting form trait: " + trait.Name);

                    // Removes the form-to-trait link record held by the row, not the trait itself.
                    await Storage.Delete(trait.FormTrait);
                }
            }
            else
            {
                Logger.Warn("Deleting a form with no form traits");
            }

            Logger.Info("Deleting form " + Name);

            // The form is removed only after all of its trait links are gone.
            await Storage.Delete(Form);

            // Hides this screen through the message that opened it.
            Message.Hide();
        }

        private void EditForm()
        {
            var msg = new NewFormMessage()
            {
                FormToEdit = Form,
                Parent = Form.Parent
            };
            // Form is not reassigned after the edit. These notifications make the bindings re-read
            // Name, Description, Color and Form from the current instance.
            msg.Hidden += (sender, args) =>
            {
                RaisePropertyChanged(() => Description);
                RaisePropertyChanged(() => Name);
                RaisePropertyChanged(() => Form);
                RaisePropertyChanged(() => Color);
            };
            msg.Show();
        }

        private bool CanAddField() => true;

        private void AddField()
        {
            var msg = new NewTraitMessage(Form);

            msg.Hidden += (sender, args) =>
            {
                // A null Result means the dialog closed without a trait, so nothing is added.
                if (msg.Result != null)
                {
                    Task.Run(async () =>
                    {
                        // Unlike the rows built in Load, this view model gets an empty FormData
                        // and Load is never called on it.
                        var trait = new FormTraitViewModel(msg.Result, new FormData(), Storage, Logger);

                        FormTraits.Add(new EditFormTraitViewModel(this, trait));

                        // The rows are sorted in a copy, and assigning that new list reference
                        // makes Set raise the change for FormTraits.
                        var rows = new List<EditFormTraitViewModel>(FormTraits);

                        await SortFormTraits(rows);

                        FormTraits = rows;
                    });
                }
            };
            msg.Show();
        }

        private void ToggleChildFormsVisibility()
        {
            ChildFormsVisible = !ChildFormsVisible;
        }

        private void ShowCreateChildFormScreen()
        {
            var msg = new NewFormMessage
            {
                Parent = Form
            };
            msg.Hidden += (sender, args) =>
            {
                if (msg.Result != null)
                {
                    // Adds to the existing collection, which on its own raises no change
                    // notification.
                    ChildForms.Add(ToChildFormMenuItem(msg.Result));
                }

                // Runs even when the dialog was cancelled. The new list reference makes the setter
                // raise ChildForms and HasChildForms.
                ChildForms = new List<MenuItem<Form>>(ChildForms);
            };
            msg.Show();
        }

        /// <summary>
        /// This override is async void, so any exception from Load must be caught inside the task.
        /// The progress message is hidden only after that task completes.
        /// </summary>
        public override async void OnLoad(EditFormMessage message)
        {
            // Form has to be set before Message and Title, because their changes read from Form.
            Form = message.Form;
            Message = message;
            Title = $"Edit {Name} Form";

            Logger.Info($"Loading edit {Name} form screen");

            var waitMessage = ProgressMessage.Show();

            // Load runs on the thread pool. Its failures are logged and shown to the user instead
            // of being thrown.
            await Task.Run(async () =>
            {
                try
                {
                    await Load();
                }
                catch (Exception e)
                {
                    Logger.Error(e.Message, e);
                    UserNotification.SendError(e.Message, "Failed to Load Edit Form Screen");
                }
            });

            waitMessage.Hide();
        }

        public async Task Load()
        {
            var childForms = await Storage.GetChildForms(Form, false);
            var items = new List<MenuItem<Form>>();

            foreach (var item in childForms)
            {
                items.Add(ToChildFormMenuItem(item));
            }

            ChildForms = items;

            var formTraits = (await Storage.GetFormTraits(Form)).ToList();

            // The child list opens automatically when there is exactly one child form and the form
            // has no traits of its own.
            if (ChildForms.Count == 1 && formTraits.Count == 0)
            {
                ChildFormsVisible = true;
            }
            
            // All trait view models built below share this one FormData instance.
            var formData = new FormData
            {
                Form = Form,
                FormId = Form.Id
            };

            var rows = new List<EditFormTraitViewModel>();

            foreach (var formTrait in formTraits)
            {
                // Only traits owned by this form get the loaded Form attached. Traits with another
                // FormId keep whatever Form they came with.
                if (formTrait.FormId == Form.Id)
                {
                    formTrait.Form = Form;
                }

                var trait = new FormTraitViewModel(formTrait, formData, Storage, Logger);

                // Traits are loaded one after another, each finishing before its row is built.
                await trait.Load();

                var row = new EditFormTraitViewModel(this, trait);

                rows.Add(row);
            }

            await SortFormTraits(rows);

            FormTraits = rows;
        }

        private MenuItem<Form> ToChildFormMenuItem(Form item)
        {
            return new MenuItem<Form>(OnChildFormSelected, item, item.Name, item.GetIcon())
            {
                Color = item.Color
            };
        }

        private async Task SortFormTraits(List<EditFormTraitViewModel> rows)
        {
            // Ordering comes entirely from ReservedFormTrait.CompareTo. The positions written
            // below follow this sorted order.
            rows.Sort((v1, v2) => ReservedFormTrait.CompareTo(v1.FormTrait, v2.FormTrait));

            var newRows = new List<EditFormTraitViewModel>();
            
            for (int i = 0; i < rows.Count; ++i)
            {
                var row = rows[i];
                
                // These flags mark the ends of the list for each row.
                row.IsFirst = i == 0;
                row.IsLast = i == rows.Count - 1;

                newRows.Add(row);

                // Sort orders are even numbers by position, leaving odd values unused. For three
                // rows the values are 0, 2 and 4. A row at index 1 that already holds 2 is skipped
                // and causes no write to storage.
                var sortOrder = i * 2;

                if (row.FormTrait.SortOrder == sortOrder)
                {
                    continue;
                }

                row.FormTrait.SortOrder = sortOrder;

                // A trait owned by another form cannot be renumbered through its own record. Its
                // order is stored in this form's MetaData, and the whole form is saved once for
                // each such changed row.
                if (row.FormTrait.FormId != Form.Id)
                {
                    if (Form.MetaData == null)
                    {
                        Form.MetaData = new MetaData();
                    }

                    Form.MetaData.AddTraitSortOrder(row.FormTrait.TraitId, row.FormTrait.SortOrder.Value);

                    await Storage.Update(Form);
                }
                else
                {
                    await Storage.Update(row.FormTrait);
                }
            }

            // Replaces FormTraits before each row is invalidated against the complete new list.
            FormTraits = newRows;

            foreach (var row in newRows)
            {
                row.Invalidate(newRows);
            }
        }

        /// <summary>
        /// Opens a fresh edit screen for the chosen child, with this form set as its parent.
        /// </summary>
        private void OnChildFormSelected(MenuItem<Form> obj)
        {
            (new EditFormMessage(obj.Key)
            {
                Parent = Form
            }).Show();
        }

        /// <summary>
        /// Sorts the current FormTraits list in place on the thread pool. Inside that task it
        /// blocks with Wait until the async sort finishes.
        /// </summary>
        public Task SortFormTraits()
        {
            return Task.Run(() =>
            {
                SortFormTraits(FormTraits).Wait();
            });
        }
    }
}
