/*
 * Lets buildings whose destruction fragments depend on Renderer.isVisible be batched, by
 * transpiling Destructible.CreateFragments so that its single isVisible check calls IsVisible,
 * passing the method's argument 0 as root. FindVisibility accepts one exact IL shape; Install sets
 * Available from the transpiler's result, and CanPreview runs the same match on the unpatched IL
 * without patching. For each batched source renderer, Attach creates a witness renderer with no
 * materials under the proxy and records it in Witnesses, which IsVisible consults while the source
 * is hidden. Transfer and Remove carry the last known visibility into LastVisible, which AfterCull
 * drains; Clear resets everything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace BlastedSwimmingTarredBugFix
{
    // Keeps fragments whose separate mesh visibility is load-bearing visually native
    // rather than modifying Valheim's fragment-array insertion order.
    internal static class BuildingFragmentVisibility
    {
        internal static bool Available { get; private set; }

        internal static bool UsesVisibleFragments(WearNTear wear) =>
            wear.m_autoCreateFragments &&
            (wear.m_fragmentRoots == null || wear.m_fragmentRoots.Length == 0);

        /// <summary>
        /// Resolved on each access; null when Destructible declares no CreateFragments(GameObject,
        /// bool).
        /// </summary>
        private static MethodInfo NativeRoutine =>
            AccessTools.DeclaredMethod(typeof(Destructible), "CreateFragments",
                new[] { typeof(GameObject), typeof(bool) });

        internal static bool CanPreview()
        {
            try
            {
                MethodInfo original = NativeRoutine;
                // True only when the method exists, carries no transpiler yet (one registered by
                // Install counts too), and its original IL matches FindVisibility; any exception
                // from reflection or Harmony gives false.
                return original != null && (Harmony.GetPatchInfo(original)?.Transpilers.Count ?? 0) == 0 &&
                    FindVisibility(PatchProcessor.GetOriginalInstructions(original)) >= 0;
            }
            catch (Exception) { return false; }
        }

        internal static void Install(Harmony hooks)
        {
            // ReplaceVisibility sets Available as a side effect while Patch runs; a missing method
            // or unmatched IL leaves it false.
            Available = false;
            try
            {
                MethodInfo original = NativeRoutine;
                if (original != null)
                {
                    hooks.Patch(original, transpiler: new HarmonyMethod(
                        typeof(BuildingFragmentVisibility), nameof(ReplaceVisibility)));
                }
            }
            catch (Exception e)
            {
                // Patch can throw after the transpiler has already set Available, so it is forced
                // back to false here.
                Available = false;
                LiquidStuckFixPlugin.Log.LogWarning(
                    $"Unable to observe building fragment visibility: {e.Message}");
            }
            if (!Available)
            {
                LiquidStuckFixPlugin.Log.LogWarning(
                    "Keeping buildings with visibility-dependent destruction fragments native.");
            }
        }

        /// <summary>
        /// Returns the index of the only Renderer.isVisible call, or -1. The accepted shape is:
        /// renderer local, gameObject, activeInHierarchy, branch-if-false to an inactive target;
        /// ldarg.1, branch-if-false to a skip target; the same local, isVisible, branch-if-false to
        /// an invisible target; then, at the skip target, the same local, gameObject and
        /// GetComponent&lt;MeshFilter&gt;. The inactive and invisible targets must label one shared
        /// instruction. The visibility test is therefore reached only for an active object when
        /// argument 1 is true.
        /// </summary>
        private static int FindVisibility(List<CodeInstruction> code)
        {
            bool IsFalseBranch(CodeInstruction m) =>
                m.opcode == OpCodes.Brfalse || m.opcode == OpCodes.Brfalse_S;
            MethodInfo getter = AccessTools.PropertyGetter(typeof(Renderer), nameof(Renderer.isVisible));
            int index = code.FindIndex(i => i.Calls(getter));
            bool LoadsSame(int offset) =>
                code[index + offset].opcode == code[index - 1].opcode &&
                Equals(code[index + offset].operand, code[index - 1].operand);
            // index < 7 also covers a missing call, where FindIndex gives -1, and keeps index - 7
            // in range; index + 4 must exist too.
            if (index < 7 || index + 4 >= code.Count ||
                // A second source read is a different contract than the one this
                // proxy preserves; keep the building native rather than partially
                // replacing the method.
                code.FindLastIndex(i => i.Calls(getter)) != index)
            { return -1; }

            MethodInfo gameObject = AccessTools.PropertyGetter(typeof(Component), nameof(Component.gameObject));
            if (code[index - 1].IsLdloc() && LoadsSame(-7) && LoadsSame(2) &&
                code[index - 6].Calls(gameObject) &&
                code[index - 5].Calls(AccessTools.PropertyGetter(typeof(GameObject), nameof(GameObject.activeInHierarchy))) &&
                IsFalseBranch(code[index - 4]) && code[index - 3].opcode == OpCodes.Ldarg_1 &&
                IsFalseBranch(code[index - 2]) && IsFalseBranch(code[index + 1]) &&
                code[index - 4].operand is Label inactive &&
                code[index + 1].operand is Label invisible &&
                code.Any(i => i.labels.Contains(inactive) && i.labels.Contains(invisible)) &&
                code[index - 2].operand is Label empty && code[index + 2].labels.Contains(empty) &&
                code[index + 3].Calls(gameObject) && code[index + 4].operand is MethodInfo filter &&
                filter.DeclaringType == typeof(GameObject) && filter.Name == nameof(GameObject.GetComponent) &&
                filter.IsGenericMethod && filter.ReturnType == typeof(MeshFilter))
            { return index; }
            return -1;
        }

        private static IEnumerable<CodeInstruction> ReplaceVisibility(
            IEnumerable<CodeInstruction> instructions)
        {
            // The renderer is already on the stack at the matched call. Turning that call into
            // ldarg.0 and inserting a call to IsVisible yields IsVisible(renderer, argument 0),
            // which still leaves a bool for the branch that follows. The matched instruction is
            // mutated rather than replaced, so any labels on it are kept; when nothing matches,
            // the IL is returned unchanged.
            List<CodeInstruction> code = instructions.ToList();
            int index = FindVisibility(code);
            Available = index >= 0;
            if (!Available) { return code; }
            code[index].opcode = OpCodes.Ldarg_0;
            code[index].operand = null;
            code.Insert(index + 1, new CodeInstruction(OpCodes.Call,
                AccessTools.DeclaredMethod(typeof(BuildingFragmentVisibility), nameof(IsVisible))));
            return code;
        }

        private static bool IsVisible(Renderer source, GameObject root)
        {
            // A visible source is simply true. Otherwise the piece counts as visible if its
            // witness belongs to the same root and is alive and visible, or if a LastVisible
            // record for this source names the same root; && binds tighter than ||, so these are
            // two alternatives.
            if (!source.isVisible)
            {
                return Witnesses.TryGetValue(source, out (GameObject Root, GameObject Proxy, MeshRenderer Renderer) witness) &&
                    witness.Root == root && witness.Renderer && witness.Renderer.isVisible ||
                    (LastVisible.TryGetValue(source, out GameObject last) && last == root);
            }
            return true;
        }

        internal static void Attach(GameObject proxy, GameObject root, MeshRenderer source)
        {
            // The witness sits at the centre of the source's world bounds, on the source's layer,
            // with its mesh, shadow and occlusion settings but no materials, and its bounds are
            // set explicitly to the source's. Witnesses.Add throws if the source already has a
            // witness, so Remove must run before the same source is attached again.
            GameObject actor = new GameObject("Blasted fragment visibility")
            {
                hideFlags = HideFlags.HideAndDontSave,
                layer = source.gameObject.layer
            };
            actor.transform.SetParent(proxy.transform, false);
            Bounds bounds = source.bounds;
            actor.transform.position = bounds.center;
            actor.AddComponent<MeshFilter>().sharedMesh = source.GetComponent<MeshFilter>().sharedMesh;
            MeshRenderer copy = actor.AddComponent<MeshRenderer>();
            copy.sharedMaterials = Array.Empty<Material>();
            copy.shadowCastingMode = source.shadowCastingMode;
            copy.renderingLayerMask = source.renderingLayerMask;
            copy.allowOcclusionWhenDynamic = source.allowOcclusionWhenDynamic;
            copy.staticShadowCaster = source.staticShadowCaster;
            copy.bounds = bounds;
            Witnesses.Add(source, (root, proxy, copy));
        }

        /// <summary>
        /// True when the source has no witness, or when the witness is alive and its bounds still
        /// equal the source's; a destroyed witness gives false.
        /// </summary>
        internal static bool BoundsMatch(Renderer source) => !Witnesses.TryGetValue(source,
            out (GameObject Root, GameObject Proxy, MeshRenderer Renderer) witness) ||
            witness.Renderer && witness.Renderer.bounds.Equals(source.bounds);

        internal static bool HasWitness(Renderer source, GameObject root, GameObject proxy) =>
            Witnesses.TryGetValue(source, out (GameObject Root, GameObject Proxy, MeshRenderer Renderer) witness) &&
            witness.Root == root && witness.Proxy == proxy && witness.Renderer;

        internal static void Transfer(Renderer source, GameObject proxy, bool wasDrawingProxy)
        {
            if (!Witnesses.TryGetValue(source, out (GameObject Root, GameObject Proxy, MeshRenderer Renderer) witness) ||
                witness.Proxy != proxy) { return; }
            // While the proxy was drawing, the witness holds the current visibility; otherwise the
            // source does. The handler is subscribed only when LastVisible goes from empty to one
            // entry, so AfterCull is registered once.
            if (wasDrawingProxy ? witness.Renderer && witness.Renderer.isVisible : source && source.isVisible)
            {
                if (LastVisible.Count == 0) { Camera.onPostRender += AfterCull; }
                LastVisible[source] = witness.Root;
            }
        }

        /// <summary>
        /// Does nothing unless the witness belongs to this proxy; with transfer set, the last
        /// visibility is carried into LastVisible before the witness entry is dropped.
        /// </summary>
        internal static void Remove(Renderer source, GameObject proxy, bool wasDrawingProxy,
            bool transfer)
        {
            if (!Witnesses.TryGetValue(source, out (GameObject Root, GameObject Proxy, MeshRenderer Renderer) witness) ||
                witness.Proxy != proxy) { return; }
            if (transfer)
            {
                Transfer(source, proxy, wasDrawingProxy);
            }
            Witnesses.Remove(source);
        }

        /// <summary>
        /// Runs after each camera renders. An entry is dropped when its renderer is destroyed or
        /// its layer is in this camera's culling mask; a renderer on layer 10, for example, is
        /// removed after any camera with bit 10 set. Removal goes through Culled because the
        /// dictionary cannot change during enumeration, and the handler unsubscribes once no
        /// entries remain.
        /// </summary>
        private static void AfterCull(Camera camera)
        {
            foreach (KeyValuePair<Renderer, GameObject> pair in LastVisible)
            {
                if (!pair.Key || (camera.cullingMask & (1 << pair.Key.gameObject.layer)) != 0)
                { Culled.Add(pair.Key); }
            }
            foreach (Renderer renderer in Culled) { LastVisible.Remove(renderer); }
            Culled.Clear();
            if (LastVisible.Count == 0) { Camera.onPostRender -= AfterCull; }
        }

        internal static void Clear()
        {
            // Removing the handler has no effect when it was not subscribed.
            Camera.onPostRender -= AfterCull;
            Witnesses.Clear();
            LastVisible.Clear();
            Culled.Clear();
            Available = false;
        }

        private static readonly Dictionary<Renderer, (GameObject Root, GameObject Proxy, MeshRenderer Renderer)> Witnesses =
            new Dictionary<Renderer, (GameObject Root, GameObject Proxy, MeshRenderer Renderer)>();
        private static readonly Dictionary<Renderer, GameObject> LastVisible = new Dictionary<Renderer, GameObject>();
        private static readonly List<Renderer> Culled = new List<Renderer>();
    }
}
