/*
 * Backs the dialog that creates or edits a Form. OnLoad stores the message and fills the fields,
 * either from FormToEdit or, for a new form, from the parent's colour and layout. The OK action is
 * enabled only while FormName is non-empty. SelectOk saves on a background task, either updating
 * the edited form or inserting a new one and copying the parent's traits onto it. It then stores
 * the form in Message.Result, hides the progress display and closes the dialog by hiding the
 * message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mvvm.Core;
using Mvvm.Core.ViewModel;
using Secretariat.Core.Model;
using System.Threading.Tasks;
using LorroMex.Logging;

namespace Secretariat.Core.ViewModel
{
    public class NewFormViewModel : ScreenViewModel<NewFormMessage>
    {
        private GalaSoft.MvvmLight.Command.RelayCommand _closeCommand;
        private string _formColor;
        private string _formDescription;
        private IEnumerable<FormLayout> _formLayouts;
        private string _formName;
        private NewFormMessage _message;
        private string _parentTypeName;
        private FormLayout _selectedLayout;

        public NewFormViewModel(IDataStorage storage, ILogger logger)
        {
            Storage = storage;
            Logger = logger;
        }

        /// <summary>
        /// Setting the message also announces IsEdit and EditType, because both are read through
        /// it.
        /// </summary>
        public NewFormMessage Message
        {
            get => _message;
            protected set
            {
                if (Set(ref _message, value))
                {
                    RaisePropertyChanged(() => IsEdit);
                    RaisePropertyChanged(() => EditType);
                }
            }
        }

        public string FormName
        {
            get => _formName;
            set
            {
                if (Set(ref _formName, value))
                {
                    // The OK command is re-checked against CanSelectOk whenever the name changes.
                    RaiseCanSelectOkChanged();
                }
            }
        }

        public Form Parent
        {
            get => Message?.Parent;
        }

        public IDataStorage Storage { get; }
        public ILogger Logger { get; }

        public GalaSoft.MvvmLight.Command.RelayCommand CloseCommand => _closeCommand ?? (_closeCommand = new GalaSoft.MvvmLight.Command.RelayCommand(Close));

        public string ParentTypeName
        {
            get => _parentTypeName;
            set => Set(ref _parentTypeName, value);
        }

        public string FormDescription
        {
            get => _formDescription;
            set => Set(ref _formDescription, value);
        }

        /// <summary>
        /// Reads through Message, so OnLoad must have run before this is read.
        /// </summary>
        public bool IsEdit => Message.IsEdit;
        public string EditType => IsEdit ? "Edit" : "New";

        public string FormColor
        {
            get => _formColor;
            set => Set(ref _formColor, value);
        }

        public bool ShowFormColor { get; set; }

        /// <summary>
        /// Built once on first read from every FormLayout value except MultiEntrySpreadsheet.
        /// </summary>
        public IEnumerable<FormLayout> FormLayouts =>
            _formLayouts ?? (_formLayouts = Enum.GetValues(typeof(FormLayout))
                                                .Cast<FormLayout>()
                                                .Where(t => t != FormLayout.MultiEntrySpreadsheet));

        public FormLayout SelectedLayout
        {
            get => _selectedLayout;
            set => Set(ref _selectedLayout, value);
        }

        private void Close()
        {
            Message?.Hide();
        }

        public override void OnLoad(NewFormMessage message)
        {
            Message = message;
            // In edit mode this name is overwritten at once by the edited form's own name.
            if (Message.Parent != null)
            {
                ParentTypeName = Message.Parent.Name;
            }

            if (IsEdit)
            {
                FormName = Message.FormToEdit.Name;
                FormDescription = Message.FormToEdit.Description;
                FormColor = Message.FormToEdit.Color;
                ParentTypeName = FormName;
                SelectedLayout = Message.FormToEdit.GetLayout();
                // An edited form shows the colour field only when it has a ParentId, while a new
                // form always shows it.
                if (Message.FormToEdit.ParentId != null)
                {
                    ShowFormColor = true;
                }
            }
            else
            {
                ShowFormColor = true;
                // A new form without a parent keeps this default colour; a parent replaces it with
                // the parent's colour and also supplies the layout.
                FormColor = "#3F51B5";
                if (Message.Parent != null)
                {
                    FormColor = Message.Parent.Color;
                    SelectedLayout = Message.Parent.GetLayout();
                }
            }
        }

        protected override bool CanSelectOk() => !string.IsNullOrEmpty(FormName);

        protected override void SelectOk()
        {
            Logger.Info($"Saving new form '{FormName} parent: '{ParentTypeName}'");
            var msg = ProgressMessage.Show();
            // The work runs off the calling thread, and DoNotAwait is handed the logger instead of
            // the task being awaited.
            Task.Run(async () =>
                     {
                         try
                         {
                         Form f;
                         if (IsEdit)
                         {
                             f = Message.FormToEdit;
                             f.Description = FormDescription;
                             f.Name = FormName;
                             f.Layout = (int) SelectedLayout;
                             // An empty colour, or one containing that substring, leaves the
                             // form's stored colour unchanged.
                             if (!string.IsNullOrEmpty(FormColor) && !FormColor.Contains("00000"))
                             {
                                 f.Color = FormColor;
                             }
                             await Storage.Update(f);
                         }
                         else
                         {
                             var parentId = Message.Parent?.Id;
                             f = Form.New(FormName, FormDescription, parentId);
                             // FormColor is normally already set by OnLoad, so the parent's colour
                             // is used only when it is null.
                             f.Color = FormColor ?? Parent?.Color;
                             f.Icon = Parent?.Icon;
                             f.Layout = (int) SelectedLayout;
                             // The new form is inserted before its traits, and every copied trait
                             // points at it.
                             await Storage.Insert(f);
                             if (Message.Parent != null)
                             {
                                 // When adding a child form, we should apply the parent form 'traits'
                                 var traits = await Storage.GetFormTraits(Message.Parent);
                                 foreach (var t in traits)
                                 {
                                     // Each parent trait is copied, moved onto the new form and
                                     // re-initialised as new before it is inserted.
                                     var trait = FormTrait.Copy(t);
                                     trait.Form = f;
                                     trait.InitializeNew();
                                     await Storage.Insert(trait);
                                 }
                             }
                         }

                         // Result is set only when every storage call succeeded.
                         Message.Result = f;
                         }
                         finally
                         {
                             // The progress display is hidden even after a failure. The exception
                             // then leaves the task, so Close is skipped and the dialog stays
                             // open.
                             msg.Hide();
                         }
                         Close();
                     }).DoNotAwait(Logger);
        }
    }
}
