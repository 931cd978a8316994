using System.Collections.Generic;
using System.Linq;
using ZalraRia.Cylefen.Beds;
using ZalraRia.Cylefen.Config;
using UnityEngine;

namespace ZalraRia.Cylefen.Runtime;

/// <summary>
/// Temporary yellow bed pins on the map: the learned owned beds while the setting is on, and the death-choice
/// candidates while a choice is open. They are never saved, and the native bound-bed pin is left to the game.
/// </summary>
internal static class OwnedBedPins
{
    private static readonly List<Minimap.PinData> pins = new();
    private static readonly Color Yellow = new(1f, 0.9f, 0.2f, 1f);
    private static Minimap owner;
    private static float nextTick;

    internal static IEnumerable<Minimap.PinData> Drawn => pins.ToArray();

    private static bool Shown => OwnedBedRespawn.Active && Plugin.Settings != null && Plugin.Settings.Get(CylefenSettings.Sleep.OwnedBedMapPins);

    private static List<BedPoint> Wanted(Minimap map)
    {
        var wanted = Shown ? OwnedBedRespawn.Known() : new List<BedPoint>();
        if (OwnedBedChoice.Active && OwnedBedChoice.Map == map)
            foreach (var bed in OwnedBedChoice.Beds) if (!BedPoints.Contains(wanted, bed)) wanted.Add(bed);
        // The bound bed already has the game's own pin.
        var bound = map.m_spawnPointPin;
        if (bound != null) wanted.RemoveAll(b => BedPoints.Same(b, Point(bound.m_pos)));
        return wanted;
    }

    private static BedPoint Point(Vector3 v) => new(v.x, v.y, v.z);

    internal static void Refresh(Minimap map)
    {
        if (!map) return;
        if (owner != map) Clear();
        owner = map;
        var wanted = Wanted(map);
        foreach (var pin in pins.ToArray())
        {
            if (BedPoints.Contains(wanted, Point(pin.m_pos))) continue;
            map.RemovePin(pin);
            pins.Remove(pin);
        }
        foreach (var bed in wanted)
            if (!pins.Any(p => BedPoints.Same(Point(p.m_pos), bed)))
                pins.Add(map.AddPin(new Vector3(bed.X, bed.Y, bed.Z), Minimap.PinType.Bed, "", false, false));
    }

    internal static void Tint(Minimap map)
    {
        if (map != owner) return;
        foreach (var pin in pins) if (pin.m_iconElement) pin.m_iconElement.color = Yellow;
    }

    /// <summary>Rechecks once a second, so a bed learned or lost shows without waiting for a map event.</summary>
    internal static void Tick()
    {
        if (Time.unscaledTime < nextTick) return;
        nextTick = Time.unscaledTime + 1f;
        if (Minimap.instance) Refresh(Minimap.instance);
        else Clear();
    }

    internal static void Clear()
    {
        if (owner) foreach (var pin in pins) owner.RemovePin(pin);
        pins.Clear();
        owner = null;
        nextTick = 0f;
    }
}
