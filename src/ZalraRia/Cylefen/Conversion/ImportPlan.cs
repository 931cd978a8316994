/*
 * Describes the outcome of converting a source mod's config. ImportValue carries a target setting
 * id, its converted value and the "Section.Key" it came from. ImportNote records a skip, clamp or
 * fallback for one entry. ImportPlan bundles both lists with the source, so the platform can apply
 * the values and Report can print them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ZalraRia.Cylefen.Conversion;

public enum ImportSource
{
    BetterSleepBruh,
    TorchesAreFires,
    DoorOpenerBruh,
}

public enum ImportNoteKind
{
    Skipped,
    Clamped,
    Fallback,
}

public sealed class ImportValue
{
    internal ImportValue(string settingId, object value, string source)
    {
        SettingId = settingId;
        Value = value;
        Source = source;
    }

    public string SettingId { get; }
    public object Value { get; }
    public string Source { get; }
}

public sealed class ImportNote
{
    internal ImportNote(ImportNoteKind kind, string source, string text)
    {
        Kind = kind;
        Source = source;
        Text = text;
    }

    public ImportNoteKind Kind { get; }
    public string Source { get; }
    public string Text { get; }

    public override string ToString()
    {
        return Kind + " " + Source + ": " + Text;
    }
}

// Plan decides; the platform applies Values, and Report describes them.
public sealed class ImportPlan
{
    internal ImportPlan(ImportSource source, IReadOnlyList<ImportValue> values, IReadOnlyList<ImportNote> notes)
    {
        Source = source;
        // Copying into fresh arrays detaches the plan from the planner's lists, so later additions
        // to those lists cannot change Values or Notes.
        Values = Array.AsReadOnly(values.ToArray());
        Notes = Array.AsReadOnly(notes.ToArray());
    }

    public ImportSource Source { get; }
    public IReadOnlyList<ImportValue> Values { get; }
    public IReadOnlyList<ImportNote> Notes { get; }

    // Values in source order, then notes in source order. Floats use round-trip invariant
    // formatting; bools use true or false.
    public string Report()
    {
        return string.Join("\n", new[] { "Source: " + Source }
            .Concat(Values.Select(v => "Set " + v.SettingId + " = " + Format(v.Value) + " (from " + v.Source + ")"))
            .Concat(Notes.Select(n => n.ToString())));
    }

    /// <summary>
    /// Produces a culture-independent string: 0.5f gives "0.5" even where a comma is the decimal
    /// separator, true gives "true", and other values such as an int go through Convert.ToString
    /// with the invariant culture.
    /// </summary>
    internal static string Format(object value)
    {
        switch (value)
        {
            case float f:
                return f.ToString("R", CultureInfo.InvariantCulture);
            case bool b:
                return b ? "true" : "false";
            default:
                return Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
        }
    }
}
