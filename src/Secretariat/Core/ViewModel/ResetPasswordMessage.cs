/*
 * Requests the reset-password screen as a stack navigation in the clean main context, carrying an
 * optional username. Each time it is shown, it hands itself to the view model's OnLoad.
 */
using Mvvm.Core;
using GalaSoft.MvvmLight;

namespace Secretariat.Core.ViewModel
{
    public class ResetPasswordMessage : ScreenChangeMessage<ResetPasswordViewModel>
    {
        public ResetPasswordMessage() : base(ViewContext.CleanOnMain)
        {
            Type = ScreenRequestType.StackNavigation;
        }

        public string Username { get; set; }

        protected override void OnShow(ViewHost viewHost, ViewModelBase viewModel, bool isReshow)
        {
            base.OnShow(viewHost, viewModel, isReshow);

            ViewModel.OnLoad(this);
        }
    }
}
