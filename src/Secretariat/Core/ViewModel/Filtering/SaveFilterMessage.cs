/*
 * Carries a quick filter to the save screen and back: the screen reads OriginalFilterName, then
 * writes SavedFilterName and InvalidateFilters for the sender to inspect.
 */
using GalaSoft.MvvmLight;
using Mvvm.Core;
using Mvvm.Core.ViewModel;
using Secretariat.Core.Model;

namespace Secretariat.Core.ViewModel.Filtering
{
    public class SaveFilterMessage : ScreenChangeMessage<SaveFilterViewModel>
    {
        public QuickFilter QuickFilter { get; }
        public string OriginalFilterName { get; set; }
        public string SavedFilterName { get; set; }
        public bool InvalidateFilters { get; set; }

        public SaveFilterMessage(QuickFilter quickFilter) : base(ViewContext.CleanOnMain)
        {
            this.QuickFilter = quickFilter;
            Type = ScreenRequestType.ErrorAlert;
        }

        protected override void OnShow(ViewHost viewHost, ViewModelBase viewModel, bool isReshow)
        {
            // The view model is loaded after the base show logic runs, on first show and on
            // reshows alike.
            base.OnShow(viewHost, viewModel, isReshow);
            ViewModel.OnLoad(this);
        }
    }
}
