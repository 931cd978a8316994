/*
 * Modal screen request that opens NewFormViewModel. It carries an optional parent form and an
 * optional form to edit, and a non-null form to edit puts the dialog into edit mode. The view
 * model writes the saved form into Result.
 */
using GalaSoft.MvvmLight;
using Mvvm.Core;
using Secretariat.Core.Model;

namespace Secretariat.Core.ViewModel
{
    public class NewFormMessage : ScreenChangeMessage<NewFormViewModel>
    {
        public NewFormMessage() : base(ViewContext.CleanOnMain)
        {
            Type = ScreenRequestType.Modal;
        }

        public Form Parent { get; set; }

        public Form Result { get; set; }
        public bool IsEdit => FormToEdit != null;
        public Form FormToEdit { get; set; }

        protected override void OnShow(ViewHost viewHost, ViewModelBase viewModel, bool isReshow)
        {
            // OnLoad runs after the base show on every show, including reshows, so the view model
            // refills its fields from this message each time.
            base.OnShow(viewHost, viewModel, isReshow);
            ViewModel.OnLoad(this);
        }
    }
}
