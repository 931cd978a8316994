/*
 * View model for a quick-report screen. OnLoad takes a message with a report path and optional
 * items. It sets the header and dates, and chooses one of three setups: a user picker, a form-data
 * selector, or the passed items as they are. GetReportGenerator then writes the chosen dates, user
 * and items back into Path and its filter, and builds a single or combined generator from them.
 * OnLoad must run first, since GetReportGenerator dereferences Path and Message without checks.
 */
using Secretariat.Core.Model;
using Mvvm.Core.ViewModel;
using System;
using LorroMex.Logging;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Command;

namespace Secretariat.Core.ViewModel
{
    public class GenerateQuickReportViewModel : ScreenViewModel<GenerateQuickReportMessage>
    {
        /// <summary>
        /// Defaults give an end of today at 23:00 (midnight plus 23 hours) and a start of midnight
        /// 30 days earlier. Date range and images checkbox start visible. The fields are set
        /// directly, so the EndDate setter's adjustment does not apply here.
        /// </summary>
        public GenerateQuickReportViewModel(IApplication app, IDataStorage storage, ILogger logger)
        {
            var now = DateTime.Today;
            now = now.AddHours(23);
            // Built from ticks, so the value's Kind is Unspecified rather than the Local kind of
            // DateTime.Today.
            _endDate = new DateTime(now.Ticks);
            _showDateRange = true;
            now = DateTime.Today;
            _startDate = now.Subtract(TimeSpan.FromDays(30));
            _showImagesCheckbox = true;
            App = app;
            Storage = storage;
            Logger = logger;
        }

        public IApplication App { get; }

        public IDataStorage Storage { get; }

        public ILogger Logger { get; }

        public FormDataSearchResult[] ReportItems { get; private set; }

        public GenerateQuickReportMessage Message { get; private set; }

        private RelayCommand _closeCommand;
        private DateTime? _endDate;
        private string _header;
        private bool _includeImages;
        private bool _showDateRange;
        private bool _showFormDataSelector;
        private DateTime? _startDate;
        private string _formName;
        private bool _showUserSelector;
        private IEnumerable<User> _users;
        private User _selectedUser;
        private bool _showImagesCheckbox;

        public string Header
        {
            get { return _header; }
            set { Set(ref _header, value); }
        }

        public RelayCommand CloseCommand
        {
            get { return _closeCommand ?? (_closeCommand = new RelayCommand(Close)); }
        }

        public bool ShowDateRange
        {
            get { return _showDateRange; }
            set { Set(ref _showDateRange, value); }
        }

        public bool IncludeImages
        {
            get { return _includeImages; }
            set { Set(ref _includeImages, value); }
        }

        public DateTime? EndDate
        {
            get { return _endDate; }
            set
            {
                // A value at hour 0 or 1 is pushed to 23:59:59 of the same day, so a date-only
                // pick covers the whole day. For example, 00:00 becomes 23:59:59, while 02:00 is
                // kept as is.
                if (value.HasValue && value.Value.Hour <= 1)
                {
                    value = new DateTime(value.Value.Year, value.Value.Month, value.Value.Day, 23, 59, 59);
                }
                Set(ref _endDate, value);
            }
        }

        public DateTime? StartDate
        {
            get { return _startDate; }
            set { Set(ref _startDate, value); }
        }

        public bool ShowFormDataSelector
        {
            get { return _showFormDataSelector; }
            set { Set(ref _showFormDataSelector, value); }
        }

        public TraitDataHost FormDataSelectorViewModel { get; set; }

        public string FormName
        {
            get { return _formName; }
            set { Set(ref _formName, value); }
        }

        /// <summary>
        /// Async void, so callers cannot await it and may see properties change after it returns.
        /// </summary>
        public override async void OnLoad(GenerateQuickReportMessage message)
        {
            Message = message;
            Path = Message.Path;
            var reportType = Message.ReportType;
            Header = Path.ReportName;
            // Query dates are cut to the day. The end date goes through the setter, so it becomes
            // 23:59:59 of that day.
            if(Path.Filter.Query.StartDate.HasValue)
            {
                StartDate = Path.Filter.Query.StartDate.Value.Date;
            }
            if (Path.Filter.Query.EndDate.HasValue)
            {
                EndDate = Path.Filter.Query.EndDate.Value.Date;
            }
            // No items were passed, so the user either picks a user (user report) or picks one
            // record through the form selector.
            if (Message.ReportItems == null || Message.ReportItems.Count == 0)
            {
                ReportItems = null;
                FormName = Path.FilterFormName ?? reportType.Name;
                if (reportType == ReservedForms.UserReportForm)
                {
                    ShowFormDataSelector = false;
                    var progress = ProgressMessage.Show();
                    // The user fetch runs on the thread pool while the progress indicator is
                    // shown.
                    await Task.Run(() => LoadUsersAsync());
                    progress.Hide();
                }
                else
                {
                    var filterForm = Path.FilterForm;
                    if (filterForm == null)
                    {
                        ShowFormDataSelector = false;
                    }
                    else
                    {
                        ShowFormDataSelector = true;
                        // The selector searches records of the filter form. The host is created
                        // only once and reused on later loads, but a new trait view model is
                        // attached each time.
                        var filterTrait = CreateTrait(filterForm);
                        if (FormDataSelectorViewModel == null)
                        {
                            FormDataSelectorViewModel = new TraitDataHost
                            (
                                formTrait: new FormTrait { Trait = filterTrait },
                                formData: new FormData(),
                                app: App,
                                loadDisplayValueOnly: true
                            );
                        }
                        var vm = (FormDataTraitDataViewModel)TraitDataViewModel.Create(FormDataSelectorViewModel, filterTrait);
                        vm.Search.CanResultsBeSelected = false;
                        FormDataSelectorViewModel.TraitData = vm;
                        vm.CanCreateNew = false;
                        // Each change of the selection replaces ReportItems with a one-element
                        // array, or null when cleared. GetReportGenerator then takes its
                        // single-item path or its whole-path path.
                        vm.PropertyChanged += (sender, args) =>
                        {
                            if (args.PropertyName.Equals(nameof(vm.SelectedFormData)))
                            {
                                ReportItems = vm.SelectedFormData == null ? null : new[] { vm.SelectedFormData }; ;
                            }
                        };
                        await vm.LoadAsync();
                        await vm.Search.RunSearchAsync();
                    }
                }
            }
            else
            {
                // Items were passed. The header comes from the report type, or from the first
                // item's form name with an "s" added when there are several items. For example,
                // three items of form "Dog" give "Dogs Report". A single item uses its own name.
                ShowFormDataSelector = false;
                ReportItems = Message.ReportItems.ToArray();
                if (reportType != null)
                {
                    Header = reportType.Name + " Report";
                }
                else if (ReportItems.Length > 1)
                {
                    var name = ReportItems[0].Form.Name;
                    Header = name + "s Report";
                }
                else
                {
                    Header = ReportItems[0].FormDataName;
                }
            }
            // Event reports override the dates to run from now to 7.25 days ahead, which is 7 days
            // and 6 hours. If now is 19:30, the end lands at 01:30, so the setter moves it to
            // 23:59:59. The images checkbox is also hidden.
            if (reportType == ReservedForms.IxriVan.Event)
            {
                StartDate = DateTime.Now;
                EndDate = DateTime.Now.AddDays(7.25);
                ShowImagesCheckbox = false;
            }
            // The date pickers are shown only when the filter query carries neither date.
            ShowDateRange = Path.Filter.Query.StartDate == null && Path.Filter.Query.EndDate == null;
        }

        private async Task LoadUsersAsync()
        {
            Users = await Storage.FetchAllAsync<User>();
            // The sequence is materialised so Count and First do not enumerate the fetch result
            // twice.
            var userList = Users as IList<User> ?? Users.ToArray();
            ShowUserSelector = userList.Count > 1;
            // A sole user is chosen automatically. Otherwise the current user is preselected.
            SelectedUser = userList.Count == 1 ? userList.First() : User.Current;
        }

        private Trait CreateTrait(Form form)
        {
            return new Trait
            {
                DataType = DataType.FormData,
                MetaData = ReservedMetaData.AddFormId
                (
                    meta: new MetaData(),
                    formId: form.Id
                ),
                Name = form.Name
            };
        }

        private void Close()
        {
            Message?.Hide();
        }

        public User SelectedUser
        {
            get { return _selectedUser; }
            set { Set(ref _selectedUser, value); }
        }

        public IEnumerable<User> Users
        {
            get { return _users; }
            set { Set(ref _users, value); }
        }

        public bool ShowUserSelector
        {
            get { return _showUserSelector; }
            set { Set(ref _showUserSelector, value); }
        }

        public IReportDataGenerator GetReportGenerator()
        {
            IReportDataGenerator reportGenerationGenerator;
            // Dates apply only when both are set. They always go onto Path.
            if (StartDate != null && EndDate != null)
            {
                var startDate = new DateTimeOffset(StartDate.Value);
                var endDate = new DateTimeOffset(EndDate.Value);
                Path.StartDate = startDate;
                Path.EndDate = endDate;
                var columns = Path.Filter.VisibleColumns;
                // The query is narrowed only when there are visible columns and none of them is
                // the Date column. Null columns compare false against true, so they skip this
                // step.
                if (columns?.All(c => c.Item1 != FormDataColumnHeaderType.Date) == true)
                {
                    var query = Path.Filter.Query;
                    query.StartDate = startDate;
                    query.EndDate = endDate;
                    UpdatePathFilter(query);
                }
            }
            if (ShowFormDataSelector)
            {                
                if (ReportItems?.Length == 1)
                {
                    // Blocks on the related-data task with .Result before the generator is built.
                    var relatedData = FormDataMultiSelectViewModel.GetRelatedData(ReportItems[0]).Result;
                    if (relatedData?.Length > 0) Message.RelatedData = relatedData;
                }
            }
            if (ReportItems == null || ReportItems.Length == 0)
            {
                // With no items, the generator covers the whole path and gets a default item pair.
                reportGenerationGenerator = new ReportDataGenerator(Path, Storage, IncludeImages, default);
                if (Path.SearchForm != null)
                {
                    reportGenerationGenerator.ReportName = Path.SearchForm.Name + " Report";
                }
            }
            else if (ReportItems.Length == 1)
            {
                // One item is paired with the filter column path and passed along with any related
                // data.
                reportGenerationGenerator = new ReportDataGenerator
                (
                    Path,
                    Storage,
                    IncludeImages,
                    (Path.FilterColumnPath, ReportItems.First().FormData),
                    Message.RelatedData
                );
            }
            else
            {
                // Several items each get the same filter column path, and a combined generator
                // handles them all.
                reportGenerationGenerator = new CombinedReportDataGenerator
                (
                    Path,
                    Storage,
                    IncludeImages,
                    ReportItems.Select(i => (Path.FilterColumnPath, i.FormData)).ToArray()
                );
            }
            if (Message.ReportType == ReservedForms.UserReportForm)
            {
                // With no selected user, the name has nothing before the space, giving " vet
                // report".
                reportGenerationGenerator.ReportName = $"{SelectedUser?.Username} vet report";
                if (SelectedUser != null)
                {
                    var query = Path.Filter.Query;
                    // The query is restricted to the one selected user.
                    query.UserFilters = new[] { SelectedUser };
                    UpdatePathFilter(query);
                }
            }
            return reportGenerationGenerator;
        }

        private void UpdatePathFilter(FormDataQuery query)
        {
            // Path.Filter is replaced with a new filter that keeps the visible columns, rather
            // than changed in place.
            Path.Filter = new QuickFilter
            {
                Query = query,
                VisibleColumns = Path.Filter.VisibleColumns
            };
        }

        public bool CanGenerateReport()
        {
            // Date order is the only check. A missing date on either side passes.
            if (StartDate != null && EndDate != null && StartDate > EndDate) return false;
            return true;
        }

        public ReportGenerationPath Path { get; set; }

        public bool ShowImagesCheckbox
        {
            get { return _showImagesCheckbox; }
            set { Set(ref _showImagesCheckbox, value); }
        }
    }
}
