/*
 * Holds one translation catalog. Initialize reads an embedded JSON table for each supported
 * language and registers them, Tick pumps catalog updates, and Text and Format return the raw key
 * when no catalog exists, such as before Initialize or after Shutdown. Centre routes a message to
 * a Crucible notice, a vanilla centre message, or the log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using ZalraRia.Cylefen.Config;
using ZalraRia.Cylefen.Integration;
using ZalraRia.Cylefen.Sleep;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Cyribex.Crucible.UI;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace ZalraRia.Cylefen.Runtime;

public static class CylefenText
{
    static CyribexTranslations catalog;

    /// <summary>Registers Cylefen's bundled translation tables.</summary>
    public static void Initialize(BepInPlugin metadata, ManualLogSource log)
    {
        var resources = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var assembly = typeof(CylefenText).Assembly;
        foreach (var language in CyribexLanguages.Supported)
        {
            using var stream = assembly.GetManifestResourceStream("Cylefen.localization." + language + ".json");
            // A language without an embedded resource is skipped, so it has no table.
            if (stream is not null) using (var reader = new StreamReader(stream))
                resources.Add(language, reader.ReadToEnd());
        }
        catalog = CyribexTranslations.Register(metadata,
            new ProductTranslations("cylefen", resources), log: log);
    }
    public static string Text(string key) => catalog?.Text(key) ?? key;

    public static string Format(string key, params object[] arguments) =>
        catalog?.Format(key, arguments) ?? key;

    public static void Tick() => catalog?.Update();

    public static void Shutdown() { catalog?.Dispose(); catalog = null; }

    /// <summary>
    /// Uses a Crucible notice when the registration is active and the UI plugin is running,
    /// otherwise the vanilla centre message; on a headless process or with no MessageHud, the text
    /// only goes to the log.
    /// </summary>
    public static void Centre(string text, CyribexLog log)
    {
        if (CyribexHeadless.AllowsUi && MessageHud.instance != null)
            if (Plugin.Source is { IsActive: true } registration && CrucibleUiPlugin.Active)
                KitNotices.Show(registration, new KitNotice(text));
            else MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, text);
        else log.Info(text);
    }
}
