/*
 * Requests the sort-options screen on behalf of a search view model, and on each show hands itself
 * to that screen's view model.
 */
using System;
using Mvvm.Core;
using Mvvm.Core.ViewModel;
using Secretariat.Core.Model;

namespace Secretariat.Core.ViewModel
{
    public class SortOptionsMessage : ScreenChangeMessage<SortOptionsViewModel>
    {
        public SearchViewModel Parent { get; }

        public SortOptionsMessage(SearchViewModel parent) : base(ViewContext.CleanOnMain)
        {
            Parent = parent;
            Type = ScreenRequestType.ShowMostFree;
        }

        protected override void OnShow(ViewHost viewHost, GalaSoft.MvvmLight.ViewModelBase viewModel, bool isReshow)
        {
            base.OnShow(viewHost, viewModel, isReshow);
            // This runs after base.OnShow. Passing the message to the view model gives its
            // HideCommand something to hide, on first shows and reshows alike.
            ViewModel.OnLoad(this);
        }
    }
}
