// Stand-in for the maker's dependency plug-in Crucible: the plug-in, its session view and its product, capability and step-aside registries.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Logging;

namespace ZalraRia.Cyribex.Crucible
{
    public enum SessionRole { Offline, Host, RemoteClient }

    /// <summary>The session as Crucible sees it; the host of this process sets it.</summary>
    public sealed class SessionSnapshot
    {
        public static SessionSnapshot Offline { get; } = new SessionSnapshot();
        public SessionRole Role { get; init; } = SessionRole.Offline;
        public string SessionId { get; init; } = "";
        public long WorldId { get; init; }
        public long Generation { get; init; }
        public bool AuthorityReady { get; init; }
        public bool IsAuthority { get; init; }
    }

    [BepInPlugin("com.cyribex.crucible", "Crucible", "0.3.33")]
    public sealed class Plugin : BaseUnityPlugin
    {
        internal static ManualLogSource Log { get; private set; } = new ManualLogSource("Crucible");
        public static bool IsReady { get; private set; }
        public static SessionSnapshot Session { get; set; } = SessionSnapshot.Offline;
        public static ProductRegistry Services { get; private set; } = new ProductRegistry();
        public static RequestClient RequestClient { get; } = new RequestClient();
        public static PeerCommandClient PeerCommandClient { get; } = new PeerCommandClient();

        void Awake()
        {
            Log = Logger;
            Services = new ProductRegistry();
            IsReady = true;
        }

        void OnDestroy() => IsReady = false;
    }

    public enum MultiplayerPolicy { Optional, RequiredEveryone }

    public sealed class ProductMetadata
    {
        public ProductMetadata(string id, string name, Version version, Version protocol, Version minimumProtocol,
            MultiplayerPolicy policy, string family)
        {
            Id = id ?? throw new ArgumentNullException(nameof(id));
            Name = name; Version = version; Protocol = protocol; MinimumProtocol = minimumProtocol;
            Policy = policy; Family = family;
        }
        public string Id { get; }
        public string Name { get; }
        public Version Version { get; }
        public Version Protocol { get; }
        public Version MinimumProtocol { get; }
        public MultiplayerPolicy Policy { get; }
        public string Family { get; }
    }

    public sealed class ProductRegistration : IDisposable
    {
        readonly ProductRegistry registry;
        internal ProductRegistration(ProductRegistry registry, ProductMetadata metadata) { this.registry = registry; Metadata = metadata; }
        public ProductMetadata Metadata { get; }
        public bool IsActive { get; private set; } = true;

        public void AddCapability<T>(string name, Version version, T provider) where T : class
        {
            if (!IsActive) throw new ObjectDisposedException(Metadata.Id);
            registry.Capabilities.Add(this, name, version, provider ?? throw new ArgumentNullException(nameof(provider)));
        }

        public void Dispose()
        {
            if (!IsActive) return;
            IsActive = false;
            registry.Capabilities.RemoveOwner(this);
            registry.Products.Remove(Metadata.Id);
        }
    }

    public sealed class ProductRegistry
    {
        internal readonly Dictionary<string, ProductRegistration> Products = new(StringComparer.Ordinal);
        public CapabilityRegistry Capabilities { get; } = new CapabilityRegistry();
        public StepAsideRegistry StepAside { get; } = new StepAsideRegistry();
        public OperationRegistry Operations { get; } = new OperationRegistry();
        public PeerCommandRegistry PeerCommands { get; } = new PeerCommandRegistry();

        public ProductRegistration Register(ProductMetadata metadata)
        {
            if (metadata == null) throw new ArgumentNullException(nameof(metadata));
            if (Products.ContainsKey(metadata.Id)) throw new InvalidOperationException(metadata.Id + " is already registered.");
            return Products[metadata.Id] = new ProductRegistration(this, metadata);
        }

        internal bool Active(string productId) => productId != null && Products.TryGetValue(productId, out var r) && r.IsActive;
    }

    public sealed class CapabilityRegistry
    {
        sealed class Entry { internal ProductRegistration Owner; internal string Name; internal Version Version; internal object Provider; }
        readonly List<Entry> entries = new();

        internal void Add(ProductRegistration owner, string name, Version version, object provider)
        {
            if (entries.Any(e => e.Name == name && e.Version.Major == version.Major))
                throw new InvalidOperationException("Capability " + name + " " + version + " is already provided.");
            entries.Add(new Entry { Owner = owner, Name = name, Version = version, Provider = provider });
        }

        internal void RemoveOwner(ProductRegistration owner) => entries.RemoveAll(e => e.Owner == owner);

        /// <summary>A provider of the same major version and of the asked type, from an active product.</summary>
        public bool TryResolve<T>(string name, Version version, out T provider)
        {
            var found = entries.FirstOrDefault(e => e.Name == name && e.Version.Major == version.Major
                && e.Version >= version && e.Owner.IsActive && e.Provider is T);
            provider = found != null ? (T)found.Provider : default;
            return found != null;
        }
    }

    public sealed class SourceMod
    {
        public SourceMod(string guid, string name) { Guid = guid; Name = name; }
        public string Guid { get; }
        public string Name { get; }
    }

    public sealed class StepAsideRegistry
    {
        internal readonly Dictionary<string, List<SourceMod>> Declarations = new(StringComparer.Ordinal);
        internal readonly Dictionary<(string Product, string Module), SourceMod> Reports = new();

        public IEnumerable<SourceMod> Declared(string productId) =>
            Declarations.TryGetValue(productId, out var mods) ? mods.ToArray() : Array.Empty<SourceMod>();
    }

    /// <summary>Products declare the mods they replace and report the modules that step aside for them.</summary>
    public static class CyribexStepAside
    {
        public static void Declare(string productId, string productName, IEnumerable<SourceMod> sources)
        {
            Plugin.Services.StepAside.Declarations[productId] = sources.ToList();
        }

        public static void ReportModule(string productId, string module, SourceMod source,
            string translationProduct = null, string key = null)
        {
            var reports = Plugin.Services.StepAside.Reports;
            if (reports.TryGetValue((productId, module), out var known) && known.Guid == source.Guid) return;
            reports[(productId, module)] = source;
            Plugin.Log.LogInfo(productId + ": " + module + " steps aside for " + source.Name + ".");
        }

        public static void WithdrawModule(string productId, string module)
        {
            Plugin.Services.StepAside.Reports.Remove((productId, module));
        }
    }
}
