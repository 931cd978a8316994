/*
 * Presents the search dialog over a SearchViewModel handed in through its message, so text typed
 * here changes that shared search's state. Each text change starts a new search without waiting
 * for it, and Cancel hides the dialog through the stored message.
 */
using System.Windows.Input;
using GalaSoft.MvvmLight.Command;
using LorroMex.Logging;
using Mvvm.Core;
using Mvvm.Core.ViewModel;

namespace Secretariat.Core.ViewModel
{
    /// <summary>
    /// Viewmodel for the search dialog screen
    /// </summary>
    public class SearchDialogViewModel : ScreenViewModel<SearchDialogMessage>
    {
        private ICommand _cancelSearchCommand;
        private ICommand _cancelCommand;

        public SearchDialogViewModel(ILogger logger)
        {
            Logger = logger;
        }

        public ILogger Logger { get; }

        public ICommand CancelSearchCommand => _cancelSearchCommand ??
            (_cancelSearchCommand = new RelayCommand(CancelSearch));

        /// <summary>
        /// The loaded message
        /// </summary>
        public SearchDialogMessage Message { get; private set; }

        /// <summary>
        /// The search viewmodel instance
        /// </summary>
        public SearchViewModel Search => Message?.SearchViewModel;

        /// <summary>
        /// Text in the search text box
        /// </summary>
        public string SearchText
        {
            get => Search.SearchText;
            set
            {
                // The search runs only when the text actually changes; its task is passed to
                // DoNotAwait with the logger rather than awaited.
                if (Search.SearchText != value)
                {
                    Search.SearchText = value;
                    RaisePropertyChanged(nameof(SearchText));
                    Search.RunSearchAsync().DoNotAwait(Logger);
                }
            }
        }

        public ICommand CancelCommand => _cancelCommand ?? (_cancelCommand = new RelayCommand(Cancel));

        private void Cancel()
        {
            Message?.Hide();
        }

        private void CancelSearch()
        {
            // Clearing goes through the setter, so it also starts a new search when the text was
            // not already null.
            SearchText = null;
        }

        public override void OnLoad(SearchDialogMessage message)
        {
            Message = message;
            // Search is derived from Message, so bindings are told to re-read it once a new
            // message is stored.
            RaisePropertyChanged(nameof(Search));
        }
    }
}
