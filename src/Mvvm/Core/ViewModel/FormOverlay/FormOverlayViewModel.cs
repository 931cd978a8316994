/*
 * Backs a form dialog opened with a FormOverlayMessage. OnLoad stores the message and its
 * FormOverlayData, then subscribes to every form item so OK can be re-enabled as items become
 * valid. OkCommand and CancelCommand write a MessageResult onto the message and call Hide on it,
 * so OnLoad must run before either one executes. Cleanup removes the item handlers again.
 */
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;

using GalaSoft.MvvmLight.Command;

using Mvvm.Core.Messages;
using Mvvm.Core.ViewModel;

namespace Mvvm.Core.ViewModel.FormOverlay
{
    public class FormOverlayViewModel : ScreenViewModel<FormOverlayMessage>
    {
        #region Fields
        /// <summary>
        /// Used to request a global re-query of command CanExecute states whenever an item's
        /// validity changes.
        /// </summary>
        private readonly ICommandManager _commandManager;

        private FormOverlayMessage _msg;
        private FormOverlayData _data;

        private RelayCommand _cancelCommand;
        private RelayCommand _okCommand;
        #endregion

        #region Constructor
        public FormOverlayViewModel(ICommandManager commandManager)
        {
            _commandManager = commandManager;
        }
        #endregion

        #region Properties      
        public FormOverlayData Data
        {
            get { return _data; }
            set
            {
                _data = value;
                RaisePropertyChanged(() => Data);
            }
        }
        #endregion

        #region Commands
        /// <summary>
        /// Gets the CancelCommand command.
        /// </summary>
        public ICommand CancelCommand
        {
            get
            {
                return this._cancelCommand
                    ?? (this._cancelCommand = new RelayCommand(
                                          () => this.Cancel(),
                                          () => this.CanCancel()));
            }
        }

        /// <summary>
        /// Gets the OkCommand command.
        /// </summary>
        public ICommand OkCommand
        {
            get
            {
                // Created on first access and then reused, so WhenPropertyChanges can only notify
                // it once the view has read OkCommand.
                return this._okCommand
                    ?? (this._okCommand = new RelayCommand(
                                          () => this.ClickOk(),
                                          () => this.CanClickOk()));
            }
        }

        private bool CanClickOk()
        {
            // With no data OK is allowed; otherwise only required items are checked, and All
            // returns true when none are required. Example: A required and valid, B optional and
            // invalid: OK is enabled.
            return Data == null || Data.FormItems.Where(item => item.IsRequired).All(item => item.IsValidValue);
        }

        private void ClickOk()
        {

            _msg.Result = MessageResult.OK;
            _msg.Hide();
        }

        private bool CanCancel()
        {
            // Cancel is blocked only when data exists and its AllowCancel is false.
            if (Data != null && !Data.AllowCancel)
            {
                return false;
            }

            return true;
        }

        private void Cancel()
        {
            _msg.Result = MessageResult.Cancel;
            _msg.Hide();
        }
        #endregion
        #region Overridden Methods
        public override void OnLoad(FormOverlayMessage msg)
        {
            _msg = msg;
            Data = _msg.Data;

            // Reads Data.FormItems without a null check, so the message must carry data.
            for (int i = 0; i < Data.FormItems.Count; i++)
            {
                FormItem item = Data.FormItems[i];
                item.PropertyChanged += WhenPropertyChanges;
            }
        }

        public override void Cleanup()
        {
            base.Cleanup();
            if (Data != null)
            {
                // Detaches the handlers added in OnLoad from the items currently in Data; a null
                // Data is skipped.
                for (int i = 0; i < Data.FormItems.Count; i++)
                {
                    FormItem item = Data.FormItems[i];
                    item.PropertyChanged -= WhenPropertyChanges;
                }
            }
        }
        #endregion

        #region Methods
        void WhenPropertyChanges(object sender, PropertyChangedEventArgs e)
        {
            var item = sender as FormItem;
            if (item != null)
            {
                // Only IsValidValue changes matter, since that is all CanClickOk reads; the name
                // is taken from an expression so it follows a rename.
                if (e.PropertyName.Equals(ExpressionExtensions.GetPropertyName(() => item.IsValidValue)))
                {
                    _commandManager.InvalidateRequerySuggested();
                    if (_okCommand != null)
                    {
                        _okCommand.RaiseCanExecuteChanged();
                    }
                }
            }
        }
        #endregion
    }
}
