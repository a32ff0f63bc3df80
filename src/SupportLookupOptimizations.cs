/*
 * Speeds up two lookups in WearNTear through Harmony transpilers. In UpdateSupport, each
 * Enumerable.Contains test of a collider against the piece's own m_colliders array becomes a call
 * to IsOwnCollider, which uses Array.IndexOf while enabled. In GetCOM, the Transform read for
 * position is kept in a local and reused for rotation, so Component.transform is read once instead
 * of twice. Each transpiler checks the exact IL shape and throws on a mismatch, which InstallPatch
 * turns into an unpatch and a warning.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace BlastedSwimmingTarredBugFix;

internal static class SupportLookupOptimizations
{
    /// <summary>
    /// Switches IsOwnCollider between Array.IndexOf and LINQ Contains; Stop does not remove patched
    /// IL, it only routes these calls back to LINQ.
    /// </summary>
    private static bool _enabled;
    /// <summary>
    /// Holds each pair whose patch succeeded, plus any pair whose failed patch could not be
    /// unpatched.
    /// </summary>
    private static readonly List<(MethodBase Original, MethodInfo Prefix)> Installed = new();

    internal static void Install(Harmony harmony)
    {
        // A recorded pair blocks reinstalling even after Stop, until ResetInstallationState clears
        // the list.
        if (_enabled || Installed.Count != 0)
        {
            return;
        }

        _enabled = true;
        // Each patch is attempted on its own, so a failed UpdateSupport rewrite still lets the
        // GetCOM rewrite install.
        InstallPatch(
            harmony,
            "own-collider lookup",
            Required(typeof(WearNTear), "UpdateSupport"),
            nameof(SupportTranspile));
        InstallPatch(
            harmony,
            "support center Transform lookup",
            Required(typeof(WearNTear), "GetCOM"),
            nameof(CenterTranspile));
    }

    internal static void Stop() => _enabled = false;

    internal static void ResetInstallationState()
    {
        Stop();
        Installed.Clear();
    }

    internal static bool IsOwnCollider(IEnumerable<Collider> colliders, Collider candidate)
    {
        // When disabled, or when given a sequence that is not an array, this gives the same result
        // as the unpatched call.
        return _enabled && colliders is Collider[] array
            // Preserve LINQ's Equals-based Contains after replacing its scan loop.
            ? Array.IndexOf(array, candidate) >= 0
            : colliders.Contains(candidate);
    }

    internal static IEnumerable<CodeInstruction> SupportTranspile(
        IEnumerable<CodeInstruction> instructions,
        MethodBase __originalMethod)
    {
        // The local table read below belongs to this exact method, so any other target is rejected
        // before its IL is touched.
        if (__originalMethod.DeclaringType != typeof(WearNTear) ||
            __originalMethod.Name != "UpdateSupport" ||
            __originalMethod.GetParameters().Length != 0)
        {
            throw new InvalidOperationException("Unexpected support lookup target.");
        }

        // LoadsCollider uses this table to turn ldloc slot numbers into local types.
        IList<LocalVariableInfo> locals = __originalMethod.GetMethodBody()?.LocalVariables ??
            throw new InvalidOperationException("Support lookup target has no managed body.");
        // The overload without a comparer, closed over Collider, is the exact method the original
        // IL calls.
        MethodInfo original = typeof(Enumerable)
            .GetMethods()
            .Single(method => method.Name == nameof(Enumerable.Contains) &&
                method.GetParameters().Length == 2)
            .MakeGenericMethod(typeof(Collider));
        MethodInfo replacement = Required(
            typeof(SupportLookupOptimizations),
            nameof(IsOwnCollider),
            typeof(IEnumerable<Collider>),
            typeof(Collider));
        FieldInfo colliders = AccessTools.Field(typeof(WearNTear), "m_colliders");
        if (colliders?.FieldType != typeof(Collider[]))
        {
            throw new MissingFieldException("WearNTear.m_colliders is not a Collider array.");
        }

        List<CodeInstruction> result = Copy(instructions);
        int replaced = 0;
        for (int index = 0; index < result.Count; index++)
        {
            CodeInstruction code = result[index];
            // A matching call must follow ldarg.0, ldfld m_colliders and a Collider local load,
            // that is Contains(this.m_colliders, collider).
            if (!code.Calls(original))
            {
                continue;
            }
            // The stack interface cannot be retyped, so demand the exact own-array pattern.
            if (index < 3 || result[index - 3].opcode != OpCodes.Ldarg_0 ||
                !result[index - 2].LoadsField(colliders) ||
                !LoadsCollider(result[index - 1], locals))
            {
                throw new InvalidOperationException(
                    "Support own-collider check no longer reads this piece's collider array.");
            }

            // Both methods are static and take the same (IEnumerable<Collider>, Collider) and
            // return bool, so the stack stays balanced; editing in place keeps the instruction's
            // labels.
            code.opcode = OpCodes.Call;
            code.operand = replacement;
            replaced++;
        }

        // Only exactly two rewrites are accepted; for example one match throws "found 1", and
        // InstallPatch then skips this optimization.
        return replaced == 2
            ? result
            : throw new InvalidOperationException(
                $"WearNTear.UpdateSupport requires two own-collider checks; found {replaced}.");
    }

    internal static IEnumerable<CodeInstruction> CenterTranspile(
        IEnumerable<CodeInstruction> instructions,
        ILGenerator generator)
    {
        List<CodeInstruction> result = Copy(instructions);
        // Nops are left out of the shape check, so if a Nop sits at index 0, active[0] is 1.
        int[] active = Enumerable.Range(0, result.Count)
            .Where(index => result[index].opcode != OpCodes.Nop)
            .ToArray();
        MethodInfo componentTransform = AccessTools.PropertyGetter(typeof(Component), nameof(Component.transform));
        MethodInfo position = AccessTools.PropertyGetter(typeof(Transform), nameof(Transform.position));
        MethodInfo rotation = AccessTools.PropertyGetter(typeof(Transform), nameof(Transform.rotation));
        FieldInfo offset = AccessTools.Field(typeof(WearNTear), "m_comOffset");
        MethodInfo multiply = Required(
            typeof(Quaternion),
            "op_Multiply",
            typeof(Quaternion),
            typeof(Vector3));
        MethodInfo add = Required(typeof(Vector3), "op_Addition", typeof(Vector3), typeof(Vector3));
        // The expression must be transform.position + transform.rotation * m_comOffset in 11
        // instructions, with no labels or exception blocks that an insertion could shift.
        bool upstreamShapeValidated = active.Length == 11 &&
            offset?.FieldType == typeof(Vector3) &&
            result[active[0]].opcode == OpCodes.Ldarg_0 && result[active[1]].Calls(componentTransform) &&
            result[active[2]].Calls(position) &&
            result[active[3]].opcode == OpCodes.Ldarg_0 && result[active[4]].Calls(componentTransform) &&
            result[active[5]].Calls(rotation) &&
            result[active[6]].opcode == OpCodes.Ldarg_0 && result[active[7]].LoadsField(offset) &&
            result[active[8]].Calls(multiply) && result[active[9]].Calls(add) &&
            result[active[10]].opcode == OpCodes.Ret &&
            result.All(code => code.labels.Count == 0 && code.blocks.Count == 0);
        if (!upstreamShapeValidated)
        {
            throw new InvalidOperationException(
                "WearNTear.GetCOM is no longer the supported position + rotation * offset expression.");
        }

        // The second ldarg.0/get_transform pair becomes a ldloc of this local followed by a Nop,
        // so rotation reads the stored Transform.
        LocalBuilder ownTransform = generator.DeclareLocal(typeof(Transform));
        result[active[3]].opcode = OpCodes.Ldloc;
        result[active[3]].operand = ownTransform;
        result[active[4]].opcode = OpCodes.Nop;
        result[active[4]].operand = null;
        // This insert runs after the edits at active[3] and active[4] because it shifts every
        // later index by two; dup keeps a copy on the stack for get_position while stloc saves the
        // Transform.
        result.InsertRange(active[1] + 1, new[]
        {
            new CodeInstruction(OpCodes.Dup),
            new CodeInstruction(OpCodes.Stloc, ownTransform)
        });
        return result;
    }

    /// <summary>
    /// Cloning each instruction keeps the edits off the instances Harmony passed in.
    /// </summary>
    private static List<CodeInstruction> Copy(IEnumerable<CodeInstruction> input) =>
        input.Select(code => new CodeInstruction(code)).ToList();

    /// <summary>
    /// Maps short and indexed ldloc forms to a slot and checks for a Collider local; for example,
    /// ldloc.s with byte operand 5 checks locals[5].
    /// </summary>
    private static bool LoadsCollider(CodeInstruction code, IList<LocalVariableInfo> locals)
    {
        int index;
        if (code.opcode == OpCodes.Ldloc_0) index = 0;
        else if (code.opcode == OpCodes.Ldloc_1) index = 1;
        else if (code.opcode == OpCodes.Ldloc_2) index = 2;
        else if (code.opcode == OpCodes.Ldloc_3) index = 3;
        else if (code.opcode == OpCodes.Ldloc || code.opcode == OpCodes.Ldloc_S)
        {
            if (code.operand is LocalVariableInfo local)
            {
                // An operand that already carries its local is checked directly, without the slot
                // table.
                return local.LocalType == typeof(Collider);
            }
            index = code.operand switch
            {
                int value => value,
                byte value => value,
                short value => value,
                _ => -1
            };
            if (index < 0)
            {
                return false;
            }
        }
        else
        {
            return false;
        }

        // A slot outside the table returns false instead of throwing.
        return index >= 0 && index < locals.Count && locals[index].LocalType == typeof(Collider);
    }

    /// <summary>
    /// Only methods declared on the type with these exact parameter types are found; a miss throws
    /// MissingMethodException, which aborts Install.
    /// </summary>
    private static MethodInfo Required(Type type, string name, params Type[] arguments) =>
        AccessTools.DeclaredMethod(type, name, arguments) ??
        throw new MissingMethodException(type.FullName, name);

    private static void InstallPatch(Harmony harmony, string feature, MethodBase original, string name)
    {
        // The pair is recorded before patching so that a failed patch can be undone and its record
        // removed.
        MethodInfo patch = AccessTools.DeclaredMethod(typeof(SupportLookupOptimizations), name);
        Installed.Add((original, patch));
        try
        {
            // Priority.Last makes this transpiler run after the others, so it checks their output.
            harmony.Patch(original, transpiler: new HarmonyMethod(patch) { priority = Priority.Last });
            LiquidStuckFixPlugin.Log.LogInfo($"Installed {feature} optimization.");
        }
        catch (Exception ex)
        {
            // If Unpatch throws, Remove is skipped and the pair stays recorded; the skip warning
            // is still logged.
            try
            {
                harmony.Unpatch(original, patch);
                Installed.Remove((original, patch));
            }
            catch (Exception unpatchException)
            {
                LiquidStuckFixPlugin.Log.LogError($"Could not remove a support lookup hook: {unpatchException.Message}");
            }

            LiquidStuckFixPlugin.Log.LogWarning($"Skipped {feature} optimization: {ex.Message}");
        }
    }
}
