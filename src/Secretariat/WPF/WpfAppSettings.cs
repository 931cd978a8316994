/*
 * Implements IAppSettings by passing each property through to the project's generated
 * Settings.Default, except ErrorLogsRoot, which is read-only and comes from Locations. Setters
 * change only in-memory values: Save must be called to persist them, Reload rereads the stored
 * values and drops unsaved changes, and Reset restores the defaults.
 */
using Secretariat.Core.Model;
using Settings = Secretariat.WPF.Properties.Settings;

namespace Secretariat.WPF
{
    public class WpfAppSettings : IAppSettings
    {
        public string AuthenticationToken
        {
            get => Settings.Default.AuthenticationToken;
            set => Settings.Default.AuthenticationToken = value;
        }

        public string AuthenticatedUser
        {
            get => Settings.Default.AuthenticatedUser;
            set => Settings.Default.AuthenticatedUser = value;
        }

        public string AuthenticatedTenant
        {
            get => Settings.Default.AuthenticatedTenant;
            set => Settings.Default.AuthenticatedTenant = value;
        }

        public string CylefenVersion
        {
            get => Settings.Default.CylefenVersion;
            set => Settings.Default.CylefenVersion = value;
        }

        /// <summary>
        /// Not held in settings, so Reload, Reset and Save leave it unchanged.
        /// </summary>
        public string ErrorLogsRoot => Locations.ErrorLogsRoot;

        public bool HideCloudVersionNotice
        {
            get => Settings.Default.HideCloudVersionNotice;
            set => Settings.Default.HideCloudVersionNotice = value;
        }

        public string ServerUrl
        {
            get => Settings.Default.ServerUrl;
            set => Settings.Default.ServerUrl = value;
        }

        public bool SkipLogin
        {
            get => Settings.Default.SkipLogin;
            set => Settings.Default.SkipLogin = value;
        }

        public string UserName
        {
            get => Settings.Default.UserName;
            set => Settings.Default.UserName = value;
        }

        public string WifiAccessPointName
        {
            get => Settings.Default.WifiAccessPointName;
            set => Settings.Default.WifiAccessPointName = value;
        }

        public string AutoUpdaterUrl
        {
            get => Settings.Default.AutoUpdaterUrl;
            set => Settings.Default.AutoUpdaterUrl = value;
        }

        /// <summary>
        /// Discards changes made through the setters since the last Save.
        /// </summary>
        public void Reload() => Settings.Default.Reload();

        public void Reset() => Settings.Default.Reset();

        /// <summary>
        /// Without this call, values set above are not kept for the next run.
        /// </summary>
        public void Save() => Settings.Default.Save();
    }
}
