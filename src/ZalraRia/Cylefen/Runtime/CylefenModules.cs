/*
 * Decides which Cylefen modules run and reports those decisions. Decide declares the source mods
 * if none are declared yet, then stores a step-aside decision made from the installed plugin ids.
 * Active combines product activity, that decision and the settings for each module. Tick shows
 * step-aside notices and product-off messages at most once per session generation, and Reset
 * clears the stored decision and those generation markers.
 */
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using ZalraRia.Cylefen.Config;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Cylefen.Runtime;
using ZalraRia.Cylefen.Integration;

namespace ZalraRia.Cylefen.Runtime;

public static class CylefenModules
{
    private const string TranslationProduct = "cylefen";
    /// <summary>
    /// Null until Decide runs. Until then, StepAside falls back to a decision made with no
    /// installed plugins.
    /// </summary>
    private static ModuleStepAsideDecision? stepAside;
    /// <summary>
    /// Hold the session generation last reported for each kind of notice. Reset sets them back to
    /// -1.
    /// </summary>
    private static long noticedSession = -1;
    private static long offNoticedSession = -1;

    public static ModuleStepAsideDecision StepAside => stepAside ?? ModuleStepAside.Decide(Enumerable.Empty<string>());

    // Declares the source mods once and logs every module that steps aside.
    public static void Decide(CyribexLog log)
    {
        // Declares only when nothing is declared yet for the product, so repeated Decide calls do
        // not declare twice.
        if (!ZalraRia.Cyribex.Crucible.Plugin.Services.StepAside.Declared("com.cyribex.cylefen").Any())
        {
            CyribexStepAside.Declare("com.cyribex.cylefen", "Cylefen",
                ModuleStepAside.Sources.Select(s => new SourceMod(s.Guid, s.Name)));
        }
        // Decides from the GUIDs of all plugins known to the chainloader.
        stepAside = ModuleStepAside.Decide(BepInEx.Bootstrap.Chainloader.PluginInfos.Keys);
        foreach (var notice in stepAside.Notices)
        {
            log.Info($"Cylefen {notice.Module.ToString().ToLowerInvariant()} module steps aside: "
                + $"{notice.SourceName} is installed.");
        }
    }

    // The plugin is ready and the authority has the product active.
    public static bool ProductActive(out ConfigBlockReason reason)
    {
        reason = ConfigBlockReason.None;
        // reason stays None when the plugin is not ready, because CyribexAuthority.ProductActive
        // is not called then.
        return Plugin.Ready && CyribexAuthority.ProductActive("com.cyribex.cylefen", out reason);
    }

    public static bool Active(CylefenModule module)
    {
        if (!ProductActive(out _) || StepAside.SteppedAside(module) || Plugin.Settings == null)
        {
            return false;
        }
        var settings = Plugin.Settings;
        // Seasons is active exactly when Sleep is. Sleep needs its switch on and the vanilla sleep
        // window off, and Doors also needs a UI.
        return module switch
        {
            CylefenModule.Sleep => settings.Get(CylefenSettings.Sleep.Enabled) && !settings.Get(CylefenSettings.Sleep.UseVanillaSleepWindow),
            CylefenModule.Torches => settings.Get(CylefenSettings.Torches.Enabled),
            CylefenModule.Doors => ZalraRia.Cyribex.Crucible.CyribexHeadless.AllowsUi && settings.Get(CylefenSettings.Doors.AutoDoorsAllowed),
            CylefenModule.Seasons => Active(CylefenModule.Sleep),
            _ => false
        };
    }

    // Reports stepped-aside modules and a switched-off product once per session.
    public static void Tick(CyribexLog log)
    {
        // Nothing is reported until a local player exists, so notices wait for one.
        if (!Plugin.Ready || Player.m_localPlayer == null)
        {
            return;
        }
        var session = ZalraRia.Cyribex.Crucible.Plugin.Session;
        if (stepAside != null && stepAside.Any && noticedSession != session.Generation)
        {
            noticedSession = session.Generation;
            foreach (var notice in stepAside.Notices)
            {
                var source = stepAside.Present.First(p => p.Module == notice.Module);
                CyribexStepAside.ReportModule("com.cyribex.cylefen", notice.Module.ToString().ToLowerInvariant(),
                    new SourceMod(source.Guid, notice.SourceName), TranslationProduct, notice.Key);
            }
        }
        // Only the AuthorityOff and Lockstep reasons are announced. AuthorityOff shows
        // off_no_crucible, and Lockstep shows off_no_cylefen.
        if (offNoticedSession != session.Generation && session.AuthorityReady && !ProductActive(out var reason)
            && reason is ConfigBlockReason.AuthorityOff or ConfigBlockReason.Lockstep)
        {
            offNoticedSession = session.Generation;
            var text = CylefenText.Text(reason == ConfigBlockReason.AuthorityOff
                ? "off_no_crucible" : "off_no_cylefen");
            CylefenText.Centre(text, log);
            log.Info(text);
        }
    }

    /// <summary>
    /// Afterwards StepAside uses its fallback, and both notices can repeat in the next session
    /// generation seen.
    /// </summary>
    public static void Reset()
    {
        stepAside = null;
        noticedSession = -1;
        offNoticedSession = -1;
    }
}
