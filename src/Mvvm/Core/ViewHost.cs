/*
 * Hosts one main screen and one dialog at a time, and uses priority to decide whether an incoming
 * show request replaces what is visible or waits in a per-priority back queue. Show and hide
 * requests run through InternalShowView/ShowDialog and HideView/HideDialog. These build views with
 * the factory, hand them to the presenter, and promote the next queued request when the visible
 * one is hidden. A separate notification overlay follows the visibility of the shared notification
 * view model, and it blocks back navigation while shown. After every show or hide, the Back, Next
 * and OK commands and the ScreenChanged event are refreshed, so bound UI follows the active
 * request.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using Mvvm.Core.Notification;
using Mvvm.Core.ViewModel;

namespace Mvvm.Core
{
    public class ViewHost : IViewHost
    {
        /// <summary>
        /// The dialog currently shown over the main screen, or null. When set, it takes precedence
        /// over Current for commands, CurrentRequest and back navigation.
        /// </summary>
        private ScreenRequest _currentDialog;
        private RelayCommand _navigateBackCommand;
        /// <summary>
        /// Dialog requests waiting behind the visible dialog, one list per priority. Index 0 of
        /// each list is the next one shown.
        /// </summary>
        private readonly Dictionary<NotificationPriority, List<ScreenRequest>> _dialogMessages;
        private readonly IViewFactory _factory;
        private readonly ILog _logger;
        /// <summary>
        /// Main-screen requests waiting to be shown, one list per priority. Displaced screens go in
        /// at index 0 and deferred lower-priority ones are appended. GetNextMessage drains High
        /// first, then Normal, then Low.
        /// </summary>
        private readonly Dictionary<NotificationPriority, List<ScreenRequest>> _messages;
        private readonly IViewPresenter _presenter;
        
        private RelayCommand _navigateNextCommand;
        private RelayCommand _selectOkCommand;
        private readonly UserNotificationViewModel _notifications;
        private ScreenRequest _current;
        /// <summary>
        /// When true, NavigateHome stops with one view left on the stack. When false, it hides
        /// everything.
        /// </summary>
        public bool HomeIsOnStack { get; set; } = true;

        public ViewHost(IViewFactory factory, IViewPresenter presenter, IViewModelLocator locator, ILog logger)
        {
            _factory = factory;
            _presenter = presenter;
            _logger = logger;
            _messages = new Dictionary<NotificationPriority, List<ScreenRequest>>
                            {
                                {NotificationPriority.High, new List<ScreenRequest>()},
                                {NotificationPriority.Normal, new List<ScreenRequest>()},
                                {NotificationPriority.Low, new List<ScreenRequest>()}
                            };

            _dialogMessages = new Dictionary<NotificationPriority, List<ScreenRequest>>
                            {
                                {NotificationPriority.High, new List<ScreenRequest>()},
                                {NotificationPriority.Normal, new List<ScreenRequest>()},
                                {NotificationPriority.Low, new List<ScreenRequest>()}
                            };

            // Requested with newInstance false in the Application context, so the host shares the
            // single cached notification view model instead of creating its own.
            _notifications = locator.GetFromKernel<UserNotificationViewModel>(ViewContext.Application, false);
            _notifications.IsVisibleChanged += WhenNotificationVisibilityChanges;

            // Any sender can trigger host back navigation through the default MvvmLight messenger
            // without holding a reference to the host.
            Messenger.Default.Register<BackNavigationArgs>(this, OnBackNavigationRequested);
        }

        private void OnBackNavigationRequested(BackNavigationArgs obj)
        {
            if (obj.IsBackNavigationRequested)
            {
                _logger.Debug("Back navigation requested");
                // The message's args object is not passed on. NavigateBack() creates fresh args
                // for the view model's handler.
                if (CanNavigateBack())
                {
                    _logger.Debug("Navigating view host back");
                    NavigateBack();
                }
            }
        }


        private ScreenRequest Current
        {
            get
            {
                return _current;
            }
            set
            {
                // Moves the PropertyChanged and Invalidate subscriptions from the old request to
                // the new one. As a result, only the visible screen can trigger title or command
                // refreshes, and a replaced request no longer holds handlers on this host.
                if (_current?.ViewModel != null) _current.ViewModel.PropertyChanged -= OnCurrentViewModelPropertyChanged;
                if (_current != null) _current.Message.Invalidate -= OnMessageInvalidate;
                
                _current = value;
                if (_current?.ViewModel != null) _current.ViewModel.PropertyChanged += OnCurrentViewModelPropertyChanged;
                if (_current != null) _current.Message.Invalidate += OnMessageInvalidate;

            }
        }

        private void OnMessageInvalidate(object sender, EventArgs e)
        {
            InvalidateCommands();
        }

        public string Title
        {
            get
            {
                string title;
                TryGetViewTitle(out title);
                return title;
            }
        }

        private void OnCurrentViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The name is taken from the Title expression. When a view model raises its own Title
            // change, the host raises InvalidateTitle.
            if (e.PropertyName == ExpressionExtensions.GetPropertyName(() => Title))
            {
                RaiseInvalidateTitle();
            }
        }

        private void WhenNotificationVisibilityChanges(object sender, EventArgs e)
        {
            
            if (_notifications.IsVisible)
            {
                // A fresh view is built each time the overlay becomes visible and is bound to the
                // shared notification view model.
                var viewType = _factory.GetViewType(_notifications);
                var view = _factory.GetView(viewType);
                view.DataContext = _notifications;
                _presenter.NotificationContent = view;
            }
            else
            {
                _presenter.NotificationContent = null;
            }

            
            // Visibility feeds HasView, ViewStackCount and CanNavigateBack, so screen state and
            // commands must be refreshed.
            RaiseScreenChanged();
            InvalidateCommands();
        }

        private void InvalidateCommands()
        {
             // Null-conditional calls skip commands whose getters have not created them yet.
             _navigateBackCommand?.RaiseCanExecuteChanged();
            _navigateNextCommand?.RaiseCanExecuteChanged();
            _selectOkCommand?.RaiseCanExecuteChanged();
        }

        
        public void ShowView(ScreenRequest request, ViewModelBase viewModel)
        {
            InternalShowView(request, viewModel, false);
        }

    
        public void HideView(ScreenRequest screenRequest)
        {
            HideView(screenRequest, false);
        }

        

        /// <summary>
        /// isReshow tells the message's OnShow whether the view is being shown again. Exceptions
        /// are logged and rethrown, and the finally block still refreshes commands and screen
        /// state.
        /// </summary>
        private void InternalShowView(ScreenRequest request, ViewModelBase viewModel, bool isReshow)
        {
            try
            {
                _logger.DebugFormatted("Received show view request for {0} of type {1}", request.Message.GetType().Name,
                                       request.Type);

                // Stored before branching, so a request that ends up queued keeps its view model
                // for when it is dequeued later.
                request.ViewModel = viewModel;

                if (request.Type == ScreenRequestType.Dialog) ShowDialog(request, viewModel);

                else
                {
                    if (Current != null)
                    {
                        // The same request object, or another request carrying the same message
                        // and view model, counts as already visible, and nothing changes.
                        if (Current == request ||
                            (Current?.Message == request.Message && Current?.ViewModel == request.ViewModel))
                        {
                            _logger.Debug($"Screen {request.Message} is already visible");
                            return;
                        }
                        
                        // A request whose priority value is less than or equal to the visible
                        // one's takes over. The displaced screen goes to the front of its own
                        // priority list, so it is the first of that priority to return. Otherwise
                        // the new request is appended to its list and waits.
                        if (request.Message.Priority <= Current.Message.Priority)
                        {
                            _messages[Current.Message.Priority].Insert(0, Current);

                            _logger.InfoFormatted("Replacing existing screen {0} with {1}",
                                                  Current.Message.GetViewModelType().Name, viewModel.GetType().Name);
                        }
                        else
                        {
                            _messages[request.Message.Priority].Add(request);
                            _logger.InfoFormatted("The current view {0} has a higher priority than {1}",
                                                  (object) Current.ViewModel, (object) viewModel);
                            
                            return;
                        }
                    }
                    var viewType = _factory.GetViewType(viewModel);

                    if (viewType == null)
                    {
                        throw new NullReferenceException(
                            string.Format("Failed to find a view type for view model '{0}'.  Make sure type is registered or follows naming convention.",
                                          viewModel));
                    }

                    // A message that already holds a view was built before, so showing it counts
                    // as a reshow even when the call came from ShowView.
                    if (request.Message.View != null) isReshow = true;
                    
                    request.IsReshow = isReshow;
                    
                    // The created view is cached on the message, so later shows of the same
                    // message reuse the same view object.
                    var view = request.Message.View ?? (request.Message.View = _factory.GetView(viewType));
                    
                    if (view == null)
                    {
                        throw new ArgumentNullException("viewModel",
                                                        string.Format("Failed to find a view of type '{0}' for view model '{1}'",
                                                                      viewType, viewModel));
                    }
                    // An existing DataContext is kept, so a reused view stays bound to the view
                    // model it was first given.
                    if (view.DataContext == null) view.DataContext = viewModel;

                    var viewObj = (object) view;

                    // The presenter receives the wrapped object rather than the wrapper.
                    if (view is ViewWrapper)
                        viewObj = ((ViewWrapper) view).View;
                    
                    _presenter.ShowView(viewObj, request);

                    Current = request;
                }
            }
            catch (Exception ex)
            {

                _logger.Error(ex.Message, ex);
                throw;
            }
            finally
            {
                InvalidateCommands();
                RaiseScreenChanged();
                // OnShow fires only when the request actually became the visible screen or dialog,
                // so queued requests are not notified. The already-visible early return still
                // fires it when it is the very same request object.
                if (Current == request || _currentDialog == request)
                    request.Message.OnShow(this, viewModel, isReshow);
            }
        }

       

        /// <summary>
        /// Hides a request whether it is visible or queued, and returns whether it was found. With
        /// navigatingHome, a missing request counts as success, and dequeued screens are hidden
        /// instead of shown. The finally block raises OnHidden in every case, even when false is
        /// returned.
        /// </summary>
        internal bool HideView(ScreenRequest screenRequest, bool navigatingHome)
        {
            try
            {
                _logger.DebugFormatted("Received hide view request for {0} of type {1}", screenRequest.Message.GetType().Name, screenRequest.Type);

                // HideDialog runs inside this try block, so the finally refresh and OnHidden apply
                // to dialogs too.
                if (screenRequest.Type == ScreenRequestType.Dialog)
                    return HideDialog(screenRequest);

                

                // The visible screen is matched by message, while queued requests are removed by
                // request identity.
                if (Current == null || Current.Message != screenRequest.Message)
                {
                    if (
                        !_messages[screenRequest.Message.Priority].Remove(
                            screenRequest))
                    {
                        if (navigatingHome)
                        {
                            _logger.Info($"Hiding {screenRequest.Message} in path to navigate home");
                            return true;
                        }
                        _logger.WarnFormatted(
                            "Received a hide message from {0}:{1} that wasn't found and isn't currently visible",
                            screenRequest.Message, screenRequest.Message.GetViewModelType());
                        return false;
                    }
                    return true;
                }
                
                // Cleared before the presenter call, so the setter detaches handlers from the
                // request being hidden.
                Current = null;
                _presenter.HideView(screenRequest);
                var message = GetNextMessage();
                if (message != null)
                {
                    if (navigatingHome)
                    {
                        // ViewStackCount is read after the next request was dequeued, so that
                        // request is not included. Example: with HomeIsOnStack true and only home
                        // queued, home is dequeued, the count is 0, and home is shown. With B
                        // queued ahead of home, B is dequeued, the count is 1, so B is shown, and
                        // NavigateHome's loop hides it on its next pass.
                        if (!HomeIsOnStack || ViewStackCount > 1)
                        {
                            // The recursive call finds the dequeued request neither current nor
                            // queued. It just returns true and raises that request's OnHidden,
                            // nothing is shown, and the next NavigateBack dequeues the following
                            // request.
                            HideView(message, true);
                        }
                        else
                        {
                            InternalShowView(message, message.ViewModel, true);
                        }
                    }
                    else
                    {
                        InternalShowView(message, message.ViewModel, true);
                    }
                    
                }
                else
                {
                    _logger.Warn("No more views to display in view host");
                    // With nothing left to show, view models in the CleanOnMain context are
                    // cleaned through the hub.
                    ViewContextHub.CleanViewContext(this, ViewContext.CleanOnMain);
                }

                return true;
            }
            finally
            {
                InvalidateCommands();
                RaiseScreenChanged();
                screenRequest.Message.OnHidden(this);
            }
        }


        /// <summary>
        /// Created lazily. Its CanExecute is CanNavigateBack, which InvalidateCommands
        /// re-evaluates.
        /// </summary>
        public ICommand NavigateBackCommand => _navigateBackCommand ??
                                               (_navigateBackCommand =
                                                new RelayCommand(NavigateBack, CanNavigateBack, false));

        /// <summary>
        /// Resolved on every read. The visible dialog's view model command wins, then the current
        /// screen's. Only if neither supplies one is the host's own command returned, and that
        /// command can never execute.
        /// </summary>
        public ICommand NavigateNextCommand
        {
            get
            {
                IScreenViewModel screenViewModel = null;
                if (_currentDialog != null)
                {
                    screenViewModel = _currentDialog.ViewModel as IScreenViewModel;
                }
                else if (Current != null)
                {
                    screenViewModel = Current.ViewModel as IScreenViewModel;
                }

                if (screenViewModel?.NavigateNextCommand != null)
                    return screenViewModel.NavigateNextCommand;
                
                return _navigateNextCommand ?? (_navigateNextCommand = new RelayCommand(NavigateNext, CanNavigateNext, false));
            }
        }
        /// <summary>
        /// Resolved the same way as NavigateNextCommand. The host's fallback OK command is never
        /// executable, and the base SelectOk throws.
        /// </summary>
        public ICommand SelectOkCommand
        {
            get
            {
                IScreenViewModel screenViewModel = null;
                if (_currentDialog != null)
                {
                    screenViewModel = _currentDialog.ViewModel as IScreenViewModel;
                }
                else if (Current != null)
                {
                    screenViewModel = Current.ViewModel as IScreenViewModel;
                }
                if (screenViewModel?.SelectOkCommand != null)
                    return screenViewModel.SelectOkCommand;
                
                return _selectOkCommand ?? (_selectOkCommand = new RelayCommand(SelectOk, CanSelectOk, false));
            }
        }

        

        public bool HasView => (Current != null) || (_currentDialog != null) || _notifications.IsVisible;
        

        public bool HasDialog => (_currentDialog != null);
       

        /// <summary>
        /// The dialog wins when both exist, matching what back navigation targets first.
        /// </summary>
        public ScreenRequest CurrentRequest => _currentDialog ?? Current;



        /// <summary>
        /// Counts the current screen, a visible notification, and every queued screen and dialog;
        /// the dialog currently shown is not included. Example: a current screen, one queued Normal
        /// screen and one queued Low dialog give 3.
        /// </summary>
        public int ViewStackCount
        {
            get
            {
                var total = Current != null ? 1 : 0;
                if (_notifications.IsVisible) total++;

                foreach (var list in _dialogMessages)
                {
                    total += list.Value.Count;
                }

                foreach (var list in _messages)
                {
                    total += list.Value.Count;
                }
                
                return total;
            }
        }

        public event EventHandler InvalidateTitle;

        public bool IsNotificationVisible => _notifications.IsVisible;


        /// <summary>
        /// Only the main screen's view model supplies a title, and only if it implements
        /// ITitledScreenViewModel. While only a dialog or the notification is up, this returns
        /// false with a null title.
        /// </summary>
        public bool TryGetViewTitle(out string title)
        {
            if (!HasView)
            {
                title = null;
                return false;
            }
            var titledScreenViewModel = Current?.ViewModel as ITitledScreenViewModel;

            if (titledScreenViewModel != null)
            {
                title = titledScreenViewModel.Title;
                return true;
            }

            title = null;
            return false;
        }

        private bool CanSelectOk()
        {
            return false;
        }

        /// <summary>
        /// Virtual, so a derived host can supply an OK action; the base version always throws.
        /// </summary>
        protected virtual void SelectOk()
        {
            throw new InvalidOperationException();
        }

        private void NavigateNext()
        {
            //Nothing at this level
        }

        private bool CanNavigateNext()
        {
            return false;
        }

        public void NotifyClosing()
        {
            RaiseClosing();
        }

        public event EventHandler Closing;
        public event EventHandler ScreenChanged;

        /// <summary>
        /// Forwards the view-model-to-view mapping to the factory used by both show paths.
        /// </summary>
        public void Register<TViewModel, TView>()
            where TViewModel : ViewModelBase
            where TView : IView
        {
            _factory.Register<TViewModel, TView>();
        }

        #region Dialogs
        /// <summary>
        /// Dialog counterpart of the screen branch in InternalShowView. It applies the same
        /// priority rule against _currentDialog and uses its own queues. A deferred dialog returns
        /// before any view is built.
        /// </summary>
        private void ShowDialog(ScreenRequest request, ViewModelBase viewModel)
        {
           

            if (_currentDialog != null)
            {
                if (request.Message.Priority <= _currentDialog.Message.Priority)
                {
                    _dialogMessages[_currentDialog.Message.Priority].Insert(0, _currentDialog);

                    _logger.InfoFormatted("Replacing existing overlay {0}:{1} with {2}:{3}",
                                          _currentDialog.Message.GetViewModelType(),
                                         _currentDialog.Message.GetHashCode(), viewModel.GetType(), request.Message.GetHashCode());
                }
                else
                {
                    _logger.InfoFormatted("The current dialog {0} has a higher priority than {1}",
                                          (object)_currentDialog.ViewModel, (object)viewModel);
                    _dialogMessages[request.Message.Priority].Add(request);
                    return;
                }
            }
            var viewType = _factory.GetViewType(viewModel);

            if (viewType == null)
            {
                throw new NullReferenceException(
                    string.Format("Failed to find a view type for view model '{0}'.  Make sure type is registered or follows naming convention.",
                                  viewModel));
            }
            // As with screens, the dialog view is cached on its message, and an existing
            // DataContext is left alone.
            var view = request.Message.View ?? (request.Message.View = _factory.GetView(viewType));
            
            if (view.DataContext == null) view.DataContext = viewModel;

            var viewObj = (object)view;

            if (view is ViewWrapper)
                viewObj = ((ViewWrapper)view).View;

            _presenter.ShowDialog(viewObj, request);
            _currentDialog = request;
        }

 

        /// <summary>
        /// Removes and returns the first request from the High list, else Normal, else Low; returns
        /// null when all are empty.
        /// </summary>
        private ScreenRequest GetNextMessage()
        {
            return (GetNextMessage(NotificationPriority.High) ??
                    GetNextMessage(NotificationPriority.Normal)) ?? GetNextMessage(NotificationPriority.Low);
        }

        private ScreenRequest GetNextDialogMessage()
        {
            return GetNextDialogMessage(NotificationPriority.High) ??
                   GetNextDialogMessage(NotificationPriority.Normal)
                   ?? GetNextDialogMessage(NotificationPriority.Low);
        }

        private ScreenRequest GetNextDialogMessage(NotificationPriority priority)
        {
            if (_dialogMessages[priority].Count > 0)
            {
                var message = _dialogMessages[priority][0];
                _dialogMessages[priority].RemoveAt(0);
                return message;
            }
            return null;
        }

        private ScreenRequest GetNextMessage(NotificationPriority priority)
        {
            
            if (_messages[priority].Count > 0)
            {
                var message = _messages[priority][0];
                _messages[priority].RemoveAt(0);
                return message;
            }
            return null;
        }

        /// <summary>
        /// Either hides the visible dialog and shows the next queued one, or removes a queued
        /// dialog. Returns false when no matching request is found.
        /// </summary>
        private bool HideDialog(ScreenRequest screenRequest)
        {
            
            if (_currentDialog == null || _currentDialog.Message != screenRequest.Message)
            {
                if (!_dialogMessages[screenRequest.Message.Priority].Remove(screenRequest))
                {
                    // If the exact request object is not queued but the list has entries, the
                    // first entry carrying the same message is removed instead. The result is
                    // false if no entry carries it.
                    if (_dialogMessages[screenRequest.Message.Priority].Count > 0)
                    {
                        var matchingRequest = _dialogMessages[screenRequest.Message.Priority].FirstOrDefault(s => s.Message == screenRequest.Message);
                        _logger.Warn("Found matching screen request message that came via a different screen request");
                        return _dialogMessages[screenRequest.Message.Priority].Remove(matchingRequest);
                    }
                    _logger.WarnFormatted(
                        "Received a hide message from {0}:{1}:{3} that wasn't found and isn't currently visible. {2} exist",
                        screenRequest.Message, screenRequest.Message.GetHashCode(), _messages[screenRequest.Message.Priority].Count, screenRequest.Message.GetViewModelType().Name);
                }
                else
                {
                    _logger.Debug($"Hiding dialog message {screenRequest.Message?.GetViewModelType().Name } that was in the back stack");
                    return true;
                }
                return false;
            }
            _currentDialog = null;
            _presenter.HideDialog(screenRequest);
            var message = GetNextDialogMessage();
            if (message != null)
            {
                // This goes straight to ShowDialog rather than InternalShowView, so the promoted
                // dialog gets no OnShow call.
                ShowDialog(message, message.ViewModel);
            }
            return true;
        }

        #endregion

        /// <summary>
        /// Back navigation is blocked while the notification is visible, or when the dialog or the
        /// current screen sets IsBackPrevented. With neither a dialog nor a screen present, it
        /// returns false.
        /// </summary>
        private bool CanNavigateBack()
        {
            if (IsNotificationVisible) return false;
            if (_currentDialog != null || Current != null)
            {
                
                if (_currentDialog != null && _currentDialog.Message.IsBackPrevented) return false;

                if (Current != null && Current.Message.IsBackPrevented) return false;

                return true;
            }

            return false;
            
        }
        
        private void NavigateBack()
        {
            NavigateBack(null, false);
        }

        /// <summary>
        /// Returns false when there is nothing to go back from or the hide fails, and null when the
        /// view model handled the request itself. Otherwise it returns the HideView result.
        /// </summary>
        private bool? NavigateBack(BackNavigationArgs args, bool navigatingHome = false)
        {
            // Falls back to dequeuing a waiting screen. NavigateHome relies on this after a
            // recursive hide has left no current screen.
            var screenRequest = _currentDialog ?? Current ?? GetNextMessage();

            if (screenRequest == null)
            {
                _logger.Warn("Nothing to navigate back on. CLOSE APP?");
                return false;
            }

            // While navigating home, the view model's OnNavigateBack hook is skipped, so it cannot
            // handle or veto the step.
            if (!navigatingHome)
            {
                if (screenRequest.ViewModel is IScreenViewModel backNavigable && backNavigable.CanNavigateBack())
                {
                    args = args ?? new BackNavigationArgs();

                    backNavigable.OnNavigateBack(args);

                    // A view model that leaves the args unhandled is hidden normally.
                    if (!args.Handled) return HideView(screenRequest, navigatingHome);

                    _logger.DebugFormatted("Back navigation handled by {0}", backNavigable);
                    return null;
                }
            }
            
            return HideView(screenRequest, navigatingHome);
        }


        /// <summary>
        /// Navigates back repeatedly until one view remains (HomeIsOnStack) or none does, and
        /// returns false as soon as a step fails.
        /// </summary>
        public bool NavigateHome()
        {
            var args = new BackNavigationArgs();
            var safeCounter = 0; //If we have a problem with the stack returning false, we still need to stop
            while (ViewStackCount > (HomeIsOnStack ? 1 : 0))
            {
                var tryNavigateBack = NavigateBack(args, true);
                if (tryNavigateBack == false)
                {
                    _logger.Warn("Failed to navigate back when navigating home");
                    return false; //Back navigation failed
                }
                if (!tryNavigateBack.HasValue)
                {
                    safeCounter++;
                    _logger.Warn("Back navigation was indeterminant");
                    if (safeCounter > 4)
                    {
                        _logger.Error("Failed to navigate home");
                        return false;
                    }
                }
                else
                {
                    safeCounter = 0;
                }
            }
            InvalidateCommands();
            return true;

        }

        protected virtual void RaiseClosing()
        {
            Closing?.Invoke(this, EventArgs.Empty);
        }

        protected virtual void RaiseScreenChanged()
        {
            ScreenChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Also raised when the current view model reports a Title change.
        /// </summary>
        public virtual void RaiseInvalidateTitle()
        {
            InvalidateTitle?.Invoke(this, EventArgs.Empty);
        }
    }
}
