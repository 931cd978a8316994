/*
 * Builds and tracks the filter tree on a search screen's filter panel: a form-type group and a
 * user group, whose selections become the forms, users and trait filters the host search runs
 * with. OnLoad takes the host from the message and, when no tree exists yet, loads it on a
 * background task behind a progress indicator; IsLoading and WaitForLoad expose that task. User
 * options are fetched lazily, either on the first tap of the user group or when a saved query
 * needs them. Each read of AppliedFilters gathers the selected options, caches them in
 * _lastFiltersApplied and updates ShowSave. SelectFormType and LoadFilter rely on that cache to
 * clear earlier selections.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Command;
using LorroMex.Logging;
using Secretariat.Core.Model;
using Mvvm.Core;
using Mvvm.Core.ViewModel;

namespace Secretariat.Core.ViewModel.Filtering
{
    /// <summary>
    /// VM for select options of all form table traits
    /// </summary>
    public class FilterOptionsViewModel : ScreenViewModel<FilterOptionsMessage>
    {
        /// <summary>
        /// command to execute when the "Back" button is tapped
        /// </summary>
        private RelayCommand _hideCommand;

        /// <summary>
        /// Root groups bound to the view; it stays null until LoadFilterOptions finishes, which is
        /// how OnLoad decides whether to load.
        /// </summary>
        private ObservableCollection<FilterOption> _filterOptions;
        /// <summary>
        /// One option per affixed or root form, rebuilt by LoadRootForms; GetFormFilters,
        /// SelectFormType and LoadFilter walk it in this order.
        /// </summary>
        private List<FormFilterOption> _formFilters;
        /// <summary>
        /// Null means users were never requested; LoadUserFilters assigns it before fetching, so
        /// later taps of the user group do not fetch again.
        /// </summary>
        private List<UserFilterOption> _users;
        /// <summary>
        /// Snapshot taken by the last AppliedFilters read, not a live view of the current
        /// selection.
        /// </summary>
        private List<FilterOption> _lastFiltersApplied;
        private RelayCommand _saveFilterCommand;
        private bool _showSave;
        /// <summary>
        /// Non-null only while OnLoad is awaiting the initial load.
        /// </summary>
        private Task _loadTask;
        /// <summary>
        /// Kept so LoadFilter can load users into the same group a user tap would fill.
        /// </summary>
        private FilterOption _userFilterGroup;

        /// <summary>
        /// gets the data storage
        /// </summary>
        public IDataStorage Storage { get; }

        /// <summary>
        /// gets the application
        /// </summary>
        public IApplication App { get; }

        /// <summary>
        /// gets the logger
        /// </summary>
        public ILogger Logger { get; }

        /// <inheritdoc />
        public FilterOptionsViewModel(IDataStorage storage, IApplication app, ILogger logger)
        {
            Storage = storage;
            App = app;
            Logger = logger;
        }

        /// <summary>Retrieves data from the database asynchronously.</summary>
        /// <param name="message">message containing additional information for the newly invoked screen</param>
        public override async void OnLoad(FilterOptionsMessage message)
        {
            // Message is stored first because the Host fallback reads Message.Parent; a Host
            // assigned earlier is kept.
            Message = message;
            if (Host == null)
                Host = Message.Parent;

            // An existing tree is reused, so reopening the screen keeps the previous selections.
            if (FilterOptions == null)
            {
                var progress = ProgressMessage.Show();
                // _loadTask is assigned before the await, so IsLoading reports true and
                // WaitForLoad can block for the whole load.
                _loadTask = Task.Run(async () => await LoadFilterOptions());
                await _loadTask;
                progress.Hide();
                // Cleared only after the progress indicator is hidden, which ends IsLoading.
                _loadTask = null;
            }
        }

        /// <summary>
        /// Returns true if the view model is loading
        /// </summary>
        public bool IsLoading
        {
            get { return _loadTask != null; }
        }

        /// <summary>
        /// Waits for the view model to finish processing
        /// </summary>
        public void WaitForLoad()
        {
            // Blocks the calling thread until the load finishes; does nothing when no load is
            // running.
            _loadTask?.Wait();
        }

        internal async Task LoadFilterOptions()
        {
            // The form-type group starts expanded and its children are loaded now, unlike the user
            // group, which gets children only when first tapped.
            var formTraitTypes = new FilterOption(OnFormTypeFiltersSelected, this, "Form Type", AppIcon.None) { IsToggled = true };
            formTraitTypes.Children = await LoadRootForms(formTraitTypes);

            // DisplayExpander shows an expander even though the group has no children yet.
            _userFilterGroup = new FilterOption(OnUserTypeSelected, this, "User", AppIcon.Person)
            {
                DisplayExpander = true
            };
            // Both groups are assigned in one step, so the setter raises a single change
            // notification once both are built.
            FilterOptions = new ObservableCollection<FilterOption>
            {
                formTraitTypes, _userFilterGroup
            };            
        }

        private async void OnUserTypeSelected(MenuItem obj)
        {
            var option = (FilterOption)obj;
            // Each tap flips expansion; users are fetched on the first tap only.
            option.IsToggled = !option.IsToggled;
            if (_users == null)
            {
                await LoadUserFilters(option);
            }
        }

        private async Task LoadUserFilters(FilterOption option)
        {
            // IsLoading brackets the fetch so the group can show its own progress.
            option.IsLoading = true;
            _users = new List<UserFilterOption>();
            await Task.Run(async () =>
            {
                // If the fetch returns null, _users stays an empty list and Children is untouched,
                // and no later tap retries because _users is no longer null.
                var users = await Storage.FetchAllAsync<User>();
                if (users != null)
                {
                    foreach (var u in users)
                    {
                        _users.Add(new UserFilterOption(u, option, this));
                    }
                    // must pass user list to option to ensure that the initial filter list is populated
                    option.Children = _users.Cast<FilterOption>().ToList();
                }
            });
            option.IsLoading = false;
        }

        /// <summary>
        /// Gets filter options for the form type
        /// </summary>
        public IReadOnlyList<FormFilterOption> FormFilterOptions
        {
            get { return _formFilters; }
        }

        private async Task<IList<FilterOption>> LoadRootForms(FilterOption parent)
        {
            // The list is replaced on every call, so earlier options are dropped.
            _formFilters = new List<FormFilterOption>();

            // Requires Host to be set; affixed forms take priority over the root forms from
            // storage.
            if (Host.AffixedFormFilters != null && Host.AffixedFormFilters.Count > 0)
            {
                var cache = new List<Form>();
                foreach (var form in Host.AffixedFormFilters)
                {
                    // A form missing Name or Icon is replaced by a full lookup by Id; complete
                    // forms are reused as they are.
                    if (form.Name == null || form.Icon == null)
                    {
                        cache.Add(await Storage.LookupAsync<Form>(form.Id));
                    }
                    else
                    {
                        cache.Add(form);
                    }

                    // cache.Last() is the form just added, whether it came from the lookup or was
                    // the original.
                    var child = new FormFilterOption(this, parent, cache.Last(), Storage, App);
                    _formFilters.Add(child);
                }

                // Writes the completed forms back so a later load skips the lookups, e.g. [A
                // without name, B complete] becomes [lookup of A.Id, B].
                Host.AffixedFormFilters = cache;
            }
            else
            {
                var forms = await Storage.GetRootForms();
                foreach (var form in forms)
                {
                    _formFilters.Add(new FormFilterOption(this, parent, form, Storage, App));
                }
            }

            return _formFilters.Cast<FilterOption>().ToArray();
        }

        private void OnFormTypeFiltersSelected(MenuItem obj)
        {
            var option = (FilterOption)obj;
            option.IsToggled = !option.IsToggled;
        }

        /// <summary>
        /// gets the message to load the screen with
        /// </summary>
        public FilterOptionsMessage Message { get; private set; }

        /// <summary>
        /// gets the command invoked when the "Back" button is tapped
        /// </summary>
        public RelayCommand HideCommand
        {
            // Created on first access and reused afterwards.
            get { return _hideCommand ?? (_hideCommand = new RelayCommand(Hide)); }
        }

        /// <summary>
        /// gets collection of FilterOptions
        /// </summary>
        public ObservableCollection<FilterOption> FilterOptions
        {
            get { return _filterOptions; }
            set { Set(ref _filterOptions, value); }
        }

        /// <summary>
        /// gets or sets the search screen hosting the filters
        /// </summary>
        public SearchViewModel Host { get; set; }

        /// <summary>
        /// clears the screen of any data
        /// </summary>
        private void Hide()
        {
            // Does nothing when no message was loaded.
            Message?.Hide();
        }

        /// <summary>
        /// gets the current filters as forms to search by
        /// </summary>
        /// <returns></returns>
        public Form[] GetFormFilters()
        {
            // Yields an empty array before the forms load; otherwise concatenates each option's
            // forms in _formFilters order.
            var forms = new List<Form>();
            if (_formFilters != null)
            {
                foreach (var formOption in _formFilters)
                {
                    forms.AddRange(formOption.GetFormFilters());
                }
            }

            return forms.ToArray();
        }

        public void SelectFormType(Form form)
        {
            // reset all filter options that aren't of the correct type
            foreach (var formFilter in _formFilters)
            {
                // Every root option gets the chosen form with false, while LoadFilter passes true
                // when restoring a descendant form.
                formFilter.Select(form, false);
            }

            // remove any applied filter options
            if (_lastFiltersApplied != null)
            {
                // Uses the last snapshot: applied trait filters whose parent form differs from the
                // chosen form are deselected, and those on the same form stay selected.
                foreach (var applied in _lastFiltersApplied.OfType<AppliedTraitFilterOption>())
                {
                    if (applied.Parent.Form != form)
                        applied.IsSelected = false;
                }
            }

            // force update for AppliedFilters
            InvalidateAppliedFilters();
        }

        /// <summary>
        /// gets the current user filters
        /// </summary>
        /// <returns></returns>
        public User[] GetUserFilters()
        {
            var users = new List<User>();

            // Returns an empty array, not null, while users are not loaded.
            if (_users == null)
                return users.ToArray();

            users.AddRange(_users
                .Where(item => item.IsSelected)
                .Select(item => item.User));

            return users.ToArray();
        }

        /// <summary>
        /// gets the current filters
        /// </summary>
        /// <returns></returns>
        public TraitFilter[] GetTraitFilters()
        {
            // Reading AppliedFilters here also overwrites _lastFiltersApplied and updates
            // ShowSave.
            return AppliedFilters?.OfType<AppliedTraitFilterOption>().Select(f => f.TraitFilter).ToArray();
        }

        public IList<FilterOption> AppliedFilters
        {
            get
            {
                // Each read rebuilds the list from every root group and overwrites the snapshot,
                // so raising the AppliedFilters notification also refreshes the save button.
                var filters = new List<FilterOption>();
                if (FilterOptions != null)
                {
                    foreach (var option in FilterOptions)
                    {
                        filters.AddRange(option.GetSelectedFilters());
                    }
                }
                _lastFiltersApplied = filters;

                // E.g. one selected user gives Count 1, which shows the save option; no selections
                // hide it.
                ShowSave = filters.Count > 0;

                return filters;
            }
        }

        public RelayCommand SaveFilterCommand
        {
            get { return _saveFilterCommand ?? (_saveFilterCommand = new RelayCommand(SaveFilter)); }
        }

        public bool ShowSave
        {
            get { return _showSave; }
            set { Set(ref _showSave, value); }
        }

        private void SaveFilter()
        {
            // The query comes from Message.Parent rather than Host.
            var query = Message.Parent.GetQuickFilter();
            var msg = new SaveFilterMessage(query);
            // Runs when the save dialog hides; a null or empty name leaves the quick filters
            // unchanged.
            msg.Hidden += (sender, args) =>
            {
                if (!String.IsNullOrEmpty(msg.SavedFilterName))
                {
                    // A quick filter with the same text is replaced, e.g. saving "Open" twice
                    // leaves one "Open" item built from the newer query.
                    var existing = Host.QuickFilters.FirstOrDefault(f => f.Text == msg.SavedFilterName);
                    if (existing != null)
                        Host.QuickFilters.Remove(existing);
                    var item = Host.CreateQuickFilterMenuItem(msg.QuickFilter, msg.SavedFilterName);
                    Host.QuickFilters.Add(item);
                    Host.HasQuickFilters = true;
                }
            };
            // Shown only after the handler is attached, so the hide is always observed.
            msg.Show();
        }

        /// <summary>Notifies others invoking this screen that the search filters have changed</summary>
        protected internal void InvalidateAppliedFilters()
        {
            // The rebind re-reads AppliedFilters, and the search is started without being awaited,
            // so this method returns before results arrive.
            RaisePropertyChanged("AppliedFilters");
            Host.RunSearchAsync(false).DoNotAwait(Logger);
        }

        /// <summary>
        /// Loads data.
        /// </summary>
        public async Task LoadFilter(FormDataQuery query)
        {
            // unselect everything
            if (_lastFiltersApplied != null)
            {
                // Only options recorded by the last AppliedFilters read are cleared; the copy lets
                // them change while the loop runs.
                foreach (var filter in _lastFiltersApplied.ToArray())
                {
                    filter.IsSelected = false;
                }
            }

            // forms
            var form = query.FormFilters.FirstOrDefault();
            // Only the first form filter of the query is restored.
            if (form != null)
            {
                // The first match wins: an exact Id match selects the option itself, otherwise an
                // option whose form is an ancestor of the query form passes the selection down
                // with true.
                foreach (var formFilterOption in FormFilterOptions)
                {
                    if (formFilterOption.Form.Id == form.Id)
                    {
                        await formFilterOption.SelectAsync();
                        break;
                    }

                    if (Storage.IsDescendent(form, formFilterOption.Form.Id))
                    {
                        formFilterOption.Select(form, true);
                        break;
                    }
                }
            }

            // users
            // these aren't loaded by default, we need to load the users and their traits for this 
            // operation to succeed
            if (query.UserFilters != null && query.UserFilters.Length > 0)
            {
                // Users are loaded into the user group before matching, since they are not loaded
                // by default.
                if (_users == null)
                    await LoadUserFilters(_userFilterGroup);
                
                foreach (var user in query.UserFilters)
                {
                    // Users are matched by Equals; query users missing from storage are skipped.
                    var item = _users.FirstOrDefault(f => f.User.Equals(user));
                    if (item != null)
                        item.IsSelected = true;
                }
            }

            // traits
            if (query.TraitFilters != null && query.TraitFilters.Length > 0)
            {
                var formOption = FilterOptions.OfType<TraitFilterGroup>().FirstOrDefault(t => t.Form == form);
                if (formOption != null)
                {
                    // Trait children are loaded on demand before they are searched.
                    if (formOption.Children == null)
                        await formOption.LoadChildren();

                    var traitCache = formOption.Children.OfType<TraitFilterOption>().ToArray();

                    foreach (var traitFilter in query.TraitFilters)
                    {
                        // A query filter whose TraitId matches no trait option in the group is
                        // ignored.
                        var traitOption = traitCache.FirstOrDefault(t => t.FormTrait.TraitId == traitFilter.TraitId);

                        if (traitOption != null)
                        {
                            // An existing applied option equal to the filter is reselected;
                            // otherwise the filter is added through AddFilters with false.
                            var filterOption = traitOption.Children?.OfType<AppliedTraitFilterOption>().FirstOrDefault(f => f.TraitFilter == traitFilter);
                            if (filterOption == null)
                            {
                                traitOption.AddFilters(new []{ traitFilter }, false);
                            }
                            else
                            {
                                // this will add an applied filter option
                                filterOption.IsSelected = true;
                            }
                        }
                    }
                }
            }
            
            // Refreshes the binding and the snapshot only; unlike InvalidateAppliedFilters it does
            // not start a search.
            RaisePropertyChanged("AppliedFilters");
        }
    }
}
