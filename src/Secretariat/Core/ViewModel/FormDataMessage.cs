/*
 * Carries a FormData record to the form-data screen and hands itself to that screen's view model
 * whenever it is shown.
 */
using GalaSoft.MvvmLight;
using Mvvm.Core;
using Secretariat.Core.Model;

namespace Secretariat.Core.ViewModel
{
    public class FormDataMessage : ScreenChangeMessage<FormDataScreenViewModel>
    {
        public FormDataMessage(FormData formData) : base(ViewContext.CleanOnMain)
        {
            FormData = formData;
        }
        public FormData FormData { get; }

        public bool Deleted { get; set; }

        protected override void OnShow(ViewHost viewHost, ViewModelBase viewModel, bool isReshow)
        {
            base.OnShow(viewHost, viewModel, isReshow);
            // Runs after base handling and ignores isReshow, so the view model reloads on every
            // show.
            ViewModel.OnLoad(this);
        }
    }
}
