using Mvvm.Core;
using GalaSoft.MvvmLight;

namespace Secretariat.Core.ViewModel
{
    /// <summary>
    /// Message for search screen grouping search results by service user
    /// </summary>
    public class SearchScreenMessage : ScreenChangeMessage<SearchScreenViewModel>
    {
        /// <summary>
        /// Cleans the main view context on show. No stack or animation type is set, so the base
        /// defaults apply.
        /// </summary>
        public SearchScreenMessage() : base(ViewContext.CleanOnMain)
        {
        }

        protected override void OnShow(ViewHost viewHost, ViewModelBase viewModel, bool isReshow)
        {
            base.OnShow(viewHost, viewModel, isReshow);

            // Triggers a forced search refresh on every show.
            ViewModel.OnLoad(this);
        }
    }
}
