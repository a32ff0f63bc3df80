using BepInEx.Bootstrap;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;

namespace BlastedSwimmingTarredBugFix
{
    /// <summary>
    /// Holds scratch collections reused by every call, so one instance serves one collection pass
    /// at a time.
    /// </summary>
    internal sealed class BuildingRenderSelection
    {
        internal readonly struct Unit
        {
            internal readonly WearNTear Piece;
            internal readonly MeshRenderer[][] Stages;
            internal readonly LODGroup Lod;
            internal readonly float WorldSize;
            internal readonly float[] Heights;
            internal readonly Vector3 ReferencePoint;
            internal readonly bool MixedLod, NativeFarStage, NeedsCameraRange, UsesColorVariation;
            internal readonly float WornNoise;
            internal readonly Material PoleBodyMaterial, StaticBodyMaterial;
            internal readonly LOD[] LayoutWithEmptySlots;
            internal readonly int InstancedPrefab;
            /// <summary>
            /// True only for a tagged roof corner unit without an LOD group.
            /// </summary>
            internal bool IsCornerTimber => InstancedPrefab == RoofCornerHash && Lod is null;
            internal Unit(Unit original, int instancedPrefab)
            {
                // Copies every field, so the tagged unit differs from the original only in
                // InstancedPrefab.
                this = original;
                InstancedPrefab = instancedPrefab;
            }
            internal Unit(WearNTear piece, MeshRenderer[][] stages, LODGroup lod, float size, float[] heights,
                Vector3 reference, bool mixedLod = false, LOD[] layoutWithEmptySlots = null,
                Material poleBodyMaterial = null, bool nativeFarStage = false, Material staticBodyMaterial = null,
                bool usesColorVariation = false, float wornNoise = 0f)
            {
                // Zero is the untagged value; only the copy constructor used by
                // MarkInstancedGeometry sets a hash.
                InstancedPrefab = 0;
                Piece = piece; Stages = stages; Lod = lod; WorldSize = size; Heights = heights;
                ReferencePoint = reference; MixedLod = mixedLod; NativeFarStage = nativeFarStage;
                UsesColorVariation = usesColorVariation; WornNoise = wornNoise;
                // An absent or destroyed LOD group converts to false, so single-stage units never
                // need a camera range.
                NeedsCameraRange = lod && (usesColorVariation || NeedsNativeLod(piece, mixedLod, nativeFarStage, poleBodyMaterial));
                PoleBodyMaterial = poleBodyMaterial; StaticBodyMaterial = staticBodyMaterial;
                LayoutWithEmptySlots = layoutWithEmptySlots;
            }
        }
        // Component verdicts per prefab hash, invalidated when the prefab or the
        // registration revision changes.
        private readonly Dictionary<int, (GameObject Prefab, int Revision, string Blocker)> _prefabs = new();
        /// <summary>
        /// Scratch buffers reused to avoid per-piece allocation; their contents are meaningful only
        /// inside the call that filled them.
        /// </summary>
        private readonly List<Component> _components = new();
        private readonly List<LODGroup> _lods = new();
        private readonly List<(LOD[] Levels, bool HasEmptySlots)> _levels = new();
        private readonly HashSet<Renderer> _members = new();
        private readonly HashSet<Renderer> _sharedMembers = new();
        private readonly List<MeshRenderer> _renderers = new();
        private readonly List<Material> _materials = new(1);
        private MaterialPropertyBlock _overrideScratch;
        /// <summary>
        /// With throwOnError false these are null when the assembly is absent, and the exact-type
        /// comparisons below then match nothing.
        /// </summary>
        private static readonly Type MeshCombineAuthoring = Type.GetType("SimpleMeshCombine, assembly_simplemeshcombine", false);
        private static readonly Type WetParticles = Type.GetType("UnityEngine.ParticleSystem, UnityEngine.ParticleSystemModule", false);
        private static readonly Type WetRenderer = Type.GetType("UnityEngine.ParticleSystemRenderer, UnityEngine.ParticleSystemModule", false);
        private const string LongPole = "wood_pole_log_4";
        /// <summary>
        /// These are compared with ZDO prefab hashes; the same strings are checked against prefab
        /// names elsewhere.
        /// </summary>
        private static readonly int LongPoleHash = "wood_pole_log_4".GetStableHashCode();
        private static readonly int RoofCornerHash = "wood_roof_icorner_67".GetStableHashCode();
        private static readonly int RoofWallHash = "wood_wall_roof".GetStableHashCode();
        private static readonly int SteepRoofWallHash = "wood_wall_roof_45".GetStableHashCode();
        private static readonly int IronStackHash = "bar_iron_stack".GetStableHashCode();
        private static readonly int StoneFenceHash = "stone_fence".GetStableHashCode();
        private static readonly int WoodWallHash = "woodwall".GetStableHashCode();
        private static readonly int BlackMarbleHash = "blackmarble_1x1".GetStableHashCode();
        internal bool PreviewVisibleFragments { get; set; }
        internal bool CanTrack(WearNTear wear, ZNetScene scene) => UntrackableReason(wear, scene) is null;
        private Type _checkedHarnessMarker;
        private bool _isEmptyHarnessMarker;
        private bool IsHarnessFixupMarker(Type type)
        {
            // Caches only the most recently matched type; another type with the same full name is
            // re-examined and replaces the cache.
            if (type == _checkedHarnessMarker) return _isEmptyHarnessMarker;
            if (type.FullName != "HarnessPrefabs.HarnessPrefabsMvbpFixupMarker") return false;
            _checkedHarnessMarker = type;
            var empty = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public
                | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            // The marker passes only if it adds nothing: a sealed direct MonoBehaviour subclass
            // from the HarnessPrefabs assembly with no declared fields, methods or static
            // constructor.
            _isEmptyHarnessMarker = type.Assembly.GetName().Name == "HarnessPrefabs" &&
                type.BaseType == typeof(MonoBehaviour) && type.IsSealed &&
                type.TypeInitializer is null && type.GetFields(empty).Length == 0 &&
                type.GetMethods(empty).Length == 0;
            return _isEmptyHarnessMarker;
        }
        private Type _checkedEspHover;
        private bool _isHoverOnly;
        private bool IsEspHoverText(Type type)
        {
            if (type == _checkedEspHover) return _isHoverOnly;
            // Accepted only when the type comes from the assembly of the loaded plugin registered
            // as "esp".
            if (type.FullName != "ESP.CustomHoverText" ||
                !Chainloader.PluginInfos.TryGetValue("esp", out var plugin) ||
                !plugin.Instance || type.Assembly != plugin.Instance.GetType().Assembly) return false;
            // The cache is set before the shape checks, so a type that fails them is cached as
            // false.
            _checkedEspHover = type;
            _isHoverOnly = false;
            if (type.BaseType != typeof(MonoBehaviour) || !typeof(Hoverable).IsAssignableFrom(type) ||
                type.TypeInitializer is not null) return false;
            var upstream = type.GetInterfaceMap(typeof(Hoverable)).TargetMethods;
            var declared = type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static |
                BindingFlags.Instance | BindingFlags.DeclaredOnly);
            // Every declared method must be one of the type's Hoverable implementations and the
            // counts must match, so any extra method rejects it.
            _isHoverOnly = declared.Length == upstream.Length &&
                Array.TrueForAll(declared, m => Array.IndexOf(upstream, m) >= 0);
            return _isHoverOnly;
        }
        // A live instance is a valid view whose ZDO resolves back to this same view
        // in the active scene.
        internal static bool IsWorldView(ZNetView view, ZNetScene scene)
            => scene && view && view.IsValid() && scene.FindInstance(view.GetZDO()) == view;
        // GetComponentsInChildren allocates per call, so the structural component scan
        // runs once per prefab per registered-component set (revision) rather than once per piece.
        internal string UntrackableReason(WearNTear wear, ZNetScene scene)
        {
            // A null scene fails IsWorldView, so every piece is rejected with this reason; Collect
            // with its default scene argument never yields units.
            if (!wear || !wear.TryGetComponent(out ZNetView view) || !IsWorldView(view, scene))
                return "not a live world instance";
            var wearParent = wear.transform.parent;
            // A cleared static-position flag, a Rigidbody on the piece or above it, or an LOD
            // group above the piece's parent all reject.
            if (!wear.m_staticPosition || wear.GetComponentInParent<Rigidbody>() ||
                wearParent && wearParent.GetComponentInParent<LODGroup>())
                return "moving or external LOD";
            if (wearParent && wearParent.GetComponentInParent<ZNetView>()) return "nested network object";
            // PreviewVisibleFragments lets such pieces through even while fragment visibility is
            // unavailable.
            if (BuildingFragmentVisibility.UsesVisibleFragments(wear) &&
                !BuildingFragmentVisibility.Available && !PreviewVisibleFragments)
                return "visibility-dependent fragments";
            var prefabHash = view.GetZDO().GetPrefab();
            var prefab = scene.GetPrefab(prefabHash);
            // Without a resolvable prefab there is no cached verdict; Collect still scans the live
            // instance itself.
            if (prefab)
            {
                // One cached verdict per prefab per registration revision; a scene whose
                // prefab resolves to a different object is re-proven.
                var revision = BuildingRenderCompatibility.Revision;
                // The cache key includes the prefab object, so a hash that resolves to a new
                // object forces a rescan.
                if (!_prefabs.TryGetValue(prefabHash, out var cached) ||
                    cached.Prefab != prefab || cached.Revision != revision)
                    _prefabs[prefabHash] = cached = (prefab,
                        revision, prefab.TryGetComponent(out WearNTear prefabWear)
                            ? ComponentBlocker(prefabWear) : "missing prefab WearNTear");
                return cached.Blocker;
            }
            return null;
        }
        private string ComponentBlocker(WearNTear wear)
        {
            var root = wear.gameObject;
            // Includes inactive children, so a disabled subtree cannot hide a component.
            root.GetComponentsInChildren(true, _components);
            foreach (var component in _components)
            {
                // A null or destroyed component entry rejects the piece.
                if (!component) return "missing component";
                if (component is Transform || component is Collider || component is MeshRenderer or MeshFilter
                    or LODGroup) continue;
                var type = component.GetType();
                // Particle components are tolerated only under the piece's own wet object.
                if (wear.m_wet && component.transform.IsChildOf(wear.m_wet.transform) &&
                    (type == WetParticles || type == WetRenderer)) continue;
                // Types are compared exactly, so a subclass of these falls through to the checks
                // below.
                if (type == typeof(Piece) || type == typeof(WearNTear) || type == typeof(ZNetView))
                {
                    if (component.gameObject == root) continue;
                    return "nested building";
                }
                // The listed types pass anywhere; registered, harness marker and ESP hover types
                // pass only on the piece root.
                if (type == typeof(MaterialManNotifier) || type == typeof(RandomMaterialValues) ||
                    type == typeof(RandomPieceRotation) || type == typeof(HoverText) ||
                    type == typeof(DropOnDestroyed) || type == MeshCombineAuthoring ||
                    (component.gameObject == root && (BuildingRenderCompatibility.IsRegistered(type) ||
                    IsHarnessFixupMarker(type) || IsEspHoverText(type))))
                    continue;
                return $"component {type.Name}";
            }
            return null;
        }
        // An eligible registered piece contributes a Unit; everything else becomes a clear reason.
        internal string Collect(WearNTear wear, List<Unit> units, List<GameObject> inactiveRoots,
            List<MeshRenderer> unavailablePanels, List<WearNTear> waitingDry = null,
            ZNetScene scene = null)
        {
            var reason = UntrackableReason(wear, scene);
            if (reason != null) return reason;
            if (!wear.isActiveAndEnabled)
            {
                inactiveRoots.Add(wear.gameObject);
                return "inactive piece";
            }

            var body = ActiveBody(wear);
            // Null also covers models that exist while none of them is active.
            if (!body)
            {
                // Several active wear models: the piece waits until exactly one shows.
                inactiveRoots.Add(wear.gameObject);
                return "no unique active wear model";
            }

            // A displayed override can belong to another object's hierarchy; leave those untouched.
            if (!body.transform.IsChildOf(wear.transform)) return "external wear model";

            // Fail closed on unknown structural code: a behavior may own hidden state across
            // frames. Valheim's own components are exhausted by exact type; anything else
            // (including a derived subtype, which could hook overridable events) is unknown.
            if ((reason = ComponentBlocker(wear)) != null) return reason;

            // These sets span all LOD groups, active or not; a renderer referenced by two slots
            // anywhere lands in _sharedMembers and cannot become a body.
            _members.Clear();
            _sharedMembers.Clear();
            _levels.Clear();
            wear.GetComponentsInChildren(true, _lods);
            foreach (var lod in _lods)
            {
                var levels = lod.GetLODs();
                var hasEmptySlots = false;
                foreach (var level in levels)
                    foreach (var r in level.renderers)
                    {
                        if (!r) hasEmptySlots = true;
                        else if (!_members.Add(r)) _sharedMembers.Add(r);
                    }
                // _levels stays index-aligned with _lods, which the loop below relies on.
                _levels.Add((levels, hasEmptySlots));
            }

            // Units added by earlier pieces sit below initial and are never inspected or removed.
            var initial = units.Count;
            string first = null;
            // Piece-specific prefab proofs: stone fence and iron stack bodies, and the
            // worn noise of woodwall and black marble pieces.
            var verifiedEmptySlots = false;
            var scenePrefabHash = wear.GetComponent<ZNetView>().GetZDO().GetPrefab();
            var staticBodyPrefab = scene && (scenePrefabHash == IronStackHash || scenePrefabHash == StoneFenceHash)
                ? scene.GetPrefab(scenePrefabHash) : null;
            // Set only while the worn model is displayed and is a different object from the new
            // model.
            var wornNoisePrefab = scene && body == wear.m_worn && body != wear.m_new &&
                (scenePrefabHash == WoodWallHash || scenePrefabHash == BlackMarbleHash)
                ? scene.GetPrefab(scenePrefabHash) : null;
            for (var n = 0; n < _lods.Count; n++)
            {
                // Inactive LOD groups are skipped; only this LOD is rejected, not the whole model.
                if (!_lods[n].gameObject.activeInHierarchy) continue;
                var (levels, hasEmptySlots) = _levels[n];
                var lod = _lods[n];
                GameObject lodPrefab = null;
                var fullPoleLod = false;
                // The prefab is consulted only for groups with null slots, or for the long pole's
                // single-level LOD on the piece root.
                if (scene && (hasEmptySlots ||
                    (levels.Length == 1 && lod.gameObject == wear.gameObject)))
                {
                    fullPoleLod = scenePrefabHash == LongPoleHash && levels.Length == 1 &&
                        lod.gameObject == wear.gameObject && !hasEmptySlots;
                    if (hasEmptySlots || fullPoleLod)
                        lodPrefab = scene.GetPrefab(scenePrefabHash);
                }
                var canonicalLevels = lodPrefab ? MatchingPrefabSlots(wear, lod, levels, lodPrefab) : null;
                if (hasEmptySlots && canonicalLevels == null)
                {
                    // An empty slot the prefab does not prove stays native, and the piece
                    // then skips the non-LOD fallback.
                    verifiedEmptySlots = true;
                    first ??= "unverified empty LOD slot";
                    continue;
                }

                // Exact scene structure, pole mesh/material state, and the prefab's
                // preserved material. Anything else uses the normal eligibility gate.
                var poleMaterial = fullPoleLod && body == wear.m_new && canonicalLevels != null &&
                    lodPrefab.name == LongPole ? GetPoleBodyMaterial(wear, levels[0], lodPrefab, canonicalLevels[0]) : null;
                // Requires exactly two single-renderer levels whose slots match the stone fence
                // prefab before the named body material is checked.
                var staticBodyMaterial = staticBodyPrefab && staticBodyPrefab.name == "stone_fence" &&
                    levels.Length == 2 && levels[0].renderers.Length == 1 &&
                    levels[1].renderers.Length == 1 && levels[0].renderers[0] is MeshRenderer stoneCurrent &&
                    MatchingPrefabSlots(wear, lod, levels, staticBodyPrefab) != null
                    ? OriginalBodyMaterial(wear, stoneCurrent, staticBodyPrefab,
                        "stone_hgih", "default", "stonefence_mat") : null;
                var wornNoise = wornNoisePrefab
                    ? OriginalWornNoise(wear, body.transform, lod, levels, wornNoisePrefab) : 0f;
                // The hasEmptySlots argument becomes CollectLod's verifiedEmptySlots; it is true here
                // only when the group has null slots and MatchingPrefabSlots proved them against
                // the prefab.
                var blocker = CollectLod(wear, body.transform, lod, levels, units,
                    unavailablePanels, waitingDry, hasEmptySlots, poleMaterial, staticBodyMaterial, wornNoise);
                first ??= blocker;
            }

            if (verifiedEmptySlots)
            {
                // Any unit already published keeps the piece eligible; otherwise the first
                // blocker is the reason.
                return units.Count == initial ? first : null;
            }

            // Active body renderers outside every LOD group become single-stage units.
            body.GetComponentsInChildren(false, _renderers);
            foreach (var r in _renderers)
            {
                if (_members.Contains(r)) continue;
                // Iron stack renderers outside LOD groups are checked against the prefab's named
                // body material.
                var staticBodyMaterial = staticBodyPrefab && staticBodyPrefab.name == "bar_iron_stack"
                    ? OriginalBodyMaterial(wear, r, staticBodyPrefab, "pile", "bar_gold_stack", "iron")
                    : null;
                var blocker = PanelBlocker(wear, body.transform, r, unavailablePanels,
                    out var usesColorVariation, true, null, staticBodyMaterial);
                if (blocker is not null)
                {
                    first ??= blocker;
                    continue;
                }
                // A single-stage unit has no LOD, size 0 and no heights.
                units.Add(new(wear, new[] { new[] { r } }, null, 0f, Array.Empty<float>(), Vector3.zero,
                    false, null, null, false, staticBodyMaterial, usesColorVariation));
            }
            if (units.Count == initial) return first ?? "no eligible renderer";
            // scene is non-null here because UntrackableReason already rejected a null scene.
            if (body == wear.m_new && (scenePrefabHash == LongPoleHash ||
                scenePrefabHash == RoofCornerHash || scenePrefabHash == RoofWallHash ||
                scenePrefabHash == SteepRoofWallHash))
                MarkInstancedGeometry(wear, scene.GetPrefab(scenePrefabHash),
                    scenePrefabHash, units, initial, waitingDry);
            return null;
        }
        // Tags the units of an intact long pole, roof corner or roof wall with its prefab hash
        // once every renderer is proven to carry the prefab's mesh and material. A roof corner
        // that is not yet dry is queued on waitingDry instead; any failed check leaves the
        // units on the ordinary per-instance path.
        private static void MarkInstancedGeometry(WearNTear wear, GameObject prefab, int hash,
            List<Unit> units, int initial, List<WearNTear> waitingDry)
        {
            if (!prefab) return;
            var longPole = hash == LongPoleHash;
            var roofCorner = hash == RoofCornerHash;
            var dryIntact = IsDryIntact(wear);
            // A wet or snowy piece stops here unless it is a roof corner and the caller supplied
            // waitingDry; the corner is still checked in full before it is queued.
            if (!dryIntact && !(roofCorner && waitingDry is not null)) return;
            var prefabName = longPole ? LongPole : roofCorner ? "wood_roof_icorner_67" :
                hash == RoofWallHash ? "wood_wall_roof" : "wood_wall_roof_45";
            var bodyMesh = longPole ? null : roofCorner ? "Cube_Cube_Material" :
                hash == RoofWallHash ? "wood_wall_roof_new" : "wood_wall_roof_45_new";
            // The unit count is measured from initial, so only this piece's units count: eight for
            // a roof corner, one otherwise.
            if (prefab.name != prefabName || units.Count - initial != (roofCorner ? 8 : 1)) return;
            for (var n = initial; n < units.Count; n++)
            {
                var unit = units[n];
                // A long pole's only stage holds its two body logs; roof corner units must be
                // single-stage units without a LOD group.
                if (unit.Stages.Length != 1 || unit.Stages[0].Length != (longPole ? 2 : 1) ||
                    (roofCorner && unit.Lod))
                    return;
                foreach (var renderer in unit.Stages[0])
                {
                    // A renderer with a property block or without a MeshFilter keeps the whole
                    // piece on the per-instance path.
                    if (renderer.HasPropertyBlock() || !renderer.TryGetComponent(out MeshFilter filter))
                        return;
                    var sharedMesh = filter.sharedMesh;
                    var material = renderer.sharedMaterial;
                    if (!sharedMesh || sharedMesh.subMeshCount != 1 || !material ||
                        !material.enableInstancing || !material.shader ||
                        material.shader.name != "Custom/Piece")
                        return;
                    // A pole qualifies only with its verified pole body material on one of
                    // its two log meshes.
                    if (longPole && (unit.PoleBodyMaterial != material ||
                        sharedMesh.name is not ("VerticalLog" or "VerticalLog_lod")))
                        return;
                    // A roof corner timber shares its material with the quarter-wall roofs but not
                    // its mesh, so the (material, mesh) pair alone separates them.
                    if (!longPole && !OriginalBodyMaterial(wear, renderer, prefab,
                        null, bodyMesh, "woodwall"))
                        return;
                }
            }
            // The roof corner passed every check but is not dry, so it is queued and its units
            // stay untagged.
            if (!dryIntact)
            {
                waitingDry.Add(wear);
                return;
            }
            // Tagging happens only after every unit passed, so a failure partway leaves none
            // tagged.
            for (var n = initial; n < units.Count; n++)
                units[n] = new(units[n], hash);
        }

        // A cohort keeps native instancing only when every member carries the same instanced
        // prefab and its size lies within that prefab's bounds.
        internal static bool KeepNativeCohort(List<(Unit Unit, int Cell)> cohort)
        {
            if (cohort.Count == 0) return false;
            var prefab = cohort[0].Unit.InstancedPrefab;
            // A zero tag means the unit was never marked instanced, so such a cohort never stays
            // native.
            if (prefab == 0) return false;
            var minimum = prefab == RoofCornerHash ? 48 : prefab == LongPoleHash ? 6 : 8;
            var maximum = prefab == RoofCornerHash ? 128 : prefab == LongPoleHash ? 64 : 16;
            // Bounds are inclusive and come from the first member's tag: roof corners 48 to 128,
            // long poles 6 to 64, the roof walls 8 to 16. A roof-wall cohort of 20 returns false.
            if (cohort.Count < minimum || cohort.Count > maximum) return false;
            foreach (var member in cohort)
                if (member.Unit.InstancedPrefab != prefab) return false;
            return true;
        }
        // An LOD body must be a flat list of unshared body MeshRenderers. Gate every
        // slot before publishing, so a rejected LOD contributes no unit.
        private string CollectLod(WearNTear wear, Transform model, LODGroup lod, LOD[] levels,
            List<Unit> units, List<MeshRenderer> unavailablePanels,
            List<WearNTear> waitingDry,
            bool verifiedEmptySlots, Material poleMaterial,
            Material staticBodyMaterial, float wornNoise)
        {
            // Only enabled groups without fading and with one or two levels are supported.
            if (!lod.enabled || lod.fadeMode != LODFadeMode.None || levels.Length < 1 || levels.Length > 2)
                return "unsupported LOD";
            // World-space size and reference point must be positive and finite.
            var scale = lod.transform.lossyScale;
            // Size scales by the largest absolute axis of the lossy scale, so size 4 under scale
            // (1, -2, 0.5) gives 8; a negative scale never makes it negative.
            var size = lod.size * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z));
            var reference = lod.transform.TransformPoint(lod.localReferencePoint);
            // The negated comparison also rejects NaN.
            if (!(size > 0) || float.IsInfinity(size) || !Finite(reference))
                return "invalid LOD bounds";

            var stages = new MeshRenderer[levels.Length][];
            var heights = new float[levels.Length];
            var mixed = false;
            var nativeFarStage = false;
            var usesColorVariation = false;
            for (var n = 0; n < levels.Length; n++)
            {
                var height = levels[n].screenRelativeTransitionHeight;
                // Heights must lie in [0, 1] and strictly fall from near to far, and NaN fails
                // both comparisons. Near 0.6 then far 0.6 is rejected; 0.6 then 0.1 passes.
                if (!(height >= 0) || !(height <= 1) || n > 0 && height >= heights[n - 1])
                    return "invalid LOD thresholds";
                heights[n] = height;
                var members = levels[n].renderers;
                if (members.Length == 0) return "empty LOD stage";
                var bodies = new MeshRenderer[members.Length];
                var count = 0;
                foreach (var member in members)
                {
                    // Only slots proven empty against the prefab may be skipped.
                    if (member is null && verifiedEmptySlots) continue;
                    if (!member || !member.transform.IsChildOf(lod.transform))
                        // Explicit native/wet members belong outside the authored LOD set;
                        // a missing or external member remains unsafe selection state.
                        return "external or missing LOD member";
                    // Native-only members are skipped but mark the LOD as mixed, which then
                    // requires a separate body.
                    if (IsNativeOnly(wear, model, member)) { mixed = true; continue; }
                    if (member is not MeshRenderer renderer || _sharedMembers.Contains(renderer))
                        return "shared or unsupported LOD member";
                    // With a static body material or visible fragments the far stage is always
                    // left native.
                    if (n == 1 && (staticBodyMaterial || BuildingFragmentVisibility.UsesVisibleFragments(wear)))
                    { nativeFarStage = true; continue; }
                    // Once the near stage uses colour variation, the far stage may use it too, and
                    // any blocker on it falls back to native.
                    var farColorStage = n == 1 && usesColorVariation;
                    var blocker = PanelBlocker(wear, model, renderer, unavailablePanels,
                        out var meshVariation, n == 0 || farColorStage,
                        poleMaterial, staticBodyMaterial, wornNoise);
                    // A far body the batcher cannot draw, or any blocked far body behind a
                    // colour-varied near stage, is left to the native LOD.
                    if (blocker is not null && (farColorStage ||
                        n == 1 && (blocker == "mesh or transform" || blocker == "unsupported material") &&
                        member.TryGetComponent(out MeshFilter farFilter) &&
                        member.localToWorldMatrix.determinant > 0))
                    {
                        nativeFarStage = true;
                        continue;
                    }
                    if (blocker is not null) return blocker;
                    bodies[count++] = renderer;
                    usesColorVariation |= meshVariation;
                }
                // A stage with no drawable bodies is rejected unless it is the far stage left to
                // the native LOD.
                if (count == 0 && !(n == 1 && nativeFarStage)) return "no body geometry in LOD stage";
                if (count != bodies.Length) Array.Resize(ref bodies, count);
                stages[n] = bodies;
            }
            if (mixed && !HasSeparateBody(wear, model)) return "unsupported mixed LOD";
            if (poleMaterial && !IsDryIntact(wear))
            {
                // Checking only the last entry keeps the same piece from being queued twice in a
                // row when several of its groups reach this point.
                if (waitingDry is not null &&
                    (waitingDry.Count == 0 || !ReferenceEquals(waitingDry[^1], wear)))
                    waitingDry.Add(wear);
                return "wet or snowy long pole";
            }
            // Only the near stage is drawn; the original levels are kept in LayoutWithEmptySlots.
            if (nativeFarStage)
            {
                Array.Resize(ref stages, 1); Array.Resize(ref heights, 1);
            }
            units.Add(new(wear, stages, lod, size, heights, reference, mixed,
                verifiedEmptySlots || nativeFarStage ? levels : null,
                poleMaterial, nativeFarStage, staticBodyMaterial, usesColorVariation,
                wornNoise));
            return null;
        }
        // A verified empty slot must describe the same piece and slot as a resolved scene
        // prefab: same LOD settings, thresholds, renderer types and transform paths.
        private static LOD[] MatchingPrefabSlots(WearNTear wear, LODGroup group,
            LOD[] levels, GameObject prefab)
        {
            // A prefab cannot prove itself, so comparing the instance with its own object fails.
            if (prefab == wear.gameObject) return null;
            var template = PrefabTransform(group.transform, wear.transform, prefab.transform);
            // The live group must be the first LODGroup on its transform, matching how
            // GetComponent resolves the template side.
            if (!template || !template.TryGetComponent(out LODGroup templateGroup) ||
                group.transform.GetComponent<LODGroup>() != group ||
                !templateGroup.enabled || templateGroup.fadeMode != group.fadeMode) return null;
            var canonical = templateGroup.GetLODs();
            if (canonical.Length != levels.Length) return null;
            for (var n = 0; n < levels.Length; n++)
            {
                var r = canonical[n].renderers;
                var live = levels[n].renderers;
                // Transition heights are compared exactly.
                if (r.Length != live.Length ||
                    canonical[n].screenRelativeTransitionHeight != levels[n].screenRelativeTransitionHeight)
                    return null;
                for (var m = 0; m < live.Length; m++)
                {
                    // A slot matches when both sides are truly null, or both hold the first
                    // component of the same type at the same path.
                    if (live[m] is null && r[m] is null) continue;
                    if (!live[m] || !r[m] || r[m].GetType() != live[m].GetType() ||
                        PrefabTransform(live[m].transform, group.transform, template) != r[m].transform ||
                        r[m].transform.GetComponent(r[m].GetType()) != r[m] ||
                        live[m].transform.GetComponent(live[m].GetType()) != live[m])
                        return null;
                }
            }
            return canonical;
        }
        // A long pole's five-member near stage (two body logs, two worn logs, one snow shell)
        // must match the prefab's; the two body logs must share the prefab's "logwall"
        // material, which is returned.
        private static Material GetPoleBodyMaterial(WearNTear wear, LOD live,
            GameObject prefab, LOD canonical)
        {
            // Both sides need new, worn and snow objects, with worn and broken the same object,
            // and exactly five near renderers.
            if (!prefab.TryGetComponent(out WearNTear prefabWear) || !wear.m_new || !prefabWear.m_new ||
                !wear.m_worn || wear.m_worn != wear.m_broken || !prefabWear.m_worn ||
                prefabWear.m_worn != prefabWear.m_broken || !wear.m_snow || !prefabWear.m_snow ||
                live.renderers.Length != 5)
                return null;
            Material material = null;
            var body = 0;
            var tarred = 0;
            var snow = 0;
            for (var n = 0; n < live.renderers.Length; n++)
            {
                var member = live.renderers[n];
                var template = canonical.renderers[n];
                // The snow shell is matched first; members under the worn model count as the worn
                // logs, and all others must be body logs.
                if (member == wear.m_snow && template == prefabWear.m_snow) snow++;
                else if (member.transform.IsChildOf(wear.m_worn.transform) &&
                    template.transform.IsChildOf(prefabWear.m_worn.transform)) tarred++;
                else
                {
                    if (!member.transform.IsChildOf(wear.m_new.transform) ||
                        !template.transform.IsChildOf(prefabWear.m_new.transform) ||
                        !member.TryGetComponent(out MeshFilter liveMesh) ||
                        !template.TryGetComponent(out MeshFilter templateMesh) ||
                        liveMesh.sharedMesh != templateMesh.sharedMesh || !liveMesh.sharedMesh)
                        return null;
                    var shared = template.sharedMaterial;
                    if (!shared || shared.name != "logwall" ||
                        shared != member.sharedMaterial || material && shared != material)
                        return null;
                    material = shared;
                    body++;
                }
            }

            // Exactly two body logs, two worn logs and one snow shell; three body logs or a
            // missing shell returns null.
            return body == 2 && tarred == 2 && snow == 1 ? material : null;
        }
        // Maps a live transform to the prefab transform at the same sibling-index path,
        // requiring matching names at every step.
        private static Transform PrefabTransform(Transform live, Transform root, Transform template)
        {
            // The recursion climbs towards root; if root is not an ancestor it reaches a
            // parentless transform and returns null.
            if (live == root) return template;
            var parent = live.parent;
            if (!parent) return null;
            var parentTemplate = PrefabTransform(parent, root, template);
            int siblingIndex = live.GetSiblingIndex();
            if (!parentTemplate || siblingIndex >= parentTemplate.childCount) return null;
            // Example: root/child 2 "A"/child 0 "B" maps to template.GetChild(2).GetChild(0),
            // provided those template children are also named "A" and "B".
            var templateChild = parentTemplate.GetChild(siblingIndex);
            return templateChild.name == live.name ? templateChild : null;
        }
        // A worn woodwall or black marble piece whose LOD bodies still carry the prefab's
        // worn meshes and materials gets a fixed per-prefab noise value; anything else gets zero.
        internal static float OriginalWornNoise(WearNTear wear, Transform body,
            LODGroup lod, LOD[] levels, GameObject prefab)
        {
            var blackMarble = prefab.name == "blackmarble_1x1";
            // && binds tighter than ||, so the first clause reads "neither woodwall nor black
            // marble".
            if (prefab.name != "woodwall" && !blackMarble || levels.Length != 2 ||
                MatchingPrefabSlots(wear, lod, levels, prefab) is null) return 0f;
            foreach (var stage in levels)
                foreach (var renderer in stage.renderers)
                    if (renderer && !IsNativeOnly(wear, body, renderer))
                    {
                        if (renderer is not MeshRenderer meshRenderer ||
                            !meshRenderer.TryGetComponent(out MeshFilter filter) || !filter.sharedMesh ||
                            filter.sharedMesh.subMeshCount != 1 || !meshRenderer.sharedMaterial)
                            return 0f;
                        var materialName = meshRenderer.sharedMaterial.name;
                        if ((blackMarble ? materialName != "blackmarble_worn" :
                            materialName != "woodwall_worn" && materialName != "woodwall_worn_lowlod") ||
                            !OriginalBodyMaterial(wear, meshRenderer, prefab, null,
                                filter.sharedMesh.name, materialName)) return 0f;
                    }
            return blackMarble ? 1.5f : 1.25f;
        }
        // Returns the prefab's material for this renderer when the renderer at the same path in
        // the prefab shares its mesh and material and both carry the expected names.
        private static Material OriginalBodyMaterial(WearNTear wear, MeshRenderer renderer,
            GameObject prefab, string rendererName, string meshName, string materialName)
        {
            // A null rendererName skips the name check.
            if (wear.gameObject == prefab || rendererName != null && renderer.name != rendererName)
                return null;
            var template = PrefabTransform(renderer.transform, wear.transform, prefab.transform);
            // The "is not { }" patterns catch C# null; the extra !material catches a destroyed
            // material.
            if (!template || template.GetComponent<MeshRenderer>() is not { } templateRenderer ||
                renderer.GetComponent<MeshRenderer>() != renderer ||
                !renderer.TryGetComponent(out MeshFilter filter) ||
                !templateRenderer.TryGetComponent(out MeshFilter templateFilter) ||
                !filter.sharedMesh || filter.sharedMesh != templateFilter.sharedMesh ||
                filter.sharedMesh.name != meshName ||
                templateRenderer.sharedMaterial is not { } material || !material ||
                material.name != materialName || material != renderer.sharedMaterial)
                return null;
            return material;
        }
        // The single active wear model, the piece itself when it has none, or null when
        // several distinct models are active.
        internal static GameObject ActiveBody(WearNTear wear)
        {
            if (!wear) return null;
            var fresh = wear.m_new;
            var worn = wear.m_worn;
            var broken = wear.m_broken;
            // A piece without wear models is its own body.
            if (!fresh && !worn && !broken) return wear.gameObject;
            // Anything but exactly one active unique body is ineligible.
            var active = fresh && fresh.activeInHierarchy ? fresh : null;
            if (worn && worn.activeInHierarchy)
            {
                // The same object assigned to two fields counts once; two distinct active objects
                // return null.
                if (active && active != worn) return null;
                active = worn;
            }
            if (broken && broken.activeInHierarchy)
            {
                if (active && active != broken) return null;
                active = broken;
            }
            return active;
        }
        // The native LOD must keep steering native far stages, mixed LODs without a pole
        // material, visibility-dependent fragments, and pieces showing a worn or broken model.
        private static bool NeedsNativeLod(WearNTear wear, bool mixed, bool nativeFarStage,
            Material poleMaterial)
        {
            if (nativeFarStage || mixed && poleMaterial is null ||
                BuildingFragmentVisibility.UsesVisibleFragments(wear)) return true;
            // True also when ActiveBody is null because several models are active.
            return (wear.m_new || wear.m_worn || wear.m_broken) &&
                ActiveBody(wear) != wear.m_new;
        }
        // The body must be a strict descendant of the piece and neither contain nor sit
        // inside another wear model.
        private static bool HasSeparateBody(WearNTear wear, Transform body)
        {
            // A missing model or the body itself counts as separate.
            bool Separate(GameObject other) => !other || other.transform == body ||
                (other.transform.IsChildOf(wear.transform) && !body.IsChildOf(other.transform) &&
                !other.transform.IsChildOf(body));
            if (body == wear.transform || !body.IsChildOf(wear.transform)) return false;
            return Separate(wear.m_new) && Separate(wear.m_worn) && Separate(wear.m_broken);
        }
        // Only the new model is active; no worn, broken, wet or snow object shows.
        internal static bool IsDryIntact(WearNTear wear)
        {
            return wear && wear.m_new && wear.m_new.activeInHierarchy &&
                (!wear.m_worn || !wear.m_worn.activeInHierarchy) &&
                (!wear.m_broken || !wear.m_broken.activeInHierarchy) &&
                (!wear.m_wet || !wear.m_wet.activeInHierarchy) &&
                (!wear.m_snow || !wear.m_snow.gameObject.activeInHierarchy) &&
                (!wear.m_snowWorn || !wear.m_snowWorn.gameObject.activeInHierarchy) &&
                (!wear.m_snowBroken || !wear.m_snowBroken.gameObject.activeInHierarchy);
        }
        // Renderers owned by the native state objects: the three snow shells, mesh and
        // particle renderers under the piece's own wet object, and mesh renderers inside
        // another inactive wear model of the piece.
        internal static bool IsNativeOnly(WearNTear wear, Transform model, Renderer source)
        {
            bool InOtherModel(GameObject other) => other && other.transform != model &&
                !other.activeInHierarchy && other.transform.IsChildOf(wear.transform) &&
                source.transform.IsChildOf(other.transform);
            if (!source || !source.transform.IsChildOf(wear.transform)) return false;
            // Snow shells are always native-only.
            if (source == wear.m_snow || source == wear.m_snowWorn || source == wear.m_snowBroken)
                return true;
            if (wear.m_wet && wear.m_wet.transform.IsChildOf(wear.transform) &&
                source.transform.IsChildOf(wear.m_wet.transform))
                return source is MeshRenderer || source.GetType() == WetRenderer;
            if (source is not MeshRenderer || source.transform.IsChildOf(model)) return false;
            // Only mesh renderers inside another wear model that is currently inactive count.
            return InOtherModel(wear.m_new) || InOtherModel(wear.m_worn) || InOtherModel(wear.m_broken);
        }
        private static bool Finite(Vector3 v)
        {
            return float.IsFinite(v.x) && float.IsFinite(v.y) && float.IsFinite(v.z);
        }
        // Rejects renderers outside the body model or with unsupported renderer, mesh or
        // material state; hidden or overridden renderers are also listed as unavailable.
        private string PanelBlocker(WearNTear wear, Transform model, MeshRenderer r,
            List<MeshRenderer> unavailablePanels, out bool usesColorVariation,
            bool allowColorVariation, Material poleMaterial = null,
            Material staticBodyMaterial = null, float wornNoise = 0f)
        {
            usesColorVariation = false;
            // Order matters: unavailablePanels is filled only in the last step, so a renderer is
            // listed there only when it is otherwise drawable.
            if (!r.transform.IsChildOf(model) || r == wear.m_snow || r == wear.m_snowWorn ||
                r == wear.m_snowBroken || wear.m_wet && r.transform.IsChildOf(wear.m_wet.transform))
                return "overlay or external wear model";
            // Light probes must be Off or BlendProbes.
            if (r.lightProbeUsage is not (LightProbeUsage.Off or LightProbeUsage.BlendProbes) ||
                !BuildingRenderGroup.SupportsRenderer(r))
                return "renderer state";
            if (!r.TryGetComponent(out MeshFilter filter) ||
                !BuildingRenderGroup.SupportsMesh(filter.sharedMesh) ||
                r.localToWorldMatrix.determinant <= 0)
                return "mesh or transform";
            // _materials is shared scratch; its contents are only valid until the next call.
            r.GetSharedMaterials(_materials);
            if (!BuildingRenderGroup.SupportsMaterials(_materials, filter.sharedMesh.subMeshCount,
                poleMaterial, staticBodyMaterial, allowColorVariation, wornNoise))
                return "unsupported material";
            // Colour variation is detected only when allowed and no pole or static body material
            // was supplied; usesColorVariation stays set even if a later check rejects the
            // renderer.
            if (allowColorVariation && !poleMaterial && !staticBodyMaterial)
                foreach (var material in _materials)
                    usesColorVariation |= BuildingRenderGroup.HasObjectNoise(material);
            if (!r.enabled || !r.gameObject.activeInHierarchy || r.forceRenderingOff ||
                !BuildingMaterialOverrides.TryRead(r, ref _overrideScratch, _materials,
                    out _, true))
            {
                unavailablePanels.Add(r);
                return "hidden renderer or material override";
            }
            return null;
        }
        /// <summary>
        /// Drops every cached prefab verdict and the scratch state, so the next query rescans each
        /// prefab.
        /// </summary>
        internal void Clear()
        {
            _prefabs.Clear();
            _checkedEspHover = null;
            _components.Clear(); _lods.Clear(); _levels.Clear(); _members.Clear();
            _sharedMembers.Clear(); _renderers.Clear(); _materials.Clear();
            _overrideScratch = null;
        }
    }
}
