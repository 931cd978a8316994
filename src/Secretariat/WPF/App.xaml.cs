/*
 * Boots the WPF application and holds its process-wide services. Launch hooks assembly resolution,
 * then HandleGlobalMutex tries a machine-wide named mutex to detect another running instance
 * before creating and starting App. Start repairs a corrupt user settings file, parses
 * command-line arguments, subscribes to the MainModule events and initializes the container;
 * OnPreviewLoadServices registers platform services, configures logging and creates the static
 * Application wrapper. Unhandled dispatcher and AppDomain exceptions are logged through the static
 * Logger and close the app after a message box. Static helpers compare file versions of the
 * running and installed executables to choose install, upgrade, repair or uninstall, and the
 * ScrollViewer handlers tune touch panning.
 */
namespace Secretariat.WPF
{
    using System;
    using System.Configuration;
    using System.Diagnostics;
    using System.Linq;
    using System.Windows;
    using System.Windows.Threading;
    using Core.Ioc;
    using Secretariat.Core.Model;
    using Secretariat.WPF.Licensing;
    using SimpleInjector;

    public partial class App
    {
        /// <summary>
        /// Product version cached by Version after the first read of the executable's file
        /// metadata.
        /// </summary>
        private string _version;

        /// <summary>
        /// GetLogger dereferences this, so it must first be assigned, which happens in
        /// OnPreviewLoadServices.
        /// </summary>
        internal static Log4NetLogProvider LogProvider { get; set; }

        /// <summary>
        /// Identifier embedded in the global mutex name that marks a running instance.
        /// </summary>
        private const string AppGuid = "EBCC53E8-1DA3-4714-B302-628867440DA9";

        /// <summary>
        /// Holds a settings error caught while no logger exists, so that SetLogger can report it
        /// later and then clear it.
        /// </summary>
        private static Exception _startupException;

        /// <summary>
        /// Null when the process received no arguments beyond its own path, so readers must check
        /// for null.
        /// </summary>
        public static CommandLineArgs Args { get; set; }

        public static Secretariat.Core.Ioc.MainModule MainModule { get; private set; }

        /// <summary>
        /// Evaluated on each read: true when the current Windows identity is in the built-in
        /// Administrators role.
        /// </summary>
        public bool IsAdmin => (new System.Security.Principal.WindowsPrincipal(System.Security.Principal.WindowsIdentity.GetCurrent()))
            .IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);

	/// <summary>
	/// Set before App is created, from whether the global mutex was acquired within 500 ms;
	/// OnPreviewLoadServices and Start read it to shut down and explain.
	/// </summary>
	public static bool IsAdditionalInstance { get; set; }

        public string Description
        {
            get
            {
                var attribute = System.Reflection.Assembly.GetExecutingAssembly()
                    .GetCustomAttributes(typeof(System.Reflection.AssemblyDescriptionAttribute), false)
                    .FirstOrDefault() as System.Reflection.AssemblyDescriptionAttribute;
                return attribute == null ? string.Empty : attribute.Description;
            }
        }

        public string Company
        {
            get
            {
                var attribute = System.Reflection.Assembly.GetExecutingAssembly()
                    .GetCustomAttributes(typeof(System.Reflection.AssemblyCompanyAttribute), false)
                    .FirstOrDefault() as System.Reflection.AssemblyCompanyAttribute;
                return attribute == null ? string.Empty : attribute.Company;
            }
        }

        /// <summary>
        /// Taken from the localized resources rather than from assembly metadata.
        /// </summary>
        public string Title => Secretariat.WPF.Properties.Resources.AppName;

        public string Product
        {
            get
            {
                var attribute = System.Reflection.Assembly.GetExecutingAssembly()
                                                          .GetCustomAttributes(typeof(System.Reflection.AssemblyProductAttribute), false)
                                                          .FirstOrDefault() as System.Reflection.AssemblyProductAttribute;
                return attribute == null ? string.Empty : attribute.Product;
            }
        }

        public string Copyright
        {
            get
            {
                var attribute = System.Reflection.Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(System.Reflection.AssemblyCopyrightAttribute), false).FirstOrDefault() as System.Reflection.AssemblyCopyrightAttribute;
                return attribute == null ? string.Empty : attribute.Copyright;
            }
        }

        public string Version
        {
            get
            {
                // Lazily read once; this is the ProductVersion string, not the numeric FileVersion
                // that the install checks compare.
                if (_version == null)
                    _version = FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).ProductVersion;
                return _version;
            }
        }

        public void Start()
        {
            // Runs first so a corrupt settings file is deleted and reset before anything else
            // reads settings.
            CheckUserSettings();
            Args = LoadCommandLineArgs();
            // Attached before Initialize is called, so whatever the module raises while
            // initializing reaches these handlers.
            Secretariat.Core.Ioc.MainModule.PreviewLoadServices += OnPreviewLoadServices;
            Secretariat.Core.Ioc.MainModule.LoadServices += OnLoadServices;
            Ioc = Secretariat.Core.Ioc.MainModule.Initialize();
            DispatcherUnhandledException += WhenUnhandledExceptionOccurs;
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
            // Run blocks until the application shuts down, so the single-instance message appears
            // only after OnPreviewLoadServices has called Shutdown(1).
            var mainWindow = new MainWindow();
            Run(mainWindow);
            if (IsAdditionalInstance)
                MessageBox.Show(mainWindow, $"Only one instance of {Secretariat.WPF.Properties.Resources.AppName} can be running at a time. " +
                                            $"This may be caused by an instance of {Secretariat.WPF.Properties.Resources.AppName} left " +
                                            "open by a different user. To remedy this restart Windows.");
        }

        private void OnUnobservedTaskException(object sender, System.Threading.Tasks.UnobservedTaskExceptionEventArgs e)
        {
            // Prefers the inner exception's message, the task's own failure inside the
            // AggregateException wrapper; the full exception is still logged.
            Logger.Error(e.Exception.InnerException?.Message ?? e.Exception.Message, e.Exception);
        }
        
        private void CheckUserSettings()
        {
            try
            {
                // Opening the per-user configuration parses the user config file, and reading a
                // setting makes the settings class load it, so corruption surfaces here as
                // ConfigurationErrorsException.
                ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal);
                Trace.WriteLine(Secretariat.WPF.Properties.Settings.Default.WifiAccessPointName);
            }
            catch (ConfigurationErrorsException configurationErrorsException)
            {
                // The path may be on the exception itself or on a nested
                // ConfigurationErrorsException; it stays empty when neither carries one.
                string filename = string.Empty;
                if (!string.IsNullOrEmpty(configurationErrorsException.Filename))
                {
                    filename = configurationErrorsException.Filename;
                }
                else if (configurationErrorsException.InnerException is ConfigurationErrorsException ex)
                {
                    if (!string.IsNullOrEmpty(ex.Filename))
                    {
                        filename = ex.Filename;
                    }
                }
                Trace.WriteLine($"Settings file appears corrupted at: {filename}");
                // When no logger exists yet, the exception is stored for SetLogger to report.
                if (Logger == null)
                {
                    _startupException = configurationErrorsException;
                }
                else
                {
                    Logger.Error(configurationErrorsException.Message, configurationErrorsException);
                }
                // Deleting the file and resetting lets the app start with default settings instead
                // of failing at every launch.
                if (!string.IsNullOrEmpty(filename))
                    System.IO.File.Delete(filename);
                Secretariat.WPF.Properties.Settings.Default.Reset();
            }
        }

        public static bool IsUpgradeable()
        {
            string applicationLocation = ResourceAssembly.Location;
            string installedLocation = Locations.InstallFilepath;
            if (applicationLocation == installedLocation)
            {
                return false;
            }
            if (!System.IO.File.Exists(installedLocation))
            {
                if (System.IO.File.Exists(Locations.InstallFilepath))
                {
                    installedLocation = Locations.InstallFilepath;
                }
                else
                {
                    return true;
                }
            }
            FileVersionInfo installedVersionInfo = FileVersionInfo.GetVersionInfo(installedLocation);
            FileVersionInfo applicationVersionInfo = FileVersionInfo.GetVersionInfo(ResourceAssembly.Location);
            // The Version constructor throws if a FileVersion string is null or not made of dotted
            // numbers.
            var installedVersion = new Version(installedVersionInfo.FileVersion);
            var applicationVersion = new Version(applicationVersionInfo.FileVersion);
            if (installedVersion < applicationVersion)
                return true;
            return false;
        }
        private CommandLineArgs LoadCommandLineArgs()
        {
            // Element 0 of GetCommandLineArgs is the program path, so it is dropped before
            // checking whether any arguments were given.
            var list = new System.Collections.Generic.List<string>(Environment.GetCommandLineArgs());
            list.RemoveAt(0);
            if (list.Count == 0)
                return null;
            return new CommandLineArgs(list);
        }


        private void OnLoadServices(object sender, Secretariat.Core.Ioc.LoadServicesEventArgs e)
        {
        }

        private void WhenUnhandledExceptionOccurs(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            WriteExceptionToLog(e.Exception);
            GetMoreInfoFromException(sender, e.Exception);
            // Marking the exception handled stops WPF from tearing the process down itself, so the
            // message and an orderly Shutdown follow.
            e.Handled = true;
            DisplayErrorAndExit();
        }

        private void DisplayErrorAndExit()
        {
            MessageBox.Show(
                string.Format(
                 System.Globalization.CultureInfo.CurrentCulture,
                 "{0} has encountered an unknown error and will now close", Secretariat.WPF.Properties.Resources.AppName));
            Shutdown();
        }

        /// <summary>
        /// Extra detail is logged only for NullReferenceException: the sender, the source and any
        /// inner exception.
        /// </summary>
        private void GetMoreInfoFromException(object sender, Exception exception)
        {
            if (exception is System.NullReferenceException)
            {
                Logger.ErrorFormatted("Exception sender: {0}", sender);
                Logger.InfoFormatted("Source: {0}", exception.Source);
                if (exception.InnerException != null)
                {
                    Logger.Fatal("Inner exception: " + exception.InnerException.Message, exception.InnerException);
                }
            }
        }

        private void WriteExceptionToLog(Exception exception)
        {
            // Null-conditional, so a crash before logging is configured still reaches the error
            // message and shutdown.
            Logger?.Fatal(exception.Message, exception);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            base.OnExit(e);
            // Detaches from the static MainModule events and then disposes the module, if one was
            // ever assigned.
            Secretariat.Core.Ioc.MainModule.PreviewLoadServices -= OnPreviewLoadServices;
            Secretariat.Core.Ioc.MainModule.LoadServices -= OnLoadServices;
            MainModule?.Dispose();
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // Catches exceptions from non-UI threads, which DispatcherUnhandledException does not
            // see.
            AppDomain.CurrentDomain.UnhandledException += OnDomaincUnhandledException;
        }

        private void OnDomaincUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject need not be an Exception; then logging is skipped, but the message
            // and shutdown still happen.
            var exception = e.ExceptionObject as Exception;
            if (exception != null)
            {
                WriteExceptionToLog(exception);
                GetMoreInfoFromException(sender, exception);
            }
            DisplayErrorAndExit();
        }

        public static LorroMex.Logging.ILogger GetLogger<T>()
        {
            return LogProvider.GetLogger(typeof(T));
        }

        public static LorroMex.Logging.ILogger GetLogger(string name)
        {
            return LogProvider.GetLogger(name);
        }

        /// <summary>
        /// Handles the preview-load event during container initialization: captures the MainModule,
        /// registers platform services and this App as singletons, configures log4net and hands the
        /// logger and a new log provider back through the event args. Application is created before
        /// the Mvvm helper that receives it.
        /// </summary>
        private void OnPreviewLoadServices(object sender, LoadServicesEventArgs e)
        {
            MainModule = e.MainModule;
            MainModule.Container.Register<ILocations, Locations>(Lifestyle.Singleton);
            MainModule.Container.Register<global::Mvvm.Core.ICommandManager, WpfCommandManager>(Lifestyle.Singleton);
            MainModule.Container.Register<IAppSettings, WpfAppSettings>(Lifestyle.Singleton);
            MainModule.Container.Register<IInputSimulator, WpfInputSimulator>(Lifestyle.Singleton);
            // Registered through a factory so the product ID from resources reaches the provider's
            // constructor.
            MainModule.Container.Register<LorroMex.Core.Licensing.IRegistrationProvider>(() => new UniqueIdRegistrationProvider(Secretariat.WPF.Properties.Resources.ProductID), Lifestyle.Singleton);
            Application = new AppWrapper(this);
            System.Mvvm mvvm = new System.Mvvm(Application);
            Log4NetConfigure.ConfigureLog4Net();
            Logger.InfoFormatted("Starting application. Is Admin: {0}. Version {1}", mvvm.IsAdmin, Version);
            MainModule.Container.Register<App>(() => this, Lifestyle.Singleton);
            e.Logger = Logger;
            // The same new provider is kept statically for GetLogger and returned to the caller
            // through the event args.
            e.LogProvider = LogProvider = new Log4NetLogProvider();
            bool isInstallStartup = Secretariat.Core.Ioc.MainModule.IsInstallStartup;
            // The container builds its own AppWrapper from the App registered above, separate from
            // the static Application instance.
            MainModule.Container.Register<System.IApplication, AppWrapper>(Lifestyle.Singleton);
            // A second instance finishes these registrations, logs a warning and exits with code
            // 1; Start shows the explanation after Run returns.
            if (IsAdditionalInstance)
            {
                Logger.Warn("Another instance is already running");
                Shutdown(1);
            }
        }

        public static LorroMex.Logging.ILogger Logger { get; private set; }
        public static global::Mvvm.Core.IAppServiceContainer Ioc { get; private set; }

        public static System.IApplication Application { get; private set; }

        /// <summary>
        /// A settings exception recorded before any logger existed is logged once, when the first
        /// non-null logger arrives.
        /// </summary>
        public static void SetLogger(LorroMex.Logging.ILogger logger)
        {
            Logger = logger;
            if (logger != null && _startupException != null)
            {
                logger.Error(_startupException.Message, _startupException);
                _startupException = null;
            }
        }

        /// <summary>
        /// These forward to InvokeOnUI and BeginInvokeOnUI on Application.Current, so AppWrapper
        /// can expose them through IApplication.
        /// </summary>
        public void InvokeOnUI(Action action)
        {
            Current.InvokeOnUI(action);
        }

        public void BeginInvokeOnUI(Action action)
        {
            Current.BeginInvokeOnUI(action);
        }

        public T InvokeOnUI<T>(Func<T> action)
        {
            return Current.InvokeOnUI(action);
        }

        /// <summary>
        /// Shuts this instance down only after the elevated copy has started; otherwise returns
        /// false and this process keeps running.
        /// </summary>
        public bool RestartElevated(params string[] args)
        {
            if (RunElevated(System.Reflection.Assembly.GetExecutingAssembly().Location, args))
            {
                Shutdown();
                return true;
            }
            return false;
        }

        private static bool RunElevated(string fileName, string[] args)
        {
            Logger.InfoFormatted("Starting elevated process '{0}'", fileName);
            var start = new ProcessStartInfo
            {
                Verb = "runas",
                FileName = fileName
            };
            if (args != null)
            {
                // Joins the arguments with spaces; for example ["a", "b"] becomes " a b".
                start.Arguments = args.Aggregate(string.Empty, (current, item) => current + " " + item);
            }
            try
            {
                System.Diagnostics.Process.Start(start);
                return true;
            }
            catch (System.ComponentModel.Win32Exception e)
            {
                Logger.Warn(e.Message, e);
            }
            return false;
        }

        /// <summary>
        /// Falls back to Install when no executable exists at the install path.
        /// </summary>
        public static InstallType GetInstallType()
        {
            if (System.IO.File.Exists(Locations.InstallFilepath))
                return GetInstallType(Locations.InstallFilepath);
            return InstallType.Install;
        }

        /// <summary>
        /// Both install levels resolve to the same install path; any other value throws.
        /// </summary>
        public static InstallType GetInstallType(InstallLevel level)
        {
            switch (level)
            {
                case InstallLevel.ThisUserOnly:
                case InstallLevel.AllUsers:
                    return GetInstallType(Locations.InstallFilepath);
                default:
                    throw new ArgumentOutOfRangeException(nameof(level), level, null);
            }
        }

        private static InstallType GetInstallType(string location)
        {
            if (!System.IO.File.Exists(location))
            {
                return InstallType.Install;
            }
            FileVersionInfo installedVersionInfo = FileVersionInfo.GetVersionInfo(location);
            FileVersionInfo applicationVersionInfo = FileVersionInfo.GetVersionInfo(ResourceAssembly.Location);
            var installedVersion = new Version(installedVersionInfo.FileVersion);
            var applicationVersion = new Version(applicationVersionInfo.FileVersion);
            if (applicationVersion > installedVersion)
                return InstallType.Upgrade;
            if (applicationVersion == installedVersion)
            {
                if (!System.IO.File.Exists(Locations.SqliteDllLocation))
                    return InstallType.Repair;
                return InstallType.Uninstall;
            }
            return InstallType.Uninstall;
        }

        /// <summary>
        /// For viewers whose vertical bar is Auto and whose horizontal bar is neither Auto nor
        /// Visible, sets touch panning to VerticalOnly while the vertical bar is shown and to None
        /// otherwise; other viewers are left unchanged.
        /// </summary>
        private void OnScrollChanged(object sender, RoutedEventArgs e)
        {
            var scrollViewer = sender as System.Windows.Controls.ScrollViewer;
            if (scrollViewer != null && scrollViewer.VerticalScrollBarVisibility == System.Windows.Controls.ScrollBarVisibility.Auto && scrollViewer.HorizontalScrollBarVisibility != System.Windows.Controls.ScrollBarVisibility.Auto && scrollViewer.HorizontalScrollBarVisibility != System.Windows.Controls.ScrollBarVisibility.Visible)
            {
                var panningMode = (scrollViewer.ComputedVerticalScrollBarVisibility == System.Windows.Visibility.Visible) ? System.Windows.Controls.PanningMode.VerticalOnly : System.Windows.Controls.PanningMode.None;
                if (scrollViewer.PanningMode != panningMode)
                {
                    // SetCurrentValue changes the value without replacing any style or binding on
                    // PanningMode.
                    scrollViewer.SetCurrentValue(System.Windows.Controls.ScrollViewer.PanningModeProperty, panningMode);
                }
            }
        }

        private void OnScrollViewerBoundaryFeedback(object sender, System.Windows.Input.ManipulationBoundaryFeedbackEventArgs e)
        {
            // Handling boundary feedback stops the window from being dragged when a touch pan
            // reaches the end of the content.
            e.Handled = true;
        }

        private void OnScrollLoaded(object sender, RoutedEventArgs e)
        {
            // Applies the panning rule once at load, before any scroll change.
            this.OnScrollChanged(sender, e);
            System.Windows.Controls.ScrollViewer scrollViewer = (System.Windows.Controls.ScrollViewer)sender;
            if (scrollViewer.Focusable)
            {
                scrollViewer.Focusable = false;
                // Removing before adding keeps a single subscription on this viewer.
                scrollViewer.ManipulationBoundaryFeedback -= OnScrollViewerBoundaryFeedback;
                scrollViewer.ManipulationBoundaryFeedback += OnScrollViewerBoundaryFeedback;
            }
        }

        private static void HandleGlobalMutex()
        {
            // The Global\ prefix makes the mutex visible across all sessions, so an instance run
            // by another logged-on user is detected too.
            var m_MutexName = $@"Global\{{{AppGuid}}}";
            // Grants the Everyone SID full control so processes in other users' sessions can open
            // the mutex.
            var m_AccessRule = new System.Security.AccessControl.MutexAccessRule(new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.WorldSid, null), System.Security.AccessControl.MutexRights.FullControl, System.Security.AccessControl.AccessControlType.Allow);
            var m_Security = new System.Security.AccessControl.MutexSecurity();
            m_Security.AddAccessRule(m_AccessRule);
            using (var mutex = new System.Threading.Mutex(false, m_MutexName, out var createdNew, m_Security))
            {
                var hasHandle = false;
                try
                {
                    // Start blocks inside this using block for the whole run. A failed wait only
                    // flags the instance; the app is still created and started so it can report
                    // and exit.
                    IsAdditionalInstance = mutex.WaitOne(millisecondsTimeout: 500, exitContext: false) == false;
                    var app = new App();
                    app.InitializeComponent();
                    app.Start();
                }
                catch (System.Threading.AbandonedMutexException)
                {
                    // An abandoned mutex still gives this thread ownership, so it is released in
                    // finally.
                    hasHandle = true;
                }
                finally
                {
                    if (hasHandle)
                    {
                        mutex.ReleaseMutex();
                    }
                }
            }
        }

        public static void Launch()
        {
            // Hooked before any App code runs, so requests for the assembly named in
            // ResolveAssembly can be answered.
            AppDomain.CurrentDomain.AssemblyResolve += OnResolveAssembly;
            HandleGlobalMutex();
        }

        /// <summary>
        /// Logs when a logger exists; without one the exception is thrown again to the caller.
        /// </summary>
        private static void HandleException(System.Exception ex)
        {
            if (Logger != null)
            {
                Logger.Fatal(ex.Message, ex);
                LogInnerExceptions(ex);
            }
            else
            {
                throw ex;
            }
        }

        /// <summary>
        /// Recurses to the innermost exception and logs only that one at Error level.
        /// </summary>
        private static void LogInnerExceptions(System.Exception ex)
        {
            if (ex.InnerException != null)
            {
                LogInnerExceptions(ex.InnerException);
            }
            else
            {
                Logger.Error(ex.Message, ex);
            }
        }

        static System.Reflection.Assembly OnResolveAssembly(object sender, System.ResolveEventArgs args)
        {
            return ResolveAssembly(args.Name);
        }

        /// <summary>
        /// Matches only the exact name "Secretariat, Culture=neutral" to the assembly containing
        /// Program; any other name returns null and stays unresolved by this handler.
        /// </summary>
        private static System.Reflection.Assembly ResolveAssembly(string rawName)
        {
            if (rawName == "Secretariat, Culture=neutral")
            {
                return typeof(Program).Assembly;
            }
            return null;
        }
    }
}
