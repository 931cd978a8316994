/*
 * Runs form-data searches for a search screen and exposes the results, sort, date-range, filter
 * and "jump to" letter state to the view. A search request builds a FormDataQuery from the current
 * text, sort, dates, filters and jump letter. It then starts Storage.SearchFormData on a
 * background task, cancelling any search still in flight. Only the newest uncancelled result set
 * is published to SearchResults on the UI thread. _searchToken, _pendingSearch and _lastSearch are
 * shared between overlapping searches and are read and replaced under _searchLock. Quick filters
 * are read from tenant settings on the first search and, when picked, load filter options, sort,
 * dates and columns before searching again.
 */
using GalaSoft.MvvmLight;
using LorroMex.Logging;
using JS.Mvvm.Core;
using Mvvm.Core;
using Mvvm.Core.Extensions;
using Mvvm.Core.Notification;
using Mvvm.Core.ViewModel;
using Newtonsoft.Json;
using Secretariat.Core.Extensions;
using Secretariat.Core.Model;
using Secretariat.Core.ViewModel.Filtering;
using Secretariat.Shared;
using Secretariat.Shared.Model;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Command;
namespace Secretariat.Core.ViewModel
{
   public class SearchViewModel : ViewModelBase, ISelectableFormDataProvider
   {
      private DateTime? _endDate;
      private IList<MenuItem<char>> _jumpToItems;
      /// <summary>
      /// Query most recently handed to storage; RunSearch compares new queries against it to skip
      /// repeats, and LastSearchLimit reads its Limit.
      /// </summary>
      private FormDataQuery _lastSearch;
      /// <summary>
      /// Result collection from the latest published search; the jump-to builder walks it rather
      /// than SearchResults, which is assigned later on the UI thread.
      /// </summary>
      private ICollection<FormDataSearchResult> _masterResults;
      private bool _searching;
      private ICollection<FormDataSearchResult> _searchResults;
      private string _searchText;
      /// <summary>
      /// Source for the search currently in flight; a new search cancels and replaces it, and the
      /// finishing search clears it only if it still owns it.
      /// </summary>
      private CancellationTokenSource _searchToken;
      private FormDataSearchResult _selected;
      private MenuItem<char> _selectedJumpTo;
      private bool _showDateRange;
      private DateTime? _startDate;
      /// <summary>
      /// Text and start time of the most recently requested search, written before the lock is
      /// taken so that an older request waiting on the lock can see it has been superseded.
      /// </summary>
      private (string, DateTime) _pendingSearch;
      private bool _hasQuickFilters;
      private bool _quickFiltersLoaded;
      /// <summary>
      /// Cached "#" plus A–Z menu, built once and reused until CanResultsBeSelected changes and
      /// drops it.
      /// </summary>
      private List<MenuItem<char>> _defaultJumpToItems;
      private readonly object _searchLock = new object();

      /// <summary>
      /// Computed once when the instance is created, so it stays at 23:59:59 of that day even if
      /// the view model outlives midnight.
      /// </summary>
      public DateTime MaxDate { get; } = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 23, 59, 59);

      public ObservableCollection<IMenuItem<QuickFilter>> QuickFilters { get; } = new ObservableCollection<IMenuItem<QuickFilter>>();

      /// <summary>
      /// Name sort starts selected, so SelectedSortOption and ShowJumpToItems have a value before
      /// any search; each sort item calls back into SelectSort when chosen.
      /// </summary>
      public SearchViewModel(ISearchViewModelParent parent, IApplication app, IDataStorage storage, ILogger logger)
      {
         Parent = parent;
         App = app;
         Logger = logger;
         Storage = storage;
         SortOptions = new List<SortOptionItem>
         {
            new SortOptionItem(SelectSort, SortOption.Name) { IsSelected = true },
            new SortOptionItem(SelectSort, SortOption.Updated),
            new SortOptionItem(SelectSort, SortOption.Created)
         };
         SetDefaultJumpToItems();
         SelectionViewModel = new FormDataMultiSelectViewModel(this, Storage, Logger);
         FilterOptions = new FilterOptionsViewModel(Storage, App, Logger) { Host = this };
         ColumnsSelector = new ColumnSelectorViewModel(Storage, Logger) { Host = this };
      }

      /// <summary>
      /// Builds 27 items, '#' followed by 'A' to 'Z', each wired to OnJumpToSelected, and assigns
      /// the cached list back to JumpToItems.
      /// </summary>
      private void SetDefaultJumpToItems()
      {
         if (_defaultJumpToItems == null)
         {
            _defaultJumpToItems = new List<MenuItem<char>>();
            _defaultJumpToItems.Add(new MenuItem<char>(OnJumpToSelected, '#', "#"));
            for (char letter = 'A'; letter <= 'Z'; letter++)
            {
               _defaultJumpToItems.Add(new MenuItem<char>(OnJumpToSelected, letter, letter.ToString()));
            }
         }
         JumpToItems = _defaultJumpToItems;
      }

      public ColumnSelectorViewModel ColumnsSelector { get; }

      public FilterOptionsViewModel FilterOptions { get; }

      public FormDataMultiSelectViewModel SelectionViewModel { get; }

      public MenuItem<char> SelectedJumpTo
      {
         get { return _selectedJumpTo; }
         // A new letter deselects the previous item and searches. Assigning the same item again
         // after the view has cleared its IsSelected clears the field directly, without a change
         // notification, and searches without the letter.
         set
         {
            MenuItem<char> previous = _selectedJumpTo;
            if (Set(ref _selectedJumpTo, value))
            {
               if (previous != null)
               {
                  previous.IsSelected = false;
               }
               RunSearchAsync().DoNotAwait(Logger, true);
               return;
            }
            if (value != null && !value.IsSelected)
            {
               _selectedJumpTo = null;
               RunSearchAsync().DoNotAwait(Logger, true);
            }
         }
      }

      public ISearchViewModelParent Parent { get; }

      public IApplication App { get; }

      public IDataStorage Storage { get; }

      public ILogger Logger { get; }

      public string SearchText
      {
         get { return _searchText; }
         set { Set(ref _searchText, value); }
      }

      public IList<SortOptionItem> SortOptions { get; }

      public ICollection<FormDataSearchResult> SearchResults
      {
         get { return _searchResults; }
         set
         {
            if (Set(ref _searchResults, value))
            {
               ItemsChanged?.Invoke(this, EventArgs.Empty);
            }
         }
      }

      public ICollection<FormDataSearchResult> Items => SearchResults;

      public event EventHandler ItemsChanged;

      /// <summary>
      /// SearchResults is copied into a new list only when it is not already a List, and the result
      /// is assigned back through the setter.
      /// </summary>
      public void Remove(FormDataSearchResult item)
      {
         IList<FormDataSearchResult> results = SearchResults as List<FormDataSearchResult>
            ?? new List<FormDataSearchResult>(SearchResults);
         results.Remove(item);
         SearchResults = results;
      }

      public bool HasFilterOptions => true;

      public FormDataSearchResult Selected
      {
         get { return _selected; }
         // When the parent reports it handled the selection, the field is reset and the change is
         // raised again so the view drops its highlight.
         set
         {
            Set(ref _selected, value);
            if (Parent.OnSearchResultSelected(value))
            {
               _selected = null;
               RaisePropertyChanged(nameof(Selected));
            }
         }
      }

      public bool ShowJumpToItems => SelectedSortOption == SortOption.Name;

      public IList<MenuItem<char>> JumpToItems
      {
         get { return _jumpToItems; }
         set { Set(ref _jumpToItems, value); }
      }

      /// <summary>
      /// First throws unless some option is selected; the constructor selects Name, and SelectSort
      /// marks only the chosen item.
      /// </summary>
      public SortOption SelectedSortOption => SortOptions.First(s => s.IsSelected).Key;

      public FormData FormDataFilter { get; set; }

      public bool Searching
      {
         get { return _searching; }
         private set { Set(ref _searching, value); }
      }

      public int? Limit { get; set; }

      public bool ShowDateRange
      {
         get { return _showDateRange; }
         // Hiding the range clears both dates, so a stale range is not sent with the next query.
         set
         {
            if (Set(ref _showDateRange, value) && !value)
            {
               StartDate = null;
               EndDate = null;
            }
         }
      }

      public DateTime? StartDate
      {
         get { return _startDate; }
         set
         {
            // Times from 02:00 on are cut back to midnight, while 00:xx and 01:xx values are kept
            // as given; for example 14:30 becomes 00:00 of the same day.
            if (value.HasValue && value.Value.Hour > 1)
            {
               value = new DateTime(value.Value.Year, value.Value.Month, value.Value.Day);
            }
            if (Set(ref _startDate, value))
            {
               // A newly set start that is not before EndDate (a null EndDate counts as unbounded)
               // does not search. Dates only take part when sorting by Updated or Created, so Name
               // sort never searches from here.
               if (value.HasValue && !((EndDate ?? DateTime.MaxValue) > StartDate))
               {
                  return;
               }
               if (SelectedSortOption != SortOption.Name)
               {
                  RunSearchAsync(true).DoNotAwait(Logger, true);
               }
            }
         }
      }

      public DateTime? EndDate
      {
         get { return _endDate; }
         set
         {
            // Times before 02:00 are moved to 23:59:59 of that day, so a picker value of 00:00 on
            // the 5th covers the whole 5th.
            if (value.HasValue && value.Value.Hour < 2)
            {
               value = new DateTime(value.Value.Year, value.Value.Month, value.Value.Day, 23, 59, 59);
            }
            if (Set(ref _endDate, value))
            {
               // Same rule as StartDate: no search until the end is after the start, and only when
               // the sort is not Name; force bypasses the repeat-query check.
               if (value.HasValue && !((EndDate ?? DateTime.MaxValue) > StartDate))
               {
                  return;
               }
               if (SelectedSortOption != SortOption.Name)
               {
                  RunSearchAsync(true).DoNotAwait(Logger, true);
               }
            }
         }
      }

      public DateTime? RelativeDate { get; set; }

      public DateTime MinDate => new DateTime(2010, 1, 1);

      /// <summary>
      /// Does nothing when the option is already selected; otherwise it runs the item's own
      /// command, which reaches SelectSort and starts a search.
      /// </summary>
      public void SelectSortOption(SortOption option)
      {
         SortOptionItem item = SortOptions.FirstOrDefault(s => s.Key == option);
         if (item != null && item.IsSelected)
         {
            return;
         }
         item?.SelectedCommand.Execute(null);
      }

      /// <summary>
      /// Falls back to 300 when the last query had no Limit; InvalidateJumpToItems uses it to tell
      /// whether a result set was cut off.
      /// </summary>
      private int LastSearchLimit => _lastSearch.Limit ?? 300;

      private void OnJumpToSelected(MenuItem<char> obj)
      {
         SelectedJumpTo = obj;
      }

      protected void InvalidateSearch(MenuItem<Form> obj)
      {
         RunSearchAsync().DoNotAwait(Logger, true);
      }

      /// <summary>
      /// Searching is raised on the caller's thread before the work moves to the thread pool;
      /// RaiseSearchInvalidated lowers it once the search ends, whatever the outcome.
      /// </summary>
      public Task RunSearchAsync(bool force = false)
      {
         Searching = true;
         return Task.Run(async () => await InvalidateSearchAsync(force));
      }

      private void SelectSort(MenuItem item)
      {
         SelectSort(item, true);
      }

      /// <summary>
      /// Only the given item ends up selected, and a supplied descending flag is written to every
      /// option. The date range is shown only for Updated or Created; hiding it clears both dates
      /// through the ShowDateRange setter.
      /// </summary>
      private void SelectSort(MenuItem item, bool invalidateSearch, bool? descending = null)
      {
         foreach (SortOptionItem option in SortOptions)
         {
            option.IsSelected = option == item;
            if (descending.HasValue)
            {
               option.IsToggled = descending.Value;
            }
            if (option.IsSelected)
            {
               ShowDateRange = option.Key == SortOption.Created || option.Key == SortOption.Updated;
            }
         }
         if (invalidateSearch)
         {
            RunSearchAsync().DoNotAwait(Logger, true);
         }
         this.RaisePropertyChanged(() => ShowJumpToItems);
      }

      public Task<bool> InvalidateSearchAsync(bool force = false)
      {
         return InvalidateSearchAsync(SearchText, force);
      }

      /// <summary>
      /// A selected jump letter is put in front of the text unless the text already ends with it.
      /// With letter "B": "smith" becomes "B smith", null becomes "B", and "B" stays "B", which
      /// BuildQuery then marks as a name search.
      /// </summary>
      protected async Task<bool> InvalidateSearchAsync(string value, bool force = false)
      {
         if (SelectedJumpTo != null)
         {
            if (value?.EndsWith(SelectedJumpTo.Text) != true)
            {
               string jumpText = SelectedJumpTo.Text;
               value = value == null ? jumpText : jumpText + " " + value;
            }
         }
         bool result = await RunSearch(value, force);
         RaiseSearchInvalidated();
         return result;
      }

      private async Task<bool> RunSearch(string value, bool force)
      {
         // The flag is set before awaiting, so later searches skip the quick-filter load even
         // while this one is still running.
         if (!_quickFiltersLoaded)
         {
            _quickFiltersLoaded = true;
            await LoadQuickFilters();
         }

         FormDataQuery query = BuildQuery(value);
         // Without force, a query that Matches the previous one returns false without touching
         // storage.
         if (!force && query.Matches(_lastSearch))
         {
            Logger.Debug("Search was already ran previously.");
            return false;
         }

         Stopwatch stopwatch = Stopwatch.StartNew();
         Logger.Debug($"Running search for '{value}'");
         DateTime searchTime = DateTime.Now;
         // Recorded outside the lock. If "ab" starts at t1 and "abc" records itself at t2 before
         // "ab" gets the lock, "ab" then sees ("abc", t2), and since t1 < t2 it drops out.
         _pendingSearch = (value, searchTime);

         CancellationTokenSource tokenSource;
         Task<ICollection<FormDataSearchResult>> searchTask;
         lock (_searchLock)
         {
            if (_pendingSearch.Item1 != value && searchTime < _pendingSearch.Item2)
            {
               Logger.Debug($"'{value}' did not match the pending search '{_pendingSearch}'");
               return false;
            }
            // The running search is cancelled before a new one starts, so its results are ignored.
            // Early returns after the await leave _searchToken pointing at a source that was
            // already disposed, which is why the cancel can throw ObjectDisposedException.
            if (_searchToken != null)
            {
               Logger.Info($"Cancelling current search '{_lastSearch.SearchString}' to search for '{value}' lock received: {stopwatch.ElapsedMilliseconds} ms");
               try
               {
                  _searchToken.Cancel();
               }
               catch (ObjectDisposedException)
               {
                  Logger.Warn("Previous search token was disposed without setting the searchtoken to null");
               }
            }
            try
            {
               // _lastSearch is set as soon as the storage call has started, so a repeat of an
               // in-flight query is treated as already run.
               _searchToken?.Dispose();
               _searchToken = tokenSource = new CancellationTokenSource();
               searchTask = Storage.SearchFormData(query, tokenSource.Token);
               _lastSearch = query;
               tokenSource.Token.ThrowIfCancellationRequested();
            }
            catch (OperationCanceledException)
            {
               Logger.Info($"Cancelled search '{value}'");
               _searchToken?.Dispose();
               _searchToken = null;
               return false;
            }
            catch (Exception ex)
            {
               Logger.Error(ex.Message, ex);
               UserNotification.SendError(ex.Message, "Failed to Search");
               return false;
            }
         }

         // The await happens outside the lock so newer searches can cancel this one meanwhile; the
         // working indicator is hidden and this search's token source is disposed on every path
         // out.
         bool cancelled = false;
         ICollection<FormDataSearchResult> results;
         WorkingMessage working = null;
         try
         {
            try
            {
               working = WorkingMessage.Send("RunSearch");
               results = await searchTask;
            }
            catch (OperationCanceledException)
            {
               Logger.Info($"Aborting search '{value}'");
               return false;
            }
            catch (Exception ex)
            {
               Logger.Error(ex.Message, ex);
               ToastNotification.SendError($"Failed to search for '{value}':\n\n{ex.Message}", "Search Failed");
               return false;
            }
         }
         finally
         {
            working?.Hide();
            // The token shows whether a newer search cancelled this one while the storage call was
            // still awaited; if so, its results are discarded.
            if (tokenSource.IsCancellationRequested)
            {
               Logger.Info($"Search for '{value}' was cancelled");
               cancelled = true;
            }
            tokenSource.Dispose();
         }

         Logger.Debug($"Completed search for '{value}' with {results?.Count} results after {stopwatch.ElapsedMilliseconds} ms");
         // Only an uncancelled search lowers Searching and publishes results; a cancelled one
         // leaves both to the search that replaced it.
         if (!cancelled)
         {
            Searching = false;
            UpdateMasterResults(results);
         }

         lock (_searchLock)
         {
            // Shared state is reset only while this search's source is still current; if a newer
            // search replaced it, that search owns _searchToken and _pendingSearch.
            if (_searchToken == tokenSource)
            {
               Logger.Debug("Cleaning up search objects");
               _searchToken?.Dispose();
               _searchToken = null;
               _pendingSearch = (null, default(DateTime));
            }
            else
            {
               Logger.Debug($"Another was in progress when '{value}' search completed");
            }
         }
         return !cancelled;
      }

      private async Task LoadQuickFilters()
      {
         // Reads the tenant settings stored under "Filter". Null marks quick filters as absent,
         // while an empty set returns with HasQuickFilters unchanged.
         IEnumerable<TenantSetting<QuickFilter>> settings = await Storage.GetSettingsAsync<QuickFilter>("Filter");
         if (settings == null)
         {
            HasQuickFilters = false;
            return;
         }
         TenantSetting<QuickFilter>[] settingsArray = settings.ToArray();
         if (!settingsArray.Any())
         {
            return;
         }
         IMenuItem<QuickFilter>[] filters = settingsArray.Select(s => CreateFromSetting(s)).ToArray();
         if (filters.Length != 0)
         {
            // Menu items are built on the calling thread, but the bound QuickFilters collection
            // and the flag are changed on the UI thread.
            App.BeginInvokeOnUI(() =>
            {
               foreach (IMenuItem<QuickFilter> filter in filters)
               {
                  QuickFilters.Add(filter);
               }
               HasQuickFilters = true;
            });
         }
      }

      public IMenuItem<QuickFilter> CreateQuickFilterMenuItem(QuickFilter filter, string name)
      {
         MenuItem<QuickFilter> menuItem = new MenuItem<QuickFilter>(OnQuickFilterSelected, filter, name, GetIcon(filter));
         return LoadQuickFilterMenuItem(menuItem);
      }

      private IMenuItem<QuickFilter> LoadQuickFilterMenuItem(MenuItem<QuickFilter> menuItem)
      {
         FormDataQuery query = menuItem.Key.Query;
         // A filter on exactly one form takes that form's colour; otherwise the item keeps its own
         // colour.
         menuItem.Color = query.FormFilters?.Length == 1 ? query.FormFilters[0].Color : menuItem.Color;
         string color = menuItem.Color.Replace("#", string.Empty);
         // Parses the hex string two digits at a time and brightens the first three bytes. For
         // "#336699": 51→79, 102→158, 153→237, which gives "#4F9EED".
         byte[] rgb = Enumerable.Range(0, color.Length)
            .Where(x => x % 2 == 0)
            .Select(x => Convert.ToByte(color.Substring(x, 2), 16))
            .ToArray();
         menuItem.RollOverColor = string.Format("#{0:X2}{1:X2}{2:X2}", Brighten(rgb[0]), Brighten(rgb[1]), Brighten(rgb[2]));
         menuItem.PressedColor = "#DDDDDD";
         menuItem.MoreOptionsCommand = new StrongRelayCommand(() => OnMoreFilterOptions(menuItem));
         return menuItem;
      }

      private void OnMoreFilterOptions(MenuItem<QuickFilter> menuItem)
      {
         SaveFilterMessage msg = new SaveFilterMessage(menuItem.Key) { OriginalFilterName = menuItem.Text };
         // When the dialog closes, the menu is cleared and reloaded in the background if the
         // filters were changed, and this item's filter is applied if a name was saved.
         msg.Hidden += (sender, args) =>
         {
            if (msg.InvalidateFilters)
            {
               QuickFilters.Clear();
               Task.Run(() => LoadQuickFilters().DoNotAwait((ILogger)null, true));
            }
            if (msg.SavedFilterName != null)
            {
               OnQuickFilterSelected(menuItem);
            }
         };
         msg.Show();
      }

      private byte Brighten(byte colorByte)
      {
         // Scales by 1.55 and caps at 255, truncating when cast; 100 gives 155 and 200 gives 255.
         return (byte)Math.Min(colorByte * 1.55, 255d);
      }

      private AppIcon GetIcon(QuickFilter filter)
      {
         // Any count of form filters other than one, including none or null, uses the generic
         // filter icon.
         if (filter.Query.FormFilters?.Length != 1)
         {
            return AppIcon.FilterIcon;
         }
         return ReservedForms.GetIcon(filter.Query.FormFilters[0]);
      }

      /// <summary>
      /// async void, so failures are only logged here; the menu is closed, the item deselected and
      /// a progress message shown before the load.
      /// </summary>
      private async void OnQuickFilterSelected(MenuItem<QuickFilter> obj)
      {
         Logger.Debug($"Applying quick filter '{obj.Text}'");
         LoadingFilter = true;
         QuickFilter filter = obj.Key;
         IsQuickFilterMenuVisible = false;
         obj.IsSelected = false;
         ProgressMessage progress = ProgressMessage.Show(null, true);
         try
         {
            // The filter loads and the search runs off the UI thread; LoadingFilter is cleared
            // before the search starts and again in finally in case loading threw.
            await Task.Run(async () =>
            {
               await LoadFilter(filter);
               LoadingFilter = false;
               await InvalidateSearchAsync();
            });
         }
         catch (Exception ex)
         {
            Logger.Error(ex.Message, ex);
         }
         finally
         {
            LoadingFilter = false;
            progress.Hide();
         }
      }

      public bool LoadingFilter { get; private set; }

      private async Task LoadFilter(QuickFilter filter)
      {
         Logger.Debug("Loading quick filter");
         // Filter options are loaded first when absent, because LoadFilter applies the stored
         // query onto them.
         if (FilterOptions.FilterOptions == null)
         {
            await FilterOptions.LoadFilterOptions();
         }
         await FilterOptions.LoadFilter(filter.Query);

         SortOptionItem sortOption = SortOptions.FirstOrDefault(s => s.Key == filter.Query.SortOption);
         // Sort is changed without searching, and only when the stored sort or its direction
         // differs from the current one.
         if (sortOption != null && (!sortOption.IsSelected || sortOption.IsToggled != filter.Query.Descending))
         {
            SelectSort(sortOption, false, filter.Query.Descending);
         }

         // These setters can start their own searches when the sort is not Name.
         StartDate = filter.Query.StartDate?.LocalDateTime;
         EndDate = filter.Query.EndDate?.LocalDateTime;
         // With a stored RelativeDate, each saved date is shifted by
         // RelativeTime.AdjustToRelativeDate, replacing the literal dates just set.
         if (filter.Query.RelativeDate.HasValue)
         {
            if (filter.Query.StartDate.HasValue)
            {
               StartDate = RelativeTime.AdjustToRelativeDate(filter.Query.StartDate.Value, filter.Query.RelativeDate.Value).LocalDateTime;
            }
            if (filter.Query.EndDate.HasValue)
            {
               EndDate = RelativeTime.AdjustToRelativeDate(filter.Query.EndDate.Value, filter.Query.RelativeDate.Value).LocalDateTime;
            }
         }

         if (filter.VisibleColumns != null && filter.VisibleColumns.Length != 0)
         {
            await ColumnsSelector.LoadColumns(filter.VisibleColumns);
         }
      }

      /// <summary>
      /// _masterResults is set at once on the calling thread, while SearchResults is assigned later
      /// on the UI thread; the jump-to menu is rebuilt from the former.
      /// </summary>
      private void UpdateMasterResults(ICollection<FormDataSearchResult> results)
      {
         _masterResults = results;
         App.BeginInvokeOnUI(() => SearchResults = results);
         if (results != null)
         {
            InvalidateJumpToItems(results);
         }
      }

      public FormDataQuery BuildQuery(DateTimeOffset? relativeDate = null)
      {
         // Uses the current time as the relative date when none is given, so this overload never
         // falls back to the RelativeDate property.
         return BuildQuery(SearchText, relativeDate ?? DateTimeOffset.Now);
      }

      public FormDataQuery BuildQuery(string value, DateTimeOffset? relativeDate = null)
      {
         SortOptionItem sortOption = SortOptions.First(o => o.IsSelected);
         Form[] formFilters = GetFormFilterOptions();
         // Side effect: the column selector becomes available only while at least one form filter
         // is active.
         ShowColumnSelector = formFilters != null && formFilters.Length != 0;
         User[] userFilters = GetUserFilters();
         DateTimeOffset? startDate = null;
         DateTimeOffset? endDate = null;
         // Dates are sent only while the range is shown. An end date earlier than the start is
         // left out, and the end is given the machine's current UTC offset after its Kind is
         // dropped.
         if (ShowDateRange)
         {
            if (StartDate.HasValue)
            {
               startDate = new DateTimeOffset(StartDate.Value);
            }
            if (EndDate.HasValue && EndDate >= (StartDate ?? DateTime.MinValue))
            {
               endDate = new DateTimeOffset(DateTime.SpecifyKind(EndDate.Value, DateTimeKind.Unspecified), DateTimeOffset.Now.Offset);
            }
         }
         FormDataQuery query = new FormDataQuery
         {
            FormDataId = FormDataFilter?.Id,
            Descending = sortOption.IsToggled,
            EndDate = endDate,
            StartDate = startDate,
            RelativeDate = relativeDate ?? RelativeDate,
            FormFilters = formFilters,
            Limit = Limit,
            SearchString = value,
            SortOption = sortOption.Key,
            UserFilters = userFilters,
            TraitFilters = GetTraitFilters()
         };
         // A search text that is exactly the selected letter, as produced by
         // InvalidateSearchAsync, becomes a name-only search.
         if (SelectedJumpTo?.Text == value)
         {
            query.FormDataNameSearch = true;
         }
         // RelativeDate applies to a single query: it is used when no argument is given and then
         // cleared.
         RelativeDate = null;
         return query;
      }

      private TraitFilter[] GetTraitFilters()
      {
         return FilterOptions.GetTraitFilters() ?? new TraitFilter[0];
      }

      protected internal virtual Form[] GetFormFilterOptions()
      {
               Form[] result = FilterOptions.GetFormFilters() ?? new Form[0];
            // An affixed form is placed first unless some chosen filter form satisfies
            // Storage.IsDescendent against it. Affixed [X] with chosen [Y] gives [Y] when that
            // holds, otherwise [X, Y].
            if (AffixedFormFilters != null)
            {
                   List<Form> forms = new List<Form>();
                foreach (var form in AffixedFormFilters)
                {
                    if (result.FirstOrDefault(f => Storage.IsDescendent(f, form.Id)) == null)
                    {
                        forms.Add(form);
                    }
                }
                forms.AddRange(result);
                return forms.ToArray();
            }
            return result;
      }

      protected virtual User[] GetUserFilters()
      {
         return FilterOptions.GetUserFilters() ?? new User[0];
      }

      /// <summary>
      /// This can be used in subclasses to affix specific forms to the search result.
      /// </summary>
      public IList<Form> AffixedFormFilters { get; set; }
      public event EventHandler SearchInvalidated;
      private void InvalidateJumpToItems(ICollection<FormDataSearchResult> results)
      {
               // A result count equal to the limit, or any search text, means the results may not
               // cover all names, so the full A–Z menu is shown. Otherwise, with no letter
               // selected, the menu is built from the results.
               if (LastSearchLimit == results.Count || !string.IsNullOrWhiteSpace(SearchText))
            {
                 SetDefaultJumpToItems();
                foreach (var result in results)
                {
                    InvalidateSearchResultExternalProperties(result);
                }
            }
            else if(SelectedJumpTo == null)
            {
                   var jumpOptions = new Dictionary<char, MenuItem<char>>();
                 foreach (var result in _masterResults)
                {
                    if (ShowJumpToItems)
                    {
                           // Keys are raw uppercased first characters of names and of each trait
                           // match's Item2. "apple", "Banana" and trait "cherry" give A, B, C; a
                           // name starting with "7" adds a "7" item.
                           var alpha = result.FormDataName?.ToUpper().FirstOrDefault();
                        InvalidateJumpTo(alpha,ref jumpOptions);
                        foreach (var v in result.TraitDataDisplayMatches)
                        {
                            var traitInitial = v.Item2.ToUpper().FirstOrDefault();
                            InvalidateJumpTo(traitInitial, ref jumpOptions);
                        }
                    }
                    InvalidateSearchResultExternalProperties(result);
                }
                
                if (ShowJumpToItems)
                {
                       var jumpToItems = jumpOptions.Values.ToList();
                    // Sorted by character code, so digits come before letters.
                    jumpToItems.Sort((i1, i2) => i1.Key.CompareTo(i2.Key));
                    JumpToItems = jumpToItems;
                }
            }
      }
      private void InvalidateJumpTo(char? jumpOption, ref Dictionary<char, MenuItem<char>> jumpOptions)
      {
         // Only the first occurrence of each character creates a menu item; null characters from
         // empty or null names are skipped.
         if (jumpOption.HasValue && !jumpOptions.ContainsKey(jumpOption.Value))
         {
            jumpOptions.Add(jumpOption.Value, new MenuItem<char>(OnJumpToSelected, jumpOption.Value, jumpOption.ToString()));
         }
      }
      /// <summary>
      /// This method is used to handle the various external relationships that we have with the item that don't get
      /// evaluated in the DB query.
      ///
      /// There is the IsSelected IsSelectedChanged Events as well as, ability to be selected
      /// </summary>
      private void InvalidateSearchResultExternalProperties(FormDataSearchResult item)
      {
         item.CanBeSelected = CanResultsBeSelected;
         if (CanResultsBeSelected)
         {
            // Unsubscribing first keeps one handler per item when the same result is processed
            // again.
            item.IsSelectedChanged -= OnResultIsSelectedChanged;
            item.IsSelectedChanged += OnResultIsSelectedChanged;
         }
      }
      /// <summary>
      /// Evaluated on each read; OnResultIsSelectedChanged raises it whenever any result's
      /// selection changes.
      /// </summary>
      public bool HasSelected => SearchResults.Any(r => r.IsSelected);
      private void OnResultIsSelectedChanged(object sender, EventArgs e)
      {
         this.RaisePropertyChanged(() => HasSelected);
      }
      private bool _canResultsBeSelected;
      public bool CanResultsBeSelected
      {
         get { return _canResultsBeSelected; }
         set
         {
            if (Set(ref _canResultsBeSelected, value))
            {
               // Drops the cached default menu so the next SetDefaultJumpToItems builds a new
               // list.
               _defaultJumpToItems = null;
            }
         }
      }
      #region Actions
      private RelayCommand _showSortOptionsCommand;
      public RelayCommand ShowSortOptionsCommand
      {
         get
         {
            // Each command is created on first access and the same instance is returned
            // afterwards.
            return _showSortOptionsCommand
                ?? (_showSortOptionsCommand = new RelayCommand(ShowSortOptions));
         }
      }
      private RelayCommand _showFilterOptionsCommand;
      public RelayCommand ShowFilterOptionsCommand
      {
         get
         {
            return _showFilterOptionsCommand
                ?? (_showFilterOptionsCommand = new RelayCommand(ShowFilterOptions));
         }
      }
      private RelayCommand _showColumnSelectorCommand;
      public RelayCommand ShowColumnSelectorCommand
      {
         get
         {
            return _showColumnSelectorCommand
                ?? (_showColumnSelectorCommand = new RelayCommand(ShowColumnSelectorDialog));
         }
      }
      private bool _showColumnSelector;
      public bool ShowColumnSelector
      {
         get { return _showColumnSelector; }
         set { Set(ref _showColumnSelector, value); }
      }
      public bool HasSelectedColumns => SelectedColumns != null && SelectedColumns.Length > 0;
      private FilterOptionsMessage _filterOptionsMessage;
      private FormDataColumnHeader[] _selectedColumns;
      private ColumnSelectorMessage _columnSelectorMessage;
      private bool _isQuickFilterMenuVisible;
      public FormDataColumnHeader[] SelectedColumns
      {
         get { return _selectedColumns; }
         set
         {
            if (Set(ref _selectedColumns, value))
            {
               this.RaisePropertyChanged(() => HasSelectedColumns);
            }
         }
      }
      public bool IsQuickFilterMenuVisible
      {
         get { return _isQuickFilterMenuVisible; }
         set { Set(ref _isQuickFilterMenuVisible, value); }
      }
      private RelayCommand _showQuickFiltersCommand;
      public RelayCommand ShowQuickFiltersCommand
      {
         get
         {
            return _showQuickFiltersCommand
                ?? (_showQuickFiltersCommand = new RelayCommand(ShowQuickFilters));
         }
      }
      public bool HasQuickFilters
      {
         get { return _hasQuickFilters; }
         set { Set(ref _hasQuickFilters, value); }
      }
      private void ShowQuickFilters()
      {
         IsQuickFilterMenuVisible = true;
      }
      private void ShowColumnSelectorDialog()
      {
         // The column selector and filter option dialogs are created once and reused, so their
         // state carries over; the sort dialog is new each time.
         if (_columnSelectorMessage == null)
            _columnSelectorMessage = new ColumnSelectorMessage(this, ColumnsSelector);
         _columnSelectorMessage.Show();
      }
      private void ShowFilterOptions()
      {
         if (_filterOptionsMessage == null)
            _filterOptionsMessage = new FilterOptionsMessage(this, FilterOptions);
         _filterOptionsMessage.Show();
      }
      private void ShowSortOptions()
      {
         SortOptionsMessage msg = new SortOptionsMessage(this);
         msg.Show();
      }
      #endregion Actions
      /// <summary>
      /// Called after every RunSearch outcome, including skipped and failed ones, so Searching is
      /// lowered even when no results were published.
      /// </summary>
      protected virtual void RaiseSearchInvalidated()
      {
         SearchInvalidated?.Invoke(this, EventArgs.Empty);
         Searching = false;
      }
      public QuickFilter GetQuickFilter()
      {
         // Captures the current state with the current time as relative date and keeps only the
         // visible column headers, ready to be saved as a quick filter.
         FormDataQuery query = BuildQuery();
         return new QuickFilter
         {
            Query = query,
            VisibleColumns = SelectedColumns?.Select(c => c.Header).ToArray()
         };
      }
      private IMenuItem<QuickFilter> CreateFromSetting(TenantSetting<QuickFilter> f)
      {
         // The setting's SecondaryKey becomes the menu item's display name.
         return CreateQuickFilterMenuItem(f.Value, f.SecondaryKey);
      }
   }
}
