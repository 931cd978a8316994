/*
 * Builds and checks the byte payloads of the two sleep commands, each starting with the version
 * byte. Bed-changed notices and state requests are either the version byte alone or the version
 * followed by a 1 flag, and both are checked by VersionOnly. The state frame holds the version, a
 * flag byte, two little-endian int32 counts and two doubles, and may carry three more doubles for
 * station totals; its length tells the two forms apart. EncodeState and TryDecodeState both run
 * Validate, so a state that fails encoding by throwing would fail decoding by returning false with
 * the same message.
 */
using System;
using System.Buffers.Binary;

namespace ZalraRia.Cylefen.Sleep
{
    public static class SleepCommands
    {
        // The names and ids of the two sleep commands: the bed-changed notice and the state.
        public const string BedChangedName = "cylefen.sleep.bedChanged";
        public const string StateName = "cylefen.sleep.state";
        public const string BedChangedId = "cyribex.cylefen.sleep.bed_changed";
        public const string StateId = "cyribex.cylefen.sleep.state";

        // The protocol version, the first byte of every payload.
        public const byte Version = 2;

        /// <summary>
        ///     Decode bound for the player count.
        /// </summary>
        public const int MaxPlayers = 1024;

        /// <summary>
        ///     Ceiling for a decoded extra rate.
        /// </summary>
        public const double MaxExtraRate = 30.0;
        /// <summary>
        /// Each state flag is one bit of payload[1]: window open is 1, boosting is 2 and full skip
        /// is 4. KnownFlags is therefore 7, and decoding rejects any byte with another bit set.
        /// </summary>
        private const int FlagWindowOpen = 1 << 0;
        private const int FlagBoosting = 1 << 1;
        private const int FlagFullSkip = 1 << 2;
        private const int KnownFlags = FlagWindowOpen | FlagBoosting | FlagFullSkip;

        /// <summary>The 26-byte v2 state frame: the 18-byte v1 layout plus the boost total.</summary>
        public const int StateLength = 10 + 2 * sizeof(double);

        /// <summary>
        ///     The 50-byte v2 state frame's length: the 26-byte core plus three doubles, the
        ///     per-station boost breakdown. Written only when the state carries station totals.
        /// </summary>
        public const int StationStateLength = StateLength + 3 * sizeof(double);

        public static byte[] EncodeBedChanged() => EncodeBedChanged(false);

        /// <summary>
        ///     The notice with its totals flag; the plain notice is the version byte alone.
        /// </summary>
        public static byte[] EncodeBedChanged(bool stationTotals)
            => stationTotals ? new byte[] { Version, 1 } : new byte[] { Version };

        // Version-only validation, plus the optional totals flag.
        public static bool TryDecodeBedChanged(byte[] payload, out string error) => VersionOnly(payload, out error);

        public static byte[] EncodeStateRequest() => EncodeStateRequest(false);

        /// <summary>
        /// This has the same shape as the bed-changed notice: {Version} by default, or {Version, 1}
        /// when station totals are asked for.
        /// </summary>
        public static byte[] EncodeStateRequest(bool stationTotals)
            => stationTotals ? new byte[] { Version, 1 } : new byte[] { Version };

        public static bool TryDecodeStateRequest(byte[] payload, out string error) => VersionOnly(payload, out error);

        public static byte[] EncodeState(SleepState state)
        {
            // Validation runs before anything is written, so an out-of-range state throws an
            // ArgumentException instead of producing a frame.
            var error = Validate(state);
            if (error != null) throw new ArgumentException("Invalid sleep state: " + error, nameof(state));

            // The frame is 26 bytes, or 50 when station totals are present. Byte 0 is the version
            // and byte 1 the flags; bytes 2–5 hold players, 6–9 sleeping, 10–17 the rate, 18–25
            // the boost total, and 26–49 the three station doubles.
            var payload = new byte[state.StationTotals.HasValue ? StationStateLength : StateLength];
            payload[0] = Version;
            // For example, an open window while boosting, without a full skip, gives 1 | 2 = 3.
            payload[1] = (byte)((state.WindowOpen ? FlagWindowOpen : 0) | (state.Boosting ? FlagBoosting : 0) |
                                (state.FullSkip ? FlagFullSkip : 0));
            BinaryPrimitives.WriteInt32LittleEndian(payload.AsSpan(2, 4), state.Players);
            BinaryPrimitives.WriteInt32LittleEndian(payload.AsSpan(6, 4), state.Sleeping);
            // Raw IEEE bits for both doubles.
            BinaryPrimitives.WriteInt64LittleEndian(payload.AsSpan(10, 8),
                BitConverter.DoubleToInt64Bits(state.ExtraRate));
            BinaryPrimitives.WriteInt64LittleEndian(payload.AsSpan(18, 8),
                BitConverter.DoubleToInt64Bits(state.BoostTotal));
            if (state.StationTotals is { } s)
            {
                BinaryPrimitives.WriteInt64LittleEndian(payload.AsSpan(StateLength, 8),
                    BitConverter.DoubleToInt64Bits(s.Mead));
                // The offsets 34 and 42 continue from StateLength (26) in steps of 8, and the
                // decoder reads the same fixed offsets, so changing StateLength means changing
                // these as well.
                BinaryPrimitives.WriteInt64LittleEndian(payload.AsSpan(34, 8),
                    BitConverter.DoubleToInt64Bits(s.Crops));
                BinaryPrimitives.WriteInt64LittleEndian(payload.AsSpan(42, 8),
                    BitConverter.DoubleToInt64Bits(s.Pickables));
            }

            return payload;
        }

        public static bool TryDecodeState(byte[] payload, out SleepState state, out string error)
        {
            state = default;
            if (payload == null || payload.Length == 0)
            {
                error = "empty payload";
                return false;
            }

            if (payload[0] != Version)
            {
                error = "unknown version " + payload[0];
                return false;
            }

            // Only the two known lengths are accepted. This check runs before any field is read,
            // so every fixed-offset span below stays inside the array.
            if (payload.Length != StateLength && payload.Length != StationStateLength)
            {
                error = "expected " + StateLength + " bytes, got " + payload.Length;
                return false;
            }

            var flags = payload[1];
            // An unknown bit, for example a flag byte of 8, fails the decode even when the length
            // and version are correct.
            if ((flags & ~KnownFlags) != 0)
            {
                error = "unknown flags";
                return false;
            }

            var players = BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(2, 4));
            var sleeping = BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(6, 4));
            // Raw bits can decode to NaN, an infinity or a negative value; Validate rejects all of
            // these below.
            var extraRate = BitConverter.Int64BitsToDouble(BinaryPrimitives.ReadInt64LittleEndian(payload.AsSpan(10, 8)));
            var boostTotal = BitConverter.Int64BitsToDouble(BinaryPrimitives.ReadInt64LittleEndian(payload.AsSpan(18, 8)));
            // The station breakdown exists only on a 50-byte frame; a 26-byte frame decodes with
            // null station totals.
            StationBoostTotals? station = payload.Length != StationStateLength
                ? null
                : new StationBoostTotals(
                    BitConverter.Int64BitsToDouble(BinaryPrimitives.ReadInt64LittleEndian(payload.AsSpan(StateLength, 8))),
                    BitConverter.Int64BitsToDouble(BinaryPrimitives.ReadInt64LittleEndian(payload.AsSpan(34, 8))),
                    BitConverter.Int64BitsToDouble(BinaryPrimitives.ReadInt64LittleEndian(payload.AsSpan(42, 8))));
            // Boosting is taken from its flag bit rather than derived from the rate, so Validate
            // has to check that the two agree.
            var decoded = new SleepState((flags & FlagWindowOpen) != 0, players, sleeping,
                extraRate, (flags & FlagBoosting) != 0, (flags & FlagFullSkip) != 0, boostTotal, station);
            error = Validate(decoded);
            // On failure, state keeps the default value set at the start of the method.
            if (error != null) return false;

            state = decoded;
            return true;
        }

        /// <summary>
        /// Returns null when the state is valid, otherwise the message for the first rule it
        /// breaks, in the order written.
        /// </summary>
        private static string Validate(SleepState s)
        {
            if (s.Players < 0 || s.Players > MaxPlayers) return "players out of range";
            if (s.Sleeping < 0 || s.Sleeping > s.Players) return "sleeping out of range";
            if (double.IsNaN(s.ExtraRate) || double.IsInfinity(s.ExtraRate) || s.ExtraRate < 0 ||
                s.ExtraRate > MaxExtraRate)
                return "extra rate out of range";
            // For example, a rate of 0 with the boosting flag set fails, and so does a rate of 1.5
            // without the flag.
            if (s.Boosting != s.ExtraRate > 0) return "boosting must match a positive extra rate";
            if (double.IsNaN(s.BoostTotal) || double.IsInfinity(s.BoostTotal) || s.BoostTotal < 0 ||
                s.BoostTotal > StationTimers.MaxTotal)
                return "boost total out of range";
            // Each station value must lie between 0 and the boost total. NaN fails, and because
            // the total is finite, both infinities fall outside the bounds.
            if (s.StationTotals is { } st)
                if (!ValidStation(st.Mead, s.BoostTotal) || !ValidStation(st.Crops, s.BoostTotal) ||
                    !ValidStation(st.Pickables, s.BoostTotal))
                    return "station boost total out of range";
            return null;
        }

        private static bool ValidStation(double value, double total)
            => !double.IsNaN(value) && value >= 0 && value <= total;

        // Requests grow by the optional station-totals flag without a layout change, so a
        // one-byte payload and a two-byte payload carrying flag 1 are the two known.
        private static bool VersionOnly(byte[] payload, out string error)
        {
            if (payload == null || payload.Length == 0)
            {
                error = "empty payload";
                return false;
            }

            if (payload[0] != Version)
            {
                error = "unknown version " + payload[0];
                return false;
            }

            // For example, {Version} and {Version, 1} pass, while {Version, 0} or any payload of
            // three or more bytes fails.
            if (payload.Length != 1 && !(payload.Length == 2 && payload[1] == 1))
            {
                error = "unexpected data after the version";
                return false;
            }

            // A pass does not say whether the totals flag was present; callers that need it read
            // payload[1] themselves.
            error = null;
            return true;
        }
    }
}
