using Mvvm.Core;

namespace Secretariat.Core.ViewModel
{
	/// <summary>
	/// Message class for initializing the import screen.  It will trigger OnLoad which will initialize the first
	/// step of the import process
	/// </summary>
	public class ImportMessage : ScreenChangeMessage<ImportViewModel>
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="ImportMessage"/> class.  Is initialized to clean the screen
		/// on the main application frame.
		/// </summary>
		public ImportMessage() : base(ViewContext.CleanOnMain)
		{
			// Shell requests replace the main frame's content rather than stacking a dialog over
			// it.
			Type = ScreenRequestType.Shell;
		}

		/// <summary>
		/// Called when showing the view to make any view specific adjustments that are required.
		/// </summary>
		/// <param name="viewHost">The view.</param>
		/// <param name="viewModel">The view model.</param>
		/// <param name="isReshow">if set to <c>true</c> is re showing the view.</param>
		protected override void OnShow(ViewHost viewHost, GalaSoft.MvvmLight.ViewModelBase viewModel, bool isReshow)
		{
			base.OnShow(viewHost, viewModel, isReshow);
			// Runs after the base show so the view model is bound before the first import step
			// starts; a reshow (after the form selector closes) keeps the chosen form.
			if (!isReshow) ViewModel.OnLoad(this);
		}
	}
}
