/*
 * Rewrites CookingStation's SetSlot and GetSlot IL so that slot and status keys stop being built
 * as strings ("slot" plus the index) on each call. The code instead passes precomputed int hashes
 * to ZDO's int-keyed overloads. Slot and Status read 64 cached hashes and hash on the fly for any
 * other index. TryRewrite changes each matched call site in place on a copied instruction list. It
 * succeeds only when it finds exactly one string site, one float site and one status int site.
 * Transpile throws otherwise, so Harmony's patch fails instead of applying a partial rewrite.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using JetBrains.Annotations;

namespace BlastedSwimmingTarredBugFix;

internal static class CookingSlotKeys
{
    /// <summary>
    /// Slots 0 to 63 are precomputed for both prefixes.
    /// </summary>
    private const int CachedSlots = 64;
    private static readonly int[] Slots = Build("slot");
    private static readonly int[] Statuses = Build("slotstatus");
    private static readonly MethodInfo IntString =
        typeof(int).GetMethod(nameof(int.ToString), System.Type.EmptyTypes);
    private static readonly MethodInfo Concat =
        typeof(string).GetMethod(nameof(string.Concat), new[] { typeof(string), typeof(string) });
    private static readonly MethodInfo SlotMethod =
        typeof(CookingSlotKeys).GetMethod(nameof(Slot), BindingFlags.Static | BindingFlags.NonPublic);
    private static readonly MethodInfo StatusMethod =
        typeof(CookingSlotKeys).GetMethod(nameof(Status), BindingFlags.Static | BindingFlags.NonPublic);
    private static readonly MethodInfo SetIntMethod =
        typeof(CookingSlotKeys).GetMethod(nameof(SetInt), BindingFlags.Static | BindingFlags.NonPublic);

    private static int[] Build(string prefix)
    {
        int[] keys = new int[CachedSlots];
        for (int slot = 0; slot < keys.Length; slot++)
            keys[slot] = (prefix + slot.ToString(CultureInfo.InvariantCulture)).GetStableHashCode();
        return keys;
    }
    /// <summary>
    /// The uint cast sends negatives to the fallback: -1 becomes 4294967295, which is 64 or more,
    /// so "slot-1" is hashed directly.
    /// </summary>
    internal static int Slot(int slot) => (uint)slot < CachedSlots ? Slots[slot] : ("slot" + slot).GetStableHashCode();
    internal static int Status(int slot) => (uint)slot < CachedSlots ? Statuses[slot] : ("slotstatus" + slot).GetStableHashCode();

    [UsedImplicitly]
    private static void SetInt(ZDO zdo, int key, int value) => zdo.Set(key, value, false);

    internal static IEnumerable<CodeInstruction> Transpile(
        IEnumerable<CodeInstruction> instructions, System.Reflection.MethodBase __originalMethod)
    {
        bool setter = __originalMethod.Name == "SetSlot";
        // Any method other than SetSlot or GetSlot, or any failed pattern match, aborts the
        // transpile with an exception.
        if ((!setter && __originalMethod.Name != "GetSlot") ||
            !TryRewrite(instructions.ToList(), setter, out List<CodeInstruction> rewritten))
            throw new System.InvalidOperationException("CookingStation slot keys no longer match the supported string-key writes/reads.");
        return rewritten;
    }

    internal static bool TryRewrite(
        System.Collections.Generic.IReadOnlyList<CodeInstruction> input,
        bool setter,
        out List<CodeInstruction> result)
    {
        // Every instruction is cloned, so the caller's input list is never modified even when the
        // match fails partway.
        result = input.Select(code => new CodeInstruction(code)).ToList();
        int strings = 0, floats = 0, ints = 0;
        for (int i = 0; i < result.Count; i++)
        {
            if (result[i].opcode != OpCodes.Ldstr || result[i].operand is not string prefix) continue;
            if (prefix != "slot" && prefix != "slotstatus") continue;
            // The expected shape is: ldstr prefix, ldarga slot, call int.ToString(), call
            // string.Concat, then one unchecked value-loading instruction at i+4, then the ZDO
            // call at i+5.
            if (i + 5 >= result.Count || !SlotAddress(result[i + 1]) || !result[i + 2].Calls(IntString) ||
                !result[i + 3].Calls(Concat))
                return false;
            // A label or exception block on any of the five following instructions means control
            // can enter mid-pattern, where the rewritten stack would no longer match, so the whole
            // rewrite is refused.
            for (int x = i + 1; x <= i + 5; x++)
                if (result[x].labels.Count != 0 || result[x].blocks.Count != 0) return false;

            if (result[i + 5].operand is not MethodInfo method || method.DeclaringType != typeof(ZDO) ||
                (result[i + 5].opcode != OpCodes.Call && result[i + 5].opcode != OpCodes.Callvirt))
                return false;

            ParameterInfo[] parameters = method.GetParameters();
            if (parameters.Length != 2 || parameters[0].ParameterType != typeof(string)) return false;
            System.Type valueType = parameters[1].ParameterType;
            string helperName;
            // Status keys must use int values. Slot keys must use either string or float values,
            // and the ZDO method name must be Set for the setter or the matching Get method for
            // the getter.
            if (prefix == "slotstatus")
            {
                if (valueType != typeof(int)) return false;
                helperName = setter ? nameof(ZDO.Set) : nameof(ZDO.GetInt);
                ints++;
            }
            else if (valueType == typeof(string))
            {
                helperName = setter ? nameof(ZDO.Set) : nameof(ZDO.GetString);
                strings++;
            }
            else
            {
                if (valueType != typeof(float)) return false;
                helperName = setter ? nameof(ZDO.Set) : nameof(ZDO.GetFloat);
                floats++;
            }

            if (method.Name != helperName) return false;
            MethodInfo helper = setter && valueType == typeof(int)
                ? SetIntMethod
                : typeof(ZDO).GetMethod(helperName, new[] { typeof(int), valueType });
            // The replacement must return the same type as the original, so the rest of the
            // method's stack use stays valid.
            if (helper == null || helper.ReturnType != method.ReturnType) return false;

            // ldarg.1 loads the slot index itself, since arg 0 is the instance. Slot or Status
            // then turns it into the int key, and the ToString and Concat calls become nops. The
            // string that used to be on the stack is now an int key.
            result[i].opcode = OpCodes.Ldarg_1;
            result[i].operand = null;
            result[i + 1].opcode = OpCodes.Call;
            result[i + 1].operand = prefix == "slot" ? SlotMethod : StatusMethod;
            result[i + 2].opcode = OpCodes.Nop;
            result[i + 2].operand = null;
            result[i + 3].opcode = OpCodes.Nop;
            result[i + 3].operand = null;
            result[i + 5].operand = helper;
            // The static SetInt helper takes the ZDO already on the stack as its first argument,
            // so callvirt becomes call.
            if (helper.IsStatic) result[i + 5].opcode = OpCodes.Call;
            i += 5;
        }
        // Example: a method with two float slot sites gives floats == 2 and fails, even though
        // each site matched.
        return strings == 1 && floats == 1 && ints == 1;
    }

    /// <summary>
    /// Accepts the slot argument's address only: an index operand equal to 1, or a ParameterInfo
    /// for the first declared parameter typed int.
    /// </summary>
    private static bool SlotAddress(CodeInstruction instruction) =>
        (instruction.opcode == OpCodes.Ldarga || instruction.opcode == OpCodes.Ldarga_S) &&
        (instruction.operand switch
        {
            byte index => index == 1,
            short index => index == 1,
            int index => index == 1,
            ParameterInfo parameter => parameter.Position == 0 && parameter.ParameterType == typeof(int),
            _ => false
        });
}
