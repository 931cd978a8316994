/*
 * Screen-change message that opens NewFormDataViewModel for a Form, in create mode or in edit mode
 * when existing FormData is given. It carries inputs such as prepopulated results and a name. It
 * also holds settable outputs for the result, trait data, final form and a Saved flag, and it
 * passes itself to the view model each time it is shown.
 */
using Mvvm.Core;
using Mvvm.Core.ViewModel;
using Secretariat.Core.Model;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace Secretariat.Core.ViewModel
{
    public class NewFormDataMessage : ScreenChangeMessage<NewFormDataViewModel>
    {
        public NewFormDataMessage(Form form) : base(ViewContext.CleanOnMain)
        {
            Form = form;
            // Every form-entry screen opened through this message prevents navigation.
            IsNavigationPrevented = true;
        }

        public NewFormDataMessage(Form form, FormData formDataToEdit) : this(form)
        {
            if (formDataToEdit != null)
            {
                IsEdit = true;
                FormDataResult = formDataToEdit;
                // Edit mode uses the record's own form when it has one and falls back to the form
                // passed in.
                Form = formDataToEdit.Form ?? form;
            }
        }

        public bool IsEdit { get; }

        public Form Form { get; }

        public FormData FormDataResult { get; set; }
        public ICollection<TraitData> TraitData { get; set; }
        public Form FinalForm { get; set; }

        public IList<FormDataSearchResult> PrepopulatedFormData { get; set; }

        public string PrepopulatedName { get; set; }

        public bool Saved { get; set; }

	   protected override void OnShow(ViewHost viewHost, GalaSoft.MvvmLight.ViewModelBase viewModel, bool isReshow)
	   {
		  base.OnShow(viewHost, viewModel, isReshow);
		  // Runs after the base show handling, on first shows and reshows alike, so the view model
		  // is reloaded from this message every time.
		  ViewModel.OnLoad(this);
	   }

    }
}
