/*
 * Builds an ImportPlan from one source mod's config text without changing any setting. Plan parses
 * the text with SourceConfig and forms a "Section.Key" name for each entry. It asks Map for the
 * matching Cylefen setting, then hands the raw value to Convert, which parses it by the setting's
 * type and adds Clamped and Fallback notes to the shared notes list. Unmapped entries become
 * Skipped notes, and a setting seen again later is dropped without a note. FileName gives the
 * config file name for each source.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ZalraRia.Cylefen.Config;
using ZalraRia.Cylefen.Doors;

namespace ZalraRia.Cylefen.Conversion;

// Plans only; unmapped sections and keys are skipped and reported.
public static class SourceImport
{
    /// <summary>
    /// Keys are "Section.Key" exactly as written in the source file; ordinal comparison makes them
    /// case- and space-sensitive, so a section or key spelled differently is reported as skipped.
    /// </summary>
    private static readonly Dictionary<string, CylefenSetting> Bsb = new Dictionary<string, CylefenSetting>(StringComparer.Ordinal)
    {
        { "Server Settings.Use Vanilla Sleep Start", CylefenSettings.Sleep.UseVanillaSleepWindow },
        { "Server Settings.Sleep Start", CylefenSettings.Sleep.SleepStart },
        { "Server Settings.Bonus Multiplier", CylefenSettings.Sleep.BonusMultiplier },
        { "Server Settings.Bonus Increment Scale", CylefenSettings.Sleep.BonusIncrementScale },
        { "Server Settings.Boost Fade (Real Seconds)", CylefenSettings.Sleep.BoostFadeSeconds },
        { "Testing Mode.Enable Testing Mode", CylefenSettings.Sleep.TestingMode },
        { "Testing Mode.Fake Total Players", CylefenSettings.Sleep.FakeTotalPlayers },
        { "Testing Mode.Simulate Players In Bed", CylefenSettings.Sleep.SimulatePlayersInBed },
        { "Station Timers.Protect Cooking Timers", CylefenSettings.Stations.ProtectCookingTimers },
        { "Station Timers.Protect Smelter Timers", CylefenSettings.Stations.ProtectSmelterTimers },
        { "Station Timers.Protect Crop Timers", CylefenSettings.Stations.ProtectCropTimers },
        { "Station Timers.Protect Mead Timers", CylefenSettings.Stations.ProtectMeadTimers },
        { "Station Timers.Protect Pickable Timers", CylefenSettings.Stations.ProtectPickableTimers },
        { "Ocean & Boat Physics.Decouple Water Wave Speed", CylefenSettings.Ocean.DecoupleWaterWaveSpeed },
        { "Ocean & Boat Physics.Calm Ocean During Sleep", CylefenSettings.Ocean.CalmOceanDuringSleep },
        { "Ocean & Boat Physics.Ocean Calm Multiplier", CylefenSettings.Ocean.OceanCalmMultiplier },
        { "Ocean & Boat Physics.Prevent Boat Sleep Impact Damage", CylefenSettings.Ocean.PreventBoatSleepImpactDamage },
        { "Ocean & Boat Physics.Suppress Boat Impact Screen Shake", CylefenSettings.Ocean.SuppressBoatImpactScreenShake },
    };

    private static readonly Dictionary<string, CylefenSetting> Taf = new Dictionary<string, CylefenSetting>(StringComparer.Ordinal)
    {
        { "2- General.Environment Affects Torch", CylefenSettings.Torches.EnvironmentAffectsTorch },
        { "2- General.Cold Biome Affects Torch", CylefenSettings.Torches.ColdBiomeAffectsTorch },
        { "2- General.Burn Rate", CylefenSettings.Torches.BurnRate },
    };

    /// <summary>
    /// Throws ArgumentException for a value outside the three named sources, such as an integer
    /// cast to ImportSource.
    /// </summary>
    public static string FileName(ImportSource source)
    {
        switch (source)
        {
            case ImportSource.BetterSleepBruh: return "sleepmodder.mods.BetterSleepBruh.cfg";
            case ImportSource.TorchesAreFires: return "torchmodder.TorchesAreFires.cfg";
            case ImportSource.DoorOpenerBruh: return "sleepmodder.mods.dooropenerbruh.cfg";
            default: throw new ArgumentException("Unknown source.", nameof(source));
        }
    }

    public static ImportPlan Plan(ImportSource source, string text)
    {
        var values = new List<ImportValue>();
        var notes = new List<ImportNote>();

        foreach (SourceEntry entry in SourceConfig.Parse(text))
        {
            string from = entry.Section + "." + entry.Key;
            CylefenSetting target = Map(source, entry);
            if (target == null)
            {
                notes.Add(new ImportNote(ImportNoteKind.Skipped, from, SkipReason(source, entry)));
                continue;
            }

            // Compares by setting id, so a key repeated later in the file keeps the value from its
            // first occurrence.
            if (values.Any(v => v.SettingId == target.Id))
            {
                continue; // a duplicate key; the first occurrence wins
            }

            values.Add(new ImportValue(target.Id, Convert(target, entry.Value, from, notes), from));
        }

        return new ImportPlan(source, values, notes);
    }

    private static string SkipReason(ImportSource source, SourceEntry entry)
    {
        return "not imported";
    }

    /// <summary>
    /// Returns null for any entry with no target, which Plan turns into a Skipped note.
    /// </summary>
    private static CylefenSetting Map(ImportSource source, SourceEntry entry)
    {
        string key = entry.Section + "." + entry.Key;
        switch (source)
        {
            case ImportSource.BetterSleepBruh:
                return Bsb.TryGetValue(key, out CylefenSetting b) ? b : null;
            case ImportSource.TorchesAreFires:
                return Taf.TryGetValue(key, out CylefenSetting t) ? t : null;
            // The global toggle is matched first. Any other entry needs a DoorKind whose Section
            // equals the entry's section, and then one of the four per-kind keys, so "Open
            // Distance" under an unknown section is skipped.
            case ImportSource.DoorOpenerBruh:
                if (key == "Local Settings.Enable Auto Door")
                {
                    return CylefenSettings.Doors.EnableAutoDoor;
                }
                DoorKind kind = DoorKinds.All.FirstOrDefault(k => k.Section == entry.Section);
                if (kind == null)
                {
                    return null;
                }
                DoorKindSettings settings = CylefenSettings.Door(kind);
                switch (entry.Key)
                {
                    case "Automation Mechanic": return settings.Mechanic;
                    case "Open Distance": return settings.OpenDistance;
                    case "Close Distance": return settings.CloseDistance;
                    case "Check for Key": return settings.CheckForKey;
                    default: return null;
                }
            default:
                return null;
        }
    }

    private static object Convert(CylefenSetting target, string text, string from, List<ImportNote> notes)
    {
        // Substitutes the setting's default for a value that cannot be read, and puts that default
        // in the note so the report shows what will be applied.
        object Fallback(string why)
        {
            notes.Add(new ImportNote(ImportNoteKind.Fallback, from, why + "; Cylefen default " + ImportPlan.Format(target.DefaultValue)));
            return target.DefaultValue;
        }

        // Passes a parsed value through the setting's NormalizeBoxed and adds a Clamped note only
        // when the result differs by boxed Equals, so a value that normalization leaves unchanged
        // adds no note.
        object Checked(object value)
        {
            object normalized = target.NormalizeBoxed(value);
            if (!Equals(normalized, value))
            {
                notes.Add(new ImportNote(ImportNoteKind.Clamped, from, ImportPlan.Format(value) + " clamped to " + ImportPlan.Format(normalized)));
            }

            return normalized;
        }

        // Booleans accept true/false and On/Off in any letter case; anything else, including "1",
        // "yes" or an empty value, falls back to the default.
        if (target is CylefenSetting<bool>)
        {
            if (string.Equals(text, "true", StringComparison.OrdinalIgnoreCase)
                || string.Equals(text, "On", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (string.Equals(text, "false", StringComparison.OrdinalIgnoreCase)
                || string.Equals(text, "Off", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return Fallback("unreadable \"" + text + "\"");
        }

        if (target is CylefenSetting<float>)
        {
            // Parsing uses the invariant culture with NumberStyles.Float, which allows no
            // thousands separator, so "1,5" is unreadable. NaN and infinity are rejected so they
            // never reach normalization.
            if (!float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float value)
                || float.IsNaN(value) || float.IsInfinity(value))
            {
                return Fallback("unreadable \"" + text + "\"");
            }

            return Checked(value);
        }

        if (target is CylefenSetting<int>)
        {
            // Integer parsing rejects decimals, so "3.0" or "3.5" fall back to the default rather
            // than being rounded.
            if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value))
            {
                return Fallback("unreadable \"" + text + "\"");
            }

            return Checked(value);
        }

        if (target is CylefenSetting<AutomationMechanic>)
        {
            // Mechanic values are matched by enum name and returned without passing through
            // Checked.
            if (!DoorRules.TryParseMechanic(text, out AutomationMechanic mechanic))
            {
                return Fallback("unknown mechanic \"" + text + "\"");
            }

            return mechanic;
        }

        return Fallback("unsupported type");
    }
}
