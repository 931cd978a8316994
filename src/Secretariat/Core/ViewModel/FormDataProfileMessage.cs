/*
 * Asks for the form data profile lightbox to be shown in a cleaned main context, built from a
 * search result or an existing lightbox view model; on show, it hands itself to that view model's
 * load.
 */
using System;
using GalaSoft.MvvmLight;
using Mvvm.Core;
using Secretariat.Core.Model;

namespace Secretariat.Core.ViewModel {
	public class FormDataProfileMessage : ScreenChangeMessage<FormDataProfileLightboxViewModel> {
		public FormDataProfileMessage(FormDataSearchResult formData)
			: base(ViewContext.CleanOnMain) {
			FormData = formData;
			Type = ScreenRequestType.Show;
		}

		public FormDataProfileMessage(FormDataProfileLightboxViewModel viewModel)
			: base(viewModel, ViewContext.CleanOnMain) {
			FormData = viewModel.FormDataResult;
			Type = ScreenRequestType.Show;
		}


		public bool SummaryTraitsOnly { get; set; } = true;


		public FormDataSearchResult FormData { get; }

		protected override void OnShow(ViewHost viewHost, ViewModelBase viewModel, bool isReshow) {
			base.OnShow(viewHost, viewModel, isReshow);

			// Runs after the base show handling, then passes this message so OnLoad can use
			// FormData and SummaryTraitsOnly.
			ViewModel.OnLoad(this);
		}
	}
}
