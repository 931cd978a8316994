/*
 * Integration tests of the cloud features against the stub backend that the shared Program fixture
 * starts: clinic accounts and password reset, record sync, attachment upload, and a refused
 * licence activation. Device builds a second install in its own temp folder that logs into the
 * same tenant, so a test can check what another machine pushes and pulls. Licence switches the
 * fixture's licence double between refusing and accepting, then revalidates the container's
 * licence manager, so HasCloudAccess follows what the double answers. All tests share one
 * container, one backend and one logged-in tenant through the "Program" collection.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using LorroMex.Core.Licensing;
using LorroMex.Logging;
using Microsoft.WindowsAzure.MobileServices;
using Mvvm.Core.Notification;
using Secretariat.Core.Auth;
using Secretariat.Core.Data;
using Secretariat.Core.Licensing;
using Secretariat.Core.Model;
using Secretariat.Core.Services;
using Secretariat.Core.ViewModel;
using Xunit;

[Collection("Program")]
public class CloudTests
{
    readonly ProgramFixture _program;

    public CloudTests(ProgramFixture program) => _program = program;

    // A second install on another folder, built from the same classes as MainModule joins them.
    sealed class Device : IDisposable
    {
        /// <summary>
        /// Each Device gets a fresh temp folder, so its local database and caches start empty and
        /// stay apart from the program's own.
        /// </summary>
        public readonly string Folder = Directory.CreateTempSubdirectory("secretariat-device").FullName;
        public readonly AuthenticationController Auth;
        public readonly DataStorage Storage;
        public readonly CloudCacheManager Caches;

        public Device(ProgramFixture program)
        {
            var locations = new TestLocations(Folder, program.ServerUrl);
            var client = new MobileServiceClient(locations.ServerUrl);
            var logger = new DebugLogger();
            // The machine id provider comes from the program container, so the device reports the
            // same machine as the program while using its own settings and folder.
            Auth = new AuthenticationController(client, program.Ioc.Get<IMachineIdProvider>(), new TestAppSettings { ServerUrl = program.ServerUrl }, locations, logger);
            Storage = new DataStorage(client, Auth, locations, program.Storage.App, logger);
            Caches = new CloudCacheManager(Auth, locations, logger);
            // Blocking with Wait is needed because a constructor cannot await; the reserved caches
            // must be registered before GetCache(ReservedCaches.Attachments) is called on this
            // device.
            ReservedCaches.RegisterReservedCaches(Caches, locations, logger).Wait();
        }

        // As MainViewModel: log in, then load the local database.
        public async Task LogIn(string clinic)
        {
            // The fixture created every tenant with the password "secret", so any tenant name from
            // the program logs in here.
            await Auth.LoginAsync(clinic, "nurse", "secret");
            // EnsureInit runs only after login, in the same order as the program.
            await Storage.EnsureInit();
        }

        /// <summary>
        /// An IOException while deleting leaves the folder behind instead of failing the test.
        /// </summary>
        public void Dispose() { try { Directory.Delete(Folder, true); } catch (IOException) { } }
    }

    static async Task Eventually(Func<Task<bool>> condition)
    {
        // Polls up to 100 times with a 100 ms pause, about ten seconds in all, then asserts once
        // more. For example, a condition that turns true on the third check stops the loop after
        // two pauses.
        for (var i = 0; i < 100 && !await condition(); i++) await Task.Delay(100);
        Assert.True(await condition());
    }

    async Task<ICylefenLicenseManager> Licence(params string[] attributes)
    {
        // No attributes makes the double refuse; Licence("cloud") makes it accept a licence
        // carrying the single attribute "cloud".
        if (attributes.Length == 0) _program.Licence.Refuse(); else _program.Licence.Accept(attributes);
        var licence = _program.Ioc.Get<ICylefenLicenseManager>();
        await licence.Validate();
        return licence;
    }

    [Fact]
    public async Task ClinicAccount_CreatedLoggedIn_WrongPasswordRefused_ResetWithToken()
    {
        var auth = _program.Ioc.Get<IAuthenticationController>();
        // The GUID in "N" form is 32 hex digits without dashes, so each run creates a new tenant
        // on the shared backend.
        var clinic = "Clinic " + Guid.NewGuid().ToString("N");
        var tenant = await auth.CreateTenantAsync(clinic, "Old-pass1", "desk@clinic.test");
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => auth.LoginAsync(clinic, "vet", "wrong"));

        var (_, hint) = await auth.GeneratePasswordResetToken(clinic);
        // The backend was started with --token-file pointing at this file, which is how the test
        // gets the token that would otherwise be sent by email.
        var token = File.ReadAllText(_program.TokenFile);
        Assert.Equal("d***@clinic.test", hint);
        Assert.False(await auth.VerifyPasswordResetToken(clinic, "not-the-token"));
        Assert.True(await auth.VerifyPasswordResetToken(clinic, token));
        Assert.True(await auth.ResetPassword(clinic, token, "New-pass2"));
        // A token works only once: the second reset with the same token is refused.
        Assert.False(await auth.ResetPassword(clinic, token, "Other-pass3"));

        // A new device has no stored login, so the following logins are checked by the backend and
        // not by local state.
        using var device = new Device(_program);
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => device.Auth.LoginAsync(clinic, "vet", "Old-pass1"));
        await device.Auth.LoginAsync(clinic, "vet", "New-pass2");
        Assert.Equal(tenant.Id, device.Auth.ActiveTenant.Id);
        Assert.Equal(device.Auth.Token, device.Auth.Settings.AuthenticationToken);
        // Creating a tenant does not switch the shared controller, which stays on the fixture's
        // tenant.
        Assert.NotEqual(tenant.Id, auth.ActiveTenant.Id);
    }

    [Fact]
    public async Task Sync_OnlyWithCloudLicence_PushesLocalRecordAndPullsTheOtherStoresRecord()
    {
        var storage = _program.Storage;
        var sync = _program.Ioc.Get<ISynchronizationController>();
        // The sync starts with the cloud licence refused.
        Assert.False((await Licence()).HasCloudAccess);
        using var device = new Device(_program);
        // The device joins the tenant the program is logged into, so both stores sync against the
        // same data.
        await device.LogIn(_program.Ioc.Get<IAuthenticationController>().ActiveTenant.Name);
        var here = Form.New("Mare " + Guid.NewGuid().ToString("N"));
        var there = Form.New("Colt " + Guid.NewGuid().ToString("N"));
        await ((DataStorage)storage).InsertAsync(here); // a local change not yet pushed
        await device.Storage.Insert(there);
        await sync.SynchronizeAsync();
        // Without the cloud licence, SynchronizeAsync leaves the local change queued and pulls
        // nothing.
        Assert.True(storage.PendingSyncOperations > 0);
        Assert.Null(await storage.LookupAsync<Form>(there.Id));

        Assert.True((await Licence("cloud")).HasCloudAccess);
        await sync.SynchronizeAsync();
        // Sync finishes in the background, so the outcome is polled instead of read once.
        await Eventually(() => Task.FromResult(storage.PendingSyncOperations == 0));
        await Eventually(async () => (await storage.LookupAsync<Form>(there.Id))?.Name == there.Name);
        // The device pulls on its own, which brings down the record the program pushed.
        await device.Storage.SynchronizeAsync();
        await Eventually(async () => (await device.Storage.LookupAsync<Form>(here.Id))?.Name == here.Name);
    }

    [Fact]
    public async Task Attachment_GoesUpOnlyWithCloudLicence_AndComesBackOnAnotherDevice()
    {
        var sync = _program.Ioc.Get<ISynchronizationController>();
        var cache = _program.Ioc.Get<ICloudCacheManager>().GetCache(ReservedCaches.Attachments);
        var id = Guid.NewGuid().ToString();
        var bytes = Encoding.UTF8.GetBytes("radiograph of the left fore");
        await Licence();
        await cache.AddFile(id, bytes);
        await sync.SynchronizeAsync();
        // With the licence refused, the file stays in the local cache after sync.
        Assert.True(await cache.HasCache(id));

        await Licence("cloud");
        await sync.SynchronizeAsync();
        Assert.False(await cache.HasCache(id)); // kept only until synchronized

        using var device = new Device(_program);
        await device.LogIn(_program.Ioc.Get<IAuthenticationController>().ActiveTenant.Name);
        // The second device reads the attachment from the cloud, since its own cache started
        // empty.
        Assert.Equal(bytes, await device.Caches.GetCache(ReservedCaches.Attachments).GetFile(id));
        // GetFile still returns the bytes even though HasCache reports no local copy.
        Assert.Equal(bytes, await cache.GetFile(id));
    }

    [Fact]
    public async Task Activation_RefusedByLicenceServer_LeavesLicenceInvalidAndShowsTheError()
    {
        var port = ProgramFixture.FreePort();
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "stubs", "LicenseServer"))) dir = dir.Parent;
        // Taking the most recently written LicenseServer.dll picks the latest build when several
        // build folders exist.
        var dll = Directory.GetFiles(Path.Combine(dir.FullName, "stubs", "LicenseServer", "bin"), "LicenseServer.dll", SearchOption.AllDirectories)
            .OrderByDescending(File.GetLastWriteTimeUtc).First();
        using var server = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" {port}") { UseShellExecute = false, RedirectStandardOutput = true });
        try
        {
            // Reading stops at the first output line containing "listening", or at the end of
            // output if the server exits first.
            while (server.StandardOutput.ReadLine() is string line && !line.Contains("listening")) { }
            var locations = (TestLocations)_program.Ioc.Get<ILocations>();
            // This points the licence service client at the stub server.
            locations.LicenseServerUrl = $"http://127.0.0.1:{port}";
            var logger = _program.Ioc.Get<ILogger>();
            // As MainModule registers it, with the licence server client the program ships.
            var manager = new CylefenLicenseManager(_program.Ioc.Get<CylefenLicenseService>(), _program.Ioc.Get<ILicenseProvider<CylefenLicense>>(),
                _program.Ioc.Get<IRegistrationProvider>(), logger);
            // TrySetResult keeps only the first notification shown; any later ones are ignored.
            var shown = new TaskCompletionSource<UserNotification>();
            EventHandler<NotificationEventArgs<UserNotification>> onNotification = (s, e) => shown.TrySetResult(e.Notification);
            // The hub is static, so the handler is removed in finally to keep it from firing in
            // other tests.
            NotificationHub.UserNotificationRequest += onNotification;
            try
            {
                var screen = new LicenseInfoViewModel(manager, logger);
                screen.OnLoad(new LicenseInfoScreenMessage());
                screen.SoftwareKey = "abcd-1234";
                screen.SubmitCommand.Execute(null);
                // WaitAsync throws TimeoutException if no notification arrives within 20 seconds.
                var notification = await shown.Task.WaitAsync(TimeSpan.FromSeconds(20));

                Assert.Equal("Update License", notification.Caption);
                // The message has to begin with "Activation Failed: " followed by the first error
                // the manager recorded from the server's reply.
                Assert.StartsWith("Activation Failed: " + manager.Errors.First().Value, notification.Message);
                Assert.False(manager.IsValid);
                Assert.False(manager.HasCloudAccess);
            }
            finally { NotificationHub.UserNotificationRequest -= onNotification; }
        }
        finally { server.Kill(); }
    }
}
