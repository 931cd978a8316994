/*
 * Asks for a column selector screen on the main view, keeping the requesting search view model in
 * Host; after showing, it hands itself to the view model's OnLoad.
 */
using Mvvm.Core;

namespace Secretariat.Core.ViewModel
{
	public class ColumnSelectorMessage : ScreenChangeMessage<ColumnSelectorViewModel>
	{
		public ColumnSelectorMessage(SearchViewModel host, ColumnSelectorViewModel viewModel) : base(viewModel,
			ViewContext.CleanOnMain)
		{
			Host = host;
			Type = ScreenRequestType.Show;
		}

		public SearchViewModel Host { get; }

		protected override void OnShow(ViewHost viewHost, GalaSoft.MvvmLight.ViewModelBase viewModel, bool isReshow)
		{
			base.OnShow(viewHost, viewModel, isReshow);
			// Runs after the base show, so the view model loads only once it is on screen.
			ViewModel.OnLoad(this);
		}
	}
}
