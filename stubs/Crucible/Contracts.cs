// Stand-in for the maker's shared contract of Cylefen's sleep capability, which consumers read by tuple position.
using System;

namespace ZalraRia.Cyribex.Contracts
{
    public sealed class CylefenSleepState
    {
        public CylefenSleepState(bool windowOpen, int players, int sleeping, int required, double extraRate,
            bool skipRunning, float skipProgress)
        {
            WindowOpen = windowOpen; Players = players; Sleeping = sleeping; Required = required;
            ExtraRate = extraRate; SkipRunning = skipRunning; SkipProgress = skipProgress;
        }
        public bool WindowOpen { get; }
        public int Players { get; }
        public int Sleeping { get; }
        public int Required { get; }
        public double ExtraRate { get; }
        public bool SkipRunning { get; }
        public float SkipProgress { get; }
    }

    public static class CylefenSleepContract
    {
        public static readonly Version ContractVersion = new Version(1, 0);

        public static Tuple<bool, int, int, int, double, bool, float> Pack(CylefenSleepState state)
            => Tuple.Create(state.WindowOpen, state.Players, state.Sleeping, state.Required, state.ExtraRate,
                state.SkipRunning, state.SkipProgress);
    }
}
