/*
 * BepInEx entry point. Awake registers the product with Crucible and binds settings, seasons and
 * text. Start, which runs after plugin discovery, decides the modules, initialises the runtimes
 * and applies Harmony patches. Update always ticks settings and text while Ready, but ticks the
 * module runtimes only after Start succeeds. Any exception, or OnDestroy, runs Shutdown.
 */
using System;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using BepInEx.Configuration;
using ZalraRia.Cylefen.Config;
using ZalraRia.Cylefen.Integration;
using ZalraRia.Cyribex.Crucible;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace ZalraRia.Cylefen.Runtime;

[BepInPlugin("com.cyribex.cylefen", "Cylefen", "0.5.11")]
[BepInDependency("com.cyribex.crucible", "0.3.33")]
[BepInDependency("com.cyribex.crucible.ui", "0.3.22")]
[BepInDependency("com.jotunn.jotunn", "2.30.2")]
[NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
public sealed class Plugin : BaseUnityPlugin
{
    public const string Guid = "com.cyribex.cylefen";
    public const string Name = "Cylefen";
    public const string Version = "0.5.11";
    public const string Family = "Hearth";

    ProductRegistration registration;
    CyribexLog log;
    Harmony harmony;
    CylefenImport import;
    bool started;
    /// <summary>
    /// Reaches the live instance through the chainloader so static code can get its registration;
    /// null when the plugin is not loaded.
    /// </summary>
    internal static ProductRegistration Source
    {
        get => Chainloader.PluginInfos.TryGetValue(Guid, out var info)
            && info.Instance is Plugin plugin ? plugin.registration : null;
    }
    public static bool Ready { get; private set; }
    public static bool AllowsUi { get; private set; }
    public static CylefenConfig Settings { get; private set; }

    void Awake()
    {
        log = CyribexLog.For(Logger, Name);
        try
        {
            // Throwing here sends control to the catch, which runs Shutdown and leaves Ready
            // false.
            if (!Cyribex.Crucible.Plugin.IsReady) throw new InvalidOperationException("Required Crucible is not ready");
            registration = Cyribex.Crucible.Plugin.Services.Register(new ProductMetadata(Guid, Name,
                new Version(Version), new Version(0, 1), new Version(0, 1),
                MultiplayerPolicy.RequiredEveryone, Family));
            AllowsUi = CyribexHeadless.AllowsUi;
            Settings = CylefenConfig.Bind(Config, log);
            CylefenSeasons.Initialize(base.Config);
            CylefenText.Initialize(Info.Metadata, Logger);
            Ready = true;
            log.Info(AllowsUi
                ? "Cylefen registered; modules start after plugin discovery."
                : "Cylefen registered on a headless process; no UI and no door logic are created.");
        }
        catch (Exception exception) { log.Error("Cylefen initialization rejected: " + exception.GetType().Name + ": " + exception.Message); Shutdown(); }
    }

    void Start()
    {
        // Start does nothing if Awake failed.
        if (!Ready || Settings is null || registration is null || log is null) return;
        try
        {
            CylefenModules.Decide(log);
            SleepRuntime.Initialize(registration, log);
            SleepCapability.Register(registration);
            CylefenSleepHud.Initialize(log);
            TorchRuntime.Initialize(registration, log);
            DoorManager.Initialize(log);
            import = new CylefenImport(Config, Settings, log);
            harmony = new Harmony(Guid);
            // Patching comes last, so an exception in any earlier step leaves nothing patched.
            harmony.PatchAll(typeof(Plugin).Assembly);
            started = true;
        }
        catch (Exception exception) { log.Error("Cylefen modules rejected: " + exception.GetType().Name + ": " + exception.Message); Shutdown(); }
    }

    void Update()
    {
        if (!Ready) return;
        // Torches and doors use unscaled time, while SleepRuntime receives scaled deltaTime.
        float dt = Time.unscaledDeltaTime;
        Settings?.Tick(Time.unscaledTime);
        CylefenText.Tick();
        // Settings and text keep ticking even when Start has not run or has failed.
        if (!started) return;
        CylefenModules.Tick(log);
        CylefenSeasons.Tick();
        OwnedBedRespawn.Tick();
        OwnedBedChoice.Tick();
        OwnedBedPins.Tick();
        QuickRespawn.Tick();
        SleepRuntime.Tick(Time.deltaTime);
        SleepCapability.Tick();
        CylefenSleepHud.Tick();
        TorchRuntime.Tick(dt);
        DoorManager.Tick(dt);
    }

    void OnDestroy() => Shutdown();

    private void Shutdown()
    {
        // Clearing Ready first stops Update from ticking during and after teardown.
        Ready = false;
        started = false;
        try { harmony?.UnpatchAll(Guid); } catch (Exception exception) { log?.Warning("Cylefen unpatch: " + exception.GetType().Name); }
        harmony = null;
        foreach (var action in new Action[] { OwnedBedChoice.Close, OwnedBedPins.Clear, QuickRespawn.Reset,
            OwnedBedRespawn.Reset, CylefenSleepHud.Shutdown,
            SleepRuntime.Shutdown, SleepCapability.Reset, CylefenSeasons.Shutdown,
            TorchRuntime.Shutdown, DoorManager.Shutdown, CylefenModules.Reset, CylefenText.Shutdown })
        {
            // Each teardown runs in its own try, so one that throws does not skip the rest.
            try { action(); } catch (Exception exception) { log?.Warning("Cylefen teardown: " + exception.GetType().Name); }
        }
        import?.Dispose(); import = null;
        // Settings and the registration are released last, after every runtime that reads them is
        // shut down.
        Settings?.Shutdown(); Settings = null;
        registration?.Dispose(); registration = null;
    }
}
