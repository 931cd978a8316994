/*
 * Follows the plugin through its lifecycle via PluginHost. Awake alone registers the plugin and
 * writes its config; frames apply the Harmony patches and publish the sleep capability; destroying
 * the plugin's object withdraws both. A second test uses reflection to check that every patch
 * method declared in the assembly is applied, and that the log reports nothing rejected.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Xunit;
using ZalraRia.Cylefen.Runtime;
using ZalraRia.Cyribex.Contracts;
using CruciblePlugin = ZalraRia.Cyribex.Crucible.Plugin;
using Reading = System.Func<System.Tuple<bool, int, int, int, double, bool, float>>;

namespace Cylefen.Tests;

public class LifeCycleTests
{
    /// <summary>
    /// Lists every prefix, postfix, transpiler and finalizer owned by the plugin's Harmony id,
    /// across all patched methods, as DeclaringType.Method strings that match the reflection list
    /// at 117.
    /// </summary>
    static string[] Applied() => Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
        .SelectMany(i => i.Prefixes.Concat(i.Postfixes).Concat(i.Transpilers).Concat(i.Finalizers))
        .Where(p => p.owner == Plugin.Guid).Select(p => p.PatchMethod.DeclaringType.FullName + "." + p.PatchMethod.Name).ToArray();

    /// <summary>
    /// True only while the sleep capability resolves at the contract version with the Reading
    /// delegate type.
    /// </summary>
    static bool Offered() => CruciblePlugin.Services.Capabilities.TryResolve("meadworks.cylefen.sleep", CylefenSleepContract.ContractVersion, out Reading _);

    [Fact]
    public void AwakeRegistersAndBinds_StartPatches_UpdateTicks_OnDestroyUnpatches()
    {
        // start: false skips the first frame, so Awake has run but Start has not.
        using var host = new PluginHost(start: false).World();
        Assert.True(Plugin.Ready);
        Assert.Contains("Locked Player Settings", File.ReadAllText(host.Plugin.Config.ConfigFilePath));
        // No patches exist until frames run.
        Assert.Empty(Applied());

        host.Frame(60);
        Assert.NotEmpty(Applied());
        Assert.True(CruciblePlugin.Services.Capabilities.TryResolve("meadworks.cylefen.sleep", CylefenSleepContract.ContractVersion, out Reading read));
        Assert.Equal((true, 1), (read().Item1, read().Item2));

        // The checks right after Destroy show that teardown takes effect without another frame.
        UnityEngine.Object.Destroy(host.Plugin.gameObject);
        Assert.False(Plugin.Ready);
        Assert.Empty(Applied());
        Assert.False(Offered());
    }

    [Fact]
    public void PatchAllAppliesEveryPatchMethodOfEveryPatchClass()
    {
        using var host = new PluginHost();
        var kinds = new[] { typeof(HarmonyPrefix), typeof(HarmonyPostfix), typeof(HarmonyTranspiler), typeof(HarmonyFinalizer) };
        // Gathers the static methods declared on each [HarmonyPatch] class that carry a patch
        // attribute or use one of Harmony's conventional patch names; any method PatchAll missed
        // then remains after the Except at 122.
        var expected = typeof(Plugin).Assembly.GetTypes().Where(t => t.IsDefined(typeof(HarmonyPatch), false))
            .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                .Where(m => kinds.Any(k => m.IsDefined(k)) || new[] { "Prefix", "Postfix", "Transpiler", "Finalizer" }.Contains(m.Name))
                .Select(m => t.FullName + "." + m.Name)).ToArray();
        // The floor of 40 keeps the check from passing on an empty query; the failure message
        // shows the real count.
        Assert.True(expected.Length > 40, expected.Length.ToString());
        Assert.Empty(expected.Except(Applied()));
        // host.Log has captured Console output since construction, so a rejection during loading
        // would show up here.
        Assert.DoesNotContain("rejected", host.Log.ToString());
    }
}
