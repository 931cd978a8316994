using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using AutoUpdaterDotNET;
using Xunit;

// The update check as MainWindow joins it: OnLoad calls AutoUpdater.Start(AutoUpdaterUrl), OnCheckForUpdate gets
// CheckForUpdateEvent, and the notification's Download action calls AutoUpdater.DownloadUpdate.
public class UpdateCheckTests
{
    [Fact]
    public async Task NewerVersionOffered_IsDownloadedAndStarted_MissingDescriptionRaisesNull()
    {
        var folder = Directory.CreateTempSubdirectory("secretariat-update").FullName;
        var setup = "setup-" + Guid.NewGuid().ToString("N") + ".txt";
        var port = ProgramFixture.FreePort();
        using var server = new HttpListener();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        var serve = Task.Run(async () =>
        {
            var ctx = await server.GetContextAsync();
            await ctx.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes("installer"));
            ctx.Response.Close();
            return ctx.Request.Url.AbsolutePath;
        });
        var description = Path.Combine(folder, "update.xml");
        File.WriteAllText(description, $"<item><version>999.1</version><url>http://127.0.0.1:{port}/{setup}</url>" +
            $"<changelog>http://127.0.0.1:{port}/changes</changelog><mandatory>true</mandatory></item>");
        // On Linux a started file is opened with xdg-open; this one only notes the file it is given.
        var opener = Path.Combine(folder, "xdg-open");
        var started = Path.Combine(folder, "started");
        File.WriteAllText(opener, $"#!/bin/sh\necho \"$1\" > '{started}'\n");
        File.SetUnixFileMode(opener, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        var raised = new List<UpdateInfoEventArgs>();
        CheckForUpdateEventHandler onCheck = raised.Add;
        AutoUpdater.CheckForUpdateEvent += onCheck;
        try
        {
            AutoUpdater.Start(description);
            Environment.SetEnvironmentVariable("PATH", folder + ":" + path);
            Assert.True(AutoUpdater.DownloadUpdate());
            AutoUpdater.Start(Path.Combine(folder, "missing.xml"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
            AutoUpdater.CheckForUpdateEvent -= onCheck;
        }

        Assert.Equal(2, raised.Count);
        Assert.True(raised[0].IsUpdateAvailable);
        Assert.Equal(new Version(999, 1), raised[0].CurrentVersion);
        Assert.Equal(Assembly.GetEntryAssembly().GetName().Version, raised[0].InstalledVersion);
        Assert.Equal($"http://127.0.0.1:{port}/changes", raised[0].ChangelogURL);
        Assert.True(raised[0].Mandatory);
        Assert.Null(raised[1]);
        Assert.Equal("/" + setup, await serve);
        var downloaded = Path.Combine(Path.GetTempPath(), setup);
        Assert.Equal("installer", File.ReadAllText(downloaded));
        for (var i = 0; i < 100 && !(File.Exists(started) && File.ReadAllText(started).Trim() == downloaded); i++) await Task.Delay(100);
        Assert.Equal(downloaded, File.ReadAllText(started).Trim());
        File.Delete(downloaded);
        Directory.Delete(folder, true);
    }
}
