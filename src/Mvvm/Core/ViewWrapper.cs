/*
 * Adapts any object with a DataContext property to IView by reading and writing that property
 * through reflection. It also exposes the wrapped object, so presenters receive the real view.
 */
using System.Linq.Expressions;
using System.Reflection;

namespace Mvvm.Core
{
    public class ViewWrapper : IView
    {
        private readonly PropertyInfo _datacontextProperty;
        private readonly object _view;

        public ViewWrapper(object view)
        {
            _view = view;
            var prop = ExpressionExtensions.GetPropertyName(() => DataContext);
            // Looked up once on the wrapped object's runtime type, so no shared base type is
            // required.
            _datacontextProperty = view.GetType().GetRuntimeProperty(prop);
        }
        public object DataContext
        {
            get
            {
                return _datacontextProperty.GetValue(_view);
            }
            set
            {
                _datacontextProperty.SetValue(_view, value);
            }
        }

        public object View
        {
            get
            {
                return _view;
            }
        }
    }
}
