// Stand-in for Crucible's small services: logging, the headless check, key input and product translation tables.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace ZalraRia.Cyribex.Crucible
{
    public sealed class CyribexLog
    {
        readonly ManualLogSource source;
        readonly string name;
        CyribexLog(ManualLogSource source, string name) { this.source = source; this.name = name; }

        public static CyribexLog For(ManualLogSource source, string name)
            => new CyribexLog(source ?? throw new ArgumentNullException(nameof(source)), name);

        public void Info(string text) => source.LogInfo(name + ": " + text);
        public void Warning(string text) => source.LogWarning(name + ": " + text);
        public void Error(string text) => source.LogError(name + ": " + text);
        public void Verbose(string text) => source.LogDebug(name + ": " + text);
    }

    /// <summary>A process started in batch mode or without graphics (a dedicated server) shows no UI.</summary>
    public static class CyribexHeadless
    {
        public static bool AllowsUi { get; } = !Environment.GetCommandLineArgs()
            .Any(a => a.Equals("-batchmode", StringComparison.OrdinalIgnoreCase) || a.Equals("-nographics", StringComparison.OrdinalIgnoreCase));
    }

    public static class CyribexInput
    {
        /// <summary>The shortcut went down this frame with its modifiers held; an empty shortcut never does.</summary>
        public static bool Pressed(KeyboardShortcut shortcut) => shortcut.MainKey != KeyCode.None && shortcut.IsDown();
    }

    public static class CyribexLanguages
    {
        public static IReadOnlyList<string> Supported { get; } = new[]
            { "English", "German", "French", "Spanish", "Portuguese_Brazilian", "Russian", "Polish", "Chinese", "Japanese", "Korean" };

        /// <summary>The supported language of the process's UI culture, else English.</summary>
        internal static string Current()
        {
            var english = CultureInfo.CurrentUICulture.EnglishName;
            return Supported.FirstOrDefault(l => english.StartsWith(l.Split('_')[0], StringComparison.OrdinalIgnoreCase)) ?? "English";
        }
    }

    /// <summary>A product's translation tables: language to a JSON object of key to text.</summary>
    public sealed class ProductTranslations
    {
        public ProductTranslations(string product, IReadOnlyDictionary<string, string> resources)
        {
            Product = product; Resources = resources ?? new Dictionary<string, string>();
        }
        public string Product { get; }
        public IReadOnlyDictionary<string, string> Resources { get; }
    }

    public sealed class CyribexTranslations : IDisposable
    {
        readonly ProductTranslations tables;
        readonly ManualLogSource log;
        Dictionary<string, string> current = new(), english = new();
        string language;
        bool disposed;

        CyribexTranslations(ProductTranslations tables, ManualLogSource log) { this.tables = tables; this.log = log; }

        public static CyribexTranslations Register(BepInPlugin metadata, ProductTranslations translations, ManualLogSource log = null)
        {
            var catalog = new CyribexTranslations(translations ?? throw new ArgumentNullException(nameof(translations)), log);
            catalog.english = catalog.Load("English");
            catalog.Update();
            return catalog;
        }

        /// <summary>The text in the current language, else English, else the key itself.</summary>
        public string Text(string key)
            => key == null ? "" : current.TryGetValue(key, out var text) || english.TryGetValue(key, out text) ? text : key;

        public string Format(string key, params object[] arguments)
        {
            var text = Text(key);
            try { return string.Format(CultureInfo.InvariantCulture, text, arguments); }
            catch (FormatException) { return text; }
        }

        /// <summary>Reloads the tables when the language changed.</summary>
        public void Update()
        {
            if (disposed) return;
            var now = CyribexLanguages.Current();
            if (now == language) return;
            language = now;
            current = Load(now);
        }

        public void Dispose() { disposed = true; current = new(); english = new(); }

        Dictionary<string, string> Load(string name)
        {
            if (!tables.Resources.TryGetValue(name, out var json)) return new();
            try { return JsonSerializer.Deserialize<Dictionary<string, string>>(json) ?? new(); }
            catch (JsonException e)
            {
                log?.LogWarning(tables.Product + " translations for " + name + " are unreadable: " + e.Message);
                return new();
            }
        }
    }
}
