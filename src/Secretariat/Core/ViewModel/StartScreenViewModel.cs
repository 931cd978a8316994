/*
 * Drives the start screen, which walks the user through a chain of forms: the first screen lists
 * records of the first form, and choosing a record lists the results of a query on that record
 * under the next form's name, until the final step opens a history view instead. The chain comes
 * from the stored StartScreenWorkflow IDs, loaded once into the Workflow linked list; when it is
 * missing or does not resolve, the user is asked to build one form by form, after which it is
 * saved and Load runs again. CurrentScreen marks the current node, and a stack of chosen items
 * lets back navigation rebuild each earlier list. Each load searches storage, wraps results as
 * rows, sorts them by the selected column and rebuilds the letter jump menu; jump choices filter
 * the full master list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Input;
using GalaSoft.MvvmLight.Command;
using LorroMex.Logging;
using Mvvm.Core;
using Mvvm.Core.Notification;
using Mvvm.Core.ViewModel;
using Secretariat.Core.Model;

namespace Secretariat.Core.ViewModel
{
    public class StartScreenViewModel : ScreenViewModel<StartScreenMessage>, ISelectableFormDataProvider
    {
        /// <summary>
        /// Records chosen so far, one per drilled level; the top is the record whose list is
        /// showing, and back navigation pops it.
        /// </summary>
        private readonly Stack<StartScreenItem> _selectionPath = new Stack<StartScreenItem>();

        /// <summary>
        /// Node of Workflow whose form the visible list belongs to; null when a selected record's
        /// form is not in the chain or is its last entry.
        /// </summary>
        private LinkedListNode<Form> _currentScreen;
        private string _header;
        private IList<FormDataColumnHeader> _headers;
        private IList<MenuItem<char>> _jumpToItems;
        /// <summary>
        /// Full result list of the current screen; jump filters and a repeated jump choice read
        /// from it, and only sorting this exact list rebuilds the jump menu.
        /// </summary>
        private List<StartScreenItem> _masterItems;
        private RelayCommand _moreInfoCommand;

        /// <summary>
        /// Toast offering to open a newly created record; it is dismissed when the screen changes,
        /// a row is drilled into, or back is pressed.
        /// </summary>
        private ToastNotification _newToast;
        private FormDataColumnHeader _selectedHeader;
        private MenuItem<char> _selectedJumpTo;
        private StartScreenItem _selectedItem;
        private string _subHeader;

        /// <summary>
        /// Forms picked so far while the user designs a new workflow; null until the first pick.
        /// </summary>
        private List<Form> CurrentDesignedWorkflow { get; set; }

        public StartScreenViewModel(IApplication app, IDataStorage storage, ILogger logger)
        {
            App = app;
            Storage = storage;
            Logger = logger;

            // Starts with a single '#' entry; SortJumpToList later replaces the whole menu with
            // the letters found in the rows.
            JumpToItems = new List<MenuItem<char>> {new MenuItem<char>(OnJumpToSelected, '#', "#")};
            ActionButtonCommand = new RelayCommand(ExecuteActionButton);

            SelectionViewModel = new FormDataMultiSelectViewModel(this, Storage, Logger);
        }

        public FormDataMultiSelectViewModel SelectionViewModel { get; }

        public LinkedListNode<Form> CurrentScreen
        {
            get { return _currentScreen; }
            set
            {
                if (Set(ref _currentScreen, value, "CurrentScreen"))
                {
                    // A toast about a new record belongs to the screen it was created on.
                    _newToast?.Dismiss();
                }
            }
        }

        public IList<MenuItem<char>> JumpToItems
        {
            get { return _jumpToItems; }
            set { Set(ref _jumpToItems, value, "JumpToItems"); }
        }

        public IApplication App { get; }
        public IDataStorage Storage { get; }
        public ILogger Logger { get; }

        public string Header
        {
            get { return _header; }
            set { Set(ref _header, value, "Header"); }
        }

        public IList<FormDataColumnHeader> Headers
        {
            // Created lazily with the name and date columns; each StartScreenItem reads it through
            // parent.Headers.
            get { return _headers ?? (_headers = CreateHeaders()); }
            set { _headers = value; }
        }

        public IList<string> RawHeaders
        {
            // Column names come from the first master row; null before any items are loaded.
            get { return _masterItems?.FirstOrDefault()?.AllHeaders; }
        }

        public event EventHandler ItemsChanged;

        IEnumerable<StartScreenItem> _items;
        public IEnumerable<StartScreenItem> Items
        {
            get { return _items; }
            set
            {
                // ItemsChanged and HasResults (and, through RaisePropertyChanged,
                // ShowActionButton) are raised only when the reference changes.
                if (Set(ref _items, value, "Items"))
                {
                    ItemsChanged?.Invoke(this, EventArgs.Empty);
                    RaisePropertyChanged("HasResults");
                }
            }
        }

        /// <summary>
        /// Matches by reference to the search result and assigns a new list, so that change
        /// notification and ItemsChanged fire.
        /// </summary>
        public void Remove(FormDataSearchResult item)
        {
            var doomed = Items.FirstOrDefault(i => i.Result == item);
            if (doomed != null)
            {
                var list = Items.ToList(); 
                list.Remove(doomed);
                Items = list;
            }
        }

        public bool HasResults
        {
            get { return Items?.Any() ?? false; }
        }

        public RelayCommand ActionButtonCommand { get; }

        public FormDataColumnHeader SelectedHeader
        {
            get { return _selectedHeader; }
            set
            {
                // Only the new value stays flagged; when it is null, every header is cleared.
                if (Set(ref _selectedHeader, value, "SelectedHeader"))
                {
                    foreach (var h in Headers)
                    {
                        h.IsSelected = h == value;
                    }
                }
            }
        }

        /// <summary>
        /// Column of Row used for sorting and for jump letters; 0 when no header is selected, and
        /// -1 if SelectedHeader is not in Headers.
        /// </summary>
        public int SelectedHeaderIndex
        {
            get
            {
                if (SelectedHeader == null)
                    return 0;
                return Headers?.IndexOf(SelectedHeader) ?? 0;
            }
        }

        public StartScreenItem SelectedItem
        {
            get { return _selectedItem; }
            set
            {
                // The old item is captured before Set replaces the field, so its Selected flag can
                // be cleared.
                var orig = _selectedItem;
                if (Set(ref _selectedItem, value, "SelectedItem"))
                {
                    if (orig != null)
                    {
                        orig.Selected = false;
                    }
                    if (value != null)
                    {
                        value.Selected = true;
                    }
                    _moreInfoCommand?.RaiseCanExecuteChanged();
                }
            }
        }

        public string FormName
        {
            get { return _formName; }
            // Stored lower-cased; LoadFromSelection checks it for null to decide whether a
            // subheader is shown.
            set { Set(ref _formName, value?.ToLower(), "FormName"); }
        }

        private string _formName;
        private ListAnimationType _animation;

        public string SubHeader
        {
            get { return _subHeader; }
            set { Set(ref _subHeader, value, "SubHeader"); }
        }

        public bool ShowActionButton
        {
            get
            {
                // The button stays available on an empty list as long as records are picked in the
                // multi-select view.
                return HasResults || SelectionViewModel.HasSelectedItems;
            }
        }

        public RelayCommand ShowMoreInfoCommand
        {
            // Created lazily; the SelectedItem setter and SelectItem refresh its CanExecute only
            // once it exists.
            get { return _moreInfoCommand ?? (_moreInfoCommand = new RelayCommand(ShowMoreInfo, CanShowMoreInfo)); }
        }

        private void ExecuteActionButton()
        { 
            _newToast?.Dismiss();
            CreateNew();
        }

        private List<FormDataColumnHeader> CreateHeaders()
        {
            var sortByName = new FormDataColumnHeader(FormDataColumnHeaderType.FormDataName);
            sortByName.PreviewSelect += OnHeaderSelected;

            var sortByDate = new FormDataColumnHeader(FormDataColumnHeaderType.Date);
            sortByDate.PreviewSelect += OnHeaderSelected;
            return new List<FormDataColumnHeader>
            {
                sortByName,
                sortByDate
            };
        }

        /// <summary>
        /// PreviewSelect handler for column headers. Clicking the header that is already selected
        /// flips its sort direction, while clicking another header selects it with its stored
        /// direction. The shown items are then re-sorted on a background task.
        /// </summary>
        private void OnHeaderSelected(object sender, HandledEventArgs e)
        {
            if (SelectedHeader != null && !ReferenceEquals(SelectedHeader, sender))
            {
                SelectedHeader.IsSelected = false;
            }

            var ch = (FormDataColumnHeader) sender;
            e.Handled = true;
            // IsSelected is read before SelectedHeader is reassigned, so it is true only when this
            // header was already the selected one.
            if (ch.IsSelected)
            {
                ch.IsToggled = !ch.IsToggled;
            }
            SelectedHeader = ch;

            // ToList gives a new list, never the _masterItems instance, so a re-sort keeps the
            // current filter and does not rebuild the jump menu.
            var items = Items;
            if (items != null)
            {
                Task.Run(async () =>
                {
                    await UpdateFromList(items.ToList());
                }).DoNotAwait(Logger);
            }
        }

        /// <summary>
        /// Drill-down entry point for a tapped row. The field is set directly, skipping the
        /// setter's Selected flags and notification. The item is pushed on the selection path. If
        /// the current screen has no next form, or its next form is the last one, the history view
        /// opens and the item is popped when it closes; otherwise the next screen's list loads. For
        /// example, with forms A, B, C, a pick on A loads B, while a pick on B opens history.
        /// </summary>
        public void SelectItem(StartScreenItem value)
        {
            _selectedItem = value;
            _moreInfoCommand?.RaiseCanExecuteChanged();
            Logger.Debug("Selected form data: " + value.Result.FormDataName);
            if (_newToast != null)
            {
                _newToast.Dismiss();
            }
            
            _selectionPath.Push(value);

            if (CurrentScreen.Next?.Next == null)
            {
                // Kept in a field so that Load skips reloading the list while the history view is
                // open.
                _examHistoryMsg = new ExamHistoryMessage(value.Result);
                _examHistoryMsg.Hidden += (sender, args) =>
                {
                    _selectionPath.Pop();
                    SelectedItem = _selectionPath.Count > 0 ? _selectionPath.Peek() : null;
                    _examHistoryMsg = null;
                };
                _examHistoryMsg.Show();
            }
            else
            {
                LoadFromSelection(value, ListAnimationType.SlideIn);
            }
        }

        /// <summary>
        /// Adds an English article based on the first letter: "exam" gives "an exam", "cow" gives
        /// "a cow". Only the five vowel letters pick "an".
        /// </summary>
        private static string GetProperFormName(string formName)
        {
            var theName = formName.ToLower();
            switch (theName[0])
            {
                case 'a':
                case 'e':
                case 'i':
                case 'o':
                case 'u':
                    theName = "an " + theName;
                    break;
                default:
                    theName = "a " + theName;
                    break;
            }

            return theName;
        }

        /// <summary>
        /// Capitalises the first letter and appends "s" unless the word already ends with "s":
        /// "cow" gives "Cows", "cats" gives "Cats". Null or empty input is returned unchanged.
        /// </summary>
        public static string ToUpperPlural(string formName)
        {
            if (!String.IsNullOrEmpty(formName))
            {
                var formatted = Char.ToUpper(formName[0]) + formName.Substring(1, formName.Length - 1);
                if (formatted.EndsWith("s"))
                    return formatted;
                return formatted + "s";
            }
            return formName;
        }

        /// <summary>
        /// Any screen after the first can step back within the workflow; only the first screen
        /// defers to the base rule.
        /// </summary>
        public override bool CanNavigateBack()
        {
            if (Workflow == null) return false;
            return ReferenceEquals(CurrentScreen, Workflow.First) ? base.CanNavigateBack() : true;
        }

        /// <summary>
        /// Steps CurrentScreen back one node, or to the first node when it is null. When records
        /// were drilled into, the back press is consumed: the top record is popped and the list is
        /// rebuilt from the record beneath it, or from the first screen when none remain, and those
        /// loads set CurrentScreen again. With an empty stack, args stays unhandled.
        /// </summary>
        public override void OnNavigateBack(BackNavigationArgs args)
        {
            _newToast?.Dismiss();
            CurrentScreen = CurrentScreen?.Previous ?? Workflow.First;
            if (_selectionPath.Count > 0)
            {
                args.Handled = true;
                _selectionPath.Pop();
                if (_selectionPath.Count > 0)
                {
                    SelectedItem = _selectionPath.Peek();
                    LoadFromSelection(SelectedItem, ListAnimationType.SlideBack);
                }
                else
                {
                    SelectedItem = null;
                    LoadFromStart(ListAnimationType.SlideBack);
                }
            }
        }

        /// <summary>
        /// Opens the new-record flow for the current screen's form, prefilled with the selected
        /// record when there is one; AddItemToList runs when that flow closes.
        /// </summary>
        private void CreateNew()
        {
            var msg = new NewFormDataMessage(CurrentScreen.Value);
            if (SelectedItem != null)
            {
                msg.PrepopulatedFormData = new List<FormDataSearchResult>(new[] {SelectedItem.Result});
            }
            msg.Hidden += (sender, args) => AddItemToList(msg);
            msg.Show();
        }

        /// <summary>
        /// Does nothing when the flow produced no record. Otherwise it builds a row marked IsNew
        /// and shows a nine-second toast whose click drills into that row through SelectItem.
        /// </summary>
        private void AddItemToList(NewFormDataMessage selected)
        {
            if (selected == null)
                return;
            if (selected.FormDataResult == null)
                return;

            var row =
                ToRowData(FormDataSearchResult.Create(selected.FinalForm, selected.FormDataResult, selected.TraitData, Storage));
            row.IsNew = true;
            _newToast = ToastNotification.Send("Click to view " + row.FormDataName, row.FormDataName + " created", NotificationSeverity.Info,
                null, new StrongRelayCommand(() => SelectItem(row)), TimeSpan.FromSeconds(9));
        }

        /// <summary>
        /// Choosing a jump letter different from the last one filters the list, while choosing the
        /// same letter again shows the full master list. Runs on a background task, and errors are
        /// logged.
        /// </summary>
        private void OnJumpToSelected(MenuItem<char> obj)
        {
            Task.Run(async () =>
            {
                if (_selectedJumpTo != obj)
                {
                    _selectedJumpTo = obj;
                    await JumpToFilterSearchResults(obj);
                }
                else
                {
                    await UpdateFromList(_masterItems);
                }
            }).DoNotAwait(Logger);
        }

        /// <summary>
        /// Keeps master rows whose first column, upper-cased, starts with the key or contains a
        /// space followed by it; for example, key 'M' keeps "bella mae" through " M". Rows with a
        /// null or blank first column are kept only when the key is the zero char.
        /// </summary>
        private async Task JumpToFilterSearchResults(MenuItem<char> selected)
        {
            if (selected != null)
            {
                var list = new List<StartScreenItem>();
                foreach (var r in _masterItems)
                {
                    var vals = r.Row[0];
                    if (vals != null)
                    {
                        if (string.IsNullOrWhiteSpace(vals))
                        {
                            if (selected.Key == 0)
                            {
                                list.Add(r);
                            }
                            continue;
                        }
                        vals = vals.ToUpperInvariant();
                        if (vals.StartsWith(selected.Key.ToString()) ||
                            vals.Contains(" " + selected.Key))
                        {
                            list.Add(r);
                        }
                    }
                    else if (selected.Key == 0)
                    {
                        list.Add(r);
                    }
                }
                await UpdateFromList(list);
            }
        }

        /// <summary>
        /// A reshow before any workflow exists does nothing; a reshow with a selected item reloads
        /// that item's list instead of starting over.
        /// </summary>
        public override void OnLoad(StartScreenMessage message)
        {
            Logger.Debug(string.Format("Loading start screen. Reshow: {0}", message.IsReshow));
            if (message.IsReshow && Workflow == null)
                return;
            Load(message.IsReshow && SelectedItem != null).DoNotAwait(Logger);
        }

        /// <summary>
        /// Loads the workflow on a background task behind a progress message. When it is not ready
        /// because a design flow was started, nothing else loads. A reload is skipped while the
        /// history view is open, because closing it restores the selection.
        /// </summary>
        public async Task Load(bool reload)
        {
            var progress = ProgressMessage.Show();
            var hasLoaded = await Task.Run(async () => await LoadWorkflow());
            progress.Hide();
            if (hasLoaded)
            {
                if (!reload)
                {
                    Logger.Info(string.Format("Loading start screen from {0}", Workflow.First.Value.Name));
                    await LoadFromStart(ListAnimationType.None);
                }
                else
                {
                    Logger.Info("Re-showing start screen");
                    if (_examHistoryMsg == null)
                    {
                        await LoadFromSelection(SelectedItem, ListAnimationType.None);
                    }
                }
            }
        }

        /// <summary>
        /// Returns true when Workflow already holds forms or the stored ID list resolves. Without
        /// stored IDs, it uses the built-in chain for the reserved app, or when a seed form's
        /// reserved name contains the ReproExam reserved name. Otherwise it starts the design flow
        /// and returns false.
        /// </summary>
        private async Task<bool> LoadWorkflow()
        {
            if (Workflow != null && Workflow.Count > 0)
            {
                Logger.Debug("Workflow was loaded previously");
                return true;
            }

            await Storage.EnsureInit();

            if (AppDataObjects.Current == null)
            {
                Logger.Warn("Current app data objects were not loaded when start screen was loading");
                // Missing app data is replaced with the objects from InitCylefenObjects so the
                // reads below have values.
                AppDataObjects.Current = IxriVanHelpers.InitCylefenObjects();
            }

            var workFlow = AppDataObjects.Current.StartScreenWorkflow;
            if (workFlow == null)
            {
                if (AppDataObjects.Current.AppName == IxriVanHelpers.AppName ||
                    AppDataObjects.Current.SeedForms.FirstOrDefault(
                        f => f.ReservedName.Contains(Model.ReservedForms.IxriVan.ReproExam.ReservedName)) != null)
                {
                    Logger.Warn("Using backwards compatibility mode for start screen workflow");
                    workFlow = AppDataObjects.Current.StartScreenWorkflow = IxriVanHelpers.StartScreenWorkflow;
                }
                else
                {
                    Logger.Warn("Start screen workflow was not defined in the current AppDataObjects");
                    await CreateStartScreenWorkflow();
                    return false;
                }
            }

            // Each ID is looked up by blocking on its task; this runs inside the Task.Run started
            // by Load.
            var lookedUpForms = workFlow.Select(id => Storage.LookupAsync<Form>(id).Result);
            var forms = lookedUpForms as Form[] ?? lookedUpForms.ToArray();
            // Every ID must map to a form. An empty chain or any ID that is not found restarts
            // the chain design.
            if (forms.FirstOrDefault() == null || forms.Any(f => f == null))
            {
                Logger.Warn("Failed to map start screen workflow to actual forms in the database");
                foreach (var w in workFlow)
                {
                    Logger.Warn($"Failed to find form ID: {w}");
                }
                await CreateStartScreenWorkflow();
                return false;
            }

            Workflow = new LinkedList<Form>(forms);
            return true;
        }

        /// <summary>
        /// Clears the stored chain, tells the user, then offers the root forms as the first pick.
        /// The cleared value also selects the "Select start form" header in SelectWorkflowForm.
        /// </summary>
        async Task CreateStartScreenWorkflow()
        {
            // Clear cache
            AppDataObjects.Current.StartScreenWorkflow = null;

            ToastNotification.SendNormal("Start screen workflow needs to be defined", "Define Start Screen Workflow");

            var roots = await Storage.GetRootForms();
            SelectWorkflowForm(roots.ToList());
        }

        /// <summary>
        /// Shows a form picker on the UI thread. A cancelled pick ends the design flow; otherwise
        /// the chosen form is removed from the offered collection, and ShowNext works out the next
        /// candidates.
        /// </summary>
        void SelectWorkflowForm(ICollection<Form> forms)
        {
            var msg = new FormTypeSelectorMessage(forms)
            {
                Header = AppDataObjects.Current.StartScreenWorkflow == null ? "Select start form" : "Select next form in the workflow",
                AllowGenericFormSelection = true
            };
            msg.Hidden += (sender, args) =>
            {
                if (msg.Selected == null)
                    return;
                forms.Remove(msg.Selected);
                ShowNext(msg.Selected).DoNotAwait(Logger);
            };
            App.BeginInvokeOnUI(() => msg.Show());
        }

        /// <summary>
        /// Next candidates are the forms related to the pick, with any form that has a parent
        /// replaced by that parent and duplicates dropped. The first pick starts
        /// CurrentDesignedWorkflow and immediately offers the candidates; each later pick is
        /// appended, and the user then chooses between adding another form and completing the
        /// chain.
        /// </summary>
        async Task ShowNext(Form selected)
        {
            var forms =
                await Task.Run(
                    async () =>
                    {
                        var related = (await Storage.GetRelatedForms(selected)).ToList();
                        var candidates = new List<Form>();
                        foreach (var form in related)
                        {
                            if (form.ParentId != null)
                            {
                                var parent = await Storage.LookupAsync<Form>(form.ParentId);
                                if (!candidates.Contains(parent))
                                {
                                    candidates.Add(parent);
                                }
                            }
                            else if (!candidates.Contains(form))
                            {
                                candidates.Add(form);
                            }
                        }
                        return candidates;
                    });
            if (CurrentDesignedWorkflow == null)
            {
                CurrentDesignedWorkflow = new List<Form> { selected };
                SelectWorkflowForm(forms);
            }
            else
            {
                CurrentDesignedWorkflow.Add(selected);
                UserNotification.SendNormal(
                    $"Current workflow: {GetCurrentWorkflowDisplayString()}{Environment.NewLine}Would you like to select another workflow form?", 
                    "Add Form to Workflow",
                    UserNotificationAction.ForAction(() =>
                    {
                        SelectWorkflowForm(forms);
                    }, "Add workflow form"),
                    UserNotificationAction.ForAction(CompleteWorkflow, "Complete Workflow")
                    );
            }
        }

        /// <summary>
        /// Used as a notification action. It saves the designed forms' IDs to the app data on a
        /// background task, then loads the start screen from the beginning.
        /// </summary>
        async void CompleteWorkflow()
        {
            Logger.Info($"Saving workflow: {GetCurrentWorkflowDisplayString()}");
            await Task.Run(() =>
            {
                AppDataObjects.Current.StartScreenWorkflow = CurrentDesignedWorkflow.Select(f => f.Id).ToArray();
                AppDataObjects.Current.Save(Storage);
            });
            Load(false).DoNotAwait(Logger);
        }

        /// <summary>
        /// Joins form names with arrows, for example "A -&gt; B -&gt; C".
        /// </summary>
        string GetCurrentWorkflowDisplayString()
        {
            var builder = new StringBuilder();
            foreach (var form in CurrentDesignedWorkflow)
            {
                if (builder.Length > 0)
                {
                    builder.Append(" -> ");
                }
                builder.Append(form.Name);
            }
            return builder.ToString();
        }

        /// <summary>
        /// Moves to the workflow node after the selected record's form. The header becomes the
        /// record's name, and the subheader asks for the next form, e.g. "(select an exam)". The
        /// query carries only the record's FormDataId. If the form is not in the chain or is its
        /// last entry, CurrentScreen, FormName and SubHeader become null.
        /// </summary>
        protected Task LoadFromSelection(StartScreenItem selected, ListAnimationType animate)
        {
            var from = Workflow.Find(selected.Result.Form);
            CurrentScreen = from?.Next; // We want the next in the queue
            Header = selected.FormDataName;
            FormName = CurrentScreen?.Value.Name;
            if (FormName != null)
            {
                SubHeader = $"(select {GetProperFormName(FormName)})";
            }
            else
            {
                SubHeader = null;
            }

            var query = new FormDataQuery
            {
                FormDataId = selected.Result.FormDataId
            };

            return LoadItems(query, animate);
        }

        ExamHistoryMessage _examHistoryMsg;

        /// <summary>
        /// Resets to the first form and lists its records sorted by name, with a subheader such as
        /// "(choose a cow below to begin)".
        /// </summary>
        protected Task LoadFromStart(ListAnimationType animate)
        {
            Logger.Debug("Loading from beginning of start screen workflow");
            CurrentScreen = Workflow.First;
            FormName = Header = CurrentScreen.Value.Name;
            SubHeader = $"(choose {GetProperFormName(Header)} below to begin)";
            var query = new FormDataQuery
            {
                SortOption = SortOption.Name,
                FormFilters = new[] {CurrentScreen.Value}
            };

            return LoadItems(query, animate);
        }

        /// <summary>
        /// Animation is forced to None while loading and set to the requested value afterwards, so
        /// a SlideIn or SlideBack is raised only once the new items are in place. Search errors are
        /// logged and shown as a toast, and the progress message is hidden either way.
        /// </summary>
        public async Task LoadItems(FormDataQuery query, ListAnimationType animation)
        {
            var msg = ProgressMessage.Show();
            var timer = Stopwatch.StartNew();
            Animation = ListAnimationType.None;
            await Task.Run(async () =>
            {
                try
                {
                    var results = await Storage.SearchFormData(query);
                    await InitializeRowDataItems(results);
                }
                catch (Exception e)
                {
                    Logger.Error(e.Message, e);
                    ToastNotification.SendError(e.Message, $"Failed to load {Header}s");
                }
                msg.Hide();
                Logger.Debug($"Took {timer.ElapsedMilliseconds} ms to load {Items?.Count()} {FormName}s");
            });
            Animation = animation;
        }

        /// <summary>
        /// Every new result set starts sorted by the first header, ascending.
        /// </summary>
        private Task InitializeRowDataItems(IEnumerable<FormDataSearchResult> results)
        {
            _masterItems = results.Select(ToRowData).ToList();
            var first = Headers.First();
            // Clearing IsToggled before selecting makes the sort ascending even if the user had
            // flipped it earlier.
            first.IsToggled = false;
            SelectedHeader = first;
            return UpdateFromList(_masterItems);
        }

        /// <summary>
        /// Items get this view model as parent, so their related data is checked against
        /// SelectedItem.
        /// </summary>
        public StartScreenItem ToRowData(FormDataSearchResult searchResult)
        {
            return new StartScreenItem(searchResult, this);
        }

        private bool CanShowMoreInfo()
        {
            return _selectedItem != null;
        }

        private void ShowMoreInfo()
        {
            var sel = _selectedItem;
            if (sel == null)
                return;
            new FormDataProfileMessage(sel.Result).Show();
        }

        /// <summary>
        /// ShowActionButton depends on HasResults, so it is re-raised whenever HasResults is.
        /// </summary>
        public override void RaisePropertyChanged(string propertyName = null)
        {
            base.RaisePropertyChanged(propertyName);
            if (propertyName != null && propertyName.Equals("HasResults"))
            {
                RaisePropertyChanged("ShowActionButton");
            }
        }

        /// <summary>
        /// Sets Items to null first, so assigning a list back, even the same instance, counts as a
        /// change. Sorts in place by the selected column, reversed when the header is toggled: the
        /// date column uses CompareRowDataByDate, others a culture-aware, case-insensitive text
        /// compare. An error is logged and leaves Items null.
        /// </summary>
        private async Task UpdateFromList(List<StartScreenItem> list)
        {
            Logger.Debug($"Beginning list update for {list.Count} items");
            Items = null;
            try
            {

                var header = SelectedHeader;
                var compareToggle = 1;
                if (header.IsToggled)
                {
                    compareToggle = -1;
                }

                var jumpToChar = new Dictionary<char, MenuItem<char>>();
                if (list.Count > 1)
                {
                    // The comparer builds each row on demand through Invalidate and blocks on it,
                    // collecting first letters for the jump menu as it goes; it runs inside
                    // Task.Run.
                    await Task.Run(() => list.Sort((r1, r2) =>
                    {
                        Invalidate(r1, jumpToChar).Wait();
                        Invalidate(r2, jumpToChar).Wait();
                        if (header.Type == FormDataColumnHeaderType.Date)
                        {
                            return ExamHistoryViewModel.CompareRowDataByDate(r1, r2) * compareToggle;
                        }
                        return String.Compare(r1.Row[SelectedHeaderIndex],
                            r2.Row[SelectedHeaderIndex], StringComparison.CurrentCultureIgnoreCase)*compareToggle;
                    }));
                    // Flags the ends of the sorted list; Invalidate cleared these flags on every
                    // compared row first.
                    list.First().IsFirst = true;
                    list.Last().IsLast = true;
                } else if (list.Count == 1)
                {
                    Invalidate(list[0], jumpToChar).Wait();
                    list.First().IsFirst = true;
                    list.Last().IsLast = true;
                }
                // Only the full master list rebuilds the jump menu, so filtering by a letter keeps
                // every letter available.
                if (ReferenceEquals(list, _masterItems))
                {
                    var jumpToList = jumpToChar.Values.ToList();
                    SortJumpToList(jumpToList);
                }

                Items = list;

                Logger.Debug($"Completing start screen item update of {list.Count} items");
            }
            catch (Exception e)
            {
                Logger.Error(e.Message, e);
            }
        }

        /// <summary>
        /// Clears the first/last flags, rebuilds the row, and registers the upper-cased first
        /// character of the sorted column once per letter; blank values add nothing. For example,
        /// "bella" under the name column adds 'B'.
        /// </summary>
        private async Task Invalidate(FormDataRowData item, IDictionary<char, MenuItem<char>> jumpToChar)
        {
            item.IsFirst = false;
            item.IsLast = false;
            await item.CreateRowAsync();
            var st = item.Row[SelectedHeaderIndex];
            if (!string.IsNullOrWhiteSpace(st))
            {
                var c = st.FirstOrDefault().ToString().ToUpperInvariant().First();
                if (!jumpToChar.ContainsKey(c))
                {
                    jumpToChar.Add(c, new MenuItem<char>(OnJumpToSelected, c, c.ToString()));
                }
            }
        }

        /// <summary>
        /// Orders letters to match the list: ascending normally, descending when the header is
        /// toggled.
        /// </summary>
        private void SortJumpToList(List<MenuItem<char>> jumpToList)
        {
            var compareOrder = 1;
            if (SelectedHeader?.IsToggled ?? false)
            {
                compareOrder = -1;
            }
            jumpToList.Sort((i1, i2) => i1.Key.CompareTo(i2.Key)*compareOrder);
            JumpToItems = jumpToList;
        }

        public ListAnimationType Animation
        {
            get { return _animation; }
            set { Set(ref _animation, value, "Animation"); }
        }

        public LinkedList<Form> Workflow { get; private set; }

        /// <summary>
        /// The explicit interface view returns the wrapped search results as an array, or null
        /// before any items are loaded.
        /// </summary>
        ICollection<FormDataSearchResult> ISelectableFormDataProvider.Items
        {
            get
            {
                return Items?.Select(i => i.Result).ToArray();
            }
        }
    }
}
