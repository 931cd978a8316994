/*
 * Opens the form-editing screen for a given Form with navigation blocked, and once shown passes
 * itself, with Form and Parent, to the view model's OnLoad.
 */
using GalaSoft.MvvmLight;
using Mvvm.Core;
using Secretariat.Core.Model;

namespace Secretariat.Core.ViewModel
{
    public class EditFormMessage : ScreenChangeMessage<EditFormViewModel>
    {
        public EditFormMessage(Form form) : base(ViewContext.CleanOnMain)
        {
            Form = form;
            IsNavigationPrevented = true;
        }
        public Form Form { get; }
        public Form Parent { get; set; }
        protected override void OnShow(ViewHost viewHost, ViewModelBase viewModel, bool isReshow)
        {
            base.OnShow(viewHost, viewModel, isReshow);
            // Runs after the base show handling, so OnLoad sees this message's values each time
            // the screen is shown.
            ViewModel.OnLoad(this);
        }
    }
}
