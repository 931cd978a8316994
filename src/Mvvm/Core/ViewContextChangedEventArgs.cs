/*
 * Immutable pair holding the context before and after a switch, built by
 * ViewContextHub.ChangeViewContext and passed to CurrentViewContextChanged subscribers. Either
 * value may be null, since nothing here checks them.
 */
namespace Mvvm.Core
{
    public class ViewContextChangedEventArgs
    {
        #region Fields

        private readonly ViewContext _current;

        private readonly ViewContext _previous;

        #endregion

        #region Constructors and Destructors

        public ViewContextChangedEventArgs(ViewContext previous, ViewContext current)
        {
            _previous = previous;
            _current = current;
        }

        #endregion

        #region Public Properties

        public ViewContext Previous
        {
            get
            {
                return _previous;
            }
        }

        public ViewContext Current
        {
            get
            {
                return _current;
            }
        }

        #endregion
    }
}
