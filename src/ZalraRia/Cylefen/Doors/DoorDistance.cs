using System;
using System.Collections.Generic;
using System.Linq;
using ZalraRia.Cylefen.Config;

namespace ZalraRia.Cylefen.Doors;

public readonly struct Vec3
{
    public Vec3(double x, double y, double z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public double X { get; }
    public double Y { get; }
    public double Z { get; }
}

/// <summary>An axis-aligned box given by its two corners.</summary>
public readonly struct Box
{
    public Box(Vec3 min, Vec3 max)
    {
        Min = min;
        Max = max;
    }

    public Vec3 Min { get; }
    public Vec3 Max { get; }
}

public static class DoorDistances
{
    /// <summary>A close distance below the open distance is raised to it.</summary>
    public static (float, float) Normalize(float open, float close) => (open, Math.Max(open, close));
}

public static class DoorDistance
{
    /// <summary>
    /// Distance from the point to the nearest box, zero inside one; with no boxes, the distance to
    /// the door's own position.
    /// </summary>
    public static double ToPlayer(Vec3 door, IEnumerable<Box> boxes, Vec3 point)
    {
        double best = double.PositiveInfinity;
        foreach (Box box in boxes ?? Enumerable.Empty<Box>())
        {
            double dx = Outside(point.X, box.Min.X, box.Max.X);
            double dy = Outside(point.Y, box.Min.Y, box.Max.Y);
            double dz = Outside(point.Z, box.Min.Z, box.Max.Z);
            best = Math.Min(best, Math.Sqrt(dx * dx + dy * dy + dz * dz));
        }
        if (!double.IsPositiveInfinity(best)) return best;
        double x = point.X - door.X, y = point.Y - door.Y, z = point.Z - door.Z;
        return Math.Sqrt(x * x + y * y + z * z);
    }

    private static double Outside(double value, double min, double max)
        => value < min ? min - value : value > max ? value - max : 0.0;
}

/// <summary>
/// The one-time move of Open/Close Distance values that still hold the earlier default to the
/// halved default.
/// </summary>
public static class DoorDistanceDefaults
{
    public sealed class Saved
    {
        public Saved(string id, float value, float previousDefault, float newDefault)
        {
            Id = id;
            Value = value;
            PreviousDefault = previousDefault;
            NewDefault = newDefault;
        }

        public string Id { get; }
        public float Value { get; }
        public float PreviousDefault { get; }
        public float NewDefault { get; }
    }

    /// <summary>Every kind's open and close distance as saved, read through <paramref name="read"/>.</summary>
    public static IReadOnlyList<Saved> Entries(Func<string, float> read)
    {
        var entries = new List<Saved>();
        foreach (DoorKind kind in DoorKinds.All)
        {
            DoorKindSettings settings = CylefenSettings.Door(kind);
            entries.Add(new Saved(settings.OpenDistance.Id, read(settings.OpenDistance.Id),
                kind.PreviousOpenDistance, kind.DefaultOpenDistance));
            entries.Add(new Saved(settings.CloseDistance.Id, read(settings.CloseDistance.Id),
                kind.PreviousCloseDistance, kind.DefaultCloseDistance));
        }
        return entries;
    }

    /// <summary>The values to move: none once version 1 has run, else those still at the earlier default.</summary>
    public static List<Saved> Plan(int version, IEnumerable<Saved> entries)
    {
        if (version >= 1) return new List<Saved>();
        return entries.Where(e => e.Value == e.PreviousDefault && e.Value != e.NewDefault).ToList();
    }
}
