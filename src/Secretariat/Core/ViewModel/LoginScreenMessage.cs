/*
 * Requests that the login screen be shown on the CleanOnMain view context, carrying a username and
 * option flags; when shown, it passes itself to the login view model's OnLoad.
 */
using GalaSoft.MvvmLight;
using Mvvm.Core;

namespace Secretariat.Core.ViewModel
{
    public class LoginScreenMessage : ScreenChangeMessage<LoginScreenViewModel>
    {
        public string Username { get; set; }
        public bool ShowLoginScreen { get; set; }
        public bool Cancelled { get; set; }

        private bool _loginOnly;
        public bool LoginOnly
        {
            get => _loginOnly;
            set
            {
                // Turning LoginOnly on also turns ShowLoginScreen on; turning it off leaves
                // ShowLoginScreen unchanged.
                _loginOnly = value;
                if (value)
                {
                    ShowLoginScreen = true;
                }
            }
        }

        public bool? Result { get; set; }

        public LoginScreenMessage() : base(ViewContext.CleanOnMain)
        {
            Type = ScreenRequestType.Show;
        }

        /// <inheritdoc />
        protected override void OnShow(ViewHost viewHost, ViewModelBase viewModel, bool isReshow)
        {
            base.OnShow(viewHost, viewModel, isReshow);
            ViewModel.OnLoad(this);
        }
    }
}
