/*
 * Entry point that may copy the running program into the install location before launching the
 * app.
 */
using System;
using System.IO;

namespace Secretariat.WPF
{
    public static class Program
    {
        /// <summary>
        /// A copy started from outside the install path that is newer than the installed one (or
        /// finds none) installs itself first, then starts as usual.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            if (App.IsUpgradeable())
            {
                Install(App.GetInstallType());
            }
            App.Launch();
        }

        private static void Install(InstallType installType)
        {
            // Repair and Uninstall copy nothing here; the app still launches afterwards.
            if (installType != InstallType.Install && installType != InstallType.Upgrade)
            {
                return;
            }
            // The common directory and its permissions are set up before any file is copied into
            // it.
            Locations.CreateCommonDirectory(Locations.CommonAppDataRoot);
            Locations.ChangeCommonDirectoryPermissions();
            string applicationLocation = typeof(Program).Assembly.Location;
            // Overwrites the installed executable; its config file is copied only when one exists
            // beside the running copy.
            File.Copy(applicationLocation, Locations.InstallFilepath, true);
            if (File.Exists(applicationLocation + ".config"))
            {
                File.Copy(applicationLocation + ".config", Locations.InstallFilepath + ".config", true);
            }
            // Every DLL beside the running executable is copied, with overwrite, into each of the
            // DllLocations directories.
            foreach (var dll in Directory.GetFiles(Path.GetDirectoryName(applicationLocation), "*.dll"))
            {
                foreach (var dllLocation in Locations.DllLocations)
                {
                    File.Copy(dll, Path.Combine(dllLocation, Path.GetFileName(dll)), true);
                }
            }
        }
    }
}
