/*
 * Carries a FilterOptionsViewModel to be shown as a modal screen on the main context, keeps the
 * SearchViewModel it was created for, and passes itself to the view model's OnLoad when shown.
 */
using GalaSoft.MvvmLight;

namespace Secretariat.Core.ViewModel.Filtering
{
    public class FilterOptionsMessage : Mvvm.Core.ScreenChangeMessage<FilterOptionsViewModel>
    {
        public FilterOptionsMessage(SearchViewModel parent, FilterOptionsViewModel viewModel) : base(viewModel, Mvvm.Core.ViewContext.CleanOnMain)
        {
            this.Parent = parent;
            this.Type = Mvvm.Core.ScreenRequestType.Modal;
        }

        public SearchViewModel Parent { get; }

        protected override void OnShow(Mvvm.Core.ViewHost viewHost, ViewModelBase viewModel, bool isReshow)
        {
            base.OnShow(viewHost, viewModel, isReshow);

            // Runs after the base show logic, and on every reshow too, since isReshow is not
            // checked here.
            ViewModel.OnLoad(this);
        }
    }
}
