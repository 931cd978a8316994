/*
 * Works out the folder and file paths the app uses and hands some of them out through ILocations.
 * Most paths sit under a shared program-data root made from the company and app resource names.
 * Error logs can be moved by a setting, and the install executable and sqlite dll sit directly in
 * that root. Folders made here get an inheritable rule that gives the built-in Users group full
 * control. Only AllUsersAppDataRoot creates its folder; the other path properties just build
 * strings.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using Secretariat.Core.Model;
using Secretariat.WPF.Properties;
using Settings = Secretariat.WPF.Properties.Settings;

namespace Secretariat.WPF
{
    public class Locations : ILocations
    {
        private readonly IAppSettings _settings;
        public const string LogsFolderName = "Logs";

        public Locations(IAppSettings settings)
        {
            _settings = settings;
        }

        public static string CommonAppDataRoot => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), 
            Resources.CompanyNameCombined, 
            Resources.AppNameCombined);
            
        /// <summary>
        /// A new object is built on each read and holds one allow rule. ObjectInherit plus
        /// ContainerInherit makes the rule flow down to files and subfolders, and
        /// PropagationFlags.None keeps it on the folder itself as well.
        /// </summary>
        private static DirectorySecurity DirectorySecurityRules
        {
            get
            {
                var sid = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
                var securityRules = new DirectorySecurity();
                securityRules.AddAccessRule(
                    new FileSystemAccessRule(
                        sid, FileSystemRights.FullControl,
                        InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit, 
                        PropagationFlags.None, AccessControlType.Allow));
                return securityRules;
            }
        }

        public static void CreateCommonDirectory(string path)
        {
            // Any missing parent folders along the path are created too.
            Directory.CreateDirectory(path, DirectorySecurityRules);
        }

        public static void ChangeCommonDirectoryPermissions()
        {
            // Targets the company folder, one level above CommonAppDataRoot. Because the rule is
            // inheritable, folders beneath it can pick it up.
            Directory.SetAccessControl(Path.Combine(
                    Environment.GetFolderPath(
                        Environment.SpecialFolder
                            .CommonApplicationData), 
                    Resources.CompanyNameCombined), 
                DirectorySecurityRules);
        }

        /// <summary>
        /// An empty or unset setting falls back to CommonAppDataRoot. Either way "Logs" is added,
        /// so a setting of D:\Data gives D:\Data\Logs.
        /// </summary>
        public static string ErrorLogsRoot => Path.Combine(string.IsNullOrEmpty(Settings.Default.ErrorLogsRoot)
            ? CommonAppDataRoot
            : Settings.Default.ErrorLogsRoot,
            LogsFolderName);

        /// <summary>
        /// For an app resource name of "X", the file is "X-LOG.txt" inside ErrorLogsRoot.
        /// </summary>
        public static string ErrorLogFilepath => Path.Combine(ErrorLogsRoot, $"{Resources.AppNameCombined}-LOG.txt");

        public static string InstallFileName => Resources.AppNameCombined + ".exe";
        public static string[] DllLocations => new[] {
            CommonAppDataRoot, 
            CommonAppDataRoot, 
            CommonAppDataRoot
        };

        public static string InstallFilepath => Path.Combine(CommonAppDataRoot, InstallFileName);
        public static string SqliteDllLocation => Path.Combine(
            CommonAppDataRoot, 
            "sqlite3.dll");

        #region ILocations implementation
        /// <summary>
        /// Points at the same shared folder as AllUsersAppDataRoot, but unlike it never creates the
        /// folder.
        /// </summary>
        public string LocalUserAppDataRoot => CommonAppDataRoot;

        public string AllUsersAppDataRoot
        {
            get
            {
                // The check runs on every read, so a deleted folder is made again the next time
                // this is read.
                if (!Directory.Exists(CommonAppDataRoot))
                {
                    CreateCommonDirectory(CommonAppDataRoot);
                }
                return CommonAppDataRoot;
            }
        }

        public string LicenseServerUrl => Resources.LicenseServerUrl;
        public string ServerUrl => _settings.ServerUrl;

        public void StartProcess(string filepath)
        {
            // The path goes straight to Process.Start, and the process it starts is neither kept
            // nor waited for.
            Process.Start(filepath);
        }
        #endregion
    }
}
