/*
 * Global holder of the current view context, which starts at ViewContext.Application, with events
 * for switching and for cleaning a context. ChangeViewContext stores the new context before
 * raising CurrentViewContextChanged, so handlers that read CurrentContext already see the new
 * value. CleanViewContext raises ViewContextCleaning and then ViewContextCleaned back to back. It
 * stores nothing and cleans nothing itself, so all the work falls to subscribers. Every event runs
 * synchronously on the calling thread.
 */
namespace Mvvm.Core
{
    using System;

    public static class ViewContextHub
    {
        #region Static Fields

        private static ViewContext _currentContext = ViewContext.Application;

        #endregion

        #region Public Properties

        public static ViewContext CurrentContext
        {
            get
            {
                return _currentContext;
            }
        }

        #endregion

        #region Public Events

        /// <summary>
        /// Global event that notifies about context change.
        /// </summary>
        public static event EventHandler<ViewContextChangedEventArgs> CurrentViewContextChanged;

        public static event EventHandler<ViewContext> ViewContextCleaning;

        private static void RaiseViewContextCleaning(object sender, ViewContext e)
        {
            EventHandler<ViewContext> handler = ViewContextCleaning;
            handler?.Invoke(sender, e);
        }

        public static event EventHandler<ViewContext> ViewContextCleaned;

        private static void RaiseViewContextCleaned(object sender, ViewContext e)
        {
            EventHandler<ViewContext> handler = ViewContextCleaned;
            handler?.Invoke(sender, e);
        }

        #endregion

        #region Public Methods and Operators

        public static void CleanViewContext(object sender, ViewContext context)
        {
            // If a Cleaning handler throws, Cleaned is never raised.
            RaiseViewContextCleaning(sender, context);
            RaiseViewContextCleaned(sender, context);
        }

        /// <summary>
        /// Send current view context change request
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="context">Target context</param>
        public static void ChangeViewContext(object sender, ViewContext context)
        {
            // There is no equality check, so switching to the same context still raises the event,
            // with Previous equal to Current.
            var previous = _currentContext;
            _currentContext = context;
            RaiseCurrentViewContextChanged(sender, new ViewContextChangedEventArgs(previous, _currentContext));
        }

        #endregion

        #region Methods

        private static void RaiseCurrentViewContextChanged(object sender, ViewContextChangedEventArgs args)
        {
            var handler = CurrentViewContextChanged;
            handler?.Invoke(sender, args);
        }

        #endregion
    }
}
