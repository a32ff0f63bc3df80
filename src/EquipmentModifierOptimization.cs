/*
 * Replaces eight reflective float reads in Player.UpdateModifiers with calls that can use cached
 * typed field accessors. Install adds Transpile as a last-priority transpiler. Transpile checks
 * the target and calls TryRewrite, which matches one fixed IL pattern per equipment slot and
 * points each FieldInfo.GetValue call at ReadFloat. ReadFloat keeps a bounded cache of FieldRef
 * delegates keyed by FieldInfo identity. It falls back to plain reflection when the optimization
 * is stopped or a field does not qualify.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;

namespace BlastedSwimmingTarredBugFix;

internal static class EquipmentModifierOptimization
{
    private static bool _enabled;
    private static readonly FieldIdentity FieldComparer = new();
    private const int MaxReaders = 128;
    private static readonly Dictionary<FieldInfo, AccessTools.FieldRef<ItemDrop.ItemData.SharedData, float>> Readers = new(FieldComparer);

    internal static void Install(Harmony harmony)
    {
        if (_enabled) return;
        MethodInfo original = null;
        var patch = AccessTools.DeclaredMethod(typeof(EquipmentModifierOptimization), nameof(Transpile));
        try
        {
            original = AccessTools.DeclaredMethod(typeof(Player), "UpdateModifiers", Type.EmptyTypes) ?? throw new MissingMethodException("Player.UpdateModifiers");
            var existing = Harmony.GetPatchInfo(original);
            // Stop leaves the transpiler applied, so a later Install finds it here and only
            // re-enables the reads instead of patching a second time.
            bool alreadyPatched = existing?.Transpilers.Any(p => p.PatchMethod == patch) == true;
            if (!alreadyPatched)
                harmony.Patch(original, transpiler: new HarmonyMethod(patch) { priority = Priority.Last });
            _enabled = true;
            LiquidStuckFixPlugin.Log.LogInfo("Installed equipment modifier float reads.");
        }
        catch (Exception ex)
        {
            // Clears the flag and cache, then removes this transpiler if it was registered before
            // the failure.
            Stop();
            if (original != null)
            {
                try { harmony.Unpatch(original, patch); }
                catch (Exception rollback) { LiquidStuckFixPlugin.Log.LogError($"Could not roll back equipment modifier reads: {rollback.Message}"); }
            }
            LiquidStuckFixPlugin.Log.LogWarning($"Equipment modifier reads skipped: {ex.Message}");
        }
    }

    /// <summary>
    /// The rewritten IL stays in place after Stop, and ReadFloat then takes the reflection path on
    /// every call.
    /// </summary>
    internal static void Stop()
    {
        _enabled = false;
        Readers.Clear();
    }

    /// <summary>
    /// Takes the same two stack values that GetValue received (the field and the m_shared object)
    /// and returns the float that unbox.any used to produce.
    /// </summary>
    internal static float ReadFloat(FieldInfo field, object target)
    {
        if (_enabled && target is ItemDrop.ItemData.SharedData shared && field != null)
        {
            if (!Readers.TryGetValue(field, out var typed))
            {
                AccessTools.FieldRef<ItemDrop.ItemData.SharedData, float> createdReader = null;
                // Only CLR fields are cached as AccessTools.FieldRef instances;
                // proxies and custom FieldInfo implementations retain normal invocation.
                bool clrField = field.GetType().Assembly == typeof(FieldInfo).Assembly;
                bool nativeField = clrField && !field.IsStatic && field.DeclaringType == typeof(ItemDrop.ItemData.SharedData) && field.FieldType == typeof(float);
                // Fields that fail these checks, and any new field once 128 are cached, are read
                // by reflection each time and never stored.
                if (!nativeField || Readers.Count >= MaxReaders) return (float)field.GetValue(target);
                try { createdReader = AccessTools.FieldRefAccess<ItemDrop.ItemData.SharedData, float>(field); }
                catch (Exception) { createdReader = null; }
                // A failed accessor build is stored as null, so later reads of that field go
                // straight to GetValue without retrying.
                Readers.Add(field, createdReader);
                typed = createdReader;
            }
            return typed != null ? typed(shared) : (float)field.GetValue(target);
        }
        return (float)field.GetValue(target);
    }

    internal static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
    {
        if (__originalMethod.DeclaringType != typeof(Player) || __originalMethod.Name != "UpdateModifiers" || __originalMethod.IsStatic || __originalMethod.GetParameters().Length != 0 ||
            !TryRewrite(instructions.ToList(), __originalMethod, out var rewritten))
            throw new InvalidOperationException("Player.UpdateModifiers no longer has the eight supported live float reads.");
        return rewritten;
    }

    internal static bool TryRewrite(IReadOnlyList<CodeInstruction> input, MethodBase original, out List<CodeInstruction> output)
    {
        output = input.Select(code => new CodeInstruction(code)).ToList();
        var modifiers = AccessTools.DeclaredField(typeof(Player), "s_equipmentModifierSourceFields");
        var shared = AccessTools.DeclaredField(typeof(ItemDrop.ItemData), "m_shared");
        var getValue = AccessTools.DeclaredMethod(typeof(FieldInfo), nameof(FieldInfo.GetValue), new[] { typeof(object) });
        var helper = AccessTools.DeclaredMethod(typeof(EquipmentModifierOptimization), nameof(ReadFloat));
        string[] itemFields = {"m_rightItem", "m_leftItem", "m_chestItem", "m_legItem", "m_helmetItem", "m_shoulderItem", "m_utilityItem", "m_trinketItem"};
        var locals = original.GetMethodBody()?.LocalVariables;
        if (modifiers == null || !modifiers.IsStatic || modifiers.FieldType != typeof(FieldInfo[]) || shared == null || shared.FieldType != typeof(ItemDrop.ItemData.SharedData) || locals == null) return false;
        int rewrites = 0;
        for (int i = 0; i < output.Count; i++)
        {
            if (!output[i].Calls(getValue)) continue;
            // The index i must be at least 6 so the six preceding instructions exist. A ninth
            // GetValue call fails the whole rewrite, and so do fewer than eight matches at the
            // end.
            if (rewrites >= itemFields.Length || i < 6 || i + 1 >= output.Count) return false;
            var itemField = AccessTools.Field(typeof(Humanoid), itemFields[rewrites]);
            // Each match must read s_equipmentModifierSourceFields[intLocal] and then
            // this.<slot>.m_shared, with slots taken in itemFields order; the third match must use
            // m_chestItem. The unbox must carry no label and neither instruction any
            // exception-block marker.
            if (itemField == null || itemField.FieldType != typeof(ItemDrop.ItemData) || !output[i - 6].LoadsField(modifiers) || !LoadsIntLocal(output[i - 5], locals) ||
                output[i - 4].opcode != OpCodes.Ldelem_Ref || output[i - 3].opcode != OpCodes.Ldarg_0 || !output[i - 2].LoadsField(itemField) || !output[i - 1].LoadsField(shared) ||
                output[i].opcode != OpCodes.Callvirt || output[i + 1].opcode != OpCodes.Unbox_Any || !Equals(output[i + 1].operand, typeof(float)) ||
                output[i + 1].labels.Count != 0 || output[i].blocks.Count != 0 || output[i + 1].blocks.Count != 0)
                return false;
            output[i].opcode = OpCodes.Call;
            output[i].operand = helper;
            // ReadFloat already returns an unboxed float, so the unbox becomes a Nop instead of
            // being removed, which keeps the instruction count unchanged.
            output[i + 1].opcode = OpCodes.Nop;
            output[i + 1].operand = null;
            rewrites++;
        }
        return rewrites == itemFields.Length;
    }

    /// <summary>
    /// Accepts ldloc.0 to ldloc.3, and ldloc or ldloc.s with either a local object or a numeric
    /// index. For example, ldloc.s with byte 5 passes only if local 5 exists and is an int.
    /// </summary>
    private static bool LoadsIntLocal(CodeInstruction code, IList<LocalVariableInfo> locals)
    {
        int index;
        if (code.opcode == OpCodes.Ldloc_0) index = 0;
        else if (code.opcode == OpCodes.Ldloc_1) index = 1;
        else if (code.opcode == OpCodes.Ldloc_2) index = 2;
        else if (code.opcode == OpCodes.Ldloc_3) index = 3;
        else if (code.opcode == OpCodes.Ldloc || code.opcode == OpCodes.Ldloc_S)
        {
            if (code.operand is LocalVariableInfo oldBuilderLocal) return oldBuilderLocal.LocalType == typeof(int);
            index = code.operand switch { byte b => b, int i => i, short s => s, _ => -1 };
            if (index < 0) return false;
        }
        else return false;
        return index < locals.Count && locals[index].LocalType == typeof(int);
    }

    /// <summary>
    /// Compares by reference and identity hash, so distinct FieldInfo objects for one field get
    /// separate entries, and lookups never call an overridden Equals or GetHashCode.
    /// </summary>
    private sealed class FieldIdentity : IEqualityComparer<FieldInfo>
    {
        public bool Equals(FieldInfo left, FieldInfo right) => ReferenceEquals(left, right);
        public int GetHashCode(FieldInfo field) => RuntimeHelpers.GetHashCode(field);
    }
}
