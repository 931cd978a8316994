using Mvvm.Core.ViewModel;
using GalaSoft.MvvmLight.Command;

namespace Secretariat.Core.ViewModel
{
    /// <summary>
    /// ScreenChangeMessage to notify that the user must agree to the terms
    /// </summary>
    public class EULAMessage : Mvvm.Core.ScreenChangeMessage<EULAViewModel>
    {
        /// <summary>
        /// Opens as a dialog on the main context rather than as a full screen change.
        /// </summary>
        public EULAMessage() : base(Mvvm.Core.ViewContext.CleanOnMain)
        {
            Type = Mvvm.Core.ScreenRequestType.Dialog;
        }

        protected override void OnShow(Mvvm.Core.ViewHost viewHost, GalaSoft.MvvmLight.ViewModelBase viewModel, bool isReshow)
        {
            base.OnShow(viewHost, viewModel, isReshow);

            // Hands this message to the view model so it can hide the dialog later; this runs
            // after the base show on every show, including a reshow.
            ViewModel.OnLoad(this);
        }
	    
    }

    /// <summary>
    /// Message to break the app from the current state
    /// </summary>
    public class ShutdownMessage
	{
		public bool Handled { get; set; }

		/// <summary>
		/// Sends this then returns whether it was handled
		/// </summary>
		/// <returns></returns>
		public static bool Send()
		{
			var msg = new ShutdownMessage();
			GalaSoft.MvvmLight.Messaging.Messenger.Default.Send(msg);
			return msg.Handled;
		}
	}

    /// <inheritdoc cref="ScreenViewModel{TMessage}" />
    /// <summary>
    /// A view model for accepting terms
    /// </summary>
    public class EULAViewModel : ScreenViewModel<EULAMessage>
    {
        private RelayCommand _acceptCommand;
        private RelayCommand _cancelCommand;

        /// <inheritdoc cref="ScreenViewModel{TMessage}.OnLoad" />
        /// <summary>
        /// Loads the <see cref="EULAMessage"/>
        /// </summary>
        /// <param name="message"></param>
        public override void OnLoad(EULAMessage message)
        {            
            // The stored message is what Accept hides, so Accept does nothing before OnLoad has
            // run.
            Message = message;
        }

        /// <summary>
        /// Gets the <see cref="EULAMessage"/> used to show this view model
        /// </summary>
        /// <value>
        /// The message.
        /// </value>
        public EULAMessage Message { get; private set; }

        /// <summary>
        /// Gets the command for breaking the app from the current state
        /// </summary>
        public RelayCommand CancelCommand => _cancelCommand ?? (_cancelCommand = new RelayCommand(Cancel));

        /// <summary>
        /// Cancel also accepts, so the dialog can only end with the terms agreed.
        /// </summary>
        private void Cancel()
        {
            // User should not have a choice here.
            Accept();
        }

        /// <summary>
        /// Gets the command for accepting the EULA
        /// </summary>
        public RelayCommand AcceptCommand => _acceptCommand ?? (_acceptCommand = new RelayCommand(Accept));

        private void Accept()
        {
            Message?.Hide();
        }
    }
}
