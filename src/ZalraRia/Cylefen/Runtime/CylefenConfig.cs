using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using ZalraRia.Cylefen.Config;
using ZalraRia.Cylefen.Doors;
using ZalraRia.Cylefen.Sleep;
using ZalraRia.Cyribex.Crucible;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace ZalraRia.Cylefen.Runtime;

/// <summary>
/// Boundary between the settings model and the running mod. Owns the binding
/// of every setting, the enforcement rules, and the lock tracking.
///
/// The lock cache is refreshed when the host's configuration is synchronized
/// and on a slow self-tick.
/// </summary>
public sealed class CylefenConfig
{
    public const string LockedValuesKey = "Locked Player Values";

    private const string Product = "com.cyribex.cylefen";
    private const float RefreshSeconds = 0.5f;

    private readonly ConfigFile file;
    private readonly CyribexLog log;
    private readonly ConfigEntry<string> lockedValues;
    private readonly CylefenPresetRuntime presets;

    private readonly Dictionary<CylefenSetting, ConfigEntryBase> entries = new Dictionary<CylefenSetting, ConfigEntryBase>();
    private readonly Dictionary<ConfigEntryBase, CylefenSetting> settingsByEntry = new Dictionary<ConfigEntryBase, CylefenSetting>();
    private readonly HashSet<CylefenSetting> trackedLocks = new HashSet<CylefenSetting>();
    private static readonly HashSet<CylefenSetting> Shortcuts = BuildShortcuts();

    private static HashSet<CylefenSetting> BuildShortcuts()
    {
        _ = CylefenSettings.All; // force every settings holder to register first

        return new HashSet<CylefenSetting>
        {
            CylefenSettings.Doors.ToggleKey,
            CylefenSettings.Torches.TorchSwitchKey
        };
    }
    private string lockListText;
    private LockList lockList = LockList.Empty;
    private string valuesText;
    private IReadOnlyDictionary<string, string> values = new Dictionary<string, string>();
    private float nextRefresh;
    private long syncedGeneration = -1;
    private readonly CylefenSyncReceipt syncReceipt = new CylefenSyncReceipt();

    private CylefenConfig(ConfigFile file, CyribexLog log)
    {
        this.file = file;
        this.log = log;

        // Binding would otherwise save once per setting; the file is written
        // once below.
        bool saveOnSet = file.SaveOnConfigSet;
        file.SaveOnConfigSet = false;
        try
        {
            foreach (CylefenSetting setting in CylefenSettings.All)
            {
                BindSetting(setting);
            }

            lockedValues = CyribexConfig.BindHidden<string>(file, "Server", LockedValuesKey, "",
                "Managed by Cylefen: the server's values for Locked Player Settings. Do not edit.",
                ConfigScope.ServerAuthoritative);

            MoveDoorDistanceDefaults();
            presets = new CylefenPresetRuntime(file, this, log);
        }
        finally
        {
            file.SaveOnConfigSet = saveOnSet;
        }
        file.Save();

        file.SettingChanged += OnSettingChanged;
        SynchronizationManager.OnConfigurationSynchronized += OnSynchronized;
    }

    /// <summary>
    /// Fires when a setting in the configuration file changes.
    /// </summary>
    public event EventHandler Changed;

    private void OnSettingChanged(object sender, SettingChangedEventArgs args)
    {
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public static CylefenConfig Bind(ConfigFile file, CyribexLog log)
    {
        if (file == null) throw new ArgumentNullException(nameof(file));
        if (log == null) throw new ArgumentNullException(nameof(log));

        CylefenConfig config = new CylefenConfig(file, log);

        // Server and cheat settings are registered from the start so they are
        // announced without anyone having to open their UI.
        foreach (KeyValuePair<CylefenSetting, ConfigEntryBase> pair in config.entries
            .Where(p => p.Key.Scope != SettingScope.Local))
        {
            CyribexBlockedOptions.Track(Product, pair.Value, Map(pair.Key.Scope), notifyIfBlocked: true);
        }

        config.Refresh(force: true);

        log.Verbose($"Configuration bound: " +
            $"{Count(SettingScope.Local)} Local, " +
            $"{Count(SettingScope.ServerAuthoritative)} ServerAuthoritative, " +
            $"{Count(SettingScope.Cheat)} Cheat.");

        return config;
    }

    public static ConfigScope Map(SettingScope scope)
    {
        switch (scope)
        {
            case SettingScope.Local: return ConfigScope.Local;
            case SettingScope.ServerAuthoritative: return ConfigScope.ServerAuthoritative;
            case SettingScope.Cheat: return ConfigScope.Cheat;
            default: throw new ArgumentException("Unknown scope.", nameof(scope));
        }
    }

    public ConfigEntryBase Entry(CylefenSetting setting)
    {
        if (setting == null) throw new ArgumentNullException(nameof(setting));
        if (!entries.TryGetValue(setting, out ConfigEntryBase entry))
        {
            throw new ArgumentException("Not an Cylefen setting.", nameof(setting));
        }
        return entry;
    }

    /// <summary>
    /// The value to use: server settings use the effective value, cheats
    /// follow the cheat rules, and all other settings use their own file
    /// unless the server locks them.
    /// </summary>
    public T Get<T>(CylefenSetting<T> setting)
    {
        if (Shortcuts.Contains(setting))
        {
            throw new ArgumentException(
                $"{setting.Id} is a keyboard shortcut; use Shortcut.", nameof(setting));
        }

        ConfigEntry<T> entry = (ConfigEntry<T>)Entry(setting);

        switch (setting.Scope)
        {
            case SettingScope.ServerAuthoritative:
                return setting.Normalize(CyribexConfig.Effective(entry, Product, ConfigScope.ServerAuthoritative,
                    setting.Default, notifyIfBlocked: true));

            case SettingScope.Cheat:
                return CylefenCheats.Effective(setting, CheatLocked(), entry.Value);

            default:
            {
                PlayerLock playerLock = Lock(setting);
                if (playerLock.Locked && TryConvert(playerLock.ServerText, out T served))
                {
                    return setting.Normalize(served);
                }
                return setting.Normalize(entry.Value);
            }
        }
    }

    public KeyboardShortcut Shortcut(CylefenSetting<string> setting)
    {
        if (!Shortcuts.Contains(setting))
        {
            throw new ArgumentException($"{setting.Id} is not a keyboard shortcut.", nameof(setting));
        }

        ConfigEntry<KeyboardShortcut> entry = (ConfigEntry<KeyboardShortcut>)Entry(setting);
        PlayerLock playerLock = Lock(setting);

        if (playerLock.Locked)
        {
            try
            {
                return KeyboardShortcut.Deserialize(playerLock.ServerText);
            }
            catch (Exception)
            {
                return entry.Value;
            }
        }

        return entry.Value;
    }

    public bool SleepAnyTime => Get(CylefenSettings.Sleep.SleepAnyTime);
    public bool EndlessTorches => Get(CylefenSettings.Torches.EndlessTorches);

    public TestingOffsets Testing => CylefenCheats.Testing(
        CheatLocked(),
        Get(CylefenSettings.Sleep.TestingMode),
        Get(CylefenSettings.Sleep.FakeTotalPlayers),
        Get(CylefenSettings.Sleep.SimulatePlayersInBed));

    public (AutomationMechanic mechanic, float open, float close, bool requireKey) Door(DoorKind kind)
    {
        DoorKindSettings settings = CylefenSettings.Door(kind);
        var distances = DoorDistances.Normalize(Get(settings.OpenDistance), Get(settings.CloseDistance));
        return (Get(settings.Mechanic), distances.Item1, distances.Item2,
            settings.CheckForKey != null && Get(settings.CheckForKey));
    }

    public LockList Locks => lockList;
    public bool IsLocked(CylefenSetting setting) => setting != null && setting.Lockable && Lock(setting).Locked;

    public bool TryUseCheat(CylefenSetting cheat, string label = null)
    {
        if (cheat == null || cheat.Scope != SettingScope.Cheat)
        {
            throw new ArgumentException("Expected an Cylefen cheat.", nameof(cheat));
        }
        return CyribexBlockedOptions.TryUse(Product, cheat.Id, ConfigScope.Cheat, label);
    }

    public bool TryChange(CylefenSetting setting, string label = null)
    {
        if (setting == null) throw new ArgumentNullException(nameof(setting));

        if (setting.Scope != SettingScope.Local)
        {
            return CyribexBlockedOptions.TryEdit(Product, setting.Id, Map(setting.Scope), label);
        }

        if (!IsLocked(setting)) return true;

        BlockedOption notice = BlockedOption.From(Product, setting.Id,
            CyribexAuthority.Decide(Product, ConfigScope.ServerAuthoritative));
        CyribexBlockedOptions.Notify(notice, label);
        return notice.Allowed;
    }

    public void Tick(float now)
    {
        presets.Tick();
        if (now < nextRefresh) return;
        nextRefresh = now + RefreshSeconds;
        Refresh(force: false);
    }

    public void Shutdown()
    {
        presets.Dispose();
        file.SettingChanged -= OnSettingChanged;
        Changed = null;
        SynchronizationManager.OnConfigurationSynchronized -= OnSynchronized;

        foreach (CylefenSetting setting in trackedLocks)
        {
            CyribexBlockedOptions.Untrack(entries[setting]);
        }
        trackedLocks.Clear();

        foreach (ConfigEntryBase entry in entries.Values.Where(e => !settingsByEntry[e].Lockable))
        {
            CyribexBlockedOptions.Untrack(entry);
        }
    }

    private void Refresh(bool force)
    {
        try
        {
            PublishLockedValues();
            ReadLocks(force);

            foreach (CylefenSetting setting in CylefenSettings.All.Where(s => s.Lockable))
            {
                bool nowLocked = IsLocked(setting);
                if (nowLocked && trackedLocks.Add(setting))
                {
                    CyribexBlockedOptions.Track(Product, entries[setting],
                        ConfigScope.ServerAuthoritative, notifyIfBlocked: true);
                }
                else if (!nowLocked && trackedLocks.Remove(setting))
                {
                    CyribexBlockedOptions.Untrack(entries[setting]);
                }
            }
        }
        catch (Exception e)
        {
            log.Warning("Configuration refresh failed: " + e.GetType().Name + ": " + e.Message);
        }
    }

    /// <summary>
    /// Keeps the synchronized value string aligned with this machine's own
    /// settings. Skipped on clients. The value is only amended when it
    /// changed, so this costs nothing when idle.
    /// </summary>
    private void PublishLockedValues()
    {
        if (!Cyribex.Crucible.Plugin.IsReady || Cyribex.Crucible.Plugin.Session.Role == SessionRole.RemoteClient)
        {
            return;
        }

        string composed = LockedValues.Compose(
            LockList.Parse(((ConfigEntry<string>)entries[CylefenSettings.Server.LockedPlayerSettings]).Value),
            id =>
            {
                CylefenSetting setting = CylefenSettings.Find(id);
                return setting != null && entries.TryGetValue(setting, out ConfigEntryBase entry)
                    ? entry.GetSerializedValue()
                    : null;
            });

        if (composed == lockedValues.Value)
        {
            return;
        }

        ConfigAmendResult result = CyribexConfig.Amend(lockedValues, Product,
            ConfigScope.ServerAuthoritative, composed, conflictReason: null);
        log.Verbose("Locked player values: " + result);
    }

    private void ReadLocks(bool force)
    {
        string text = Get(CylefenSettings.Server.LockedPlayerSettings);
        if (force || text != lockListText)
        {
            lockListText = text;
            lockList = LockList.Parse(text);

            if (lockList.Unknown.Count > 0 || lockList.NotLockable.Count > 0)
            {
                log.Warning("Locked Player Settings: " + lockList.Describe());
            }
            else
            {
                log.Verbose("Locked Player Settings: " + lockList.Describe());
            }
        }

        // What a client reads; unused on the host.
        string serverText = CyribexConfig.Effective(lockedValues, Product, ConfigScope.ServerAuthoritative, "");
        if (force || serverText != valuesText)
        {
            valuesText = serverText;
            values = LockedValues.Decode(serverText);
        }
    }

    private PlayerLock Lock(CylefenSetting setting)
    {
        return PlayerLocks.Evaluate(setting.Id, ServerBinds(), lockList, values);
    }

    /// <summary>
    /// Whether the host's values bind this machine. Only true on a client once
    /// the host's configuration has applied here.
    /// </summary>
    private bool ServerBinds()
    {
        if (!Cyribex.Crucible.Plugin.IsReady)
        {
            return false;
        }

        SessionSnapshot session = Cyribex.Crucible.Plugin.Session;
        syncedGeneration = syncReceipt.CurrentGeneration;
        return session.Role == SessionRole.RemoteClient
            && syncedGeneration == session.Generation
            && CyribexAuthority.Decide(Product, ConfigScope.ServerAuthoritative).Source == ConfigValueSource.RemoteHost;
    }

    private static bool CheatLocked()
    {
        return CyribexAuthority.Decide(Product, ConfigScope.Cheat).Source == ConfigValueSource.RemoteCheatReal;
    }

    private void OnSynchronized(object sender, ConfigurationSynchronizationEventArgs args)
    {
        if (args.UpdatedPluginGUIDs == null
            || !args.UpdatedPluginGUIDs.Contains(Product)
            || !Cyribex.Crucible.Plugin.IsReady)
        {
            return;
        }
        syncReceipt.Observe();
        syncedGeneration = syncReceipt.CurrentGeneration;
        Refresh(force: true);
    }

    private void BindSetting(CylefenSetting setting)
    {
        ConfigEntryBase entry;
        if (Shortcuts.Contains(setting))
        {
            entry = CyribexConfig.Bind(file, setting.Section, setting.Key,
                (string)setting.DefaultValue == "" ? KeyboardShortcut.Empty : KeyboardShortcut.Deserialize((string)setting.DefaultValue),
                Describe(setting, null), Map(setting.Scope));
        }
        else
        {
            switch (setting)
            {
                case CylefenSetting<bool> b: entry = Bind(b, null); break;
                case CylefenSetting<int> n: entry = Bind(n, new AcceptableValueRange<int>((int)n.Minimum, (int)n.Maximum)); break;
                case CylefenSetting<float> f: entry = Bind(f, new AcceptableValueRange<float>((float)f.Minimum, (float)f.Maximum)); break;
                case CylefenSetting<string> s: entry = Bind(s, null); break;
                case CylefenSetting<AutomationMechanic> m: entry = Bind(m, null); break;
                case CylefenSetting<SettingsPreset> p: entry = Bind(p, null); break;
                default:
                    throw new NotSupportedException($"{setting.Id}: unsupported value type {setting.ValueType.Name}.");
            }
        }
        entries.Add(setting, entry);
        settingsByEntry.Add(entry, setting);
    }

    /// <summary>
    /// Open/Close Distance values that still hold the earlier default are
    /// moved to the halved default, once per config. Customized distances are
    /// kept. A hidden version entry records that the update ran.
    /// </summary>
    private void MoveDoorDistanceDefaults()
    {
        ConfigEntry<int> version = CyribexConfig.BindHidden<int>(
            file, "Doors", "Distance Defaults Version", 0,
            "Managed by Cylefen: records that the door distance defaults update ran for this config. Do not edit.",
            ConfigScope.Local);
        if (version.Value >= 1)
        {
            return;
        }

        Dictionary<string, ConfigEntryBase> byId = entries.ToDictionary(p => p.Key.Id, p => p.Value);
        List<DoorDistanceDefaults.Saved> moved = DoorDistanceDefaults.Plan(
            version.Value,
            DoorDistanceDefaults.Entries(id => ((ConfigEntry<float>)byId[id]).Value));

        foreach (DoorDistanceDefaults.Saved saved in moved)
        {
            ((ConfigEntry<float>)byId[saved.Id]).Value = saved.NewDefault;
        }

        version.Value = 1;

        if (moved.Count > 0)
        {
            log.Info(
                $"Door distance defaults updated: {moved.Count} Open/Close Distance values that held the earlier "
                + "default now use the halved default (doors 1.5 / 2.25 m, drawbridges 3 / 4 m). Customized distances were kept.");
        }
    }

    private ConfigDescription Describe(CylefenSetting setting, AcceptableValueBase acceptable, string text = null)
    {
        ConfigDependency dependency = null;
        if (setting == CylefenSettings.Doors.Preset)
        {
            dependency = new ConfigDependency(
                () => !IsLocked(CylefenSettings.Doors.Preset)
                    && !CylefenPresets.All.Single(g => g.Selector == CylefenSettings.Doors.Preset).Members.Any(IsLocked),
                () => CylefenText.Text("preset_locked"));
        }
        if (setting == CylefenSettings.Sleep.NearestOwnedBedRespawn || setting == CylefenSettings.Sleep.QuickRespawn)
        {
            dependency = new ConfigDependency(
                () => Get(CylefenSettings.Sleep.Enabled),
                () => "Requires " + CylefenSettings.Sleep.Enabled.Section + ": " + CylefenSettings.Sleep.Enabled.Key + ".");
        }
        if (setting == CylefenSettings.Sleep.OwnedBedMapPins)
        {
            dependency = new ConfigDependency(() => Get(CylefenSettings.Sleep.Enabled)
                    && Get(CylefenSettings.Sleep.NearestOwnedBedRespawn),
                () => "Requires Sleep: Enabled and Nearest Owned Bed Respawn.");
        }
        return new ConfigDescription(text ?? setting.Description, acceptable,
            dependency == null ? Array.Empty<object>() : new object[] { dependency });
    }

    private ConfigEntry<T> Bind<T>(CylefenSetting<T> setting, AcceptableValueBase acceptable)
    {
        if (setting.Scope == SettingScope.Cheat)
        {
            return CyribexConfig.BindCheat(file, setting.Section, setting.Key,
                setting.Safe, setting.Description, acceptable);
        }

        ConfigDescription description = Describe(setting, acceptable);
        return CyribexConfig.Bind(file, setting.Section, setting.Key, setting.Default, description, Map(setting.Scope));
    }

    private static bool TryConvert<T>(string text, out T value)
    {
        try
        {
            value = (T)TomlTypeConverter.ConvertToValue(text, typeof(T));
            return true;
        }
        catch (Exception)
        {
            value = default(T);
            return false;
        }
    }

    private static int Count(SettingScope scope) => CylefenSettings.All.Count(s => s.Scope == scope);
}
