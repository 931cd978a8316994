/*
 * Opens the search dialog as a stack navigation that slides in from the right. It passes along an
 * existing SearchViewModel, so the dialog works on that search's state rather than its own. Every
 * show, including a reshow, calls OnLoad with this message.
 */
using GalaSoft.MvvmLight;
using Mvvm.Core;

namespace Secretariat.Core.ViewModel
{
    /// <summary>
    /// Message for globally searching for form data records
    /// </summary>
    public class SearchDialogMessage : ScreenChangeMessage<SearchDialogViewModel>
    {
        public SearchDialogMessage(SearchViewModel viewModel) : base(ViewContext.CleanOnMain)
        {
            SearchViewModel = viewModel;
            Type = ScreenRequestType.StackNavigation;
            Animation = AnimationType.FromRight;
        }

        /// <summary>
        /// The search viewmodel instance
        /// </summary>
        public SearchViewModel SearchViewModel { get; }

        protected override void OnShow(ViewHost viewHost, ViewModelBase viewModel, bool isReshow)
        {
            base.OnShow(viewHost, viewModel, isReshow);

            ViewModel.OnLoad(this);
        }
    }
}
