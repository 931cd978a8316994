using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Cylefen.Config;

// The members are the keys of the CyriBex Default preset.
public sealed class CylefenPresetGroup
{
    private readonly IReadOnlyDictionary<SettingsPreset, IReadOnlyDictionary<CylefenSetting, object>> choices;

    internal CylefenPresetGroup(CylefenSetting<SettingsPreset> selector,
        IReadOnlyDictionary<SettingsPreset, IReadOnlyDictionary<CylefenSetting, object>> choices)
    {
        Selector = selector;
        this.choices = choices;
        // Assumes choices has a CyriBexDefault entry; construction throws KeyNotFoundException
        // otherwise.
        Members = choices[SettingsPreset.CyriBexDefault].Keys.ToArray();
    }

    public CylefenSetting<SettingsPreset> Selector { get; }
    public IReadOnlyList<CylefenSetting> Members { get; }

    public IReadOnlyDictionary<CylefenSetting, object> Values(SettingsPreset preset)
    {
        // An unknown preset yields an empty map, which Reconcile treats as Custom.
        return choices.TryGetValue(preset, out IReadOnlyDictionary<CylefenSetting, object> values)
            ? values
            : new Dictionary<CylefenSetting, object>();
    }

    // A saved preset stays only while every one of its members still holds the preset's value;
    // otherwise the selector falls back to Custom.
    public SettingsPreset Reconcile(SettingsPreset saved, Func<CylefenSetting, object> read)
    {
        if (saved == SettingsPreset.Custom
            || Values(saved).Count == 0
            || !Values(saved).All(p => object.Equals(p.Value, read(p.Key))))
        {
            return SettingsPreset.Custom;
        }
        return saved;
    }
}

// Tracks edits since the last Clear; a selection applies only when the selector alone changed.
public sealed class PresetEdits
{
    private bool selectorChanged;
    private bool memberChanged;

    /// <summary>
    /// Pass true for a selector edit, false for a member edit; flags accumulate until Clear.
    /// </summary>
    public void Observe(bool selector)
    {
        if (selector)
        {
            selectorChanged = true;
        }
        else
        {
            memberChanged = true;
        }
    }

    public bool Pending { get { return selectorChanged || memberChanged; } }

    /// <summary>
    /// If a member was also edited in the same batch, the selection is not applied, so member edits
    /// are not overwritten.
    /// </summary>
    public bool ApplySelection { get { return selectorChanged && !memberChanged; } }

    public void Clear()
    {
        selectorChanged = memberChanged = false;
    }
}
