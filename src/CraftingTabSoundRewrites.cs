/*
 * Redirects effect-spawning calls in transpiled IL to static helpers on CraftingTabSound. Group
 * accepts exactly one EffectList.Create call, and ButtonSound accepts exactly two generic
 * Object.Instantiate calls. Each throws if the IL has a different shape, then passes the matched
 * sites to Replace. Replace turns each site into a static call to the named helper and pushes the
 * patched method's own instance as one extra argument.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace BlastedSwimmingTarredBugFix;

internal static class CraftingTabSoundRewrites
{
    internal static IEnumerable<CodeInstruction> Group(IEnumerable<CodeInstruction> input)
    {
        var code = input.Select(i => new CodeInstruction(i)).ToList();
        var sites = code.Where(i => IsCall(i) && i.operand is MethodInfo { DeclaringType: {} t } m && t == typeof(EffectList) && m.Name == "Create").ToList();
        Type[] signature = {typeof(Vector3), typeof(Quaternion), typeof(Transform), typeof(float), typeof(int), typeof(ZDOID)};
        // Only one Create call is accepted, and it must be this six-parameter overload returning
        // GameObject[], because Replace leaves those stack arguments in place for the helper.
        if (sites.Count != 1 || ((MethodInfo)sites[0].operand).ReturnType != typeof(GameObject[]) || !((MethodInfo)sites[0].operand).GetParameters().Select(p => p.ParameterType).SequenceEqual(signature)) throw new InvalidOperationException("SetActiveGroup effect call changed.");
        return Replace(code, sites, "CreateGroupEffects");
    }

    internal static IEnumerable<CodeInstruction> ButtonSound(IEnumerable<CodeInstruction> input)
    {
        var code = input.Select(i => new CodeInstruction(i)).ToList();
        var sites = code.Where(i => IsCall(i) && i.operand is MethodInfo { DeclaringType: {} t } m && t == typeof(UnityEngine.Object) && m.Name == "Instantiate").ToList();
        if (sites.Count != 2) throw new InvalidOperationException("ButtonSfx effect call count changed.");
        for (int n = 0; n < sites.Count; n++)
        {
            var method = (MethodInfo)sites[n].operand;
            // Steps back over Nop instructions to the instruction that pushed the prefab argument.
            // The first call must take argument 1 and the second must take argument 2.
            int load = code.IndexOf(sites[n]) - 1;
            while (load >= 0 && code[load].opcode == OpCodes.Nop) load--;
            if (!method.IsGenericMethod || method.ReturnType != typeof(GameObject) || !method.GetParameters().Select(p => p.ParameterType).SequenceEqual(new[] { typeof(GameObject) }) ||
                load < 0 || code[load].opcode != (n == 0 ? OpCodes.Ldarg_1 : OpCodes.Ldarg_2)) throw new InvalidOperationException("ButtonSfx sound/vibration call signature or argument order changed.");
        }
        return Replace(code, sites, "CreateButtonEffect");
    }

    private static bool IsCall(CodeInstruction i) => i.opcode == OpCodes.Call || i.opcode == OpCodes.Callvirt;

    private static IEnumerable<CodeInstruction> Replace(List<CodeInstruction> code, List<CodeInstruction> sites, string helper)
    {
        // Replace is an iterator, so this check runs on first enumeration, not when Group or
        // ButtonSound returns. A site with exception-block markers is refused because the inserted
        // load would sit outside that block.
        if (sites.Any(i => i.blocks.Count != 0)) throw new InvalidOperationException("An effect call is on an altered exception boundary.");
        foreach (var i in code)
        {
            if (sites.Contains(i))
            {
                // The instance load goes after the original arguments, so the helper receives them
                // first and this last. Moving the labels onto the load makes every jump to the
                // call also push the instance.
                var self = new CodeInstruction(OpCodes.Ldarg_0);
                self.labels.AddRange(i.labels);
                i.labels.Clear();
                yield return self;
                i.opcode = OpCodes.Call;
                i.operand = AccessTools.Method(typeof(CraftingTabSound), helper);
            }
            yield return i;
        }
    }
}
