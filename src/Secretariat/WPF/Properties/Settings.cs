/*
 * Typed settings read and written through the ApplicationSettingsBase indexer, keyed by property
 * name.
 */
using System.Configuration;

namespace Secretariat.WPF.Properties
{
    /// <summary>
    /// Per-user settings kept in the user's config file; ErrorLogsRoot is set for all users in the
    /// application config.
    /// </summary>
    public sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// One synchronized instance shared by the app; user-scoped changes are written to disk
        /// only when Save is called.
        /// </summary>
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        /// <summary>
        /// Defaults are given as strings and converted to the property type when no stored value
        /// exists.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("CylefenAP")]
        public string WifiAccessPointName
        {
            // The indexer returns object, so each cast must match the property's declared type.
            get => (string)this[nameof(WifiAccessPointName)];
            set => this[nameof(WifiAccessPointName)] = value;
        }

        [UserScopedSetting, DefaultSettingValue("")]
        public string AutoUpdaterUrl
        {
            get => (string)this[nameof(AutoUpdaterUrl)];
            set => this[nameof(AutoUpdaterUrl)] = value;
        }

        /// <summary>
        /// Application-scoped, so it is read-only at runtime and has no setter.
        /// </summary>
        [ApplicationScopedSetting, DefaultSettingValue("")]
        public string ErrorLogsRoot => (string)this[nameof(ErrorLogsRoot)];

        [UserScopedSetting, DefaultSettingValue("http://127.0.0.1:5080/")]
        public string ServerUrl
        {
            get => (string)this[nameof(ServerUrl)];
            set => this[nameof(ServerUrl)] = value;
        }

        [UserScopedSetting, DefaultSettingValue("")]
        public string AuthenticationToken
        {
            get => (string)this[nameof(AuthenticationToken)];
            set => this[nameof(AuthenticationToken)] = value;
        }

        [UserScopedSetting, DefaultSettingValue("")]
        public string AuthenticatedUser
        {
            get => (string)this[nameof(AuthenticatedUser)];
            set => this[nameof(AuthenticatedUser)] = value;
        }

        [UserScopedSetting, DefaultSettingValue("")]
        public string AuthenticatedTenant
        {
            get => (string)this[nameof(AuthenticatedTenant)];
            set => this[nameof(AuthenticatedTenant)] = value;
        }

        /// <summary>
        /// The version is kept as text, not as a Version value.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("1.0.0.0")]
        public string CylefenVersion
        {
            get => (string)this[nameof(CylefenVersion)];
            set => this[nameof(CylefenVersion)] = value;
        }

        /// <summary>
        /// "False" is converted to a bool false.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool HideCloudVersionNotice
        {
            get => (bool)this[nameof(HideCloudVersionNotice)];
            set => this[nameof(HideCloudVersionNotice)] = value;
        }

        /// <summary>
        /// Defaults to false, so the login step is shown unless a user value says otherwise.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool SkipLogin
        {
            get => (bool)this[nameof(SkipLogin)];
            set => this[nameof(SkipLogin)] = value;
        }

        [UserScopedSetting, DefaultSettingValue("")]
        public string UserName
        {
            get => (string)this[nameof(UserName)];
            set => this[nameof(UserName)] = value;
        }
    }
}
