/*
 * Unit-tests the pure rules behind sleep and settings: the partial-sleep extra rate, the boost
 * step toward morning, skip progress, the locked-values string codec and preset groups. No
 * PluginHost is created, so these tests need no world or plugin.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;
using ZalraRia.Cylefen.Config;
using ZalraRia.Cylefen.Sleep;

namespace Cylefen.Tests;

public class RuleTests
{
    [Theory] // players, sleeping, extra rate with the default 0.6 x 20
    [InlineData(5, 2, 6.0)]
    [InlineData(5, 5, 0.0)]
    [InlineData(1, 1, 0.0)]
    [InlineData(3, 0, 0.0)]
    public void PartialBoostRate(int players, int sleeping, double rate)
    {
        // The rows fit 0.6 × sleeping/(players − 1) × 20, so 5 players with 2 asleep give 0.6 ×
        // 2/4 × 20 = 6. Everyone asleep, or nobody, gives 0, and the false flag gives 0 in every
        // row.
        Assert.Equal(rate, SleepRate.ExtraRate(new SleepCounts(players, sleeping), BoostSettings.Default, true), 6);
        Assert.Equal(0.0, SleepRate.ExtraRate(new SleepCounts(players, sleeping), BoostSettings.Default, false));
    }

    [Fact]
    public void BoostStepFadesAndNeverPassesMorning()
    {
        // Far from morning at 1000, the full rate of 12 is applied.
        Assert.Equal(12.0, SleepBoost.Step(0, 1, 12, 1000, 3).Applied, 6);
        var fading = SleepBoost.Step(980, 1, 12, 1000, 3); // 20 s left of a 39 s fade span
        Assert.Equal(12.0 * 20 / 39, fading.Applied, 6);
        // With no fade, adding 12 from 999.5 would overshoot, so the step stops at 1000 and
        // reports only 0.5 applied.
        var last = SleepBoost.Step(999.5, 1, 12, 1000, 0);
        Assert.Equal((1000.0, 0.5), (last.NewTime, last.Applied));
        // At morning itself, nothing advances.
        Assert.False(SleepBoost.Step(1000, 1, 12, 1000, 3).Advanced);
    }

    [Fact]
    public void SkipProgressLatchesStartAndTarget()
    {
        var skip = new SkipProgressTracker();
        // The first update latches start 100 and target 200, so the next call ignores its target
        // of 400 and reads (150 − 100)/(200 − 100) = 0.5. Passing false resets progress to 0.
        Assert.Equal(0f, skip.Update(true, 100, 200));
        Assert.Equal(0.5f, skip.Update(true, 150, 400));
        Assert.Equal(0f, skip.Update(false, 160, 200));
        // A span whose start equals its end reads as complete.
        Assert.Equal(1f, SleepReading.ProgressBetween(5, 5, 6));
    }

    [Fact]
    public void LockedValuesRoundTripEscapesAndSkipBrokenEntries()
    {
        // The values hold ;, =, and \, one key holds =, and one value is empty, so the round trip
        // proves Encode escapes them all.
        var values = new Dictionary<string, string> { ["Doors.Toggle Key"] = @"a;b=c\d", ["x=y"] = "", ["Hud.Show"] = "true" };
        Assert.Equal(values, LockedValues.Decode(LockedValues.Encode(values)));
        // Only a=1 survives; each other malformed entry is dropped without spoiling the rest.
        var decoded = LockedValues.Decode(@"a=1;broken;b=2=3; A =4;c=5\");
        Assert.Equal(new Dictionary<string, string> { ["a"] = "1" }, decoded);
    }

    [Fact]
    public void EveryPresetHoldsValidDistinctValuesThatReconcileToItself()
    {
        foreach (var group in CylefenPresets.All)
        {
            var presets = new[] { SettingsPreset.CyriBexDefault, SettingsPreset.Vanilla, SettingsPreset.Relaxed };
            foreach (var preset in presets)
            {
                var values = group.Values(preset);
                Assert.Equal(group.Members.OrderBy(m => m.Id), values.Keys.OrderBy(m => m.Id));
                Assert.All(values, p => Assert.Equal(p.Value, p.Key.NormalizeBoxed(p.Value)));
                // Reconciling a preset's own values returns that preset, and against every other
                // preset returns Custom, so no two presets share the same value set.
                Assert.Equal(preset, group.Reconcile(preset, s => values[s]));
                Assert.All(presets.Where(other => other != preset), other => Assert.Equal(SettingsPreset.Custom, group.Reconcile(other, s => values[s])));
            }
        }
        // In each lockable group, locking the selector's id also locks each lockable member.
        Assert.All(CylefenPresets.All.Where(g => g.Selector.Lockable), g => Assert.True(g.Members.Where(m => m.Lockable).All(m => LockList.Parse(g.Selector.Id).IsLocked(m.Id))));
    }
}
