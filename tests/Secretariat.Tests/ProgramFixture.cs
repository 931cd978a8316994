/*
 * Starts the program once for every test in the "Program" collection: it launches the stub cloud
 * backend on a free loopback port, hooks MainModule's two service-loading events to swap in test
 * doubles, and calls MainModule.Initialize. After that it adds the services the window would
 * register, creates and logs into the tenant "Clinic", and loads the local database. The preview
 * handler runs first and supplies the locations, settings, application and registration double.
 * The load handler then replaces the licence service with Licence, which tests switch through
 * CloudTests.Licence. Dispose disposes the module, kills the backend and removes the temp folder
 * and licence file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using LorroMex.Core.Licensing;
using LorroMex.Logging;
using Mvvm.Core;
using Secretariat.Core.Auth;
using Secretariat.Core.Ioc;
using Secretariat.Core.Model;
using Secretariat.Core.Services;
using SimpleInjector;
using Xunit;

[CollectionDefinition("Program")]
public class ProgramCollection : ICollectionFixture<ProgramFixture> { }

public sealed class ProgramFixture : IDisposable
{
    readonly Process _backend;

    public ProgramFixture()
    {
        // Every local file the program writes goes under this temp folder, so runs do not share
        // state.
        DataFolder = Directory.CreateTempSubdirectory("secretariat-tests").FullName;
        var port = FreePort();
        ServerUrl = $"http://127.0.0.1:{port}/";
        // The backend writes password reset tokens to this file, and CloudTests reads them from
        // it.
        TokenFile = Path.Combine(DataFolder, "reset-token.txt");
        _backend = StartBackend(port, TokenFile);

        // The handlers stay attached only for the duration of Initialize and are removed in
        // finally, even if it throws, so a later initialization does not run them again.
        MainModule.PreviewLoadServices += OnPreviewLoadServices;
        MainModule.LoadServices += OnLoadServices;
        try
        {
            Ioc = MainModule.Initialize();
        }
        finally
        {
            MainModule.PreviewLoadServices -= OnPreviewLoadServices;
            MainModule.LoadServices -= OnLoadServices;
        }
        // The cast reaches Container so that registrations can still be added after Initialize.
        Module = (MainModule)Ioc;
        // MainWindow.RegisterFinalIocServices
        Module.Container.Register<IViewPresenter, TestViewPresenter>(Lifestyle.Singleton);
        Module.Container.RegisterSingleton<IMachineIdProvider, TestMachineIdProvider>();
        Module.Container.RegisterSingleton<IThumbnailService, TestThumbnailService>();

        var auth = Ioc.Get<IAuthenticationController>();
        // GetAwaiter().GetResult() blocks because a constructor cannot await, and it rethrows the
        // original exception instead of an AggregateException.
        auth.CreateTenantAsync("Clinic", "secret", "vet@clinic.test").GetAwaiter().GetResult();
        auth.LoginAsync("Clinic", "vet", "secret").GetAwaiter().GetResult();
        Storage = Ioc.Get<IDataStorage>();
        Storage.EnsureInit().GetAwaiter().GetResult();
    }

    public string DataFolder { get; }
    public string ServerUrl { get; }
    public string TokenFile { get; }
    public IAppServiceContainer Ioc { get; }
    public MainModule Module { get; }
    public IDataStorage Storage { get; }
    /// <summary>
    /// The double starts with no attributes, so licences are refused until a test accepts one.
    /// </summary>
    public TestLicenseService Licence { get; } = new TestLicenseService();

    // The licence server client is replaced by a test double that refuses until a test accepts.
    void OnLoadServices(object sender, LoadServicesEventArgs e)
    {
        var container = e.MainModule.Container;
        // Overriding is allowed for this one registration only and switched off again, so any
        // other duplicate registration still throws.
        container.Options.AllowOverridingRegistrations = true;
        container.RegisterInstance<ILicenseService>(Licence);
        container.Options.AllowOverridingRegistrations = false;
    }

    // App.OnPreviewLoadServices
    void OnPreviewLoadServices(object sender, LoadServicesEventArgs e)
    {
        var container = e.MainModule.Container;
        // The locations point every data root at the temp folder and the server at the local
        // backend.
        container.RegisterInstance<ILocations>(new TestLocations(DataFolder, ServerUrl));
        container.Register<ICommandManager, DefaultCommandManager>(Lifestyle.Singleton);
        container.RegisterInstance<IAppSettings>(new TestAppSettings { ServerUrl = ServerUrl });
        container.Register<IInputSimulator, TestInputSimulator>(Lifestyle.Singleton);
        // The registration double shares Licence, so unlock codes are valid only while a test has
        // accepted a licence.
        container.RegisterInstance<IRegistrationProvider>(new TestRegistrationProvider(Licence));
        var app = new TestApplication(e.MainModule);
        new System.Mvvm(app);
        // The logger and log provider are handed back to MainModule through the event arguments
        // instead of being registered.
        e.Logger = new DebugLogger();
        e.LogProvider = new TestLogProvider();
        container.RegisterInstance<System.IApplication>(app);
    }

    internal static int FreePort()
    {
        // Port 0 lets the operating system choose a free loopback port. The listener is stopped
        // right away so that the port can be passed to another process.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    static Process StartBackend(int port, string tokenFile)
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up from the test output folder until it reaches the folder holding the stubs.
        while (!Directory.Exists(Path.Combine(dir.FullName, "stubs", "CloudBackend")))
            dir = dir.Parent;
        var dll = Directory.GetFiles(Path.Combine(dir.FullName, "stubs", "CloudBackend", "bin"), "CloudBackend.dll", SearchOption.AllDirectories)
            .OrderByDescending(File.GetLastWriteTimeUtc).First();
        // The backend receives its port and the reset-token file path on the command line.
        var process = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" {port} --token-file \"{tokenFile}\"") { UseShellExecute = false, RedirectStandardOutput = true });
        using var http = new HttpClient();
        for (var i = 0; i < 100; i++)
        {
            try
            {
                // A reply body of "CloudBackend" means the server is ready. Any other body retries
                // at once, while a failed connection, wrapped in AggregateException by Result,
                // waits 100 ms first.
                if (http.GetStringAsync($"http://127.0.0.1:{port}/").Result == "CloudBackend")
                    return process;
            }
            catch (AggregateException) { Thread.Sleep(100); }
        }
        // About 100 failed tries, roughly ten seconds of refused connections, end the startup with
        // this exception.
        throw new InvalidOperationException("CloudBackend did not start");
    }

    public void Dispose()
    {
        Module.Dispose();
        _backend.Kill();
        _backend.Dispose();
        try { Directory.Delete(DataFolder, true); } catch (IOException) { }
        File.Delete(DataFolder + @"\cylefen.lic"); // the licence file path is built with a Windows separator
    }
}

class TestLocations : ILocations
{
    public TestLocations(string root, string serverUrl)
    {
        // Both data roots are the same folder, so per-user and all-users files sit side by side.
        AllUsersAppDataRoot = LocalUserAppDataRoot = root;
        ServerUrl = serverUrl;
    }

    public string AllUsersAppDataRoot { get; }
    public string LocalUserAppDataRoot { get; }
    /// <summary>
    /// The property is settable so the activation test can point it at its own stub server.
    /// </summary>
    public string LicenseServerUrl { get; set; } = "http://127.0.0.1:9/license";
    public string ServerUrl { get; }
    public List<string> Started { get; } = new List<string>();
    /// <summary>
    /// Processes are only recorded, never launched.
    /// </summary>
    public void StartProcess(string filepath) => Started.Add(filepath);
}

class TestAppSettings : IAppSettings
{
    public string AuthenticationToken { get; set; }
    public string AuthenticatedUser { get; set; }
    public string AuthenticatedTenant { get; set; }
    public string CylefenVersion { get; set; } = "1.0.0";
    public string ErrorLogsRoot => Path.GetTempPath();
    public bool HideCloudVersionNotice { get; set; }
    public string ServerUrl { get; set; }
    public bool SkipLogin { get; set; }
    public string UserName { get; set; }
    public string WifiAccessPointName { get; set; }
    public string AutoUpdaterUrl { get; set; }
    /// <summary>
    /// Reload, Reset and Save do nothing, so settings live only in memory for the life of the
    /// object.
    /// </summary>
    public void Reload() { }
    public void Reset() { }
    public void Save() { }
}

class TestApplication : System.IApplication
{
    readonly IAppServiceContainer _ioc;
    public TestApplication(IAppServiceContainer ioc) => _ioc = ioc;
    public string Product => "Cylefen";
    public string Version => "1.0.0";
    public string CompanyWebsite => "http://127.0.0.1/";
    public string Description => "Cylefen";
    public string Company => "Cylefen";
    public string Title => "Cylefen";
    public string Copyright => "";
    public bool IsAdmin => false;
    public IAppServiceContainer Ioc => _ioc;
    /// <summary>
    /// Every UI call, including BeginInvokeOnUI, runs synchronously on the calling thread, so
    /// handlers finish before the call returns.
    /// </summary>
    public void InvokeOnUI(Action action) => action();
    public void BeginInvokeOnUI(Action action) => action();
    public T InvokeOnUI<T>(Func<T> action) => action();
    public bool RestartElevated(params string[] args) => false;
}

class TestInputSimulator : IInputSimulator
{
    public List<string> Typed { get; } = new List<string>();
    public void SimulateTextEntry(string text) => Typed.Add(text);
}

class TestRegistrationProvider : IRegistrationProvider
{
    readonly TestLicenseService _licence;
    public TestRegistrationProvider(TestLicenseService licence) => _licence = licence;
    public string GetRegistrationNumber() => "TEST-MACHINE";
    /// <summary>
    /// An unlock code is valid only while the licence double accepts and the licence carries its
    /// unlock code.
    /// </summary>
    public bool IsUnlockCodeValid(ILicense license) => _licence.Accepts(license);
}

class TestViewPresenter : IViewPresenter
{
    public List<object> Views { get; } = new List<object>();
    public List<object> Dialogs { get; } = new List<object>();
    public object NotificationContent { get; set; }
    public IList<string> ViewAssemblies { get; } = new List<string>();
    public void ShowView(object nativeView, ScreenRequest request) => Views.Add(nativeView);
    public void ShowDialog(object nativeView, ScreenRequest request) => Dialogs.Add(nativeView);
    /// <summary>
    /// Hiding removes the most recently shown view whatever the request says, and does nothing when
    /// the list is empty.
    /// </summary>
    public void HideView(ScreenRequest request) { if (Views.Count > 0) Views.RemoveAt(Views.Count - 1); }
    public void HideDialog(ScreenRequest request) { if (Dialogs.Count > 0) Dialogs.RemoveAt(Dialogs.Count - 1); }
}

class TestMachineIdProvider : IMachineIdProvider
{
    public string GetMachineId() => "TEST-MACHINE";
    public string GetUserName() => "vet";
}

class TestThumbnailService : IThumbnailService
{
    public bool CanCreateThumbnail(string extension) => false;
    public System.Threading.Tasks.Task CreateThumbnail(Stream inputStream, Stream outputStream, int width, int height)
        => System.Threading.Tasks.Task.CompletedTask;
}

class TestLogProvider : ILoggerProvider
{
    public ILogger GetLogger(Type type) => new DebugLogger();
    public ILogger GetLogger(string name) => new DebugLogger();
    public Type GetLoggerType(Type requestingType) => typeof(DebugLogger);
}
