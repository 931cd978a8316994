using Mvvm.Core;

namespace Secretariat.Core.ViewModel
{
	/// <summary>
	/// Opens the licence screen in the shell; Cancelled, Result and TestMode carry the outcome and
	/// mode between caller and view model.
	/// </summary>
	public class LicenseInfoScreenMessage : ScreenChangeMessage<LicenseInfoViewModel>
	{
		public bool Cancelled { get; set; }
		public bool? Result { get; set; }
		public bool TestMode { get; set; }

		/// <summary>
		/// Initializes a new instance of the <see cref="LicenseInfoScreenMessage"/> class.
		/// </summary>
		public LicenseInfoScreenMessage()
			: base(ViewContext.CleanOnMain)
		{
			Type = ScreenRequestType.Shell;
		}

		/// <summary>
		/// Called when showing the view.
		/// </summary>
		/// <param name="viewHost">The view.</param>
		/// <param name="viewModel">The view model.</param>
		/// <param name="isReshow">if set to <c>true</c> [is reshow].</param>
		protected override void OnShow(ViewHost viewHost, GalaSoft.MvvmLight.ViewModelBase viewModel, bool isReshow)
		{
			base.OnShow(viewHost, viewModel, isReshow);
			// Called after the base show so the view model can read and set this message's
			// properties once bound.
			ViewModel.OnLoad(this);
		}
	}
}
