/*
 * Platform-specific application settings: the authentication token, user and tenant, server and
 * updater URLs, version text, the WiFi access point name and several UI flags. Every property can
 * be set except ErrorLogsRoot, which is read-only. Reload, Reset and Save act on the settings as a
 * whole rather than on a single value.
 */
namespace Secretariat.Core.Model
{
    /// <summary>
    /// Defines the behavior of the platform specific AppSettings
    /// implementation.
    /// </summary>
    public interface IAppSettings
    {
        string AuthenticationToken { get; set; }
        string AuthenticatedUser { get; set; }
        string AuthenticatedTenant { get; set; }
        string CylefenVersion { get; set; }
        string ErrorLogsRoot { get; }

        bool HideCloudVersionNotice { get; set; }
        string ServerUrl { get; set; }
        bool SkipLogin { get; set; }
        string UserName { get; set; }
        string WifiAccessPointName { get; set; }
        string AutoUpdaterUrl {  get; set; }

        void Reload();
        void Reset();
        void Save();
    }
}
