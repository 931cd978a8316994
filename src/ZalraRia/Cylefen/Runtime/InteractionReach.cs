using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using ZalraRia.Cylefen.Config;
using ZalraRia.Cylefen.Integration;
using ZalraRia.Cyribex.Crucible;
using HarmonyLib;
using Jotunn.Configs;
using UnityEngine;

namespace ZalraRia.Cylefen.Runtime;

/// <summary>
/// Half again farther than the native reach for the local player; only the
/// distance value read in hover selection changes.
/// </summary>
[HarmonyPatch(typeof(Player), nameof(Player.FindHoverObject))]
internal static class InteractionReach
{
    /// <summary>
    /// A native reach of 5 becomes 7.5.
    /// </summary>
    const float Multiplier = 1.5f;

    /// <summary>Whether the distance read was found and edited.</summary>
    internal static bool Installed { get; private set; }

    /// <summary>Scales the native range for the local player.</summary>
    internal static float Scale(float nativeRange, Player actor)
    {
        // Only the local player's positive, finite range is scaled; the MaxValue guard keeps the
        // product from overflowing to infinity.
        if (!actor || actor != Player.m_localPlayer || !CylefenModules.ProductActive(out _) ||
            nativeRange <= 0f || float.IsNaN(nativeRange) || float.IsInfinity(nativeRange) ||
            nativeRange > float.MaxValue / Multiplier) return nativeRange;
        return nativeRange * Multiplier;
    }

    /// <summary>
    /// Targets only the single instance read of the distance field; every
    /// other instruction is left as it is.
    /// </summary>
    [HarmonyTranspiler]
    internal static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        // Materialised so the single match can be located by index and the call inserted after it.
        var code = instructions.ToList();
        var field = typeof(Player).GetField("m_maxInteractDistance",
            System.Reflection.BindingFlags.Instance |
            System.Reflection.BindingFlags.NonPublic |
            System.Reflection.BindingFlags.Public);
        var matches = code
            .Select((instruction, index) => new { instruction, index })
            .Where(row => Equals(row.instruction.operand, field)).ToList();
        Installed = false;
        // Any change in the field's shape or in how often it is read leaves the method untouched
        // instead of editing the wrong load.
        if (field is null || field.IsStatic || field.FieldType != typeof(float) ||
            matches.Count != 1) return Reject(code);
        var index = matches[0].index;
        // Requires the plain "this.field" pattern outside any exception block, so the inserted
        // player argument is the same instance.
        if (index == 0 || code[index].opcode != OpCodes.Ldfld ||
            code[index - 1].opcode != OpCodes.Ldarg_0 || code[index].blocks.Count > 0)
            return Reject(code);
        // The read stays first; only this already-final scalar is replaced.
        code.InsertRange(index + 1, new[] {
            new CodeInstruction(OpCodes.Ldarg_0),
            new CodeInstruction(OpCodes.Call,
                typeof(InteractionReach).GetMethod(nameof(Scale), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static))
        });
        // Set only after the instructions are actually inserted, so it reports whether the edit
        // took effect.
        Installed = true;
        return code;
    }

    static IEnumerable<CodeInstruction> Reject(List<CodeInstruction> code)
    {
        Debug.LogWarning("Cylefen interaction reach left native: unexpected Player.FindHoverObject distance-read shape.");
        return code;
    }
}
