// Stand-in for the Jotunn modding library: network compatibility attribute and configuration synchronisation events.
using System;
using System.Collections.Generic;

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod, ClientMustHaveMod, ServerMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforcement, VersionStrictness versionStrictness) { }
    }
}

namespace Jotunn.Managers
{
    public sealed class ConfigurationSynchronizationEventArgs : EventArgs
    {
        public HashSet<string> UpdatedPluginGUIDs { get; set; }
    }

    public sealed class SynchronizationManager
    {
        public static SynchronizationManager Instance { get; } = new();
        public static event EventHandler<ConfigurationSynchronizationEventArgs> OnConfigurationSynchronized;

        // Raised when the server's configuration for these plug-ins has been applied here.
        public static void Synchronized(params string[] pluginGuids) =>
            OnConfigurationSynchronized?.Invoke(Instance, new ConfigurationSynchronizationEventArgs { UpdatedPluginGUIDs = new HashSet<string>(pluginGuids) });
    }
}

// The plug-in imports these namespaces; they hold nothing it calls.
namespace Jotunn.Configs { public sealed class ConfigurationManagerAttributes { } }
namespace Jotunn.Entities { public sealed class CustomLocalization { } }
