/*
 * Lets the user pick which form type a form-data field points to. The constructor reads any form
 * id already stored in the trait's metadata and loads that form before returning. The select
 * command loads the root forms, shows a selector, and takes the chosen form when the selector
 * closes. Setting SelectedForm refreshes the bound icon, name and colour and the error message.
 * Update writes the selected id back into the trait metadata, so it expects a form to be selected.
 */
using Mvvm.Core;
using GalaSoft.MvvmLight.Command;
using Secretariat.Core.Model;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;
using System.Windows.Input;
using System;

namespace Secretariat.Core.ViewModel
{
	public class FormDataFieldSetupViewModel : EditControlViewModel
	{
		Form _selectedForm;

		ICommand _selectFormCommand;

		public ICommand SelectFormCommand {
			get {
				// Creates the command on first access and returns the same instance afterwards.
				return _selectFormCommand ?? (
				_selectFormCommand = new RelayCommand (ShowFormTypeSelector)
				);
			}
		}

        public FormDataFieldSetupViewModel (IFormTraitEditor formTrait) : base (formTrait, "Related Form Type") {
            ErrorMessage = "Select a form type";
            var existingFormId = ReservedMetaData.GetFormDataTraitFormId (FormTrait);
            if (existingFormId != null) {
                var t = Task.Run (async () => {
                    return await Storage.LookupAsync<Form>(existingFormId);
                });
                // Reading Result blocks until the lookup finishes, so SelectedForm is already set
                // when construction returns.
                SelectedForm = t.Result;
            }
        }

        public AppIcon SelectedFormIcon {
            get {
                var form = SelectedForm;

                if (form == null) {
                    return AppIcon.Question;
                } else {
                    return ReservedForms.GetIcon (form);
                }
            }
        }

        public string SelectedFormName {
            get {
                return SelectedForm?.Name ?? "select form";
            }
        }

        public Form SelectedForm {
            get {
                return _selectedForm;
            }

            set {
                // Set returns true only when the value changes, so assigning the same form again
                // raises nothing and leaves ErrorMessage as it was.
                if (Set (ref _selectedForm, value)) {
                    RaisePropertyChanged ("SelectedFormIcon");
                    RaisePropertyChanged ("SelectedFormName");
                    RaisePropertyChanged ("SelectedFormColor");
                    // A form with no Id counts as no selection and gets the error message.
                    if (value != null && value.Id != null) {
                        ErrorMessage = null;
                    } else {
                        ErrorMessage = "No Form Selected";
                    }
                }
            }
        }

        public string SelectedFormColor {
            get {
                return SelectedForm?.Color;
            }
        }

		void ShowFormTypeSelector()
		{

			IEnumerable<Form> rootForms = null;
            var setFormsTask = Task.Run (async () => {
                rootForms = await Storage.GetRootForms ();
            });

			// Waits so that rootForms is assigned before ToList reads it.
			setFormsTask.Wait ();

			var msg = new FormTypeSelectorMessage (rootForms.ToList ());
            msg.AllowGenericFormSelection = true;
            // When the selector closes with nothing chosen, Selected is null and the current form
            // is kept.
            msg.Hidden += (object sender, EventArgs args) => {
				if (msg.Selected != null) {
					this.SelectedForm = msg.Selected;
				}
			};

			msg.Show (null);
		}



		public override void Update ()
		{
            ReservedMetaData.AddFormId (FormTrait.MetaData, SelectedForm.Id);
		}
	}
}
