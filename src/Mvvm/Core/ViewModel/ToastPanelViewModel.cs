/*
 * Keeps a newest-first list of toast view models fed by notification hub events, and drives
 * whether the toast panel is shown and popped out. An incoming notification is logged, then
 * inserted on the UI thread by InsertToast. InsertToast trims the list to the cap, shows the panel
 * and, when AutoPopout is set, starts a background wait that later collapses the panel and removes
 * that toast. Dismissals arrive through the callback handed to each ToastViewModel and remove the
 * toast only while RemoveOnDismiss is true. Cleanup unsubscribes from the hub and cleans every
 * toast and every per-severity counter.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;

using Mvvm.Core.Notification;

namespace Mvvm.Core.ViewModel
{
    public class ToastPanelViewModel : ViewModelBase
    {
        /// <summary>
        /// Upper bound on Toasts; InsertToast drops the oldest entries beyond it.
        /// </summary>
        public const int MaxToastCount = 20;
        private const double DefaultTimeout = 5.25;
        private TimeSpan? _autoHideTimeout;
        private ICommand _clearWarningsCommand;
        private ICommand _dismissCommand;
        /// <summary>
        /// Most recent notification that started a timer; a timer only collapses the panel if its
        /// notification is still this one or still the current toast.
        /// </summary>
        private ToastNotification _lastToast;
        private readonly object _locker = new object();
        private ICommand _mouseDownCommand;
        private RelayCommand _showNotificationInfoCommand;
        private bool _showPanel;
        private IList<ToastCount> _toastCounts;
        private ICommand _toggleVisibilityCommand;
        private bool _visibility;

        public ObservableCollection<ToastViewModel> Toasts { get; } = new ObservableCollection<ToastViewModel>();

        public bool RemoveOnDismiss { get; set; } = true;

        public bool AutoPopout { get; set; } = true;

        /// <summary>
        /// Builds one ToastCount per NotificationSeverity value, and each one subscribes to Toasts.
        /// Outside design mode it starts hidden, resolves the logger only when a container exists,
        /// and subscribes to the hub, which Cleanup must undo.
        /// </summary>
        public ToastPanelViewModel()
        {
            ToastCounts = new List<ToastCount>();
            foreach (var s in Enum.GetValues(typeof(NotificationSeverity)))
            {
                ToastCounts.Add(new ToastCount(this, (NotificationSeverity)s));
            }

            if (IsInDesignMode)
            {
                InsertToast(new ToastNotification("TESTING", string.Format("Test data {0:HH:mm:ss}", DateTime.Now), NotificationSeverity.Success));
            }
            else
            {
                ShowPanel = false;
                this.IsOut = false;
                if (System.Mvvm.Current?.Ioc != null)
                {
                    Logger = System.Mvvm.Current.Ioc.Get<ILog>();
                }

                NotificationHub.ToastNotificationRequest += WhenAToastNotificationIsReceived;
            }
        }

        public ILog Logger { get; }

        /// <summary>
        /// Toasts are inserted at index 0, so this is the newest toast, or null when the list is
        /// empty.
        /// </summary>
        public ToastViewModel Current => Toasts.FirstOrDefault();

        public ICommand ClearWarningsCommand => _clearWarningsCommand ?? (_clearWarningsCommand = new StrongRelayCommand(ClearWarnings));


        public event System.EventHandler<bool> IsOutChanged;

        /// <summary>
        /// Set returns false when the value is unchanged, so IsOutChanged fires only on a real
        /// transition.
        /// </summary>
        public bool IsOut { get { return _visibility; } set { if (Set(ref _visibility, value)) RaiseIsOutChanged(value); } }

        public bool AutoHideActive { get { lock (_locker) return false; } }

        public ICommand MouseDownCommand { get => _mouseDownCommand ?? (_mouseDownCommand = new StrongRelayCommand(DisableTimer)); set { _mouseDownCommand = value; RaisePropertyChanged(() => MouseDownCommand); } }

        public bool ShowPanel { get => _showPanel; set { _showPanel = value; RaisePropertyChanged(() => ShowPanel); } }

        public ICommand ToggleVisibilityCommand => _toggleVisibilityCommand ?? (_toggleVisibilityCommand = new RelayCommand(ToggleVisibility, CanToggleVisibility));

        /// <summary>
        /// Falls back to 5.25 seconds when unset; zero or negative values throw
        /// InvalidOperationException and leave the stored value unchanged.
        /// </summary>
        public TimeSpan AutoHideTimeout
        {
            get => (_autoHideTimeout ?? TimeSpan.FromSeconds(DefaultTimeout));
            set { if (value.TotalMilliseconds <= 0) throw new InvalidOperationException(); _autoHideTimeout = value; }
        }

        public IList<ToastCount> ToastCounts { get => _toastCounts; set { _toastCounts = value; RaisePropertyChanged(() => ToastCounts); } }

        public bool HasToastNotifications => Toasts.Count > 0;

        public ICommand ShowNotificationInfoCommand => _showNotificationInfoCommand ?? (_showNotificationInfoCommand = new RelayCommand(ShowNotificationInfo, CanShowNotificationInfo));

        public ICommand DismissCommand => _dismissCommand ?? (_dismissCommand = new RelayCommand(DismissToast));

        /// <summary>
        /// Returns null when there is no current toast, when the message is empty, or when it
        /// merely repeats the caption (for example, caption "Saved" with message "Saved"), so a
        /// view shows no duplicate text.
        /// </summary>
        public string Message
        {
            get
            {
                var c = Current;
                if (c == null)
                    return null;

                if (c.Message == c.Caption)
                    return null;

                if (string.IsNullOrEmpty(c.Message))
                    return null;

                return c.Message;
            }
        }

        private bool CanShowNotificationInfo()
        {
            var c = Current;
            if (c == null)
                return false;

            if (string.IsNullOrWhiteSpace(c.Message))
                return false;

            return true;
        }

        /// <summary>
        /// Current is not null-checked here; the command relies on CanShowNotificationInfo having
        /// required a current toast. The notification's own command takes precedence; otherwise the
        /// text is resent as a high-priority user notification. The panel collapses in both cases.
        /// </summary>
        private void ShowNotificationInfo()
        {
            var c = Current;

            if (!string.IsNullOrWhiteSpace(c.Message))
            {
                if (c.Notification.Command != null)
                {
                    c.Notification.Command.Execute(null);
                }
                else
                {
                    UserNotification.Send(c.Message, c.Caption, c.Severity, NotificationPriority.High);
                }
                this.IsOut = false;
            }
        }

        public override void Cleanup()
        {
            base.Cleanup();

            DisableTimer();

            NotificationHub.ToastNotificationRequest -= WhenAToastNotificationIsReceived;

            foreach (var n in Toasts)
            {
                n.Cleanup();
            }
            foreach (var c in ToastCounts)
            {
                c.Cleanup();
            }
        }

        /// <summary>
        /// A null argument is ignored, which is what DismissToast() passes when the list is empty.
        /// The toast detaches from its model first, and the list change and flag updates run on the
        /// UI thread. Panel and popout flags reset only once the last toast is gone.
        /// </summary>
        public void RemoveToast(ToastViewModel notification)
        {
            if (notification == null)
                return;

            DisableTimer();
            notification.Cleanup();

            System.Mvvm.Current.InvokeOnUI(() =>
            {
                this.Toasts.Remove(notification);
                if (this.Toasts.Count == 0)
                {
                    this.ShowPanel = false;
                    this.IsOut = false;
                    RaisePropertyChanged(() => this.HasToastNotifications);
                }
                RaisePropertyChanged(()=>this.Current);
                RaisePropertyChanged(()=>this.Message);
            });
        }

        private bool CanToggleVisibility()
        {
            return true;
        }

        /// <summary>
        /// Removes every toast regardless of severity. It iterates over a copy because removing
        /// from an ObservableCollection while enumerating it throws. Each removal raises
        /// CollectionChanged, so the counters refresh per item.
        /// </summary>
        private void ClearWarnings()
        {
            if (Toasts == null)
                return;

            var list = new List<ToastViewModel>(Toasts);
            foreach (var item in list)
            {
                item.Cleanup();
                Toasts.Remove(item);
            }

            DisableTimer();
            this.IsOut = false;
            this.ShowPanel = false;

            RaisePropertyChanged(() => HasToastNotifications);
            RaisePropertyChanged(() => Current);
            RaisePropertyChanged(() => Message);
        }

        private void DisableTimer()
        {
            lock (this._locker)
            {
            }
        }

        /// <summary>
        /// Touches Toasts directly, so callers must be on the UI thread; the hub handler marshals
        /// there. CanExecute is refreshed only if the lazily created command exists. When a 21st
        /// toast arrives, the oldest one at the end is dropped.
        /// </summary>
        public void InsertToast(ToastNotification notification)
        {
            this.Toasts.Insert(0, new ToastViewModel(notification, DismissToast));
            RaisePropertyChanged(() => this.HasToastNotifications);
            RaisePropertyChanged(() => this.Current);
            RaisePropertyChanged(() => this.Message);
            if (_showNotificationInfoCommand != null)
                _showNotificationInfoCommand.RaiseCanExecuteChanged();

            while (Toasts.Count > MaxToastCount)
            {
                Toasts.RemoveAt(Toasts.Count - 1);
            }

            this.ShowPanel = true;
            if (this.AutoPopout)
            {
                this.IsOut = true;
                StartWarningTimer(notification);
            }
        }

        public void DismissToast()
        {
            DismissToast(Current);
        }

        #region helper
        /// <summary>
        /// Shared dismiss path for the parameterless overload and for every ToastViewModel
        /// callback.
        /// </summary>
        private void DismissToast(ToastViewModel obj)
        {
            if (RemoveOnDismiss)
                RemoveToast(obj);
        }

        /// <summary>
        /// The wait runs on a pool thread and polls every 100 ms, ending early once the
        /// notification reports IsDismissed.
        /// </summary>
        private void StartWarningTimer(ToastNotification notification)
        {
            // pin last notification
            _lastToast = notification;

            lock (this._locker)
            {
                System.Threading.Tasks.Task.Run(() =>
                {
                    // select correct timeout for the notification
                    TimeSpan timeout;

                    // An explicit positive Timeout wins. Without one, a toast with a command gets
                    // 7.5 s while AutoHideTimeout is at most 5.25 s. An AutoHideTimeout within 0.1
                    // s of 7.5 s maps back to 5.25 s. Anything else uses AutoHideTimeout as it is.
                    if (notification.Timeout.HasValue && notification.Timeout.Value > TimeSpan.Zero)
                    {
                        timeout = notification.Timeout.Value;
                    }
                    else if (notification.Command != null && this.AutoHideTimeout <= TimeSpan.FromSeconds(DefaultTimeout))
                    {
                        timeout = TimeSpan.FromSeconds(DefaultTimeout + 2.25d);
                    }
                    else if (Math.Abs(this.AutoHideTimeout.TotalSeconds - DefaultTimeout - 2.25d) < 0.1d)
                    {
                        timeout = TimeSpan.FromSeconds(DefaultTimeout);
                    }
                    else
                        timeout = this.AutoHideTimeout;

                    // Errors with no Timeout set get 2 s more; an error with a command and default
                    // settings waits 9.5 s.
                    if (notification.Severity == NotificationSeverity.Error && !notification.Timeout.HasValue)
                    {
                        timeout = timeout.Add(TimeSpan.FromSeconds(2d));
                    }

                    // run timeout
                    var sw = Stopwatch.StartNew();
                    while (sw.Elapsed < timeout)
                    {
                        System.Threading.Tasks.Task.Delay(100).Wait(timeout);
                        if (notification.IsDismissed)
                            break;
                    }


                    // The UI-thread part runs only after the wait has elapsed or the notification
                    // was dismissed.
                    System.Mvvm.Current.InvokeOnUI(() =>
                    {
                    // close panel if time has elapsed
                    if (notification == Current?.Notification || _lastToast == notification)
                    {
                        this.IsOut = false;
                    }

                    // remove notification from list
                    if (RemoveOnDismiss)
                    {
                        // Iterates over a snapshot because RemoveToast changes Toasts. A toast
                        // that has already been removed finds no match, and nothing happens.
                        foreach (var toast in this.Toasts.ToArray())
                        {
                            if (toast.Notification == notification)
                            {
                                RemoveToast(toast);
                                return;
                            }
                        }
                    }
                    });
                });
            }
        }

        private void ToggleVisibility()
        {
            this.IsOut = !this.IsOut;
            DisableTimer();
        }

        /// <summary>
        /// Errors and warnings are logged at Warn level and other severities at Debug. Insertion is
        /// queued asynchronously on the UI thread, so the raising thread does not wait for it.
        /// </summary>
        private void WhenAToastNotificationIsReceived(object sender, NotificationEventArgs<ToastNotification> e)
        {
            if (Logger != null)
            {
                if (e.Notification.Severity == NotificationSeverity.Error || e.Notification.Severity == NotificationSeverity.Warning)
                {
                    Logger.Warn(string.Format("TOAST {0}: {1} - {2}", e.Notification.Severity, e.Notification.Caption, e.Notification.Message));
                }
                else
                {
                    Logger.Debug(string.Format("TOAST {0}: {1} - {2}", e.Notification.Severity, e.Notification.Caption, e.Notification.Message));
                }
            }

            System.Mvvm.Current.BeginInvokeOnUI(() =>
            {
                this.InsertToast(e.Notification);
            });
        }

        protected virtual void RaiseIsOutChanged(bool state)
        {
            // The handler is copied to a local so that an unsubscription between the null check
            // and the call cannot cause a null invocation.
            var handler = IsOutChanged;
            if (handler != null) handler(this, state);
        }

        #endregion
    }
}
