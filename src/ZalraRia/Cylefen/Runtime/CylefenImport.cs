/*
 * Offers each import source as a conversion that reads that source's config file into a plan and
 * then writes the plan's values into this plugin's config. The constructor registers one
 * conversion per ImportSource value, and its availability check, preview and apply callbacks all
 * run through this class. Preview hashes the source file and the target config and stores those
 * hashes, with the session state, in a Snapshot tied to the returned plan object. Apply looks up
 * that snapshot and validates every value. Inside an amend batch it then rechecks everything,
 * backs up, and writes the values together with the source's name in a hidden marker entry, after
 * which the source is no longer offered.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using ZalraRia.Cylefen.Config;
using ZalraRia.Cylefen.Conversion;
using ZalraRia.Cylefen.Integration;
using ZalraRia.Cyribex.Crucible;

namespace ZalraRia.Cylefen.Runtime;

public sealed class CylefenImport : IDisposable
{
    private readonly BepInEx.Configuration.ConfigFile config;
    private readonly CylefenConfig settings;
    private readonly CyribexLog log;
    /// <summary>
    /// Hidden comma-separated list of source names already imported. An empty value means none,
    /// because "".Split(',') yields one empty item that matches no source name.
    /// </summary>
    private readonly BepInEx.Configuration.ConfigEntry<string> marker;
    /// <summary>
    /// Set once by Dispose. It also makes every availability check false and makes Preview and
    /// Admission throw.
    /// </summary>
    private bool disposed;
    /// <summary>
    /// State captured at preview time that Admission compares against before writing. Consumed is
    /// set after a local write, so the same preview cannot pass Admission again.
    /// </summary>
    private sealed class Snapshot
    {
        internal long Generation;
        internal SessionRole Role;
        internal bool Consumed;
        internal string SourceHash = "";
        internal string TargetHash = "";
    }

    private readonly List<IDisposable> registrations = new();
    /// <summary>
    /// Keyed by plan object identity and held weakly. Only plans returned by this instance's
    /// Preview can be applied, and plans that nobody keeps are collected together with their
    /// snapshots.
    /// </summary>
    private readonly System.Runtime.CompilerServices.ConditionalWeakTable<ImportPlan, Snapshot> previews = new();

    public CylefenImport(BepInEx.Configuration.ConfigFile config, CylefenConfig settings, CyribexLog log)
    {
        this.config = config;
        this.settings = settings;
        this.log = log;
        marker = CyribexConfig.BindHidden(config, "Import", "Imported Sources", "", "Managed by Cylefen.");
        // ModuleStepAside.Sources is indexed by the enum's numeric value, so its order must follow
        // ImportSource.
        foreach (ImportSource source in Enum.GetValues(typeof(ImportSource)))
        {
            // Copy of the loop value that the lambdas below close over, so each registration works
            // with its own source.
            var captured = source;
            registrations.Add(CyribexConversion.Register(new ConversionRegistration(
                "cylefen." + captured.ToString().ToLowerInvariant(), "com.cyribex.cylefen",
                ModuleStepAside.Sources[(int)captured].Guid,
                captured.ToString(),
                () => !disposed && File.Exists(SourcePath(captured)) && !Imported(captured),
                () => Preview(captured),
                (document, resolutions, backup) => Apply(document as ImportPlan
                    ?? throw new ArgumentException("Wrong Cylefen import preview."), backup))));
        }
    }

    private static string SourcePath(ImportSource source) => Path.Combine(BepInEx.Paths.ConfigPath, SourceImport.FileName(source));

    private bool Imported(ImportSource source) => marker.Value.Split(',').Contains(source.ToString());

    public ImportPlan Preview(ImportSource source)
    {
        if (disposed || Imported(source))
        {
            throw new InvalidOperationException("Source is unavailable or already imported.");
        }
        // Session and target state are taken before the source is read, so Admission catches a
        // later change to either one.
        var snapshot = new Snapshot { Generation = ZalraRia.Cyribex.Crucible.Plugin.Session.Generation, Role = ZalraRia.Cyribex.Crucible.Plugin.Session.Role, TargetHash = TargetHash() };
        var text = Read(SourcePath(source), out snapshot.SourceHash);
        var plan = SourceImport.Plan(source, text);
        previews.Add(plan, snapshot);
        // The readable report goes to Cyribex/cylefen/import-<source>.txt under the config folder
        // and is overwritten by each preview of that source.
        var report = Path.Combine(BepInEx.Paths.ConfigPath, "Cyribex", "cylefen", $"import-{source.ToString().ToLowerInvariant()}.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(report)!);
        File.WriteAllText(report, plan.Report());
        log.Info($"Import preview for {source}: {plan.Values.Count} values, {plan.Notes.Count} notes ({report}).");
        return plan;
    }

    private static string Hash(byte[] bytes)
    {
        using var sha = SHA256.Create();
        // Gives uppercase hex pairs joined by hyphens. The result is only compared or fed into
        // another hash, never parsed back.
        return BitConverter.ToString(sha.ComputeHash(bytes));
    }

    private static string Read(string path, out string hash)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Length is checked before copying, so a larger file is rejected without being read.
        // 1048576 bytes is 1 MiB.
        if (stream.Length > 1048576)
        {
            throw new InvalidDataException("Import source exceeds 1 MiB.");
        }
        using var mem = new MemoryStream();
        stream.CopyTo(mem);
        var bytes = mem.ToArray();
        // The hash covers the raw bytes, so a different encoding or byte order mark counts as a
        // source change even when the decoded text is equal.
        hash = Hash(bytes);
        // Decodes as UTF-8 unless a byte order mark names another encoding.
        using var reader = new StreamReader(new MemoryStream(bytes), System.Text.Encoding.UTF8, true);
        return reader.ReadToEnd();
    }

    private string TargetHash()
    {
        // The on-disk bytes catch edits saved elsewhere, and the serialized in-memory entries
        // below catch unsaved changes. A missing file contributes the word missing instead of a
        // hash.
        var first = File.Exists(config.ConfigFilePath) ? Hash(File.ReadAllBytes(config.ConfigFilePath)) : "missing";
        // Ordinal sorting by section and then key makes the hash independent of the order in which
        // config.Keys enumerates.
        var lines = config.Keys.OrderBy(k => k.Section, StringComparer.Ordinal).ThenBy(k => k.Key, StringComparer.Ordinal)
            .Select(k => k.Section + "." + k.Key + "=" + BepInEx.Configuration.TomlTypeConverter.ConvertToString(config[k].BoxedValue, config[k].SettingType));
        return Hash(System.Text.Encoding.UTF8.GetBytes(first + "\n" + string.Join("\n", lines)));
    }

    /// <summary>
    /// Runs once before validation and again inside the amend batch just before writing, so changes
    /// made in between are still caught. Any mismatch throws, and the plan must be previewed again.
    /// </summary>
    private void Admission(ImportPlan plan, Snapshot snapshot)
    {
        var now = ZalraRia.Cyribex.Crucible.Plugin.Session;
        if (disposed || snapshot.Consumed || !ZalraRia.Cyribex.Crucible.Plugin.IsReady || Imported(plan.Source) || now.Role == SessionRole.RemoteClient
            || now.Role != snapshot.Role || now.Generation != snapshot.Generation || snapshot.TargetHash != TargetHash())
        {
            throw new InvalidOperationException("Import source, target or session changed, or this is a remote client; preview on the authority again.");
        }

        // Re-reads and rehashes the whole source file. Only the hash is kept; the text is
        // discarded.
        Read(SourcePath(plan.Source), out var hash);
        if (hash != snapshot.SourceHash)
        {
            throw new InvalidOperationException("Source changed; preview again.");
        }
    }

    /// <summary>
    /// Called for every value before validation and again inside the write callback, so a setting
    /// that becomes locked in between blocks the write.
    /// </summary>
    private BepInEx.Configuration.ConfigEntryBase Editable(CylefenSetting setting)
    {
        var entry = settings.Entry(setting);
        // Only Cylefen-owned entries that are allowed, unlocked and need no server amendment may be
        // written.
        if (!CyribexConfig.TryGetMetadata(entry, out var meta) || meta.ProductId != "com.cyribex.cylefen"
            || !meta.Decision.Allowed || meta.Decision.RequiresServerAmendment || settings.IsLocked(setting))
        {
            throw new InvalidOperationException("Import blocked: " + setting.Key);
        }

        return entry;
    }

    /// <summary>
    /// Invoked through the conversion registration, which passes resolutions that this method never
    /// receives.
    /// </summary>
    private object Apply(ImportPlan plan, bool backup)
    {
        if (!backup)
        {
            throw new InvalidOperationException("Cylefen import requires a backup.");
        }
        // A plan not produced by this instance's Preview, or one already collected, has no
        // snapshot here.
        if (!previews.TryGetValue(plan, out var snapshot))
        {
            throw new ArgumentException("Wrong or expired Cylefen import preview.");
        }
        Admission(plan, snapshot);
        // values.Add throws on a repeated setting id, so a plan that names one setting twice fails
        // before anything is written.
        var values = new Dictionary<string, object>(StringComparer.Ordinal);
        var entries = new List<BepInEx.Configuration.ConfigEntryBase>();
        foreach (var value in plan.Values)
        {
            var setting = CylefenSettings.Find(value.SettingId) ?? throw new ArgumentException("Unknown Cylefen import setting.");
            var entry = Editable(setting);
            // Type and acceptable-value checks run for all values before any write, so one bad
            // value aborts the whole import with nothing written.
            if (!entry.SettingType.IsInstanceOfType(value.Value)
                || entry.Description.AcceptableValues != null && !entry.Description.AcceptableValues.IsValid(value.Value))
            {
                throw new ArgumentException("Invalid Cylefen import value: " + setting.Key);
            }
            values.Add(setting.Id, value.Value);
            entries.Add(entry);
        }

        // The source is recorded as imported in the same written batch.
        if (entries.Count == 0)
        {
            // An empty plan writes nothing and leaves the source unmarked, so the availability
            // check still offers it afterwards.
            return CylefenText.Format("import_done", 0, plan.Source.ToString());
        }
        // Taken before the marker is appended, so the reported count covers imported settings
        // only.
        var count = entries.Count;
        // Example: a stored marker of "A," splits into A and an empty part. The empty part is
        // dropped, source B is appended and duplicates are removed, which gives "A,B".
        values.Add(marker.Definition.Section + "."
            + marker.Definition.Key,
            string.Join(",", marker.Value.Split(',').Where(p => p.Length > 0).Append(plan.Source.ToString()).Distinct()));
        entries.Add(marker);
        var target = CyribexConversion.Target(config);
        ((IValidatedConversionTarget)target).Validate(values);
        var savedLocally = false;
        ConfigAmendResult result;
        try
        {
            result = CyribexConfig.AmendBatch("com.cyribex.cylefen", entries, () =>
            {
                // Rechecked inside the batch because the earlier checks ran before the amend
                // began.
                Admission(plan, snapshot);
                foreach (var value in plan.Values)
                {
                    Editable(CylefenSettings.Find(value.SettingId));
                }
                target.Backup();
                target.WriteAtomic(values);
                // Set only after WriteAtomic returns. An exception thrown before this passes
                // through unchanged, while one thrown after it is rethrown as the IOException
                // below.
                savedLocally = true;
                // Marks the preview as used, so any later Admission for this plan throws.
                snapshot.Consumed = true;
            }, "Cylefen import");
        }
        catch (Exception e) when (savedLocally)
        {
            throw new IOException("Cylefen import was saved locally, but synchronization did not complete. Review synchronization before continuing; do not retry this preview.", e);
        }
        if (!result.Applied)
        {
            throw new InvalidOperationException("Cylefen import was refused before writing.");
        }
        var answer = CylefenText.Format("import_done", count, plan.Source.ToString());
        log.Info(answer);
        return answer;
    }

    /// <summary>
    /// Later calls return at once. The first call disposes every conversion registration and clears
    /// the list.
    /// </summary>
    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        disposed = true;
        foreach (var registration in registrations)
        {
            registration.Dispose();
        }

        registrations.Clear();
    }
}
