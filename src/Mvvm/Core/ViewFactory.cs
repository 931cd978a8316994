/*
 * Maps view model types to view types and creates views with their parameterless constructor. A
 * lookup first tries an explicit Register mapping. It then replaces "ViewModel" with "View" in the
 * type name and checks that name in a cache and through Type.GetType. Finally it scans each
 * assembly the presenter lists, first for an exported type whose name starts with that name, then
 * for one that contains it. Found types are cached by name and loaded assemblies by name string.
 * Created objects that do not implement IView are returned wrapped in ViewWrapper.
 */
namespace Mvvm.Core
{
    using System;
    using System.Collections.Generic;
    using System.Reflection;

    using GalaSoft.MvvmLight;
    using GalaSoft.MvvmLight.Ioc;

    public class ViewFactory : IViewFactory
    {
        #region Fields

        private readonly ILog _logger;

        private readonly IViewPresenter _presenter;

        private readonly Dictionary<string, Assembly> _assemblyCache = new Dictionary<string, Assembly>();

        /// <summary>
        /// Explicit mappings from Register, consulted before any name-based lookup.
        /// </summary>
        private readonly Dictionary<Type, Type> _viewModelToView = new Dictionary<Type, Type>();

        /// <summary>
        /// Resolved view types keyed by derived view name, so two view models that derive the same
        /// name share one entry.
        /// </summary>
        private readonly Dictionary<string, Type> _viewTypeCache = new Dictionary<string, Type>();

        #endregion

        #region Constructors and Destructors

        public ViewFactory(IViewPresenter presenter, ILog logger)
        {
            _presenter = presenter;
            _logger = logger;
        }

        #endregion

        #region Properties

        protected ILog Logger
        {
            get
            {
                return _logger;
            }
        }

        #endregion

        #region Public Methods and Operators

        public virtual IView GetView<TOut>()
            where TOut : IView
        {
            return GetView(typeof(TOut));
        }

        public virtual IView GetView(Type viewType)
        {
            // A failed lookup gives a null viewType, which makes Activator.CreateInstance throw
            // ArgumentNullException here. CreateInstance returns null only for nullable value
            // types.
            object view = Activator.CreateInstance(viewType);
            if (view is IView)
            {
                return (IView)view;
            }
            if (view != null)
            {
                Logger.WarnFormatted("View {0} does not implement IView", view);
                return new ViewWrapper(view);
            }

            Logger.WarnFormatted("Failed to find view for {0}", viewType);
            return null;
        }

        public IView GetView(ICleanup viewModel)
        {
            Type viewType = GetViewType(viewModel);
            return GetView(viewType);
        }

        public IView GetViewForViewModel<TViewModel>() where TViewModel : ICleanup
        {
            var viewModelType = typeof(TViewModel);
            Type viewType = GetViewType(viewModelType);
            return GetView(viewType);
        }

        /// <summary>
        /// Registering the same pair twice does nothing, but mapping an already registered view
        /// model to a different view throws.
        /// </summary>
        public void Register<TViewModel, TView>() where TViewModel : ICleanup
            where TView : IView
        {
            var viewModelType = typeof(TViewModel);
            if (_viewModelToView.ContainsKey(viewModelType))
            {
                if (_viewModelToView[viewModelType] != typeof(TView))
                {
                    throw new InvalidOperationException("ViewModel type was already registered previously");
                }
            }
            else
            {
                _viewModelToView.Add(typeof(TViewModel), typeof(TView));
            }
        }

        #endregion

        public Type GetViewType(ICleanup viewModel)
        {
            Type viewModelType = viewModel.GetType();
            return GetViewType(viewModelType);
        }

        public Type GetViewType(ViewModelBase viewModel)
        {
            Type viewModelType = viewModel.GetType();
            return GetViewType(viewModelType);
        }

        #region Methods

        private Type GetViewType(Type viewModelType)
        {
            Type viewType;
            string viewTypeName;
            if (_viewModelToView.ContainsKey(viewModelType))
            {
                // The registered mapping wins, and its Name becomes the cache key below.
                viewType = _viewModelToView[viewModelType];
                viewTypeName = viewType.Name;
            }
            else
            {
                // For OrderListViewModel this gives OrderListView. Type.GetType receives only this
                // short name, without a namespace, so it finds only a type with no namespace in
                // this assembly or the core library; other views are left to the assembly scan.
                viewTypeName = viewModelType.Name.Replace(@"ViewModel", @"View");

                viewType = _viewTypeCache.ContainsKey(viewTypeName) ? _viewTypeCache[viewTypeName] : Type.GetType(viewTypeName);
            }

            if (viewType == null && _presenter.ViewAssemblies != null)
            {
                foreach (var viewAssemblyStr in _presenter.ViewAssemblies)
                {
                    // Each assembly name is loaded once and then reused from the cache.
                    // Assembly.Load throws if the assembly cannot be found.
                    Assembly viewAssembly = _assemblyCache.ContainsKey(viewAssemblyStr) ? _assemblyCache[viewAssemblyStr] : Assembly.Load(new AssemblyName(viewAssemblyStr));
                    if (!_assemblyCache.ContainsKey(viewAssemblyStr))
                    {
                        _assemblyCache.Add(viewAssemblyStr, viewAssembly);
                    }

                    foreach (var type in viewAssembly.ExportedTypes)
                    {
                        // OrderViewModel itself starts with OrderView, so this check keeps the
                        // view model from matching its own derived name. The first hit in export
                        // order wins, for example OrderViewPage for OrderView.
                        if (type != viewModelType && type.Name.StartsWith(viewTypeName))
                        {
                            viewType = type;
                            break;
                        }
                    }

                    if (viewType == null)
                    {
                        // Looser pass, where the name may appear anywhere, for example
                        // MobileOrderView for OrderView.
                        foreach (var type in viewAssembly.ExportedTypes)
                        {
                            if (type != viewModelType && type.Name.Contains(viewTypeName))
                            {
                                viewType = type;
                                break;
                            }
                        }
                    }
                    // The scan stops at the first assembly that yields a match, so the order of
                    // ViewAssemblies decides ties between assemblies.
                    if (viewType != null)
                        break;
                }
            }

            if (viewType == null)
            {
                _logger.ErrorFormatted("Failed to find view for {0}", viewModelType);
            }
            else
            {
                // Only successes are cached. A miss is logged and repeats the whole scan on every
                // later call for that view model.
                if (!_viewTypeCache.ContainsKey(viewTypeName)) _viewTypeCache.Add(viewTypeName, viewType);
            }
            return viewType;
        }

        #endregion
    }
}
