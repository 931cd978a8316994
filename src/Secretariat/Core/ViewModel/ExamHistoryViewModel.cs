/*
 * Loads an animal's exam history and shows it as a grid of past exams, one list per exam type.
 * OnLoad calls Load, which runs LoadExamHistory on a background thread. That method fetches the
 * animal's data and builds the exam-type menu with LoadCompatibleExamTypes. It then executes the
 * first menu item's command, and those items are built with OnExamTypeSelected as their callback.
 * The chosen type's records are searched, and PopulateRowData builds shared column headers and
 * rows sorted newest first into ExamItems. Creating or editing an exam opens a form message, and
 * its outcome feeds back into ExamItems, or into the next LoadExamHistory call through
 * _viewExamMsg.
 */
using System;

using System.Linq;

using System.Windows.Input;

using GalaSoft.MvvmLight.Command;

using Mvvm.Core;
using Mvvm.Core.Notification;
using Mvvm.Core.ViewModel;

using LorroMex.Logging;

using Secretariat.Core.Model;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace Secretariat.Core.ViewModel
{
	public class ExamHistoryViewModel : ScreenViewModel<ExamHistoryMessage>
	{
		IList<FormDataRowData> _examItems;
		IList<MenuItem<Form>> _examTypes;
		string _header;
		/// <summary>
		/// Set to true only while the first exam type's command runs during the initial load.
		/// OnExamTypeSelected reads it and clears it, so it affects that one selection only.
		/// </summary>
		bool _loadingExams;
		FormDataRowData _selectedExam;
		MenuItem<Form> _selectedExamType;
		RelayCommand _showAnimalProfileCommand;
		ICommand _showHeaderInfoCommand;
		/// <summary>
		/// Holds the last editor opened by SelectExam. If that editor reports Saved, a later
		/// LoadExamHistory call reloads the rows of the selected type.
		/// </summary>
		NewFormDataMessage _viewExamMsg;
		ICylefenLicenseManager _licenseManager;
		string _formName;
		
		public ExamHistoryViewModel(IApplication app, IDataStorage storage, ICylefenLicenseManager licenseManager, ILogger logger)
		{
			App = app;
			Storage = storage;
			Logger = logger;
			CreateNewExamCommand = new RelayCommand(CreateNewExam);
			Header = "Exam History";
			_licenseManager = licenseManager;
		}

		public IApplication App { get; }
		public IDataStorage Storage { get; }
		public ILogger Logger { get; }
		public IList<MenuItem<Form>> ExamTypes
		{
			get => _examTypes;
			set => Set(ref _examTypes, value);
		}
		public FormData FormData { get; private set; }
		public FormDataSearchResult SelectedHorse => Message?.SelectedAnimal;

		public ICollection<TraitData> TraitData { get; private set; }

		public ExamHistoryMessage Message { get; private set; }

		public string Header
		{
			get => _header;
			set => Set(ref _header, value);
		}
		public RelayCommand CreateNewExamCommand { get; }
		public FormDataRowData SelectedExam
		{
			get => _selectedExam;
			set => Set(ref _selectedExam, value);
		}

		public IList<FormDataColumnHeader> Headers
		{
			get
			{
				// Every row built by one PopulateRowData call shares the same header list, so the
				// first row with headers is enough. When there are no rows this returns null.
				return ExamItems.Where(item => item.Headers != null).Select(item => item.Headers).FirstOrDefault();
			}
		}
		public IList<FormDataRowData> ExamItems
		{
			// When the field is null a new empty list is returned, so callers can read Count
			// without checking for null.
			get => _examItems ?? (new List<FormDataRowData>());
			set
			{
				if (Set(ref _examItems, value))
				{
					// Headers is derived from ExamItems, so the view must be told to re-read it
					// whenever the list is replaced.
					RaisePropertyChanged(() => Headers);
				}
			}
		}
		public ICommand ShowHeaderInfoCommand => _showHeaderInfoCommand ?? (_showHeaderInfoCommand = new RelayCommand<int>(ShowHeaderInfo));
		public RelayCommand ShowAnimalProfileCommand => _showAnimalProfileCommand ?? (_showAnimalProfileCommand = new RelayCommand(ShowAnimalProfile));
		public MenuItem<Form> SelectedExamType
		{
			get => _selectedExamType;
			set
			{
				// The previous item is kept so its IsSelected flag can be cleared once the new
				// item is marked.
				var oldVal = _selectedExamType;
				if (Set(ref _selectedExamType, value))
				{
					if (oldVal != null)
					{
						oldVal.IsSelected = false;
					}
					value.IsSelected = true;
				}
			}
		}
		public bool Loaded { get; private set; }

		void ShowAnimalProfile()
		{
			if (SelectedHorse == null)
				return;

			var msg = new FormDataProfileMessage(SelectedHorse);

			msg.Show();
		}
		void ShowHeaderInfo(int index)
		{
			// The index comes from the view's column. Any index outside the header list is
			// ignored, so no toast is shown.
			if (Headers == null || Headers.Count <= index || index < 0)
				return;

			var header = Headers[index];
            Trait key = header.Key;
            string title, message;
            // A trait-backed column takes its title and text from the trait. Other columns, such
            // as the plain date column, use the header's own text.
            if (key != null)
            {
                title = key.Name;
                message = key.Description;
            }
            else
            {
                title = header.Text;
                message = header.Description;
            }

            // With no message text the toast stays 3.6 seconds, and with text it stays 5.75
            // seconds.
            var timeout = TimeSpan.FromSeconds(message == null ? 3.6 : 5.75);

			ToastNotification.Send(message, title, null, null, timeout);
		}
		void CreateNewExam()
		{
			// No key exists when no compatible exam type was found or none has been selected yet.
			if (SelectedExamType?.Key == null)
			{
				UserNotification.SendWarning($"Failed to find an exam type that is suitable for {SelectedHorse.FormDataName} ({SelectedHorse.FormName}). Ensure that your exam forms have relationships fields configured to this animal type.", "Unknown Exam Type");
				return;
			}

			// An office license blocks creating exams, although SelectExam still lets existing
			// exams be viewed.
			if (_licenseManager.IsOfficeLicense)
			{
				Logger.Warn("New exams cann't be created with an office license restriction");
				UserNotification.SendWarning("New exams cannot be created using an office license", "Office License Restriction");
				return;
			}

			var msg = new NewFormDataMessage(SelectedExamType?.Key)
			{
				PrepopulatedFormData = new List<FormDataSearchResult> { SelectedHorse }
			};

			// If the editor produced a record, it becomes the first result ahead of the existing
			// rows' results, and every row is rebuilt. For example, two existing rows give three
			// results with the new one at index 0. Rebuilding re-sorts the headers against the new
			// first record. If the editor was cancelled and the list is empty, ExamItems is reset
			// and announced so the view shows its empty state.
			msg.Hidden += (sender, args) =>
			{
                if (msg.FormDataResult != null)
				{
					Task.Run(async () =>
					{
						var result = FormDataSearchResult.Create(msg.FinalForm, msg.FormDataResult, msg.TraitData, Storage);
						List<FormDataSearchResult> results;
						if (ExamItems.Count > 0)
						{
							results = ExamItems.Select(t => t.Result).ToList();
							results.Insert(0, result);
						}
						else
						{
							results = new List<FormDataSearchResult> { result };
						}

						await PopulateRowData(results);
					});
                }
				else if (ExamItems?.Count == 0)
                {
                    ExamItems = null;
                    RaisePropertyChanged(() => ExamItems);
                }
            };

			msg.Show();
		}

		public override void OnLoad(ExamHistoryMessage message)
		{
			// The load runs without being awaited. Faults are handed to the logger instead of
			// reaching the caller.
			Load(message).DoNotAwait(Logger);
		}

		public Task Load(ExamHistoryMessage message)
		{
			Message = message;
			return Task.Run(() =>
			{
				// An error is logged and shown to the user but does not stop the rest of the load.
				// Loaded still becomes true after a failure.
				try
				{
					LoadExamHistory().Wait();
				}
				catch (Exception e)
				{
					Logger.Error(e.Message, e);
					UserNotification.SendError(e.Message, "Failed to load Exam History");
				}

				// A report view model skips the automatic exam-type selection, so here it preloads
				// the animal profile instead.
				if (message.IsReportViewModel)
				{
					GetAnimalProfile().Wait();
				}

				Loaded = true;
			});
		}

		public FormDataProfileLightboxViewModel AnimalProfile { get; private set; }

		/// <summary>
		/// On the first call ExamTypes is null, so the exam types are computed and the first one is
		/// selected. On later calls the rows are reloaded only when the last opened editor was
		/// saved. The working message shown here is hidden on every path.
		/// </summary>
		async Task LoadExamHistory()
		{
			var msg = WorkingMessage.Send("LoadExamHistory");
			FormData = await SelectedHorse.GetFormData();
			TraitData = await SelectedHorse.GetTraitData();
			Header = (SelectedHorse.FormDataName ?? "Animal") + " History";
			if (ExamTypes == null)
			{
				ExamTypes = await LoadCompatibleExamTypes(SelectedHorse);
				// With no compatible exam types this screen is abandoned. On the UI thread the
				// working message is hidden and the animal's form data screen is shown in its
				// place. When that screen closes, this screen's message is hidden too and the
				// warning toast is dismissed.
				if (ExamTypes.Count == 0)
				{
					var toast = new ToastNotification(
						$"No related form types exist for {SelectedHorse.FormName} forms.  Go to Settings -> Edit Forms to create a related form type for {SelectedHorse.FormName}",
						$"No {SelectedHorse.FormName} Exam Exists", NotificationSeverity.Warning)
					{
						Timeout = TimeSpan.FromSeconds(9)
					};
					toast.Send();
					App.BeginInvokeOnUI(() =>
					{
						// dismiss the form data over this exam history message
						// we are doing this on the UI thread to make sure it occurs 
						// after the form data is shown on screen
						msg.Hide();

						// Animation is turned off so that hiding this message later does not
						// animate a screen the user never saw.
						Message.Animation = AnimationType.None;
						var profile = new FormDataMessage(SelectedHorse.FormData);

						// wait until our profile message shows then update the animation before triggering the hide event
						// to transition back to the animal profile...
						profile.Hidden += (sender, args) =>
						{
							Message.Hide();

							// if this toast hasn't been dismissed already let's do that now
							if (!toast.IsDismissed)
								toast.Dismiss();									
						};
						profile.Show();
					});

					return;
				}	// if zero compatible exam types exist we don't want to show the exam history message or even the animal profile

				if (!Message.IsReportViewModel) // if this is not a report let's load the exam history
				{
					_loadingExams = true;
					// The flag tells OnExamTypeSelected that this selection is part of the initial
					// load and not a user's choice.
					ExamTypes.FirstOrDefault()?.SelectedCommand.Execute(null);
					_loadingExams = false;
				}
			}
			else if (SelectedExamType != null)
			{
                if (_viewExamMsg?.Saved ?? false)
                {
					await Task.Run(async () => // refresh rows to capture any changes.
					{
						// Passing true means an empty result does not open a new exam
						// automatically when several exam types exist.
						await LoadExamHistory(SelectedExamType, msg, true);
					});
				}
			}
			msg.Hide();
		}

		public string FormName
		{
			// Defaults to "exam" when unset. The setter stores lowercase text, so "Ultrasound"
			// becomes "ultrasound".
			get => _formName ?? "exam";
			set => Set(ref _formName, value?.ToLower());
		}
	

		/// <summary>
		/// The animal type is the last form in the start screen workflow. When it is known, its
		/// child forms are the candidates, or the type itself if it has no children. Otherwise the
		/// candidates are the forms related to the animal's own form. A candidate that is the
		/// parent of another candidate is dropped, so only leaf forms become menu items. For
		/// example, with A the parent of B, only B is kept.
		/// </summary>
		async Task<List<MenuItem<Form>>> LoadCompatibleExamTypes(FormDataSearchResult selectedAnimal)
		{
			Form animalType = null;

			var animalTypeId = AppDataObjects.Current?.StartScreenWorkflow?.LastOrDefault();
			if (animalTypeId != null)
			{
				animalType = await Storage.LookupAsync<Form>(AppDataObjects.Current?.StartScreenWorkflow.Last());
			}

			ICollection<Form> relatedForms;
			if (animalType == null)
			{
				Logger.Warn("Could not determine the primary data collection form to use for historical info.");
				relatedForms = (await Storage.GetRelatedForms(selectedAnimal.Form));
				if (relatedForms.Count == 1)
				{
					FormName = relatedForms.First().Name;
				}
			}
			else
			{
				relatedForms = await Storage.GetChildForms(animalType);
				if (relatedForms.Count == 0)
				{
					relatedForms = new List<Form>(new [] { animalType });
				}
				FormName = animalType.Name;
			}

			var parents = relatedForms.Where(e => e.ParentId != null).Select(e => e.ParentId);
			var items = relatedForms.Where(e => !parents.Contains(e.Id)).Select(e => new MenuItem<Form>(OnExamTypeSelected, e, e.Name)).ToList();

			// we want to put the common forms at the top.
			if (AppDataObjects.Current?.SeedForms != null)
			{
				// Seed forms come first in seed-list order, followed by the other forms
				// alphabetically. For example, with seeds [X, Y], the items Y, Z, X, A sort to X,
				// Y, A, Z.
				items.Sort((f1, f2) =>
				{
					var i1 = AppDataObjects.Current.SeedForms.IndexOf(f1.Key);
					var i2 = AppDataObjects.Current.SeedForms.IndexOf(f2.Key);

					if (i1 >= 0 && i2 >= 0)
						return i1.CompareTo(i2);
					if (i1 >= 0)
						return -1;
					if (i2 >= 0)
						return 1;

					return String.Compare(f1.Text, f2.Text, StringComparison.CurrentCultureIgnoreCase);
				});
			}
			else
			{
				items.Sort((f1, f2) => String.Compare(f1.Text, f2.Text, StringComparison.CurrentCultureIgnoreCase));
			}

			// The relationship check runs only when there is more than one candidate. A single
			// candidate is kept even without a relationship to the animal.
			if (items.Count > 1)
			{
				// iterate over exam types and remove those types that do NOT contain
				// a relationship to the selected animal.
				foreach (var item in items.ToArray())
				{
					var formTraits = (await Storage.GetFormTraits(item.Key)).ToList();

					var hasRelationship = false;

					foreach (var formTrait in formTraits)
                    {
						if (formTrait.Trait == null)
						{
							// A trait that was not loaded is looked up and stored on the form
							// trait, so later uses of it skip the lookup.
							formTrait.Trait = await Storage.LookupAsync<Trait>(formTrait.TraitId);
						}

						// Only FormData traits link to another form. Their reserved metadata names
						// the form they point to.
						if (formTrait.Trait.DataType != DataType.FormData)
                        {
							continue;
						}

						var formIdValue = ReservedMetaData.GetFormDataTraitFormId(formTrait);
						if (formIdValue == null)
                        {
							continue;
						}

						if (IsMatchingAnimal(formIdValue, selectedAnimal))
                        {
							hasRelationship = true;
							break;
						}
					}

					if (!hasRelationship)
					{
						Logger.Info($"Exam type '{item.Key.Name}' does not have a relationship to '{selectedAnimal.FormName}'");
						items.Remove(item);
					}
				}
			}

			return items;
		}

		bool IsMatchingAnimal(string animalFormId, FormDataSearchResult selectedAnimal)
        {
			// The trait matches when it points at the animal's own form, or at a form that the
			// animal's form descends from.
			if (animalFormId == selectedAnimal.FormId)
            {
				return true;
			}

			return Storage.IsDescendent(selectedAnimal.Form, animalFormId);
        }

		void OnExamTypeSelected(MenuItem<Form> selected)
		{
			// The flag is copied and cleared before the early return. That way it never carries
			// over to a later choice made by the user, even when the current type is chosen again.
			var loadingExams = _loadingExams;
			_loadingExams = false;
			if (SelectedExamType == selected)
				return;
			var msg = WorkingMessage.Send("OnExamTypeSelected");
            SelectedExamType = selected;

			Task.Run(async () =>
			{
				await LoadExamHistory(selected, msg, loadingExams);
			}).DoNotAwait(Logger);
		}

		/// <summary>
		/// Searches this animal's records limited to the chosen form, ordered by creation time. If
		/// there are none, a new exam opens automatically unless this is the initial load with
		/// several exam types. For example, an initial load with one type and no exams opens the
		/// editor, while one with three types does not.
		/// </summary>
		async Task LoadExamHistory(MenuItem<Form> selected, WorkingMessage msg, bool loadingExams)
		{
			FormName = selected.Key.Name;

			// find all exams for this animal
			var previousExams = await Storage.SearchFormData(FormData, sortOption: SortOption.Created, forms: new[] { selected.Key });

            if (previousExams == null || previousExams.Count == 0)
			{
				Logger.Info($"No previous exams found on {Header}");
				msg.Hide();
				if (!loadingExams || ExamTypes.Count <= 1)
				{
					// automatically create a new exam.
					App.BeginInvokeOnUI(() =>
					{
						if (ExamItems.Count > 0)
						{
							ExamItems.Clear();
						}

						Task.Run(() =>
						{
							// The short delay and second UI-thread hop let the cleared list appear
							// before the new-exam editor opens.
							Task.Delay(250).Wait();
							App.BeginInvokeOnUI(() =>
							{
								CreateNewExamCommand.Execute(null);
							}); ;
						});
					});
				}
				return;
			}
			await PopulateRowData(previousExams);
			msg.Hide();
		}

		async Task PopulateRowData(IEnumerable<FormDataSearchResult> previousExams)
		{
			// Throws when no exam type is selected, since the headers cannot be built without a
			// form.
			ExamItems = await PopulateRowData(previousExams, SelectedExamType?.Key ?? throw new InvalidOperationException(), Storage);
		}

		/// <summary>
		/// The first column is always the date column, backed by the form's manual date trait when
		/// it has one. Visible form traits follow, except manual date traits and FormData traits
		/// that point back to a form the animal's form descends from, since every row already
		/// belongs to this animal. All rows share one header list, which is sorted once against the
		/// first record.
		/// </summary>
		public async Task<List<FormDataRowData>> PopulateRowData(IEnumerable<FormDataSearchResult> previousExams, Form examType, IDataStorage storage)
		{
			// build data set to represent on screen.
			var examItems = new List<FormDataRowData>();

			// build header
			var headerList = new List<FormDataColumnHeader>();

			// If there is a Manual Date Trait on this form then let it be the 1st header column on the view
			var formTraits = await storage.GetFormTraits(examType);
			var traits = (await storage.GetTraits(examType))?.ToList();
			var dateTrait = traits?.FirstOrDefault(IsManualFormDataDate);
			headerList.Add(dateTrait == null ? new FormDataColumnHeader(FormDataColumnHeaderType.Date) : new FormDataColumnHeader(FormDataColumnHeaderType.Date, dateTrait));

			// only include traits that are not descendents (Ie. A donor/recip)
			// or traits not already on the 1st or 2nd header column
			foreach (var formTrait in formTraits)
			{
				var trait = traits?.FirstOrDefault(t => t.Id == formTrait.TraitId);
				if (!IsManualFormDataDate(trait) && !formTrait.Hidden)
				{
					if (trait?.DataType == DataType.FormData && SelectedHorse != null)
					{
						var formId = ReservedMetaData.GetFormDataTraitFormId(trait);
						if (storage.IsDescendent(SelectedHorse.Form, formId))
						{
							continue;
						}
					}

					headerList.Add(new FormDataColumnHeader(FormDataColumnHeaderType.Trait, trait));
				}
			}

			// create rows
			var firstRowAdded = false;
			foreach (var item in previousExams)
			{
				// make sure the first row is recognized as the most recent.
				if (!firstRowAdded)
				{
					await SortHeader(item, headerList);
					firstRowAdded = true;
				}

				var row = await CreateExamHistoryRow(item, headerList);
				examItems.Add(row);
			}

			UpdateExamItems(examItems);

			return examItems;
		}

		static bool IsManualFormDataDate(Trait t)
		{
            // A trait counts as a manual date only when it allows future dates, does not prevent
            // past dates and defaults to today. All three conditions must hold.
            var meta = ReservedMetaData.GetDateMetaData(t);
            if (meta != null && 
				true == meta.AllowFutureDate && 
				true != meta.PreventPastDate &&
				DateTraitDefaultType.Today == meta.DefaultDateType)
            {
                return true;
            }

            return false;
		}

		/// <summary>
		/// Date headers sort first, and only one is ever added. Headers whose trait is not on the
		/// record's form go after those that are. Frozen traits come before unfrozen ones, and the
		/// rest use the form-trait ordering. A missing Form is filled in from the record when the
		/// form trait belongs to it, before the frozen flag is read.
		/// </summary>
		static async Task SortHeader(FormDataSearchResult item, List<FormDataColumnHeader> headerList)
		{
			var formTraits = (await item.GetFormTraits()).ToArray();
			headerList.Sort((header, header2) =>
			{
				if (header.Type == FormDataColumnHeaderType.Date)
				{
					return -1;
				}
				if (header2.Type == FormDataColumnHeaderType.Date)
				{
					return 1;
				}
				var x = formTraits.FirstOrDefault(t => t.TraitId == header.Key.Id);

				if (x == null)
				{
					return 1;
				}

				if (x.Form == null && x.FormId == item.FormId)
				{
					x.Form = item.Form;
				}

				var y = formTraits.FirstOrDefault(t => t.TraitId == header2.Key.Id);
				if (y == null)
				{
					return -1;
				}

				if (y.Form == null && y.FormId == item.FormId)
				{
					y.Form = item.Form;
				}

				var fx = ReservedMetaData.GetDisplayFrozen(x);
				var fy = ReservedMetaData.GetDisplayFrozen(y);

				if (fx == true && fy != true)
				{
					return -1;
				}
				if (fy == true && fx != true)
				{
					return 1;
				}

				return ReservedFormTrait.CompareTo(x, y);
			});
		}

		/// <summary>
		/// Sorts the rows newest first and marks the first and last ones. An empty list is returned
		/// unchanged.
		/// </summary>
		protected static List<FormDataRowData> UpdateExamItems(List<FormDataRowData> examItems)
		{
			// update 1st and last exam items.
			if (examItems.Count > 0)
			{
				examItems.Sort(CompareExamItems);

				examItems.First().IsFirst = true;
				examItems.Last().IsLast = true;
			}

			return examItems;
		}

		public static int CompareExamItems(FormDataRowData x, FormDataRowData y)
		{
			// if both rows have SortDate values then let's sort by them
			if (x.SortDate.HasValue  && y.SortDate.HasValue)
			{
				// Arguments are swapped, so y is compared to x and a later SortDate comes first.
				return (y.SortDate.Value).CompareTo(x.SortDate.Value);
			}

			// revert to the default sorting algorithm
			return CompareRowDataByDate(x, y);
		}

		static async Task<FormDataRowData> CreateExamHistoryRow(FormDataSearchResult item, IList<FormDataColumnHeader> headerList)
		{
			var row = new FormDataRowData(item, headerList);
			await row.CreateRowAsync();

			return row;
		}

		/// <summary>
		/// Rows are compared by SortDate, then by creation time, then by update time, each newest
		/// first, and only when both rows have the value. Without any of these, the first cell's
		/// text is compared ordinally in ascending order.
		/// </summary>
		public static int CompareRowDataByDate(RowDataViewModel<FormDataSearchResult> r1, RowDataViewModel<FormDataSearchResult> r2)
		{
			// sort by the sort date first...
			if (r1 is FormDataRowData r1data && r2 is FormDataRowData r2data)
            {
                if (r2data.SortDate.HasValue && r1data.SortDate.HasValue)
                {
					return r2data.SortDate.Value.CompareTo(r1data.SortDate.Value);
				}
			}

			// when the created timestamp has a value use it...
			if (r2.Result.LocalCreated.HasValue && r1.Result.LocalCreated.HasValue)
			{
				return r2.Result.LocalCreated.Value.CompareTo(r1.Result.LocalCreated.Value);
			}

			// revert to modified timestamp
			if (r1.Result.LocalUpdated.HasValue && r2.Result.LocalUpdated.HasValue)
			{
				return (r2.Result.LocalUpdated.Value).CompareTo(r1.Result.LocalUpdated.Value);
			}

			return String.Compare(r1.Row[0], r2.Row[0], StringComparison.Ordinal);
		}

		/// <summary>
		/// Being async void, it catches every exception itself and logs it, because no caller can
		/// await it. With an office license the exam opens read-only. Otherwise it opens in an
		/// editor, which is kept in _viewExamMsg so the next load can refresh the rows if it was
		/// saved.
		/// </summary>
		public async void SelectExam(RowDataViewModel<FormDataSearchResult> selected = null)
		{
			try
			{
				selected = selected ?? SelectedExam;

				if (selected?.Result == null)
				{
					Logger.Debug("Cannot select NULL exam");
					return;
				}

				if (!ExamItems.Contains(selected))
				{
					Logger.Warn($"Cannot select {selected.Result.FormDataName} because it is not in the list of exams");
					return;
				}

				var formData = await selected.Result.GetFormData();

				if (_licenseManager.IsOfficeLicense)
                {
					FormDataMessage msg = new FormDataMessage(formData);
					msg.Show();
					return;
                }

				Logger.Info($"Editing selected exam {selected.Result.FormDataName}");

				var dataCollectionForm = await selected.Result.GetForm();
				var msg2 = new NewFormDataMessage(dataCollectionForm, formData)
				{
					PrepopulatedFormData = new List<FormDataSearchResult> { SelectedHorse }
				};
				_viewExamMsg = msg2;

				msg2.Show();
			}
			catch (Exception e)
			{
				Logger.Debug($"Exam Items is {ExamItems == null}\nSelected Item is {SelectedExam}: - ${e.Message}", e);
			}
		}

        public async Task<FormDataProfileLightboxViewModel> GetAnimalProfile()
        {
            // The profile is created and loaded once with all traits, and later calls return the
            // same instance.
            if (AnimalProfile == null)
            {
	            AnimalProfile = new FormDataProfileLightboxViewModel(App, Storage, Logger);

	            await AnimalProfile.Load(new FormDataProfileMessage(SelectedHorse)
	            {
		            SummaryTraitsOnly = false
	            });
            }

            return AnimalProfile;
        }
    }
}
