using System;
using System.Collections.Generic;

namespace ZalraRia.Cylefen.Torches
{
    // Deciding whether a torch adds comfort comes in two halves: what the torch is, and whether it
    // is burning. Only the first half is here, and it is pure.

    /// <summary>
    ///     Which placed pieces and which held items count as a torch for comfort.
    /// </summary>
    public static class FireComfort
    {
        // The default torch pieces, plus fire_pit, the vanilla fire pit, which counts alongside them.
        private static readonly HashSet<string> placed = new HashSet<string>(FirePieceList.Parse(
            FirePieceList.Default + ",fire_pit"), StringComparer.Ordinal);

        /// <summary>
        /// A null name is never a torch; the set is ordinal, so names match case-sensitively.
        /// </summary>
        public static bool Placed(string prefab) => prefab != null && placed.Contains(prefab);

        // Only the torch item itself counts when held.
        public static bool Held(string prefab) => prefab == "Torch";
    }

    /// <summary>
    ///     The default list of placed torch pieces, and the parsing of a comma-separated list of
    ///     piece names.
    /// </summary>
    public static class FirePieceList
    {
        public const string Default =
            "piece_groundtorch,piece_groundtorch_wood,piece_groundtorch_green,piece_groundtorch_blue,piece_walltorch";

        /// <summary>
        /// Splits on commas, trims each part, drops empty parts and keeps the first of each
        /// duplicate in its original order. Null reads as empty. Example: " a, ,b,a" gives [a, b].
        /// </summary>
        public static IReadOnlyList<string> Parse(string text)
        {
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var names = new List<string>();
            foreach (var part in (text ?? "").Split(','))
            {
                var name = part.Trim();
                if (name.Length > 0 && seen.Add(name)) names.Add(name);
            }
            return names;
        }

        /// <summary>
        /// Rewrites a list in canonical form; normalizing twice gives the same text as normalizing
        /// once.
        /// </summary>
        public static string Normalize(string text) => string.Join(",", Parse(text));

        /// <summary>
        ///     The names that are not known prefabs, for the log line that tells a player why their
        ///     torch is not adding warmth. Takes the lookup as a function so the prefab store stays out
        ///     of this assembly.
        /// </summary>
        public static IReadOnlyList<string> Unknown(IEnumerable<string> names, Func<string, bool> known)
        {
            if (names == null) throw new ArgumentNullException(nameof(names));
            if (known == null) throw new ArgumentNullException(nameof(known));
            // Each unknown name is listed once, in its first order, whatever the number of
            // repeats.
            return System.Linq.Enumerable.ToList(
                System.Linq.Enumerable.Distinct(System.Linq.Enumerable.Where(names, n => !known(n)), StringComparer.Ordinal));
        }
    }
}
