/*
 * Persists entries from one BepInEx configuration file. It copies the current file into a uniquely
 * named temporary file, writes the entries' values there through a separate ConfigFile, then swaps
 * that file over the real one. Each value's serialised form is compared after binding and again
 * after save and reload. The swap is refused if the real file changed on disk after it was first
 * read. Any failure throws, and an unpublished temporary file is deleted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;

namespace ZalraRia.Cylefen.Runtime;

internal static class PresetPersistence {
  internal static void Save(IReadOnlyList<ConfigEntryBase> entries) {
    if (entries == null) throw new ArgumentNullException(nameof(entries));
    if (entries.Count == 0) throw new ArgumentException("A preset save needs at least one entry.", nameof(entries));
    var owner = entries[0]?.ConfigFile;
    if (owner == null) throw new ArgumentException("A preset entry is missing.", nameof(entries));
    var seen = new HashSet<ConfigEntryBase>();
    var values = new List<(ConfigEntryBase Entry, object Boxed, string Serialized)>();
    foreach (var entry in entries) {
      // Each entry must be non-null, belong to the first entry's file, appear only once, and still
      // be the entry that file holds for its definition. A repeated entry or one from another file
      // is rejected before anything touches disk.
      if (entry is null || !ReferenceEquals(entry.ConfigFile, owner) ||
          !seen.Add(entry) || !owner.ContainsKey(entry.Definition) ||
          !ReferenceEquals(owner[entry.Definition], entry))
        throw new ArgumentException("Preset entries must be distinct current entries from one configuration file.", nameof(entries));
      values.Add((entry, entry.BoxedValue,
        TomlTypeConverter.ConvertToString(entry.BoxedValue, entry.SettingType)));
    }

    var destination = Path.GetFullPath(owner.ConfigFilePath);
    var temporary = destination + ".preset-" + Guid.NewGuid().ToString("N") + ".tmp";
    // Snapshot of the destination before the edit, where null means the file did not exist.
    var original = File.Exists(destination) ? File.ReadAllBytes(destination) : null;
    var created = false;
    try {
      Directory.CreateDirectory(Path.GetDirectoryName(destination));
      // CreateNew fails if the name already exists, so this never overwrites an existing file.
      using (var stream = new FileStream(temporary, FileMode.CreateNew,
               FileAccess.Write, FileShare.None)) {
        created = true;
        if (original != null) stream.Write(original, 0, original.Length);
      }

      var document = new ConfigFile(temporary, false) { SaveOnConfigSet = false };
      // Picks the public generic Bind overload that takes a ConfigDefinition first, so each entry
      // can be bound with a setting type known only at run time.
      var bind = typeof(ConfigFile).GetMethods(BindingFlags.Instance | BindingFlags.Public)
        .Single(method => method.Name == "Bind" && method.IsGenericMethodDefinition &&
          method.GetParameters().Length == 3 &&
          method.GetParameters()[0].ParameterType == typeof(ConfigDefinition));
      var readbacks = new List<(ConfigEntryBase Entry, string Serialized)>();
      foreach (var change in values) {
        var source = change.Entry;
        var candidate = (ConfigEntryBase)bind
          .MakeGenericMethod(source.SettingType)
          .Invoke(document, new[] { source.Definition, source.DefaultValue, source.Description });
        candidate.BoxedValue = change.Boxed;
        if (TomlTypeConverter.ConvertToString(candidate.BoxedValue, candidate.SettingType)
            != change.Serialized) throw new IOException("The configuration serializer changed a preset value.");
        readbacks.Add((candidate, change.Serialized));
      }

      document.Save();
      using (var stream = new FileStream(temporary, FileMode.Open, FileAccess.Write,
               FileShare.None)) stream.Flush(true);
      // Reloading reads the saved file back into the bound entries, so the comparison below checks
      // what was written rather than what was assigned.
      document.Reload();
      foreach (var readback in readbacks)
        if (TomlTypeConverter.ConvertToString(readback.Entry.BoxedValue,
            readback.Entry.SettingType) != readback.Serialized)
          throw new IOException("A saved preset value failed readback.");

      var serialized = File.ReadAllBytes(temporary);
      // Publishing is refused if the destination appeared, vanished or changed its bytes since the
      // snapshot, so that changes made meanwhile are not overwritten.
      if (original == null ? File.Exists(destination) :
        !File.Exists(destination) || !original.SequenceEqual(File.ReadAllBytes(destination)))
        throw new IOException("The configuration changed on disk during the preset edit.");
      if (original == null) File.Move(temporary, destination);
      else File.Replace(temporary, destination, null);
      // The temporary file has been moved into place, so the finally block must not delete it.
      created = false;
      // Final check that the published file holds exactly the bytes that passed readback.
      if (!serialized.SequenceEqual(File.ReadAllBytes(destination)))
        throw new IOException("The published preset configuration failed readback.");
    } finally {
      if (created && File.Exists(temporary)) File.Delete(temporary);
    }
  }
}
