/*
 * Rewrites LiquidVolume.OnDestroy so its one RaycastHit buffer disposal and one RaycastCommand
 * buffer disposal call static wrappers that dispose only arrays that are still allocated. The
 * transpiler throws when it cannot find exactly one call of each kind, which makes the installer
 * roll back.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using TMPro;
using Unity.Collections;
using UnityEngine;

namespace BlastedSwimmingTarredBugFix;

/// <summary>
/// Releases liquid raycast buffers held by a destroyed fluid volume instead of letting Unity's leak checker finalize them.
/// </summary>
internal static class LiquidVolumeLifetime
{
    /// <summary>
    /// Takes the array by ref so it matches the struct address that the replaced instance call
    /// already left on the stack; unallocated or already released arrays are skipped.
    /// </summary>
    internal static void DisposeRaycastHits(ref NativeArray<RaycastHit> array)
    {
        if (array.IsCreated)
        {
            array.Dispose();
        }
    }

    internal static void DisposeRaycastCommands(ref NativeArray<RaycastCommand> array)
    {
        if (array.IsCreated)
        {
            array.Dispose();
        }
    }

    /// <summary>
    /// Redirects Valheim's single disposal call for each buffer type through these guarded wrappers.
    /// </summary>
    internal static IEnumerable<CodeInstruction> ReplaceDisposals(IEnumerable<CodeInstruction> instructions)
    {
        // Copied to a list so calls can be found by index and edited in place.
        List<CodeInstruction> codes = new List<CodeInstruction>(instructions);
        MethodInfo hitDisposal = AccessTools.Method(typeof(NativeArray<RaycastHit>), nameof(NativeArray<RaycastHit>.Dispose), Type.EmptyTypes);
        MethodInfo commandDisposal = AccessTools.Method(typeof(NativeArray<RaycastCommand>), nameof(NativeArray<RaycastCommand>.Dispose), Type.EmptyTypes);
        MethodInfo safeHitDisposal = AccessTools.Method(typeof(LiquidVolumeLifetime), nameof(DisposeRaycastHits));
        MethodInfo safeCommandDisposal = AccessTools.Method(typeof(LiquidVolumeLifetime), nameof(DisposeRaycastCommands));

        if (hitDisposal is null || commandDisposal is null || safeHitDisposal is null || safeCommandDisposal is null)
        {
            throw new MissingMethodException("LiquidVolume disposal patch could not find its required NativeArray members.");
        }

        List<int> hitDisposalIndices = FindCallIndices(codes, hitDisposal);
        List<int> commandDisposalIndices = FindCallIndices(codes, commandDisposal);
        // Zero or several matches mean the method body changed shape, so the patch refuses to
        // guess.
        if (hitDisposalIndices.Count != 1 || commandDisposalIndices.Count != 1)
        {
            throw new InvalidOperationException($"LiquidVolume disposal patch expected one disposal call for each NativeArray type but found {hitDisposalIndices.Count} RaycastHit and {commandDisposalIndices.Count} RaycastCommand calls.");
        }

        // Forced to Call because the wrappers are static; the operand swap keeps the same stack
        // arguments.
        codes[hitDisposalIndices[0]].opcode = OpCodes.Call;
        codes[hitDisposalIndices[0]].operand = safeHitDisposal;
        codes[commandDisposalIndices[0]].opcode = OpCodes.Call;
        codes[commandDisposalIndices[0]].operand = safeCommandDisposal;

        return codes;
    }

    /// <summary>
    /// Calls matches call and callvirt instructions whose operand is this method.
    /// </summary>
    private static List<int> FindCallIndices(List<CodeInstruction> codes, MethodInfo method)
    {
        List<int> indices = new List<int>();
        for (int index = 0; index < codes.Count; index++)
        {
            if (codes[index].Calls(method))
            {
                indices.Add(index);
            }
        }

        return indices;
    }
}
