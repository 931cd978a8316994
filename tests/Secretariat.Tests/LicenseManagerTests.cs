using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using LorroMex.Core.Licensing;
using LorroMex.Logging;
using Xunit;

public class LicenseManagerTests
{
    public class TestLicense : ILicense
    {
        public string SoftwareKey { get; set; }
        public DateTime? ExpirationDate { get; set; }
        public string UnlockCode { get; set; }
        public string RegistrationNumber { get; set; }
        public bool Registered { get; set; }
        public int ActivationCount { get; set; }
        public Dictionary<string, LicenseAttribute> Attributes { get; set; }
        public Dictionary<string, string> Errors { get; set; } = new Dictionary<string, string>();
    }

    class Store : ILicenseProvider<TestLicense>
    {
        public TestLicense Saved;
        public TestLicense GetStoredLicense() => new TestLicense { SoftwareKey = "KEY-1" };
        public void SaveLicense(TestLicense license) => Saved = license;
        public void DeleteStoredLicense() => Saved = null;
    }

    class Machine : IRegistrationProvider
    {
        public string GetRegistrationNumber() => "REG-1";
        public bool IsUnlockCodeValid(ILicense license) => false;
    }

    [Fact]
    public async Task Validate_RefusedByServer_LeavesLicenseInvalidWithErrors()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var server = new HttpListener();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        var serve = Task.Run(async () =>
        {
            var ctx = await server.GetContextAsync();
            var body = Encoding.UTF8.GetBytes("<div>Refused</div>{\"softwarekey\":\"KEY-1\",\"errors\":{\"license_refused\":\"no\"}}");
            await ctx.Response.OutputStream.WriteAsync(body, 0, body.Length);
            ctx.Response.Close();
            return ctx.Request.Url.AbsolutePath;
        });
        var store = new Store();
        var manager = new LicenseManager<TestLicense>(
            new LicenseService($"http://127.0.0.1:{port}", new DebugLogger()), store, new Machine(), new DebugLogger());

        var license = await manager.Validate();

        Assert.Equal("/validate", await serve);
        Assert.False(manager.IsValid);
        Assert.Contains("license_refused", license.Errors.Keys);
        Assert.Contains("unlockcode_invalid", manager.Errors.Keys);
        Assert.Null(store.Saved);
    }
}
