using System;
using System.Collections.Generic;

namespace ZalraRia.Cylefen.Config
{
    /// <summary>
    /// Per-player resolution of one setting. Locked carries the host's authored text.
    /// </summary>
    public readonly struct PlayerLock
    {
        public PlayerLock(bool locked, string? serverText)
        {
            Locked = locked;
            // An Own result never carries host text, even when some text was passed in.
            ServerText = locked ? serverText : null;
        }

        public bool Locked { get; }
        public string? ServerText { get; }

        public override string ToString() => Locked ? "Locked (" + ServerText + ")" : "Own";
    }

    /// <summary>
    /// Pure precedence for the client-held setting kinds.
    /// </summary>
    public static class PlayerLocks
    {
        /// <summary>
        /// Locked only when the host binds this setting AND the id is locked AND
        /// it has authored text. A clear id or a binds-off flag is fully Own even if a stale
        /// authored value remains.
        /// </summary>
        public static PlayerLock Evaluate(
            string id,
            bool serverBinds,
            LockList list,
            IReadOnlyDictionary<string, string> values)
        {
            if (list == null)
            {
                throw new ArgumentNullException(nameof(list));
            }
            if (values == null)
            {
                throw new ArgumentNullException(nameof(values));
            }
            // The id is trimmed to match Decode's trimmed keys. Case matching depends on the
            // dictionary passed in. Any failed condition gives a fully Own result.
            if (!serverBinds || !list.IsLocked(id) || !values.TryGetValue(id.Trim(), out var authored))
            {
                return new PlayerLock(false, null);
            }
            return new PlayerLock(true, authored);
        }
    }
}
