// Stand-in for the HarmonyX-only members the mod calls, handing on to Lib.Harmony: Harmony.UnpatchSelf,
// PatchInfo.ilmanipulators (Lib.Harmony has no IL manipulators, so always empty) and a live
// PatchManager.ToPatchInfo.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace HarmonyLib
{
    public static class HarmonyXOnlyMembers
    {
        extension(Harmony harmony)
        {
            /// <summary>Removes this instance's patches only, never another owner's.</summary>
            public void UnpatchSelf() => harmony.UnpatchAll(harmony.Id);
        }

        extension(PatchInfo info)
        {
            public Patch[] ilmanipulators => Array.Empty<Patch>();
        }
    }
}

namespace HarmonyLib.Public.Patching
{
    public static class PatchManager
    {
        private static readonly Dictionary<MethodBase, PatchInfo> Live = new Dictionary<MethodBase, PatchInfo>();
        private static readonly object Gate = new object();
        private static MethodInfo _read;

        /// <summary>
        /// One PatchInfo per method, the same object on every call, kept current as patches are added and
        /// removed; Patch objects of patches that stay are kept, so callers may compare them by reference.
        /// </summary>
        public static PatchInfo ToPatchInfo(this MethodBase methodBase)
        {
            lock (Gate)
            {
                if (_read == null)
                {
                    Type state = AccessTools.TypeByName("HarmonyLib.HarmonySharedState");
                    _read = AccessTools.Method(state, "GetPatchInfo");
                    new Harmony("HarmonyX.PatchManager").Patch(AccessTools.Method(state, "UpdatePatchInfo"),
                        postfix: new HarmonyMethod(typeof(PatchManager), nameof(Updated)));
                }
                if (Live.TryGetValue(methodBase, out PatchInfo info)) return info;
                info = new PatchInfo();
                Refresh(info, (PatchInfo)_read.Invoke(null, new object[] { methodBase }));
                Live[methodBase] = info;
                return info;
            }
        }

        private static void Updated(MethodBase __0, PatchInfo __2)
        {
            lock (Gate)
                if (Live.TryGetValue(__0, out PatchInfo info)) Refresh(info, __2);
        }

        private static void Refresh(PatchInfo live, PatchInfo current)
        {
            live.prefixes = Keep(live.prefixes, current?.prefixes);
            live.postfixes = Keep(live.postfixes, current?.postfixes);
            live.transpilers = Keep(live.transpilers, current?.transpilers);
            live.finalizers = Keep(live.finalizers, current?.finalizers);
            live.innerprefixes = Keep(live.innerprefixes, current?.innerprefixes);
            live.innerpostfixes = Keep(live.innerpostfixes, current?.innerpostfixes);
        }

        private static Patch[] Keep(Patch[] known, Patch[] current) => (current ?? Array.Empty<Patch>())
            .Select(p => known?.FirstOrDefault(k => k.owner == p.owner && k.PatchMethod == p.PatchMethod && k.index == p.index && k.priority == p.priority) ?? p)
            .ToArray();
    }
}
