/*
 * Tests settings against a real BepInEx config file: preset selection and member edits, importing
 * another sleep mod's config, stepping aside when known mods are loaded, and host-locked values on
 * clients. Saved reads through a fresh ConfigFile, so it checks what reached disk, not the
 * in-memory entry. The client tests switch the Crucible session and the ZNet server fields by
 * hand. They then call Jotunn's SynchronizationManager.Synchronized for the plugin's GUID.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Jotunn.Managers;
using Xunit;
using ZalraRia.Cylefen.Config;
using ZalraRia.Cylefen.Conversion;
using ZalraRia.Cylefen.Integration;
using ZalraRia.Cylefen.Runtime;
using ZalraRia.Cyribex.Crucible;
using Plugin = ZalraRia.Cylefen.Runtime.Plugin;

namespace Cylefen.Tests;

/// <summary>
/// The BepInPlugin attributes give these classes the GUIDs and names the plugin checks for. Once
/// loaded through Chainloader they sit in PluginInfos, which the finally block empties again.
/// </summary>
[BepInPlugin("sleepmodder.mods.BetterSleepBruh", "BetterSleepBruh", "1.2.0")] public sealed class BetterSleepStandIn : BaseUnityPlugin { }
[BepInPlugin("milkyteam.openkeep", "OpenKeep", "1.0.0")] public sealed class OpenKeepStandIn : BaseUnityPlugin { }

public class SettingsTests
{
    static ConfigEntryBase Entry(CylefenSetting setting) => Plugin.Settings.Entry(setting);

    // What is on disk, read back by a fresh config file.
    static T Saved<T>(PluginHost host, CylefenSetting<T> setting) =>
        new ConfigFile(host.Plugin.Config.ConfigFilePath, false).Bind(new ConfigDefinition(setting.Section, setting.Key), setting.Default).Value;

    [Fact]
    public void PresetSelectionSetsItsMembers_MemberEditSelectsCustom_BothSaved()
    {
        using var host = new PluginHost();
        // Selecting Relaxed and running a frame copies its values into the members: 1, 30 and 5
        // for the three sleep members read below.
        Entry(CylefenSettings.Sleep.Preset).BoxedValue = SettingsPreset.Relaxed;
        host.Frame();
        Assert.Equal((1f, 30f, 5f), (Plugin.Settings.Get(CylefenSettings.Sleep.BonusMultiplier),
            Plugin.Settings.Get(CylefenSettings.Sleep.BonusIncrementScale), Plugin.Settings.Get(CylefenSettings.Sleep.BoostFadeSeconds)));
        Assert.Equal(30f, Saved(host, CylefenSettings.Sleep.BonusIncrementScale));
        Assert.Equal(SettingsPreset.Relaxed, Saved(host, CylefenSettings.Sleep.Preset));

        // Editing one member afterwards flips the selector to Custom, and both the selector and
        // the member are saved.
        Entry(CylefenSettings.Sleep.BoostFadeSeconds).BoxedValue = 4f;
        host.Frame();
        Assert.Equal(SettingsPreset.Custom, Plugin.Settings.Get(CylefenSettings.Sleep.Preset));
        Assert.Equal(SettingsPreset.Custom, Saved(host, CylefenSettings.Sleep.Preset));
        Assert.Equal(4f, Saved(host, CylefenSettings.Sleep.BoostFadeSeconds));
    }

    [Fact]
    public void ImportsAnotherModsConfigWithPreviewAndBackup_AndStepsAsideForItAndOpenKeep()
    {
        // With load: false, the foreign config file and both mods exist before Cylefen's Awake
        // runs.
        using var host = new PluginHost(load: false);
        // An increment scale of 45 is expected clamped to 30, and the [Other] entry yields a
        // Skipped note.
        File.WriteAllText(Path.Combine(host.ConfigDir, "sleepmodder.mods.BetterSleepBruh.cfg"),
            "[Server Settings]\nBonus Multiplier = 0.8\nBonus Increment Scale = 45\n[Other]\nColour = red\n");
        var mods = new BaseUnityPlugin[] { Chainloader.Load<BetterSleepStandIn>(), Chainloader.Load<OpenKeepStandIn>() };
        try
        {
            host.Load();
            host.World().Frame(3);
            // Night-only torches are switched on, yet the schedule stays off because OpenKeep is
            // present.
            Entry(CylefenSettings.Torches.TorchesNightOnly).BoxedValue = true;
            // BetterSleepBruh turns off the whole sleep module, while OpenKeep only turns off the
            // torch schedule inside an active Torches module.
            Assert.False(CylefenModules.Active(CylefenModule.Sleep));
            Assert.True(CylefenModules.Active(CylefenModule.Torches));
            Assert.False(TorchScheduleRuntime.Enabled);
            Assert.Contains("Cylefen sleep module steps aside: BetterSleepBruh is installed.", host.Log.ToString());
            Assert.Contains(Plugin.Guid + ": torch_schedule steps aside for OpenKeep.", host.Log.ToString());

            var import = CyribexConversion.Registered.Single(r => r.Id == "cylefen.bettersleepbruh");
            Assert.True(import.Available());
            var plan = (ImportPlan)import.Preview();
            Assert.Equal(new object[] { 0.8f, 30f }, plan.Values.Select(v => v.Value));
            Assert.Equal(new[] { ImportNoteKind.Clamped, ImportNoteKind.Skipped }, plan.Notes.Select(n => n.Kind));
            // Apply throws when its last flag is false.
            Assert.Throws<InvalidOperationException>(() => import.Apply(plan, new Dictionary<string, string>(), false));

            import.Apply(plan, new Dictionary<string, string>(), true);
            Assert.Equal(0.8f, Saved(host, CylefenSettings.Sleep.BonusMultiplier));
            Assert.Equal(30f, Plugin.Settings.Get(CylefenSettings.Sleep.BonusIncrementScale));
            // Exactly one file matching <guid>.cfg.*.bak is written, and it holds the pre-import
            // multiplier of 0.6.
            var backup = Assert.Single(Directory.GetFiles(host.ConfigDir, Plugin.Guid + ".cfg.*.bak"));
            Assert.Contains("Bonus Multiplier = 0.6", File.ReadAllText(backup));
            // Once applied, the import is no longer available, and applying the same plan again
            // throws.
            Assert.False(import.Available());
            Assert.Throws<InvalidOperationException>(() => import.Apply(plan, new Dictionary<string, string>(), true));
        }
        finally
        {
            // Unregisters both GUIDs from Chainloader.PluginInfos and destroys the objects, so
            // later tests in the process do not see these mods.
            foreach (var mod in mods) { Chainloader.PluginInfos.Remove(mod.Info.Metadata.GUID); UnityEngine.Object.Destroy(mod.gameObject); }
        }
    }

    [Fact]
    public void HostLocksAPlayerSettingAndClientsUseTheHostsValue()
    {
        using var host = new PluginHost().World();
        // Locks are named Section.Key. The host serves each locked value as "Section.Key=value"
        // under the Server section's LockedValuesKey.
        Entry(CylefenSettings.Server.LockedPlayerSettings).BoxedValue = "Doors.Enable Auto Door";
        Entry(CylefenSettings.Doors.EnableAutoDoor).BoxedValue = false;
        host.Frame(30);
        var served = new ConfigDefinition("Server", CylefenConfig.LockedValuesKey);
        Assert.Equal("Doors.Enable Auto Door=false", host.Plugin.Config[served].BoxedValue);

        // The same process as a client of that host: its own choice stays in its file, the host's value is used.
        PluginHost.Session(SessionRole.RemoteClient);
        // Turning ZNet into a client with a server RPC makes the plugin wait for the host's
        // values; until the sync, the local true is used.
        host.ZNet.m_isServer = false;
        host.ZNet.m_serverRpc = new ZRpc();
        Entry(CylefenSettings.Doors.EnableAutoDoor).BoxedValue = true;
        host.Frame(30);
        Assert.True(Plugin.Settings.Get(CylefenSettings.Doors.EnableAutoDoor));

        // After the sync, the host's false wins and the entry is locked and cannot be changed, yet
        // the file keeps the client's own true.
        SynchronizationManager.Synchronized(Plugin.Guid);
        host.Frame();
        Assert.False(Plugin.Settings.Get(CylefenSettings.Doors.EnableAutoDoor));
        Assert.True(Plugin.Settings.IsLocked(CylefenSettings.Doors.EnableAutoDoor));
        Assert.False(Plugin.Settings.TryChange(CylefenSettings.Doors.EnableAutoDoor));
        Assert.True(Saved(host, CylefenSettings.Doors.EnableAutoDoor));
        Assert.Equal("Doors.Enable Auto Door=false", host.Plugin.Config[served].BoxedValue);
    }

    [Fact]
    public void HostsValueAppliesWhenTheWorldIdArrivesAfterTheSync()
    {
        using var host = new PluginHost().World();
        Entry(CylefenSettings.Server.LockedPlayerSettings).BoxedValue = "Doors.Enable Auto Door";
        Entry(CylefenSettings.Doors.EnableAutoDoor).BoxedValue = false;
        host.Frame(30);
        host.ZNet.m_isServer = false;
        host.ZNet.m_serverRpc = new ZRpc();
        // Unlike PluginHost.Session, this snapshot has no WorldId. The sync arrives first and the
        // world id only afterwards, yet the host's value still applies.
        ZalraRia.Cyribex.Crucible.Plugin.Session = new SessionSnapshot
            { Role = SessionRole.RemoteClient, SessionId = "session", Generation = 1, AuthorityReady = true };
        Entry(CylefenSettings.Doors.EnableAutoDoor).BoxedValue = true;

        SynchronizationManager.Synchronized(Plugin.Guid);
        PluginHost.Session(SessionRole.RemoteClient);
        host.Frame(30);
        Assert.False(Plugin.Settings.Get(CylefenSettings.Doors.EnableAutoDoor));
    }
}
