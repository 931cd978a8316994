using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ZalraRia.Cylefen.Beds
{
    /// <summary>
    /// The known bed points of one character: their stored text, matching and ordering. Pure.
    /// </summary>
    public static class BedPoints
    {
        /// <summary>Points closer than this are one bed.</summary>
        public const double SameMetres = 0.5;

        /// <summary>Points as <c>x,y,z</c> joined by <c>;</c>, in invariant round-trip form.</summary>
        public static string Encode(IEnumerable<BedPoint> points)
            => string.Join(";", points.Select(p => F(p.X) + "," + F(p.Y) + "," + F(p.Z)));

        /// <summary>Unreadable, non-finite and repeated points are dropped.</summary>
        public static List<BedPoint> Decode(string text)
        {
            var points = new List<BedPoint>();
            foreach (var raw in (text ?? "").Split(';'))
            {
                var parts = raw.Split(',');
                if (parts.Length != 3 || !P(parts[0], out var x) || !P(parts[1], out var y) || !P(parts[2], out var z)) continue;
                var point = new BedPoint(x, y, z);
                if (Finite(point) && !Contains(points, point)) points.Add(point);
            }
            return points;
        }

        public static bool Finite(BedPoint p) => Finite(p.X) && Finite(p.Y) && Finite(p.Z);

        public static bool Same(BedPoint a, BedPoint b)
        {
            double x = a.X - b.X, y = a.Y - b.Y, z = a.Z - b.Z;
            return x * x + y * y + z * z <= SameMetres * SameMetres;
        }

        public static bool Contains(IEnumerable<BedPoint> points, BedPoint point) => points.Any(p => Same(p, point));

        /// <summary>Distance on the map, which ignores height.</summary>
        public static double MapDistance(BedPoint a, BedPoint b)
        {
            double x = a.X - b.X, z = a.Z - b.Z;
            return Math.Sqrt(x * x + z * z);
        }

        /// <summary>Nearest first; equal distances keep their order.</summary>
        public static void SortByDistance(List<BedPoint> points, BedPoint origin)
        {
            var sorted = points.OrderBy(p => MapDistance(p, origin)).ToList();
            points.Clear();
            points.AddRange(sorted);
        }

        private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
        private static string F(float value) => value.ToString("R", CultureInfo.InvariantCulture);
        private static bool P(string text, out float value)
            => float.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }
}
