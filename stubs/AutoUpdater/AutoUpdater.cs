// Stand-in for the AutoUpdater.NET update service (static API before 1.6): there is no update server, so every
// check reports the running version as the newest one and nothing is downloaded.
using System;
using System.Reflection;

namespace AutoUpdaterDotNET
{
    public delegate void CheckForUpdateEventHandler(UpdateInfoEventArgs args);

    public class UpdateInfoEventArgs : EventArgs
    {
        public bool IsUpdateAvailable { get; set; }
        public string ChangelogURL { get; set; }
        public Version CurrentVersion { get; set; }
        public Version InstalledVersion { get; set; }
        public bool Mandatory { get; set; }
    }

    public static class AutoUpdater
    {
        public static event CheckForUpdateEventHandler CheckForUpdateEvent;

        public static void Start(string appCast)
        {
            var installed = (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version;
            CheckForUpdateEvent?.Invoke(new UpdateInfoEventArgs
            {
                InstalledVersion = installed,
                CurrentVersion = installed,
                IsUpdateAvailable = false
            });
        }

        public static bool DownloadUpdate()
        {
            return false;
        }
    }
}
