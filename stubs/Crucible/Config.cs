// Stand-in for Crucible's configuration authority: scoped binding, effective values, amendments and blocked-option notices over BepInEx config files.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;

namespace ZalraRia.Cyribex.Crucible
{
    public enum ConfigScope { Local, ServerAuthoritative, Cheat, World }

    public enum ConfigBlockReason { None, AuthorityOff, Lockstep, HostOwned }

    /// <summary>Where the value in force comes from.</summary>
    public enum ConfigValueSource { Local, RemoteHost, RemoteCheatReal }

    /// <summary>Whether this process may change a product's option of one scope, and whose value is in force.</summary>
    public sealed class ConfigDecision
    {
        internal ConfigDecision(bool allowed, ConfigBlockReason reason, ConfigValueSource source, bool requiresServerAmendment)
        {
            Allowed = allowed; Reason = reason; Source = source; RequiresServerAmendment = requiresServerAmendment;
        }
        public bool Allowed { get; }
        public ConfigBlockReason Reason { get; }
        public ConfigValueSource Source { get; }
        public bool RequiresServerAmendment { get; }
    }

    public static class CyribexAuthority
    {
        public static bool ProductActive(string productId, out ConfigBlockReason reason)
        {
            reason = !Plugin.IsReady ? ConfigBlockReason.AuthorityOff
                : !Plugin.Services.Active(productId) ? ConfigBlockReason.Lockstep : ConfigBlockReason.None;
            return reason == ConfigBlockReason.None;
        }

        /// <summary>
        /// The authority (offline or host) owns every scope; a remote client owns only its local options,
        /// shared ones come from the host and cheats follow the host's real rule.
        /// </summary>
        public static ConfigDecision Decide(string productId, ConfigScope scope)
        {
            if (!ProductActive(productId, out var reason)) return new ConfigDecision(false, reason, ConfigValueSource.Local, false);
            if (Plugin.Session.Role != SessionRole.RemoteClient || scope == ConfigScope.Local)
                return new ConfigDecision(true, ConfigBlockReason.None, ConfigValueSource.Local, false);
            return scope == ConfigScope.Cheat
                ? new ConfigDecision(false, ConfigBlockReason.HostOwned, ConfigValueSource.RemoteCheatReal, false)
                : new ConfigDecision(false, ConfigBlockReason.HostOwned, ConfigValueSource.RemoteHost, true);
        }
    }

    public sealed class ConfigMetadata
    {
        internal ConfigMetadata(string productId, ConfigScope scope) { ProductId = productId; Scope = scope; }
        public string ProductId { get; }
        public ConfigScope Scope { get; }
        public ConfigDecision Decision => CyribexAuthority.Decide(ProductId, Scope);
    }

    public sealed class ConfigAmendResult
    {
        internal ConfigAmendResult(bool applied, ConfigBlockReason reason, string detail) { Applied = applied; Reason = reason; Detail = detail; }
        public bool Applied { get; }
        public ConfigBlockReason Reason { get; }
        public string Detail { get; }
        public override string ToString() => Applied ? "Applied" : "Refused (" + Reason + (Detail == null ? "" : ": " + Detail) + ")";
    }

    /// <summary>A condition an option needs, with the text shown while it is not met.</summary>
    public sealed class ConfigDependency
    {
        public ConfigDependency(Func<bool> met, Func<string> reason) { Met = met; Reason = reason; }
        public Func<bool> Met { get; }
        public Func<string> Reason { get; }
    }

    public static class CyribexConfig
    {
        static readonly Dictionary<ConfigEntryBase, ConfigMetadata> metadata = new();

        public static ConfigEntry<T> Bind<T>(ConfigFile file, string section, string key, T defaultValue,
            ConfigDescription description, ConfigScope scope)
            => Record(file.Bind(new ConfigDefinition(section, key), defaultValue, description), file, scope);

        public static ConfigEntry<T> BindCheat<T>(ConfigFile file, string section, string key, T safeValue,
            string description, AcceptableValueBase acceptable)
            => Record(file.Bind(new ConfigDefinition(section, key), safeValue, new ConfigDescription(description, acceptable)),
                file, ConfigScope.Cheat);

        public static ConfigEntry<T> BindHidden<T>(ConfigFile file, string section, string key, T defaultValue,
            string description, ConfigScope scope = ConfigScope.Local)
            => Record(file.Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description)), file, scope);

        public static bool TryGetMetadata(ConfigEntryBase entry, out ConfigMetadata meta)
            => metadata.TryGetValue(entry, out meta);

        /// <summary>The entry's value while the product is active; the fallback while the authority blocks it.</summary>
        public static T Effective<T>(ConfigEntry<T> entry, string productId, ConfigScope scope, T fallback, bool notifyIfBlocked = false)
        {
            if (CyribexAuthority.ProductActive(productId, out var reason)) return entry.Value;
            if (notifyIfBlocked) CyribexBlockedOptions.Notify(new BlockedOption(productId, entry.Definition.ToString(), false, reason), null);
            return fallback;
        }

        public static ConfigAmendResult Amend<T>(ConfigEntry<T> entry, string productId, ConfigScope scope, T value,
            string conflictReason, bool quiet = false)
        {
            var decision = CyribexAuthority.Decide(productId, scope);
            if (!decision.Allowed)
            {
                if (!quiet) CyribexBlockedOptions.Notify(BlockedOption.From(productId, entry.Definition.ToString(), decision), null);
                return new ConfigAmendResult(false, decision.Reason, conflictReason);
            }
            entry.Value = value;
            return new ConfigAmendResult(true, ConfigBlockReason.None, null);
        }

        /// <summary>Runs <paramref name="write"/> only when the product may change every one of the entries.</summary>
        public static ConfigAmendResult AmendBatch(string productId, IEnumerable<ConfigEntryBase> entries, Action write, string label)
        {
            foreach (var entry in entries)
            {
                var scope = TryGetMetadata(entry, out var meta) ? meta.Scope : ConfigScope.Local;
                if (meta != null && meta.ProductId != productId)
                    return new ConfigAmendResult(false, ConfigBlockReason.Lockstep, entry.Definition + " belongs to " + meta.ProductId);
                var decision = CyribexAuthority.Decide(productId, scope);
                if (!decision.Allowed) return new ConfigAmendResult(false, decision.Reason, label ?? entry.Definition.ToString());
            }
            write();
            return new ConfigAmendResult(true, ConfigBlockReason.None, null);
        }

        static ConfigEntry<T> Record<T>(ConfigEntry<T> entry, ConfigFile file, ConfigScope scope)
        {
            var owner = Chainloader.PluginInfos.Values.FirstOrDefault(i => i.Instance != null && ReferenceEquals(i.Instance.Config, file));
            metadata[entry] = new ConfigMetadata(owner?.Metadata.GUID, scope);
            return entry;
        }
    }

    public sealed class BlockedOption
    {
        internal BlockedOption(string productId, string optionId, bool allowed, ConfigBlockReason reason)
        {
            ProductId = productId; OptionId = optionId; Allowed = allowed; Reason = reason;
        }
        public string ProductId { get; }
        public string OptionId { get; }
        public bool Allowed { get; }
        public ConfigBlockReason Reason { get; }

        public static BlockedOption From(string productId, string optionId, ConfigDecision decision)
            => new BlockedOption(productId, optionId, decision.Allowed, decision.Reason);
    }

    /// <summary>Options a product keeps watched, and the notice given when one is blocked.</summary>
    public static class CyribexBlockedOptions
    {
        static readonly Dictionary<ConfigEntryBase, (string Product, ConfigScope Scope)> tracked = new();

        public static void Track(string productId, ConfigEntryBase entry, ConfigScope scope, bool notifyIfBlocked = false)
        {
            tracked[entry] = (productId, scope);
            if (notifyIfBlocked)
            {
                var decision = CyribexAuthority.Decide(productId, scope);
                if (!decision.Allowed) Notify(BlockedOption.From(productId, entry.Definition.ToString(), decision), null);
            }
        }

        public static void Untrack(ConfigEntryBase entry) => tracked.Remove(entry);

        public static bool TryUse(string productId, string optionId, ConfigScope scope, string label = null)
            => Try(productId, optionId, scope, label);

        public static bool TryEdit(string productId, string optionId, ConfigScope scope, string label = null)
            => Try(productId, optionId, scope, label);

        public static void Notify(BlockedOption notice, string label)
        {
            if (notice == null || notice.Allowed) return;
            Plugin.Log.LogWarning((label ?? notice.OptionId) + " is blocked for " + notice.ProductId + ": " + notice.Reason + ".");
        }

        static bool Try(string productId, string optionId, ConfigScope scope, string label)
        {
            var notice = BlockedOption.From(productId, optionId, CyribexAuthority.Decide(productId, scope));
            Notify(notice, label);
            return notice.Allowed;
        }
    }
}
