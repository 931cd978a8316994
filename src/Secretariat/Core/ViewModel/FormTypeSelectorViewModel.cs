/*
 * Drives a screen where the user picks a form type from the child forms carried by a
 * FormTypeSelectorMessage. OnLoad takes the header and type name from the message and builds menu
 * items, and tapping an item marks it selected and calls GoNext. GoNext queries storage on a
 * background task to walk down the form hierarchy. If the walk ends at a form with no children,
 * that form is written to Message.Selected and the message is hidden; otherwise the list is
 * replaced with the children and the user picks again. _selected and _selectedBaseForm carry state
 * between these rounds, so OnLoad must run before any item or command is used.
 */
using GalaSoft.MvvmLight.Command;
using LorroMex.Logging;
using Mvvm.Core;
using Mvvm.Core.Notification;
using Mvvm.Core.ViewModel;
using Secretariat.Core.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Secretariat.Core.ViewModel
{
    public class FormTypeSelectorViewModel : ScreenViewModel<FormTypeSelectorMessage>
    {
        public IDataStorage Storage { get; }
        public ILogger Logger { get; }
        public IApplication App { get; }

        public FormTypeSelectorMessage Message { get; protected set; }  

        private IList<MenuItem<Form>> _childForms;
        private RelayCommand _closeCommand;
        private string _formTypeName = "Form";
        private RelayCommand _goNextCommand;
        private MenuItem<Form> _selected;

        private Form _selectedBaseForm;

        private string _header;

        public FormTypeSelectorViewModel(IDataStorage storage, ILogger logger, IApplication app)
        {
            Storage = storage;
            Logger = logger;
            App = app;
        }

        public RelayCommand CloseCommand
        {
            get { return _closeCommand ?? (_closeCommand = new RelayCommand(Close)); }
        }

        public IList<MenuItem<Form>> ChildForms
        {
            get => _childForms;
            set => Set(ref _childForms, value);
        }

        public string FormTypeName
        {
            get => _formTypeName;
            set => Set(ref _formTypeName, value);
        }

        /// <summary>
        /// The null check covers commands queried before OnLoad sets Message, where this falls back
        /// to false.
        /// </summary>
        public bool AllowBaseFormSelection => Message?.AllowGenericFormSelection ?? false;

        public RelayCommand GoNextCommand
        {
            get { return _goNextCommand ?? (_goNextCommand = new RelayCommand(GoNext, CanGoNext)); }
        }

        public string Header
        {
            get => _header;
            set => Set(ref _header, value);
        }

        private bool CanGoNext()
        {
            // The command is enabled only when base-form selection is allowed and an item has
            // already been picked.
            if (!AllowBaseFormSelection) return false;
            if (_selected == null) return false;

            return true;
        }

        private void GoNext()
        {
            if (_selected != null)
            {
                // Starts the hierarchy walk for the picked form without awaiting it, passing
                // Logger to DoNotAwait.
                GoNext(_selected.Key).DoNotAwait(Logger, true);
            }
        }

        public override void OnLoad(FormTypeSelectorMessage message)
        {
            Message = message;

            var forms = message.ChildForms;
            // A type name builds a default header, for example "Invoice" gives "Select Invoice
            // Type". An explicit Header below overrides it, and the generic text applies only when
            // Header is still null.
            if (Message.TypeName != null)
            {
                FormTypeName = message.TypeName;
                Header = $"Select {FormTypeName} Type";
            }

            if (Message.Header != null)
            {
                Header = Message.Header;
            }

            if (Header == null)
            {
                Header = "Select Form Type";
            }

            UpdateChildForms(forms);
        }

        /// <summary>
        /// Each form becomes a menu item whose click calls OnSelected. The whole list is replaced,
        /// not edited in place.
        /// </summary>
        private void UpdateChildForms(ICollection<Form> childForms)
        {
            var items = new List<MenuItem<Form>>();

            foreach (var form in childForms)
            {
                items.Add(new MenuItem<Form>(OnSelected, form, form.Name, form.GetIcon())
                { 
                    Color = form.Color,
                    Description = form.Description
                });
            }

            ChildForms = items;
        }

        private async void OnSelected(MenuItem<Form> obj)
        {
            var form = obj.Key;

            // A second tap on the item that is already selected, or a tap on the parent form that
            // GetChildMostForm put at the top, ends the choice with that form without querying its
            // children.
            if(obj.IsSelected || _selectedBaseForm == obj.Key)
            {
                Message.Selected = form;
                Message.Hide(); 
                return;
            }

            // Clears the other items so that only one stays selected.
            foreach (var x in ChildForms)
            {
                if (x != obj) x.IsSelected = false;
            }

            obj.IsSelected = true;

            _selected = obj;

            await GoNext(form);
        }

        private async Task GoNext(Form finalForm)
        {
            var waiting = WorkingMessage.Send("GoNext");

            // The storage query runs off the UI thread. A form with a null Id is taken as it is.
            // On an exception the error is logged and shown as a toast, finalForm keeps the tapped
            // form, and that form is then selected.
            await Task.Run(async () =>
            {
                try
                {
                    if (finalForm.Id != null)
                    {
                        finalForm = await GetChildMostForm(finalForm);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex.Message, ex);
                    ToastNotification.SendError(ex.Message, "Form Query Failed");
                }
            });

            waiting.Hide();

            // Null means GetChildMostForm has shown a new list of children and the user must
            // choose again.
            if (finalForm == null)
            {
                Logger.Debug("Form decision still needs to be made");
                return;
            }

            Message.Selected = finalForm;
            Message.Hide();
        }

        /// <summary>
        /// Recursive. A form with no children is returned itself. A form with one child, when base
        /// selection is off, descends automatically, so A→B→C with C childless returns C. Otherwise
        /// its children are listed, with the parent first if base selection is on, and the method
        /// returns null.
        /// </summary>
        private async Task<Form> GetChildMostForm(Form form)
        {
            var childForms = (await Storage.GetChildForms(form, false))?.ToList();

            if (childForms != null && childForms.Count > 0)
            {
                if (childForms.Count == 1 && !AllowBaseFormSelection)
                {
                    return await GetChildMostForm(childForms.First());
                }

                if (AllowBaseFormSelection)
                {
                    _selectedBaseForm = form;
                    childForms.Insert(0, form);
                }

                // This runs inside Task.Run, so the list is rebuilt through BeginInvokeOnUI.
                App.BeginInvokeOnUI(() =>
                {
                    UpdateChildForms(childForms);
                });

                return null;
            }
            else
            {
                return form;
            }
        }

        private void Close()
        {
            Message?.Hide();
        }
    }
}
