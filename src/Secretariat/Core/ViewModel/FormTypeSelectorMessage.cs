/*
 * Screen-change message that adds the form type selector screen with a fly-left animation and
 * carries the child forms and display options. When the screen is shown, it hands itself to the
 * view model's OnLoad so the selector can read these values.
 */
using System.Collections.Generic;
using GalaSoft.MvvmLight;
using Mvvm.Core;
using Secretariat.Core.Model;

namespace Secretariat.Core.ViewModel {
	public class FormTypeSelectorMessage : ScreenChangeMessage<FormTypeSelectorViewModel> {
		public FormTypeSelectorMessage(ICollection<Form> childForms) : base(ViewContext.CleanOnMain) {
			ChildForms = childForms;
			Type = ScreenRequestType.Add;
			Animation = AnimationType.FlyLeft;
		}

		public ICollection<Form> ChildForms { get; }
		public Form Selected { get; set; }
		public bool AllowGenericFormSelection { get; set; }
		public string TypeName { get; set; }
		public string Header { get; set; }

		protected override void OnShow(ViewHost viewHost, ViewModelBase viewModel, bool isReshow) {
			base.OnShow(viewHost, viewModel, isReshow);

			ViewModel.OnLoad(this);
		}
	}
}
