/*
 * Registers a Solstice product that publishes a seasons-facts string, and checks how its dawn
 * value reshapes the day fraction, the sleep window and the morning time. Turning on
 * UseVanillaSleepWindow brings back the game's own mapping. The lambda reads the local facts
 * variable, so the dawn can change between readings.
 */
using System;
using Xunit;
using ZalraRia.Cylefen.Config;
using ZalraRia.Cyribex.Crucible;
using CruciblePlugin = ZalraRia.Cyribex.Crucible.Plugin;
using Plugin = ZalraRia.Cylefen.Runtime.Plugin;

namespace Cylefen.Tests;

public class SeasonTests
{
    [Fact]
    public void SeasonFactsLengthenAndShortenNights_OnlyWhileTheSeasonsModuleIsOn()
    {
        using var host = new PluginHost().World();
        var facts = "dawn=0.25";
        using var solstice = CruciblePlugin.Services.Register(new ProductMetadata("com.cyribex.solstice", "Solstice",
            new Version(1, 0), new Version(1, 0), new Version(1, 0), MultiplayerPolicy.Optional, "Hearth"));
        solstice.AddCapability<Func<string>>("cyribex.seasons.facts", new Version(1, 0), () => facts);
        float FractionAt(double seconds) { host.Frame(15); host.ZNet.SetNetTime(seconds); return host.Env.GetDayFraction(); }

        // Raw 0.2 of the day: the game's dawn (0.15) is past, the season's (0.25) is not.
        Assert.Equal(0.2f, FractionAt(240), 3);
        Assert.True(EnvMan.CanSleep());
        Assert.Equal(1500.0, host.Env.GetMorningStartSec(1));

        facts = "dawn=0.05";
        // 120 s is raw 0.1 of a 1200 s day. That is 0.05 past the season's dawn, and the offset
        // over 0.9 is scaled into half a day starting at 0.25.
        Assert.Equal(0.25f + 0.05f / 0.9f * 0.5f, FractionAt(120), 3);
        Assert.False(EnvMan.CanSleep());

        Plugin.Settings.Entry(CylefenSettings.Sleep.UseVanillaSleepWindow).BoxedValue = true;
        // The game's dawn of 0.15 applies again: raw 0.1 is two thirds of the night and reads as
        // 2/3 of 0.25.
        Assert.Equal(0.1f / 0.15f * 0.25f, FractionAt(120), 3);
        Assert.Equal(1380.0, host.Env.GetMorningStartSec(1));
    }
}
