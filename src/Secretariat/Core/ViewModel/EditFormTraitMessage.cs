/*
 * Carries the form trait to be edited to its edit screen and, after the base show logic runs,
 * passes itself to the screen view model's OnLoad.
 */
using Mvvm.Core;
using Secretariat.Core.Model;

namespace Secretariat.Core.ViewModel
{
    public class EditFormTraitMessage : ScreenChangeMessage<EditFormTraitScreenViewModel>
    {
        public EditFormTraitMessage(FormTrait formTrait) : base(ViewContext.CleanOnMain)
        {
            FormTrait = formTrait;
        }

        public FormTrait FormTrait { get; }

        protected override void OnShow(ViewHost viewHost, GalaSoft.MvvmLight.ViewModelBase viewModel, bool isReshow)
        {
            base.OnShow(viewHost, viewModel, isReshow);
            ViewModel.OnLoad(this);
        }
    }
}
