/*
 * Hosts a full search screen that creates its own SearchViewModel with selectable results, passing
 * itself as that search's ISearchViewModelParent. Typing into SearchText updates the search and
 * starts a new run without waiting for it. Loading the screen forces a search on a worker thread
 * behind a progress indicator. Picking a result loads its form data in the background and opens it
 * on the UI thread.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using GalaSoft.MvvmLight.Command;
using LorroMex.Logging;
using Mvvm.Core;
using Mvvm.Core.ViewModel;
using Secretariat.Core.Model;

namespace Secretariat.Core.ViewModel
{
    /// <summary>
    /// Viewmodel for searching form data records and grouping the results
    /// by server user
    /// </summary>
    public class SearchScreenViewModel : ScreenViewModel<SearchScreenMessage>, ISearchViewModelParent
    {
        private ICommand _cancelSearchCommand;

        public IApplication App { get; }
        public IDataStorage Storage { get; }
        public ILogger Logger { get; }

        public SearchViewModel Search { get; }

        public SearchScreenViewModel(IApplication app, IDataStorage storage, ILogger logger)
        {
            App = app;
            Storage = storage;
            Logger = logger;
            Search = new SearchViewModel(this, app, storage, logger) { CanResultsBeSelected = true };
        }

        public ICommand CancelSearchCommand => _cancelSearchCommand ??
            (_cancelSearchCommand = new RelayCommand(CancelSearch));

        /// <summary>
        /// Text in the search text box
        /// </summary>
        public string SearchText
        {
            get => Search.SearchText;
            set
            {
                if (Search.SearchText != value)
                {
                    Search.SearchText = value;
                    RaisePropertyChanged(nameof(SearchText));
                    Search.RunSearchAsync().DoNotAwait(Logger);
                }
            }
        }

        /// <summary>
        /// Runs on every show; a failed forced search is only logged as a warning, and the finally
        /// block hides the progress indicator either way.
        /// </summary>
        public async override void OnLoad(SearchScreenMessage message)
        {
            var progress = ProgressMessage.Show();
            try
            {
                await Task.Run(async () => await Search.InvalidateSearchAsync(force: true));
            }
            catch (Exception e)
            {
                Logger.Warn("Search failed on load: " + e);
            }
            finally
            {
                progress.Hide();
            }
        }

        /// <summary>
        /// Returns false only for a null result; a result without a form data ID is logged and
        /// still returns true. The form data loads on a worker task after this returns; a null load
        /// shows nothing, and otherwise FormDataMessage is shown through the UI thread.
        /// </summary>
        public bool OnSearchResultSelected(FormDataSearchResult result)
        {
            if (result == null)
                return false;

            if (result.FormDataId == null)
            {
                Logger.Warn("Search result did not have a form data ID");
                return true;
            }

            Logger.Debug("Selected search result: " + result.FormDataName);

            Task.Run(async () =>
            {
                var formData = await result.GetFormData();
                if (formData != null)
                {
                    var msg = new FormDataMessage(formData);
                    App.BeginInvokeOnUI(() => msg.Show());
                }
            });

            return true;
        }

        private void CancelSearch()
        {
            // Goes through the setter, so clearing non-null text also starts a new search.
            SearchText = null;
        }
    }
}
