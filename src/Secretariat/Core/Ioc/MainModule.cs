/*
 * Builds the SimpleInjector container for the app and exposes it through MainModule as the service
 * provider. Initialize registers the core and licensing services, then raises the static
 * PreviewLoadServices event so handlers can fill the shared LoadServicesEventArgs with a logger,
 * logger provider and view parts. It picks one of three logging setups from those values and
 * registers the cloud and data services unless IsInstallStartup is set. It then applies the view
 * overrides and raises LoadServices. Handlers must subscribe to both static events before
 * Initialize runs.
 */
using LorroMex;
using LorroMex.Core.Licensing;
using LorroMex.Logging;
using LorroMex.ViewModel;
using Microsoft.WindowsAzure.MobileServices;
using Mvvm.Core;
using Secretariat.Core.Auth;
using Secretariat.Core.Data;
using Secretariat.Core.Licensing;
using Secretariat.Core.Model;
using Secretariat.Core.ViewModel;
using SimpleInjector;
using System;
using System.Net.Http;

namespace Secretariat.Core.Ioc
{
	public class LoadServicesEventArgs
	{
        public LoadServicesEventArgs(MainModule mainModule)
        {
            this.MainModule = mainModule;
            // Handlers of PreviewLoadServices see IsPreview true, and Initialize sets it to false
            // before LoadServices is raised; because the setter is internal, handlers outside this
            // assembly cannot change it.
            this.IsPreview = true;
        }

		public MainModule MainModule { get; }
		public ILogger Logger { get; set; }
        public ILoggerProvider LogProvider { get; set; }
		public IViewHost ViewHost { get; set; }
		public IViewFactory ViewFactory { get; set; }
		public IViewPresenter ViewPresenter { get; set; }
        internal bool IsPreview { get; set; }
	}

	public class MainModule : IAppServiceContainer, IDisposable, IAppServiceProvider
	{
		public MainModule(Container container)
		{
			this.Container = container;
		}

		public Container Container { get; }
        /// <summary>
        /// Read only inside Initialize, so it must be set before that call to skip the cloud, sync
        /// and storage registrations.
        /// </summary>
        public static bool IsInstallStartup { get; set; } = false;
		public LoadServicesEventArgs Args { get; private set; }

		public T Get<T>() where T : class
		{
			return this.Container.GetInstance<T>();
		}

		public object Get(Type type)
		{
			return this.Container.GetInstance(type);
		}

		public void Dispose()
		{
			this.Container?.Dispose();
		}

		public static event EventHandler<LoadServicesEventArgs> PreviewLoadServices;
		public static event EventHandler<LoadServicesEventArgs> LoadServices;

		private static void RaisePreviewLoadServices(LoadServicesEventArgs e)
		{
            PreviewLoadServices?.Invoke(null, e);
		}

		private static void RaiseLoadServices(LoadServicesEventArgs e)
		{
			LoadServices?.Invoke(null, e);
		}

		public static IAppServiceContainer Initialize()
		{
			var container = new Container();
			var module = new MainModule(container);

			// Core services
			container.Register(() => module, Lifestyle.Singleton);
			container.Register<IAppServiceContainer, MainModule>(Lifestyle.Singleton);
			container.Register<IAppServiceProvider, MainModule>(Lifestyle.Singleton);
            container.Register<IViewModelLocator, Mvvm.Core.ViewModelLocator>(Lifestyle.Singleton);
			container.Register<ILicense, CylefenLicense>(Lifestyle.Singleton);
			container.Register<ILicenseProvider<CylefenLicense>, CylefenLicenseProvider>(Lifestyle.Singleton);
			container.Register<ILicenseService, CylefenLicenseService>(Lifestyle.Singleton);
			container.Register<ICylefenLicenseManager, CylefenLicenseManager>(Lifestyle.Singleton);

			var args = new LoadServicesEventArgs(module);
			module.Args = args;
            args.IsPreview = true;
			RaisePreviewLoadServices(args); 

			// A provider wins over a plain logger; with neither, a DebugLogger is used.
			if (args.LogProvider != null)
            {
                // Each consumer gets a logger typed for its own implementation type; a direct
                // resolve has no consumer and falls back to the ILog type, and the always-true
                // predicate applies this rule to every request.
                container.RegisterConditional(typeof(ILogger), c => args.LogProvider.GetLoggerType(c.Consumer?.ImplementationType ?? typeof(Mvvm.Core.ILog)), Lifestyle.Singleton, c => true);
                // An explicit Logger takes precedence for ILog; otherwise the provider creates one
                // named "Secretariat".
                container.Register<Mvvm.Core.ILog>(() => new LogWrapper(args.Logger ?? args.LogProvider.GetLogger("Secretariat")), Lifestyle.Singleton);
				container.Register<ILoggerProvider>(() => args.LogProvider, Lifestyle.Singleton);
            }
            else if (args.Logger == null)
            {
                // No lifestyle is given here, so ILogger takes the container's default lifestyle,
                // while the ILog wrapper gets its own DebugLogger as a singleton.
                container.Register<ILogger, DebugLogger>();
                container.Register<Mvvm.Core.ILog>(() => new LogWrapper(new DebugLogger()), Lifestyle.Singleton);
            }
            else
            {
                container.Register(() => args.Logger, Lifestyle.Singleton);
                container.Register<Mvvm.Core.ILog>(() => new LogWrapper(args.Logger), Lifestyle.Singleton);
            }
			if (!IsInstallStartup)
			{
				// The client is created lazily on first resolve, from the ILocations server URL;
				// ILocations is not registered in this method, so an event handler has to supply
				// it.
				container.Register<IMobileServiceClient>(() => CreateMobileServiceClient(container.GetInstance<ILocations>()), Lifestyle.Singleton);
				container.Register<IAuthenticationController, AuthenticationController>(Lifestyle.Singleton);
				container.Register<IDataStorage, DataStorage>(Lifestyle.Singleton);
				container.Register<ISynchronizationController, SynchronizationController>(Lifestyle.Singleton);
				SetupCaches(container);
				container.Register<CloudController>(Lifestyle.Singleton);
			}
			// Runs after the preview handlers, so only view overrides set during
			// PreviewLoadServices take effect; values set in LoadServices handlers come too late.
			module.LoadArgs();
			args.IsPreview = false;
			// LoadServices handlers receive the same args object and can still add registrations
			// to the container.
			RaiseLoadServices(args);
			return module;
		}

		private static void SetupCaches(Container container)
		{
			// The manager is built once, on its first resolve, and that caller blocks on Wait
			// until the reserved caches are registered; a failure there surfaces as an
			// AggregateException from Wait.
			container.RegisterSingleton<ICloudCacheManager>(() => 
			{
				var locations = container.GetInstance<ILocations>();
				var result = new CloudCacheManager(container.GetInstance<IAuthenticationController>(), locations, container.GetInstance<ILogger>());
				ReservedCaches
					.RegisterReservedCaches(result, locations, container.GetInstance<ILogger>())
					.Wait();
				return result;
			});
		}

		private static MobileServiceClient CreateMobileServiceClient(ILocations locations)
			=> new MobileServiceClient(locations.ServerUrl);


		/// <summary>
		/// A supplied ViewFactory or ViewHost replaces the default implementation, while
		/// ViewPresenter has no default and is registered only when a handler supplied one.
		/// </summary>
		private void LoadArgs()
		{
			if (Args.ViewFactory == null)
				this.Container.Register<IViewFactory, ViewFactory>(Lifestyle.Singleton);
			else
				this.Container.Register(() => this.Args.ViewFactory, Lifestyle.Singleton);

			if (Args.ViewPresenter != null)
				this.Container.Register(() => this.Args.ViewPresenter, Lifestyle.Singleton);

			if (Args.ViewHost == null)
				this.Container.Register<IViewHost, ViewHost>(Lifestyle.Singleton);
			else
				this.Container.Register(() => this.Args.ViewHost, Lifestyle.Singleton);
		}
	}
}
