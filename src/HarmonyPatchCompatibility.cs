/*
 * Returns true only if the recorded Harmony patches consist of this plugin's transpiler, plus at
 * most one postfix equal by reference to targetObserver, both in state 0. An empty array passes.
 */
using HarmonyLib;

namespace BlastedSwimmingTarredBugFix;

internal static class HarmonyPatchCompatibility
{
    internal static bool AllowsOnlyTargetTranspiler(PatchInfo[] states, Patch ownTranspiler, Patch targetObserver = null)
    {
        for (int state = 0; state < states.Length; state++)
        {
            var info = states[state];
            if (info.prefixes.Length != 0 || info.finalizers.Length != 0 || info.ilmanipulators.Length != 0 ||
                (info.postfixes.Length != 0 && (state != 0 || info.postfixes.Length != 1 || (object)info.postfixes[0] != targetObserver)))
                return false;
            foreach (var transpiler in info.transpilers)
                if (state != 0 || (object)transpiler != ownTranspiler) return false;
        }
        return true;
    }
}
