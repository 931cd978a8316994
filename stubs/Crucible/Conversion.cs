// Stand-in for Crucible's config conversions: the registry of imports from other mods and the backed-up, all-or-nothing write to a config file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;

namespace ZalraRia.Cyribex.Crucible
{
    public sealed class ConversionRegistration
    {
        public ConversionRegistration(string id, string productId, string sourceGuid, string sourceName, Func<bool> available,
            Func<object> preview, Func<object, IReadOnlyDictionary<string, string>, bool, object> apply)
        {
            Id = id; ProductId = productId; SourceGuid = sourceGuid; SourceName = sourceName;
            Available = available; Preview = preview; Apply = apply;
        }
        public string Id { get; }
        public string ProductId { get; }
        public string SourceGuid { get; }
        public string SourceName { get; }
        public Func<bool> Available { get; }
        public Func<object> Preview { get; }
        public Func<object, IReadOnlyDictionary<string, string>, bool, object> Apply { get; }
    }

    public interface IValidatedConversionTarget
    {
        /// <summary>Throws unless every id names an entry of the file and every value fits it.</summary>
        void Validate(IReadOnlyDictionary<string, object> values);
    }

    /// <summary>A config file as a conversion writes it; values are keyed by "Section.Key".</summary>
    public sealed class ConversionTarget : IValidatedConversionTarget
    {
        readonly ConfigFile file;
        internal ConversionTarget(ConfigFile file) => this.file = file ?? throw new ArgumentNullException(nameof(file));

        /// <summary>Copies the file beside itself before it is written; returns the copy's path, or null with no file yet.</summary>
        public string Backup()
        {
            if (!File.Exists(file.ConfigFilePath)) return null;
            var copy = file.ConfigFilePath + "." + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture) + ".bak";
            File.Copy(file.ConfigFilePath, copy, false);
            return copy;
        }

        /// <summary>Sets every value and saves once; on any failure the earlier values are put back.</summary>
        public void WriteAtomic(IReadOnlyDictionary<string, object> values)
        {
            var entries = Resolve(values);
            var old = entries.ToDictionary(p => p.Value, p => p.Value.BoxedValue);
            var save = file.SaveOnConfigSet;
            file.SaveOnConfigSet = false;
            try
            {
                foreach (var pair in entries) pair.Value.BoxedValue = values[pair.Key];
                file.Save();
            }
            catch
            {
                foreach (var pair in old) pair.Key.BoxedValue = pair.Value;
                throw;
            }
            finally { file.SaveOnConfigSet = save; }
        }

        void IValidatedConversionTarget.Validate(IReadOnlyDictionary<string, object> values) => Resolve(values);

        Dictionary<string, ConfigEntryBase> Resolve(IReadOnlyDictionary<string, object> values)
        {
            if (values == null) throw new ArgumentNullException(nameof(values));
            var byId = file.Keys.ToDictionary(k => k.Section + "." + k.Key, k => file[k], StringComparer.Ordinal);
            var entries = new Dictionary<string, ConfigEntryBase>(StringComparer.Ordinal);
            foreach (var pair in values)
            {
                if (!byId.TryGetValue(pair.Key, out var entry)) throw new ArgumentException("Unknown option " + pair.Key + ".");
                if (!entry.SettingType.IsInstanceOfType(pair.Value)
                    || entry.Description.AcceptableValues != null && !entry.Description.AcceptableValues.IsValid(pair.Value))
                    throw new ArgumentException("Invalid value for " + pair.Key + ".");
                entries[pair.Key] = entry;
            }
            return entries;
        }
    }

    public static class CyribexConversion
    {
        static readonly List<ConversionRegistration> registered = new();

        /// <summary>The conversions on offer, in registration order.</summary>
        public static IReadOnlyList<ConversionRegistration> Registered => registered.ToArray();

        public static IDisposable Register(ConversionRegistration registration)
        {
            if (registration == null) throw new ArgumentNullException(nameof(registration));
            if (registered.Any(r => r.Id == registration.Id)) throw new InvalidOperationException(registration.Id + " is already registered.");
            registered.Add(registration);
            return new Handle(registration);
        }

        public static ConversionTarget Target(ConfigFile file) => new ConversionTarget(file);

        sealed class Handle : IDisposable
        {
            ConversionRegistration registration;
            internal Handle(ConversionRegistration registration) => this.registration = registration;
            public void Dispose() { if (registration != null) registered.Remove(registration); registration = null; }
        }
    }
}
