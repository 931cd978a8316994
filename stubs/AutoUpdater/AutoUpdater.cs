// Stand-in for the AutoUpdater.NET update service (static API before 1.6), with only the members MainWindow uses.
// Start reads an update description from an http address or a file path:
// <item><version>2.0.0.0</version><url>download address</url><changelog>changes address</changelog><mandatory>false</mandatory></item>
// (changelog and mandatory may be left out) and compares its version with the running program's.
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Xml.Linq;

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
        static string downloadURL;

        public static event CheckForUpdateEventHandler CheckForUpdateEvent;

        // Raises CheckForUpdateEvent with what the description offers, or with null when it cannot be read.
        public static void Start(string appCast)
        {
            UpdateInfoEventArgs args = null;
            downloadURL = null;
            try
            {
                var item = XDocument.Load(new MemoryStream(Fetch(appCast))).Element("item");
                var installed = (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version;
                var current = Version.Parse(item.Element("version").Value);
                var url = item.Element("url").Value;
                args = new UpdateInfoEventArgs
                {
                    InstalledVersion = installed,
                    CurrentVersion = current,
                    IsUpdateAvailable = current > installed,
                    ChangelogURL = (string)item.Element("changelog"),
                    Mandatory = (bool?)item.Element("mandatory") ?? false
                };
                downloadURL = url;
            }
            catch (Exception)
            {
            }
            CheckForUpdateEvent?.Invoke(args);
        }

        // Fetches the offered download into the temporary folder and starts it; false when either fails.
        public static bool DownloadUpdate()
        {
            try
            {
                var file = Path.Combine(Path.GetTempPath(), Path.GetFileName(new Uri(downloadURL).LocalPath));
                File.WriteAllBytes(file, Fetch(downloadURL));
                Process.Start(new ProcessStartInfo(file) { UseShellExecute = true });
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        static byte[] Fetch(string address)
        {
            using (var client = new WebClient())
                return client.DownloadData(address);
        }
    }
}
