/*
 * Describes one request to show or hide a screen and tracks it afterwards. Show stores the host
 * token and hands the message to ScreenChangerHub, and Hide sets IsHideRequested and asks the hub
 * to hide it. The host then calls OnShow and OnHidden back on the message. OnHidden clears the
 * hide flag, raises Hidden and drops the strong view reference. Because the view is also held
 * weakly, View can still return it after hiding, but only while something else keeps it alive.
 */
namespace Mvvm.Core
{
    using System;

    using GalaSoft.MvvmLight;

    using Mvvm.Core.Notification;

    public abstract partial class ScreenChangeMessage
    {
        #region Fields

        /// <summary>
        /// The strong reference is cleared in OnHidden, while the weak one keeps the view reachable
        /// until it is collected.
        /// </summary>
        private IView _view;

        private WeakReference<IView> _viewWeak;

        public event EventHandler Invalidate;

        public event EventHandler Hidden;

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Defaults are the application context and a new instance. Because the constructor is
        /// internal, only types in this assembly can derive from the class.
        /// </summary>
        internal ScreenChangeMessage()
        {
            ViewContext = ViewContext.Application;
            NewInstance = true;
        }

        #endregion

        #region Public Properties

        public string Token { get; set; }

        public ViewContext ViewContext { get; set; }

        public bool NewInstance { get; set; }

        public IView View
        {
            get
            {
                if (_view != null)
                {
                    return _view;
                }

                IView result;
                if (_viewWeak != null && _viewWeak.TryGetTarget(out result))
                {
                    return result;
                }
                return null;
            }
            // Setting null clears both references. The WeakReference object is created once and
            // only retargeted after that.
            internal set
            {
                _view = value;

                if (_viewWeak == null)
                {
                    _viewWeak = new WeakReference<IView>(value);
                }
                else
                {
                    _viewWeak.SetTarget(value);
                }
            }
        }

        public ScreenRequestType Type { get; set; }

        public abstract Type GetViewModelType();

        public abstract ViewModelBase GetViewModel();

        public NotificationPriority Priority { get; set; }

        public bool IsBackPrevented { get; set; }

        public AnimationType Animation { get; set; }

        public bool IsNavigationPrevented { get; set; }

        public bool IsHideRequested { get; private set; }

        #endregion

        #region Public Methods and Operators

        /// <summary>
        /// A null token is stored too, overwriting any token set earlier.
        /// </summary>
        public void Show(string hostToken = null)
        {
            Token = hostToken;

            ScreenChangerHub.SendShowScreenRequest(this);
        }

        public void Hide()
        {
            IsHideRequested = true;
            ScreenChangerHub.SendHideScreenRequest(this);
        }

        /// <summary>
        /// A given viewModel is the one shown; without one the locator supplies it.
        /// </summary>
        public static ScreenChangeMessage<T> Show<T>(ViewContext context, T viewModel = null)
            where T : ViewModelBase, IScreenViewModel
        {
            // When viewModel is null, the message's ViewModel stays null until OnShow fills it.
            var msg = new ScreenChangeMessage<T>(viewModel, context);
            msg.Show();

            return msg;
        }

        #endregion

        public bool IsReshow { get; private set; }

        protected internal virtual void OnHidden(ViewHost viewHost)
        {
            IsHideRequested = false;
            RaiseHidden();

            _view = null;
        }

        protected internal virtual void OnShow(ViewHost viewHost, ViewModelBase viewModel, bool isReshow)
        {
            IsReshow = isReshow;
        }

        protected virtual void RaiseHidden()
        {
            Hidden?.Invoke(this, EventArgs.Empty);
        }

        public virtual void RaiseInvalidate()
        {
            Invalidate?.Invoke(this, EventArgs.Empty);
        }
    }
}
