using System;
using System.Collections.Generic;

namespace ZalraRia.Cylefen.Sleep
{
    /// <summary>When beds can be used: from the sleep start through the night to morning.</summary>
    public static class SleepWindow
    {
        public const float Morning = 0.25f;

        /// <summary>A running skip holds the window open until it ends.</summary>
        public static bool IsOpen(float fraction, float sleepStart, bool timeSkipping, bool anyTime)
            => anyTime || timeSkipping || fraction >= sleepStart || fraction < Morning;

        /// <summary>Open, and the wake-up cooldown over where there is a wake-up time.</summary>
        public static bool CanSleep(bool open, double now, double? wakeup, float cooldown)
            => open && (!wakeup.HasValue || now > wakeup.Value + cooldown);
    }

    /// <summary>What the authority does in place of the game's sleeping update.</summary>
    public static class SleepSkip
    {
        public static SkipAction Decide(bool active, bool authority, bool sleeping, bool skipping,
            bool windowOpen, bool allInBed)
        {
            if (!active) return SkipAction.Vanilla;
            if (!authority) return SkipAction.None;
            // A skip that has run out ends the sleep; a new one starts only with everyone in bed
            // inside the window.
            if (sleeping) return skipping ? SkipAction.None : SkipAction.StopSkip;
            return !skipping && windowOpen && allInBed ? SkipAction.StartSkip : SkipAction.None;
        }
    }

    /// <summary>Lets each sender trigger a recount at most once per interval.</summary>
    public sealed class RecountThrottle
    {
        public const double IntervalSeconds = 0.5;
        private const int MaxSenders = 256;
        private readonly Dictionary<string, double> last = new Dictionary<string, double>(StringComparer.Ordinal);

        public bool Admit(string sender, bool changed, double now)
        {
            if (!changed || sender == null) return false;
            if (last.TryGetValue(sender, out var at) && now >= at && now - at < IntervalSeconds) return false;
            if (last.Count >= MaxSenders) last.Clear();
            last[sender] = now;
            return true;
        }

        public void Reset() => last.Clear();
    }

    /// <summary>Forces a publish every few passes while the window is open.</summary>
    public sealed class Heartbeat
    {
        public const int Passes = 10;
        private int count;

        public bool Tick(bool open)
        {
            if (!open)
            {
                count = 0;
                return false;
            }
            if (++count < Passes) return false;
            count = 0;
            return true;
        }

        public void Reset() => count = 0;
    }

    /// <summary>Turns window samples into edges; a close after a skip was seen is a skip's close.</summary>
    public sealed class WindowEdges
    {
        private bool open;
        private bool skipped;

        public WindowEdge Update(bool windowOpen, bool skipping)
        {
            var was = open;
            open = windowOpen;
            if (windowOpen)
            {
                if (!was) skipped = false;
                skipped |= skipping;
                return was ? WindowEdge.None : WindowEdge.Opened;
            }
            if (!was) return WindowEdge.None;
            var edge = skipped || skipping ? WindowEdge.ClosedDuringSkip : WindowEdge.ClosedWake;
            skipped = false;
            return edge;
        }

        public void Reset() => open = skipped = false;
    }

    /// <summary>Lets a state through when forced or when it differs from the last one let through.</summary>
    public sealed class PublishGate
    {
        private SleepState? last;

        public bool ShouldPublish(SleepState state, bool force)
        {
            if (!force && last.HasValue && last.Value.Equals(state)) return false;
            last = state;
            return true;
        }

        public void Reset() => last = null;
    }
}
