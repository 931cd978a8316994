/*
 * Runs the screen for editing one form trait. OnLoad takes the message, copies the name,
 * description and abbreviation into editable properties, and builds the setting controls by
 * passing itself to EditControlViewModel.Load as their parent. Those controls report validity back
 * through InvalidateCommands, which refreshes Save's enabled state and the shown error. Save
 * writes the edits and each control's values into the model, stores the trait and then the form
 * trait, and hides the screen. Delete asks for confirmation before removing the trait from its
 * form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Mvvm.Core;
using Mvvm.Core.Notification;
using Mvvm.Core.ViewModel;
using Secretariat.Core.Model;
using LorroMex.Logging;

namespace Secretariat.Core.ViewModel
{
    public class EditFormTraitScreenViewModel : ScreenViewModel<EditFormTraitMessage>, IFormTraitEditor
    {
        string _abbreviation;
        RelayCommand _cancelCommand;
        RelayCommand _deleteCommand;
        string _description;
        IEnumerable<EditControlViewModel> _editControls;
        EditFormTraitMessage _message;
        string _name;
        RelayCommand _saveCommand;

        public EditFormTraitScreenViewModel(IDataStorage storage, ILogger logger)
        {
            Storage = storage;
            Logger = logger;
        }

        public IDataStorage Storage { get; }

        public ILogger Logger { get; }

        public EditFormTraitMessage Message
        {
            get => _message;
            protected set
            {
                // The derived properties all read from Message, so a change notification is raised
                // for each of them when a new message arrives.
                if (Set(ref _message, value))
                {
                    RaisePropertyChanged(() => FormTrait);
                    RaisePropertyChanged(() => FormName);
                    RaisePropertyChanged(() => Trait);
                    RaisePropertyChanged(() => OriginalName);
                    RaisePropertyChanged(() => TypeName);
                }
            } 
        }

        public Form Form => FormTrait?.Form;

        public string Name
        {
            get => _name;
            set
            {
                if (Set(ref _name, value))
                {
                    // CanSave depends on Name being non-empty, so the Save button is re-evaluated
                    // whenever the name changes.
                    InvalidateCommands();
                }
            }
        }

        public string Description
        {
            get => _description;
            set => Set(ref _description, value);
        }

        public string TypeName => Trait?.ToDisplayTypeName();

        public string OriginalName => FormTrait?.GetTraitName();

        public string FormName => Form?.Name;

        public RelayCommand SaveCommand => _saveCommand ?? (_saveCommand = new RelayCommand(Save, CanSave));

        public RelayCommand CancelCommand => _cancelCommand ?? (_cancelCommand = new RelayCommand(Cancel));

        public RelayCommand DeleteTraitCommand => _deleteCommand ?? (_deleteCommand = new RelayCommand(Delete));

        public string Abbreviation
        {
            get => _abbreviation;
            set => Set(ref _abbreviation, value);
        }
        
        public FormTrait FormTrait => Message?.FormTrait;
        public Trait Trait => FormTrait?.Trait;


        public IEnumerable<EditControlViewModel> EditControls
        {
            get => _editControls;
            set => Set(ref _editControls, value);
        }

        public void InvalidateCommands()
        {
            InvalidateBackNavigation();
            _saveCommand?.RaiseCanExecuteChanged();
            RaisePropertyChanged(() => ErrorMessage);
        }

        /// <summary>
        /// Shows the first non-null control error, or null when there are no controls or none has
        /// an error.
        /// </summary>
        public string ErrorMessage =>
            EditControls?
                .Where(c => c.ErrorMessage != null)
                .Select(c => c.ErrorMessage)
                .FirstOrDefault();

        void Delete()
        {
            UserNotification.SendWarning(
                $"Are you sure you want to delete {OriginalName} from the {FormName} form?",
                $"Delete {OriginalName}", 
                UserNotificationAction.ForAction(ConfirmDelete, "Delete"),
                UserNotificationAction.NoOp("Cancel")
            );
        }

        async void ConfirmDelete()
        {
            // These values are read before the first await, and they are what gets passed to the
            // delete.
            var storage = Storage;
            var formTrait = FormTrait;
            var newName = Name;
            var formName = FormName;
            var childForms = (await Storage.GetChildForms(Form)).ToArray();
            await EditFormTraitViewModel.DeleteFormTrait(storage, formTrait, newName, formName, childForms);
            // Hides the screen once the delete completes.
            Cancel();
        }


        void Cancel()
        {
            Message.Hide();
        }

        bool CanSave()
        {
            if (String.IsNullOrEmpty(Name)) return false;
            // EditControls holds whatever Load returned, which may be null; in that case only the
            // name is checked.
            if(EditControls != null)
            {
                foreach (var control in EditControls)
                {
                    if (!control.IsValid) return false;
                }
            }
            return true;
        }


        async void Save()
        {
            // The edited name is stored as an override on this form trait.
            FormTrait.AddNameOverride(Name);

            Trait.Description = Description;
            Trait.Abbreviation = Abbreviation;
            if(EditControls != null)
            {
                foreach (var control in EditControls)
                {
                    // Each control writes its values into the model before anything is stored.
                    control.Update();
                }
            }
            // Stored before the screen hides, so the edit form reloads the saved field.
            await Storage.Update(Trait);
            await Storage.Update(FormTrait);
            Message.Hide();
        }


        public override void OnLoad(EditFormTraitMessage message)
        {
            // Message has to be set first, because FormTrait and Trait are read through it on the
            // next lines.
            Message = message;
            Name = FormTrait.GetTraitName();
            Description = Trait.Description;
            Abbreviation = Trait.Abbreviation;

            // Controls are built after the fields are filled, since each one reads the trait
            // through this parent.
            LoadEditControls();
        }

        void LoadEditControls()
        {
            EditControls = EditControlViewModel.Load(this);
        }
    }
}
