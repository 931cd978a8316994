/*
 * Wraps a FormData record for display and loads its parent Form, its trait data and a summary of
 * trait names and display values the first time each property is read. Each of these getters runs
 * its storage work on the thread pool and blocks the caller with Wait() until it finishes.
 * SummaryItems depends on TraitData: LoadSummaryItems walks the trait data, fetches any trait that
 * lacks a name, and builds the dictionary from it.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GalaSoft.MvvmLight;
using Secretariat.Core.Model;

namespace Secretariat.Core.ViewModel {
	public class FormDataViewModel : ViewModelBase {
		Dictionary<string, string> _summaryItems;
		ICollection<TraitData> _traitData;
		Form _form;

		public FormDataViewModel(FormData formData, IDataStorage storage, Form form = null) {
			FormData = formData;
			Storage = storage;
			Form = form;

			// This only logs when no form is passed and FormData has no FormId; nothing is thrown,
			// so Form can remain null.
			if (form == null && formData.FormId == null) {
				storage.Logger.Error($"FormData view model for form data {formData.Name}:{formData.Id} does not have a matching form");
			}
		}

		public Dictionary<string, string> SummaryItems {
			get {
				if (_summaryItems == null) {
					// This blocks until LoadSummaryItems has finished, and that method reads
					// TraitData, which may itself block on a storage load.
					Task.Run(() => LoadSummaryItems())
						.Wait();
				}

				return _summaryItems;
			}
			set => Set(ref _summaryItems, value);
		}

		public FormData FormData { get; }
		public Form Form {
			get {
				if (_form == null) {
					// When FormId is null, this logs and _form stays null, so the same attempt is
					// repeated on every later read.
					Task.Run(delegate {
						//Get form
						if (FormData.FormId!=null) {
							var task = Storage.LookupAsync<Form>(FormData.FormId);
							task.Wait();
							_form = task.Result;
						} else
						{
							Storage.Logger.Error("Form data " + (FormData.Name ?? FormData.Id) + " did not have a parent form id");
						}
						
					}).Wait();
				}
				return _form;
			}
			private set => _form = value;
		}

		public IDataStorage Storage { get; }

		public ICollection<TraitData> TraitData {
			get {
				if (_traitData == null) {
					// A null result from storage becomes an empty list, so later reads do not
					// reload and the foreach in LoadSummaryItems still runs.
					Task.Run(async delegate { _traitData = await Storage.GetTraitData(FormData) ?? new List<TraitData>(); }).Wait();
				}

				return _traitData;
			}
			protected set => Set(ref _traitData, value);
		}

		public async Task LoadSummaryItems() {
			var summaryItems = new Dictionary<string, string>();

			foreach (var traitData in TraitData) {
				//Fetch trait
				if (traitData.Trait?.Name == null) {
					traitData.Trait = await Storage.LookupAsync<Trait>(traitData.TraitId);
				}

				// When two trait data entries share a trait name, the first entry is kept and each
				// later one is skipped with a warning.
				if (summaryItems.ContainsKey(traitData.Trait.Name)) {
					Storage.Logger.Warn($"A trait named {traitData.Trait.Name} already exists in the summary for form data {FormData.Id}");
					continue;
				}

				summaryItems.Add(traitData.Trait.Name, await TraitDataViewModel.GetDisplayValue(traitData.Trait, traitData, Storage.App));
			}
			
			SummaryItems = summaryItems;
		}
	}
}
