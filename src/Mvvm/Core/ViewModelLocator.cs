/*
 * Resolves view models from the application service container and caches them by view context,
 * instance token and concrete type, so callers can share or separate instances. It answers the
 * screen hubs' show and hide events by finding the request's view model and passing it to the view
 * host. It also cleans cached view models when a view context is cleaned. The container is kept in
 * a static property that may be set once, so constructing a second locator throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalaSoft.MvvmLight;
using Mvvm.Core.Notification;

namespace Mvvm.Core
{
    public class ViewModelLocator : IDisposable, IViewModelLocator
    {
       private IViewHost _viewHost;

        /// <summary>
        /// Maps an abstraction type to its implementation type for GetFromKernel. The first Bind
        /// for an abstraction wins.
        /// </summary>
        private readonly Dictionary<Type, Type> _mappings = new Dictionary<Type, Type>();
        /// <summary>
        /// Cached view model instances. Each entry is cleaned and dropped when its context is
        /// cleaned, or by Cleanup.
        /// </summary>
        private readonly Dictionary<ViewModelKey, ICleanup> _viewModels = new Dictionary<ViewModelKey, ICleanup>();
        public ViewModelLocator(IAppServiceContainer container)
        {
            Logger = container.Get<ILog>();

            ViewContextHub.ViewContextCleaning += WhenViewContextIsCleaning;

            ScreenChangerHub.ShowScreenRequested += WhenShowScreenRequested;
            ScreenChangerHub.HideScreenRequested += WhenHideScreenRequested;
            
            WorkingMessage.Logger = Logger;

            if (Container != null)
            {
                throw new InvalidOperationException("Only 1 View Model locator instance should be created.");
            }

            Container = container;
        }

        protected ILog Logger
        {
            get;
        }

        public static IAppServiceContainer Container
        {
            get; private set;
        }

        /// <summary>
        /// Resolved from the container on first use.
        /// </summary>
        public IViewHost ViewHost => _viewHost ?? (_viewHost = Container.Get<IViewHost>());




        public void Dispose()
        {
            ViewContextHub.ViewContextCleaning -= WhenViewContextIsCleaning;
            ScreenChangerHub.ShowScreenRequested -= WhenShowScreenRequested;
            ScreenChangerHub.HideScreenRequested -= WhenHideScreenRequested;
            _viewHost = null;
            Cleanup();
            Container.Dispose();
        }



        public void Bind<T, T1>() 
                        where T : ICleanup
                        where T1 : class, ICleanup, T
                         
        {
            if (_mappings.ContainsKey(typeof(T))) return;
            _mappings.Add(typeof(T), typeof(T1));
        }

        /// <summary>
        /// A null context means the Application context. The typed onCreateAction is wrapped so the
        /// untyped overload can call it.
        /// </summary>
        public T GetFromKernel<T>(ViewContext context = null, bool newInstance = true, Func<T, ViewContext> onCreateAction = null) 
                        where T :  ICleanup
        {
            Func<ICleanup, ViewContext> func = null;
            if (onCreateAction != null)
                func = vm => onCreateAction((T) vm); 

            return (T) GetFromKernel(typeof (T), context ?? ViewContext.Application, newInstance, func);
        }

        public ICleanup GetFromKernel(Type viewModelType, ViewContext context, bool newInstance = true, Func<ICleanup, ViewContext> onCreateAction = null)
        {
            // With newInstance, a fresh Guid ensures no stored key matches, so a new instance is
            // resolved and cached under its own key. Otherwise Guid.Empty makes repeat calls for
            // the same context and type return the cached instance. Example: two calls with
            // Application and false return one object, while two calls with true return two.
            var tokenValue = newInstance ? Guid.NewGuid() : Guid.Empty;
            var type = _mappings.ContainsKey(viewModelType) ? _mappings[viewModelType] : viewModelType;
           var key = new ViewModelKey(context, tokenValue, type);
            if (_viewModels.ContainsKey(key)) return _viewModels[key];
            
            // An Any key hashes by type alone, while stored keys also hash context and token, so
            // the dictionary lookup can miss. This scan uses Equals, which treats Any as matching
            // every context and token, and returns the first instance of the type.
            if (context == ViewContext.Any)
            {
                foreach (var viewModel in _viewModels)
                {

                    if (viewModel.Key.Equals(key))
                    {
                        return (viewModel.Value);
                    }
                }
            }
            
            var instance = (ICleanup)Container.Get(type);

            // An instance resolved for Any is stored under the context its create action returns.
            if (context == ViewContext.Any)
            {
                if (onCreateAction == null)
                    throw new InvalidOperationException(
                    "If the ANY context is being used it must provide an on create action that returns the default view context.  The context is not assumed.");

                key = new ViewModelKey(onCreateAction(instance), tokenValue, type);
            }
                // For other contexts, the create action runs only for its side effects, and its
                // result is ignored.
                if(context != ViewContext.Any && onCreateAction != null)
                    onCreateAction(instance);
            _viewModels.Add(key, instance);
            return (instance);
        }

        /// <summary>
        /// Scans by Equals and returns the context of the first entry holding this instance, or
        /// null.
        /// </summary>
        public ViewContext GetViewContext(ICleanup viewModel)
        {
            if (viewModel == null) return null;
            if (_viewModels == null) return null;

            foreach (var entry in _viewModels)
            {
                if (entry.Value.Equals(viewModel)) return entry.Key.Context;
            }

            return null;

        }



        private void WhenShowScreenRequested(object sender, ScreenRequest e)
        {
            OnShowScreenRequested(sender, e);
        }

        protected virtual void OnShowScreenRequested(object sender, ScreenRequest screenRequest)
        {
            // The view model comes from the request, then the message, then the kernel. The kernel
            // lookup uses the message's context (Application by default) and its NewInstance flag.
            var viewModel = screenRequest.ViewModel ?? screenRequest.Message.GetViewModel() ?? (ViewModelBase) GetFromKernel(screenRequest.Message.GetViewModelType(), screenRequest.Message.ViewContext ?? ViewContext.Application, screenRequest.Message.NewInstance);
            ViewHost.ShowView(screenRequest, viewModel);
        }

        private void WhenHideScreenRequested(object sender, ScreenRequest e)
        {
            OnHideScreenRequested(sender, e);
        }

        protected virtual void OnHideScreenRequested(object sender, ScreenRequest screenRequest)
        {
            ViewHost.HideView(screenRequest);
        }


        /// <summary>
        /// Besides cleaning every cached view model, this disposes the shared container and cleans
        /// WorkingMessage.
        /// </summary>
        public virtual void Cleanup()
        {
            foreach (ICleanup value in _viewModels.Values)
                value?.Cleanup();

            _viewModels.Clear();

            Container?.Dispose();

            WorkingMessage.Cleanup();
        }

        private void CleanSpecificContext(ViewContext viewContext)
        {
            // Keys are collected first because removing dictionary entries while enumerating its
            // keys would throw.
            var cleanedVms = new List<ViewModelKey>();

            foreach (var key in _viewModels.Keys.Where(key => key.Context == viewContext))
            {
                _viewModels[key].Cleanup();
                cleanedVms.Add(key);
            }
            foreach (var key in cleanedVms)
            {
                _viewModels.Remove(key);
            }
        }
        
        private void CleanUpContext(ViewContext viewContext)
        {
            if (viewContext == ViewContext.Application)
            {
                foreach (var value in _viewModels.Values)
                {
                    value.Cleanup();
                }
                
                _viewModels.Clear();
            }
            else
            {
                // Cleaning CleanOnMain also cleans entries stored under Any.
                if(viewContext == ViewContext.CleanOnMain)
                    CleanSpecificContext(ViewContext.Any);
                CleanSpecificContext(viewContext);
            }
        }

        private void WhenViewContextIsCleaning(object sender, ViewContext viewContext)
        {
            CleanUpContext(viewContext);
        }

    

        /// <summary>
        /// Dictionary key in which an Any context acts as a wildcard matching the same type in
        /// every context.
        /// </summary>
        private class ViewModelKey
        {
            public ViewModelKey(ViewContext context, Guid token, Type type)
            {
                if (type == null)
                {
                    throw new ArgumentNullException("type");
                }
                _context = context;
                _token = token;
                _type = type;
            }
            public ViewContext Context => _context;

            /// <summary>
            /// Any keys hash by type alone, while a concrete key's hash mixes context, token and
            /// type.
            /// </summary>
            public override int GetHashCode()
            {
                if (_context == ViewContext.Any)
                {
                    return _type.GetHashCode();
                }
                return ((_context.GetHashCode()*397) ^ _token.GetHashCode())*397 ^ (_type != null ? _type.GetHashCode() : 0);
            }

            public static bool operator ==(ViewModelKey left, ViewModelKey right)
            {
                return Equals(left, right);
            }

            public static bool operator !=(ViewModelKey left, ViewModelKey right)
            {
                return !Equals(left, right);
            }

            private readonly ViewContext _context;
            private readonly Guid _token;
            private readonly Type _type;

            public override bool Equals(object obj)
            {
                if (obj == null) return false;
                if (ReferenceEquals(this, obj)) return true;
                if (obj.GetType() != GetType()) return false;
                return Equals((ViewModelKey) obj);
            }

            public override string ToString()
            {
                return string.Format("{0}, {1} -- {2}", _context, _type, _token);
            }

            /// <summary>
            /// Types must match. If either side is Any, the keys are equal regardless of token;
            /// otherwise context and token must both match.
            /// </summary>
            private bool Equals(ViewModelKey other)
            {
                if (_type != other._type) return false;
                if (_context == ViewContext.Any || (other.Context == ViewContext.Any)) return true;
                if(_context == other.Context)
                    return _token.Equals(other._token);
                return false;
            }
        }
    }
}
