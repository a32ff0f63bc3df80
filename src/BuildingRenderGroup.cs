/*
 * Replaces the mesh renderers of a set of building pieces with a few combined proxy meshes, and
 * switches between drawing the proxy and drawing the original renderers. Prepare runs as an
 * iterator after the constructor. It checks the stages and native LOD groups, snapshots each
 * source into a SourceSlot, and groups submeshes by render state, vertex layout, property
 * overrides and cell. It then builds one combined mesh per group under a hidden proxy object,
 * which gets its own LODGroup when the units have LOD. TryActivate rechecks every source and
 * commits, ApplyCameraRange decides per camera which side draws, and SetDrawingProxy flips the
 * proxy's active state and each source's forceRenderingOff together. Dispose undoes what the group
 * changed and destroys what it created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace BlastedSwimmingTarredBugFix
{
    /// <summary>
    /// _hidden is true exactly while the proxy is active and the sources are forced off;
    /// ValidateFrameState and ValidateRenderer both fail when that pairing breaks.
    /// </summary>
    internal sealed class BuildingRenderGroup : IDisposable
    {
        /// <summary>
        /// Near-stage bounds whose diagonal reaches this size, together with at least
        /// DetailedBatchTriangles triangles in the near batches, set _preferNativeClose in Prepare.
        /// </summary>
        private const float WideBatchDiagonal = 12f;
        private const int DetailedBatchTriangles = 512;
        /// <summary>
        /// Hysteresis for _preferNativeClose in ApplyCameraRange: once the outer camera was allowed
        /// the proxy it keeps it until it comes within 8 units of the near bounds, and after that
        /// it must move beyond 10 units before the proxy draws again.
        /// </summary>
        private const float NativeCloseDistance = 8f;
        private const float ResumeMergeDistance = 10f;
        /// <summary>
        /// Property IDs read by the material checks; HasObjectNoise tests _ValueNoise.
        /// </summary>
        private static readonly int Noise = Shader.PropertyToID("_ValueNoise");
        private static readonly int VertexNoise = Shader.PropertyToID("_ValueNoiseVertex");
        private static readonly int Mode = Shader.PropertyToID("_Mode");
        private static readonly int ZWrite = Shader.PropertyToID("_ZWrite");
        private static readonly int SrcBlend = Shader.PropertyToID("_SrcBlend");
        private static readonly int DstBlend = Shader.PropertyToID("_DstBlend");

        private static readonly int Moveable = Shader.PropertyToID("_MoveableObject");
        private static readonly int Triplanar = Shader.PropertyToID("_TriplanarMap");
        private static readonly int LocalTriplanar = Shader.PropertyToID("_TriplanarLocalPos");

        /// <summary>
        /// One snapshot per renderer across all stages, filled in stage order by Prepare;
        /// SourceSlot.Lod indexes _originalLods.
        /// </summary>
        private readonly SourceSlot[] _sources;
        /// <summary>
        /// One entry per unit when the group has LOD stages, otherwise empty; ValidateAllSources
        /// checks the layout of each.
        /// </summary>
        private readonly OriginalLod[] _originalLods;
        private readonly Material _poleBodyMaterial;
        /// <summary>
        /// Null when the units have no static body material, true when it is named "iron", false
        /// for any other; ValidateFrameState passes it on so batches are rechecked under the same
        /// branch that accepted them.
        /// </summary>
        private readonly bool? _standardBody;
        private readonly bool _usesColorVariation;
        private readonly float _wornNoise;
        /// <summary>
        /// Created lazily and reused both for reading overrides and for applying them to batches;
        /// each read overwrites its contents.
        /// </summary>
        private MaterialPropertyBlock _overrideScratch;
        private GameObject _proxy;
        private LODGroup _proxyLod;
        /// <summary>
        /// True while the proxy draws and the sources are forced off.
        /// </summary>
        private bool _hidden;
        private bool _disposed;
        /// <summary>
        /// Set by TryActivate and handed to BuildingFragmentVisibility.Remove on Dispose.
        /// </summary>
        private bool _committed;
        /// <summary>
        /// Latched when a wake-up check in ApplyCameraRange fails; from then on ValidateFrameState
        /// fails and ApplyCameraRange no longer switches the group.
        /// </summary>
        private bool _sourceRejected;
        private bool _hasFragmentWitnesses;
        private readonly Vector3 _lodCenter;
        private readonly bool _limitLodRange;
        /// <summary>
        /// Set for more than 512 units that are all corner timbers: Prepare splits batches into
        /// 16-unit cells, and once the proxy draws ApplyCameraRange leaves it on.
        /// </summary>
        private readonly bool _cornerTimbers;
        /// <summary>
        /// Box around every unit's LOD reference point, grown in Prepare only when _limitLodRange;
        /// _lodRadius is the largest distance from _lodCenter to one of those points.
        /// </summary>
        private Bounds _lodCenters;
        private Bounds _nearBounds;
        private Bounds _batchBounds;
        private float _lodRadius;
        /// <summary>
        /// Size-to-height ratios from Prepare, multiplied by the camera distance factor in
        /// ApplyCameraRange; _farEndScale stays zero for one-stage groups, which turns the far
        /// window off.
        /// </summary>
        private float _nearDistanceScale;
        private float _farStartScale;
        private float _farEndScale;
        private bool _preferNativeClose;
        /// <summary>
        /// Remembers the outer camera's last near-bounds decision, which picks the hysteresis
        /// threshold.
        /// </summary>
        private Camera _lastCamera;
        private bool _lastCloseAllowed;
        /// <summary>
        /// Cache of a native decision: while the same outer camera keeps the same distance factor
        /// and stays inside this sphere, ApplyCameraRange returns without recomputing.
        /// </summary>
        private Camera _nativeCamera;
        private Vector3 _nativePosition;
        private float _nativeFactor;
        private float _nativeRadiusSquared;
        /// <summary>
        /// Set when the proxy should draw but its bounds lay outside the outer camera's frustum; a
        /// later call with sameView then returns early.
        /// </summary>
        private bool _outsideFrustum;

        /// <summary>
        /// One entry per combined mesh across all stages, with the state it was built from and the
        /// shader seen then, so ValidateFrameState can notice a shader swap; Dispose destroys each
        /// mesh.
        /// </summary>
        private readonly List<((Material Material, int Layer, uint LayerMask,
                ShadowCastingMode Shadows, bool ReceiveShadows,
                LightProbeUsage LightProbes, ReflectionProbeUsage Reflections,
                MotionVectorGenerationMode MotionVectors, int Priority,
                bool OcclusionDynamic, bool StaticShadow, Scene Scene) state,
            Shader shader, Mesh mesh, MeshRenderer renderer)> _batches =
            new List<((Material, int, uint, ShadowCastingMode, bool,
                LightProbeUsage, ReflectionProbeUsage,
                MotionVectorGenerationMode, int, bool, bool, Scene),
                Shader, Mesh, MeshRenderer)>();

        // Shared by every cheap read; detailed setup callers own no reusable
        // state from this buffer after the method returns.
        private readonly List<Material> _sharedMaterials = new List<Material>(1);

        /// <summary>
        /// Value key of the settings units must share to join one group: the first near renderer's
        /// state, the world size in millimetres, both transition heights, and the unit flags and
        /// materials. As a record struct its equality compares every field.
        /// </summary>
        internal readonly record struct Cohort
        {
            private readonly (Material Material, int Layer, uint LayerMask,
                ShadowCastingMode Shadows, bool ReceiveShadows,
                LightProbeUsage LightProbes, ReflectionProbeUsage Reflections,
                MotionVectorGenerationMode MotionVectors, int Priority,
                bool OcclusionDynamic, bool StaticShadow, Scene Scene) _state;

            private readonly int _sizeMillimeters;
            private readonly float _wornNoise;
            private readonly float _near;
            private readonly float _far;
            private readonly bool _mixedLod;
            private readonly bool _nativeFar;
            private readonly bool _cameraRange;
            private readonly bool _colorVariation;
            private readonly Material _pole;
            private readonly Material _staticBody;
            internal Cohort(BuildingRenderSelection.Unit unit)
            {
                _state = State(unit.Stages[0][0]);
                _wornNoise = unit.WornNoise;
                // Rounding absorbs float noise: world sizes 4.0004 and 4.0001 both give 4000.
                _sizeMillimeters = Mathf.RoundToInt(unit.WorldSize * 1000f);
                // -1 marks a missing height, so a unit without LOD never equals one whose height
                // is zero.
                _near = unit.Heights.Length != 0 ? unit.Heights[0] : -1f;
                _far = unit.Heights.Length > 1 ? unit.Heights[1] : -1f;
                _mixedLod = unit.MixedLod;
                _nativeFar = unit.NativeFarStage;
                _cameraRange = unit.NeedsCameraRange;
                _colorVariation = unit.UsesColorVariation;
                _pole = unit.PoleBodyMaterial;
                _staticBody = unit.StaticBodyMaterial;
            }
        }

        internal int SourceCount => _sources.Length;
        /// <summary>
        /// True when ApplyCameraRange must switch the group; otherwise TryActivate turns the proxy
        /// on and leaves it on.
        /// </summary>
        internal bool NeedsCameraRange => _limitLodRange || _preferNativeClose || _cornerTimbers;
        /// <summary>
        /// True while a corner-timber proxy draws, or, while sources draw, when a native decision
        /// is cached or a frustum miss is remembered; these are the states in which
        /// ApplyCameraRange can return early.
        /// </summary>
        internal bool StableForView => _hidden ? _cornerTimbers : _nativeCamera is not null || _outsideFrustum;
        internal bool DrawingProxy => _hidden;
        /// <summary>
        /// Native renderers draw because the outer camera came too close to the near bounds.
        /// </summary>
        internal bool RestingClose => _preferNativeClose && _lastCamera && !_lastCloseAllowed && !_hidden;
        internal int NearRendererCount { get; private set; }
        internal int OriginalNearDrawCount { get; private set; }
        internal bool MixedLod { get; }
        /// <summary>
        /// Pole and corner-timber groups require every piece to stay dry and intact in TryActivate.
        /// </summary>
        internal bool RequiresDryIntact => _poleBodyMaterial is not null || _cornerTimbers;

        /// <summary>
        /// Only copies settings from the first unit and sizes the arrays. Prepare must run before
        /// TryActivate can succeed, since ValidateState fails without a proxy.
        /// </summary>
        internal BuildingRenderGroup(MeshRenderer[][] stages, Vector3 referencePoint,
            List<BuildingRenderSelection.Unit> units)
        {
            BuildingRenderSelection.Unit first = units[0];
            bool hasLod = first.Heights.Length != 0;
            MixedLod = first.MixedLod;
            _usesColorVariation = first.UsesColorVariation;
            _wornNoise = first.WornNoise;
            // For example, 600 units that are all corner timbers set this; 300 do not.
            _cornerTimbers = units.Count > 512 && first.IsCornerTimber &&
                units.All(unit => unit.IsCornerTimber);
            _poleBodyMaterial = first.PoleBodyMaterial;
            Material staticBody = first.StaticBodyMaterial;
            _standardBody = staticBody ? staticBody.name == "iron" : (bool?)null;
            // One slot per renderer across both stages.
            _sources = new SourceSlot[stages.Sum(stage => stage.Length)];
            _originalLods = new OriginalLod[hasLod ? units.Count : 0];
            // Units that ask for it, and LOD groups with fewer than eight near renderers and no
            // pole material, are switched by the distance windows derived from LOD sizes in
            // ApplyCameraRange.
            _limitLodRange = first.NeedsCameraRange ||
                hasLod && _poleBodyMaterial is null && stages[0].Length < 8;
            _lodCenter = referencePoint;
            _lodCenters = new Bounds(referencePoint, Vector3.zero);
        }

        internal MeshRenderer Source(int index) => _sources[index].Renderer;

        internal int ProxyRendererCount => _batches.Count;
        internal int OriginalLodCount => _originalLods.Length;
        /// <summary>
        /// Full layout check of one unit's native LODGroup, indexed like the unit list.
        /// </summary>
        internal bool ValidateLodLayout(int index) =>
            _originalLods[index].MatchesLayout();

        private static (Material Material, int Layer, uint LayerMask,
            ShadowCastingMode Shadows, bool ReceiveShadows,
            LightProbeUsage LightProbes, ReflectionProbeUsage Reflections,
            MotionVectorGenerationMode MotionVectors, int Priority,
            bool OcclusionDynamic, bool StaticShadow, Scene Scene) State(MeshRenderer r) =>
            ReadState(r, r.gameObject, r.sharedMaterial);

        /// <summary>
        /// The material is a parameter so callers can pass the first entry of a material list they
        /// already read, and Prepare can replace it per submesh.
        /// </summary>
        private static (Material Material, int Layer, uint LayerMask,
            ShadowCastingMode Shadows, bool ReceiveShadows,
            LightProbeUsage LightProbes, ReflectionProbeUsage Reflections,
            MotionVectorGenerationMode MotionVectors, int Priority,
            bool OcclusionDynamic, bool StaticShadow, Scene Scene) ReadState(
            MeshRenderer r, GameObject owner, Material material)
        {
            return (material, owner.layer, r.renderingLayerMask,
                r.shadowCastingMode, r.receiveShadows, r.lightProbeUsage,
                r.reflectionProbeUsage, r.motionVectorGenerationMode,
                r.rendererPriority, r.allowOcclusionWhenDynamic,
                r.staticShadowCaster, owner.scene);
        }

        /// <summary>
        /// A lightmap index of -1 or 65535 counts as no lightmap.
        /// </summary>
        private static bool NoLightmap(int index) => index == -1 || index == 65535;

        /// <summary>
        /// Rejects renderers that depend on settings BuildBatch does not copy to the proxy
        /// renderer: static batching, extra vertex streams, probe anchors or proxy volumes,
        /// lightmaps, or a non-default sorting order or layer.
        /// </summary>
        internal static bool SupportsRenderer(MeshRenderer r) =>
            !r.isPartOfStaticBatch && !r.additionalVertexStreams &&
            !r.probeAnchor && !r.lightProbeProxyVolumeOverride &&
            NoLightmap(r.lightmapIndex) &&
            NoLightmap(r.realtimeLightmapIndex) && r.sortingOrder == 0 &&
            r.sortingLayerID == 0;

        /// <summary>
        /// Only readable meshes with vertices and non-empty triangle submeshes are accepted for CPU
        /// combining.
        /// </summary>
        internal static bool SupportsMesh(Mesh mesh)
        {
            if (!mesh || !mesh.isReadable || mesh.vertexCount == 0 ||
                mesh.subMeshCount == 0)
            {
                return false;
            }

            for (int i = 0; i < mesh.subMeshCount; i++)
            {
                if (mesh.GetTopology(i) != MeshTopology.Triangles ||
                    mesh.GetIndexCount(i) == 0)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Needs one material per submesh, and pole or static-body groups also need a single
        /// submesh; each material must then pass AllowsMaterial.
        /// </summary>
        internal static bool SupportsMaterials(
            List<Material> materials, int subMeshes, Material poleMaterial = null,
            Material staticBodyMaterial = null, bool allowColorVariation = false,
            float wornNoise = 0f)
        {
            if (materials.Count != subMeshes ||
                (poleMaterial is not null || staticBodyMaterial is not null) &&
                subMeshes != 1)
            {
                return false;
            }

            foreach (Material material in materials)
            {
                if (!AllowsMaterial(material, poleMaterial, staticBodyMaterial,
                    allowColorVariation, wornNoise))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Without a static body material only "Custom/Piece" materials pass. With one, the
        /// material must be that same object and its name picks the check: "iron" needs the
        /// "Standard" shader plus the opaque Standard values, "stonefence_mat" needs
        /// "Custom/StaticRock".
        /// </summary>
        private static bool AllowsMaterial(Material m, Material poleMaterial,
            Material staticBodyMaterial, bool allowColorVariation, float wornNoise)
        {
            if (!m || !m.shader)
            {
                return false;
            }

            if (staticBodyMaterial is null)
            {
                return m.shader.name == "Custom/Piece" &&
                    AllowsMaterialValues(m, poleMaterial, null,
                        allowColorVariation, null, wornNoise);
            }

            bool standard = m.name == "iron";
            return ReferenceEquals(m, staticBodyMaterial) &&
                (standard ? m.shader.name == "Standard"
                    : m.name == "stonefence_mat" &&
                      m.shader.name == "Custom/StaticRock") &&
                AllowsMaterialValues(m, poleMaterial, standard, false);
        }

        /// <summary>
        /// Object noise counts only when the property exists and is non-zero.
        /// </summary>
        internal static bool HasObjectNoise(Material material) =>
            material.HasProperty(Noise) && material.GetFloat(Noise) != 0f;

        /// <summary>
        /// Three branches, chosen by the arguments: static body (standardBody set), pole
        /// (poleMaterial set), else piece materials. A piece material without object noise passes
        /// whenever it sorts before GeometryLast; one with noise needs allowColorVariation, a noise
        /// value in (0, 1] or equal to wornNoise, and an opaque geometry-queue setup.
        /// </summary>
        private static bool AllowsMaterialValues(Material m,
            Material poleMaterial = null, bool? standardBody = null,
            bool allowColorVariation = false,
            Dictionary<Material, bool> frameColorChecks = null, float wornNoise = 0f)
        {
            if (standardBody != null)
            {
                if (m.renderQueue != (int)RenderQueue.Geometry ||
                    HasObjectNoise(m))
                {
                    return false;
                }

                // For iron, Mode 0, ZWrite on, One/Zero blending and no alpha keywords are
                // required; the stone fence needs only the queue and noise checks above.
                return !standardBody.Value || m.HasProperty(Mode) &&
                    m.GetFloat(Mode) == 0 && m.HasProperty(ZWrite) &&
                    m.GetFloat(ZWrite) == 1 && m.HasProperty(SrcBlend) &&
                    m.GetFloat(SrcBlend) == (float)BlendMode.One &&
                    m.HasProperty(DstBlend) &&
                    m.GetFloat(DstBlend) == (float)BlendMode.Zero &&
                    !m.IsKeywordEnabled("_ALPHATEST_ON") &&
                    !m.IsKeywordEnabled("_ALPHABLEND_ON") &&
                    !m.IsKeywordEnabled("_ALPHAPREMULTIPLY_ON");
            }

            if (poleMaterial is not null)
            {
                // The pole material must be that exact object, with noise exactly 0.5 and no
                // vertex noise.
                return ReferenceEquals(m, poleMaterial) &&
                    m.renderQueue == (int)RenderQueue.Geometry &&
                    m.HasProperty(Noise) && m.GetFloat(Noise) == .5f &&
                    m.HasProperty(VertexNoise) && m.GetFloat(VertexNoise) == 0;
            }

            if (!HasObjectNoise(m))
            {
                return m.renderQueue < (int)RenderQueue.GeometryLast;
            }

            if (!allowColorVariation)
            {
                return false;
            }

            float noise = m.GetFloat(Noise);
            // Example: noise 0.3 passes, 1.5 passes only when wornNoise is 1.5, and 0 never gets
            // here because HasObjectNoise already returned false.
            if (!(noise > 0 && noise <= 1f) && noise != wornNoise)
            {
                return false;
            }

            // The per-frame cache is keyed by material alone and consulted only after the noise
            // check, because that check depends on this group's wornNoise while the rest depends
            // only on the material.
            if (frameColorChecks != null &&
                frameColorChecks.TryGetValue(m, out bool cached))
            {
                return cached;
            }

            // Vertex noise must lie in (0.5, 1]; triplanar mapping is tolerated unless its
            // local-position flag is set; missing mode or blend properties count as opaque
            // defaults.
            bool result = m.renderQueue == (int)RenderQueue.Geometry &&
                m.HasProperty(VertexNoise) && m.GetFloat(VertexNoise) > .5f &&
                m.GetFloat(VertexNoise) <= 1f &&
                (!m.HasProperty(Moveable) || m.GetFloat(Moveable) == 0) &&
                (!m.HasProperty(Triplanar) || m.GetFloat(Triplanar) == 0 ||
                 !m.HasProperty(LocalTriplanar) || m.GetFloat(LocalTriplanar) == 0) &&
                (!m.HasProperty(Mode) || m.GetFloat(Mode) == 0) &&
                (!m.HasProperty(ZWrite) || m.GetFloat(ZWrite) == 1) &&
                (!m.HasProperty(SrcBlend) ||
                 m.GetFloat(SrcBlend) == (float)BlendMode.One) &&
                (!m.HasProperty(DstBlend) ||
                 m.GetFloat(DstBlend) == (float)BlendMode.Zero) &&
                !m.IsKeywordEnabled("_ALPHATEST_ON") &&
                !m.IsKeywordEnabled("_ALPHABLEND_ON") &&
                !m.IsKeywordEnabled("_ALPHAPREMULTIPLY_ON") &&
                m.GetTag("RenderType", false) == "Opaque";

            // Add cannot meet a duplicate key here, since TryGetValue above missed.
            frameColorChecks?.Add(m, result);
            return result;
        }

        /// <summary>
        /// Rereads the renderer's overrides through the scratch block and compares them with the
        /// snapshot taken in Prepare; ValidateRenderer passes true right after filling
        /// _sharedMaterials for this renderer.
        /// </summary>
        internal bool PropertiesMatch(int slot, bool materialsAlreadyRead = false)
        {
            return BuildingMaterialOverrides.TryRead(_sources[slot].Renderer,
                ref _overrideScratch, _sharedMaterials,
                out BuildingMaterialOverrides.Values properties,
                materialsAlreadyRead) && properties == _sources[slot].Properties;
        }

        /// <summary>
        /// Combines the listed (source, submesh) pairs into one single-submesh mesh on a new child
        /// of _proxy and copies the render state onto its renderer; vertices are moved so the mesh
        /// origin is the centre of the sources' world bounds, and the child is placed there.
        /// </summary>
        private MeshRenderer BuildBatch(
            (Material, int, uint, ShadowCastingMode, bool, LightProbeUsage,
                ReflectionProbeUsage, MotionVectorGenerationMode, int, bool,
                bool, Scene) state,
            BuildingMaterialOverrides.Values properties,
            List<(int source, int subMesh)> inputs)
        {
            Bounds bounds = _sources[inputs[0].source].Renderer.bounds;
            for (int i = 1; i < inputs.Count; i++)
            {
                bounds.Encapsulate(_sources[inputs[i].source].Renderer.bounds);
            }

            // _batchBounds covers every batch of every stage and is the box ApplyCameraRange tests
            // against the frustum.
            if (_batches.Count == 0)
            {
                _batchBounds = bounds;
            }
            else
            {
                _batchBounds.Encapsulate(bounds);
            }

            // Example: sources spanning x 10 to 30 give centre 20, so a vertex at world x 25 lands
            // at local 5 and the child sits at 20.
            Matrix4x4 worldToLocal = Matrix4x4.Translate(-bounds.center);
            var combine = new CombineInstance[inputs.Count];
            int vertices = 0;
            long indices = 0;
            for (int i = 0; i < inputs.Count; i++)
            {
                var (source, subMesh) = inputs[i];
                SourceSlot slot = _sources[source];
                // checked makes a vertex-count overflow throw instead of wrapping past the UInt32
                // decision below. indices sums index counts to match GetIndexCount on the
                // result.
                vertices = checked(vertices + slot.Mesh.vertexCount);
                indices += slot.Mesh.GetIndexCount(subMesh);
                combine[i] = new CombineInstance
                {
                    mesh = slot.Mesh,
                    subMeshIndex = subMesh,
                    transform = worldToLocal * slot.World
                };
            }

            // Hidden from the hierarchy and not saved, like the proxy.
            var body = new GameObject("Blasted building mesh");
            body.transform.SetParent(_proxy.transform, false);
            body.hideFlags = HideFlags.HideInHierarchy | HideFlags.DontSave;
            body.transform.position = bounds.center;
            body.layer = state.Item2;
            MeshFilter filter = body.AddComponent<MeshFilter>();
            MeshRenderer renderer = body.AddComponent<MeshRenderer>();
            // Combined only from already readable, triangle CPU meshes.
            var mesh = new Mesh {
                name = "Blasted building mesh",
                hideFlags = HideFlags.DontSave
            };
            // Registered before combining so Dispose still destroys the mesh if the checks below
            // throw.
            _batches.Add((state, state.Item1.shader, mesh, renderer));
            // More than 65535 vertices needs 32-bit indices; 70000 vertices, for example, switches
            // to UInt32.
            if (vertices > ushort.MaxValue)
            {
                mesh.indexFormat = IndexFormat.UInt32;
            }

            // Merges all submeshes into one, applies each transform and skips lightmap data.
            mesh.CombineMeshes(combine, true, true, false);
            // The result must be non-empty, have no more vertices than the inputs, one submesh,
            // and exactly the summed index count.
            if (mesh.vertexCount == 0 || mesh.vertexCount > vertices ||
                mesh.subMeshCount != 1 ||
                mesh.GetIndexCount(0) != (ulong)indices)
            {
                throw new InvalidOperationException(
                    "Combined building mesh is incomplete.");
            }

            // Uploads the mesh and marks it no longer readable, so the CPU copy can be released.
            mesh.UploadMeshData(true);
            filter.sharedMesh = mesh;
            renderer.sharedMaterial = state.Item1;
            // Overrides are applied only when the group's values differ from default.
            if (properties != default)
            {
                _overrideScratch ??= new MaterialPropertyBlock();
                properties.Apply(_overrideScratch);
                renderer.SetPropertyBlock(_overrideScratch);
            }

            renderer.renderingLayerMask = state.Item3;
            renderer.shadowCastingMode = state.Item4;
            renderer.receiveShadows = state.Item5;
            renderer.lightProbeUsage = state.Item6;
            renderer.reflectionProbeUsage = state.Item7;
            renderer.motionVectorGenerationMode = state.Rest.Item1;
            renderer.rendererPriority = state.Rest.Item2;
            renderer.allowOcclusionWhenDynamic = state.Rest.Item3;
            renderer.staticShadowCaster = state.Rest.Item4;
            // Local bounds centred on the child equal the union of source bounds, since the child
            // sits at that centre.
            renderer.localBounds = new Bounds(Vector3.zero, bounds.size);
            return renderer;
        }

        /// <summary>
        /// Same checks as ValidateFrameState, without a per-frame material cache.
        /// </summary>
        internal bool ValidateState() => ValidateFrameState(null);

        /// <summary>
        /// Group-level check only: fails when the group was rejected or disposed, fragment
        /// visibility went away, the proxy is gone or its active state disagrees with _hidden, or
        /// the proxy LODGroup is missing or disabled. Each batch must then keep its mesh, enabled
        /// renderer, material, shader and acceptable material values; sources are not checked here.
        /// </summary>
        internal bool ValidateFrameState(
            Dictionary<Material, bool> frameColorChecks)
        {
            if (_sourceRejected || _disposed ||
                _hasFragmentWitnesses && !BuildingFragmentVisibility.Available ||
                !_proxy || _proxy.activeSelf != _hidden ||
                _originalLods.Length != 0 && (!_proxyLod || !_proxyLod.enabled))
            {
                return false;
            }

            foreach (var batch in _batches)
            {
                if (!batch.mesh || !batch.renderer || !batch.renderer.enabled ||
                    !batch.state.Item1 ||
                    batch.state.Item1.shader != batch.shader ||
                    !AllowsMaterialValues(batch.state.Item1, _poleBodyMaterial,
                        _standardBody, _usesColorVariation, frameColorChecks,
                        _wornNoise))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Last check before use: each piece must still be trackable and keep the same active body
        /// holding all its sources, with matching worn noise and fragment state, and then every
        /// source snapshot is compared. On success the group is committed, and groups that need no
        /// camera range start drawing the proxy at once.
        /// </summary>
        internal bool TryActivate(List<BuildingRenderSelection.Unit> units,
            BuildingRenderSelection selection, ZNetScene scene)
        {
            if (!ValidateState())
            {
                return false;
            }

            // Consecutive units of the same piece skip the repeated CanTrack and dry-intact
            // checks.
            WearNTear previousPiece = null;
            foreach (BuildingRenderSelection.Unit unit in units)
            {
                if (!unit.Piece || !unit.Piece.isActiveAndEnabled ||
                    unit.Piece != previousPiece && (!selection.CanTrack(unit.Piece, scene) ||
                    RequiresDryIntact && !BuildingRenderSelection.IsDryIntact(unit.Piece)))
                {
                    return false;
                }
                previousPiece = unit.Piece;

                GameObject body = BuildingRenderSelection.ActiveBody(unit.Piece);
                if (!body || !body.transform.IsChildOf(unit.Piece.transform))
                {
                    return false;
                }

                // A non-zero worn noise requires the body to be the piece's worn body, and its
                // native noise, looked up through the prefab, must still equal the group's value.
                if (_wornNoise != 0f)
                {
                    GameObject prefab = scene
                        ? scene.GetPrefab(unit.Piece.GetComponent<ZNetView>()
                            .GetZDO().GetPrefab())
                        : null;
                    if (!prefab || body != unit.Piece.m_worn || !unit.Lod ||
                        BuildingRenderSelection.OriginalWornNoise(unit.Piece,
                            body.transform, unit.Lod, unit.Lod.GetLODs(), prefab) != _wornNoise)
                    {
                        return false;
                    }
                }

                foreach (MeshRenderer[] stage in unit.Stages)
                {
                    foreach (MeshRenderer source in stage)
                    {
                        if (!source || !source.transform.IsChildOf(body.transform))
                        {
                            return false;
                        }
                    }
                }

                // Each near source must have a fragment witness exactly when its piece uses
                // visible fragments; this is checked only when the group or this piece involves
                // fragments.
                bool fragments = BuildingFragmentVisibility.UsesVisibleFragments(
                    unit.Piece);
                if ((_hasFragmentWitnesses || fragments) &&
                    unit.Stages[0].Any(source =>
                        BuildingFragmentVisibility.HasWitness(source,
                            unit.Piece.gameObject, _proxy) != fragments))
                {
                    return false;
                }
            }

            if (!ValidateAllSources())
            {
                return false;
            }

            _committed = true;
            if (!NeedsCameraRange)
            {
                SetDrawingProxy(true);
            }

            return true;
        }

        /// <summary>
        /// Decides for one camera whether the proxy draws. close starts true for a positive
        /// distance factor and is narrowed by the near-bounds hysteresis and the LOD windows, while
        /// retain tracks how far the camera may move before a native decision could change. Only
        /// the outer camera updates the caches. Switching to the proxy also needs the batch bounds
        /// in the frustum, room in wakeBudget and a full revalidation.
        /// </summary>
        internal void ApplyCameraRange(
            Camera camera, Vector3 cameraPosition, float distanceFactor,
            bool outerCamera, bool sameView, ref int wakeBudget,
            in Matrix4x4 cullingMatrix, Plane[] planes, ref bool planesReady)
        {
            // A drawing corner-timber proxy is never switched back.
            if (_cornerTimbers && _hidden)
            {
                return;
            }

            if (sameView && _outsideFrustum)
            {
                return;
            }

            _outsideFrustum = false;
            // Cached native decision: same outer camera and factor, still inside the retain
            // sphere.
            if (outerCamera && !_hidden && ReferenceEquals(camera, _nativeCamera) &&
                distanceFactor == _nativeFactor &&
                (cameraPosition - _nativePosition).sqrMagnitude < _nativeRadiusSquared)
            {
                return;
            }

            _nativeCamera = null;
            // A non-positive factor keeps the sources and leaves retain infinite, so the cache
            // holds until the camera or the factor changes.
            bool close = distanceFactor > 0f;
            float retain = close ? 0f : float.PositiveInfinity;
            float rejection = float.PositiveInfinity;
            if (close && _preferNativeClose)
            {
                // Example: with threshold 10 and the camera 5 units from _nearBounds, close
                // becomes false and retain is 10 - 5 = 5.
                float closeDistance = outerCamera && _lastCamera == camera &&
                    _lastCloseAllowed
                    ? NativeCloseDistance
                    : ResumeMergeDistance;
                float squared = _nearBounds.SqrDistance(cameraPosition);
                close = squared > closeDistance * closeDistance;
                if (!close)
                {
                    retain = closeDistance - Mathf.Sqrt(squared);
                }
                else
                {
                    // When the proxy is allowed, rejection is the distance left before the 8-unit
                    // native zone, and it caps retain below.
                    rejection = Mathf.Sqrt(squared) - NativeCloseDistance;
                }

                if (outerCamera)
                {
                    _lastCamera = camera;
                    _lastCloseAllowed = close;
                }
            }

            if (close && _limitLodRange)
            {
                // Near window: the near LOD distance with a 0.8 margin, shrunk by the spread of
                // unit centres. Example: scale 20, factor 1 and radius 2 give 14; a camera 10 away
                // is close, while one 18 away is not and retains 4.
                float nearLimit = _nearDistanceScale * distanceFactor * .8f - _lodRadius;
                float nearSquared = (cameraPosition - _lodCenter).sqrMagnitude;
                close = nearLimit > 0f && nearSquared < nearLimit * nearLimit;
                if (!close)
                {
                    retain = nearLimit > 0f
                        ? Mathf.Sqrt(nearSquared) - nearLimit
                        : float.PositiveInfinity;
                }

                // Far window for two-stage groups: the camera must be farther than the far start
                // (divided by 0.8, so pushed outward) from the centre box, and the box's farthest
                // corner must lie within the far end (times 0.8).
                if (!close && _farEndScale > 0f)
                {
                    float farLimit = _farStartScale * distanceFactor / .8f;
                    float closeMaximum = _farEndScale * distanceFactor * .8f;
                    Vector3 delta = cameraPosition - _lodCenters.center;
                    Vector3 offset = new Vector3(Mathf.Abs(delta.x), Mathf.Abs(delta.y),
                        Mathf.Abs(delta.z)) + _lodCenters.extents;
                    float farSquared = _lodCenters.SqrDistance(cameraPosition);
                    float closeSquared = offset.sqrMagnitude;
                    close = farSquared > farLimit * farLimit && closeSquared < closeMaximum * closeMaximum;
                    if (!close)
                    {
                        // Both far bounds must hold, so the larger shortfall is the distance the
                        // camera must still travel.
                        retain = Mathf.Min(retain,
                            Mathf.Max(farLimit - Mathf.Sqrt(farSquared),
                                Mathf.Sqrt(closeSquared) - closeMaximum));
                    }
                }
            }

            // Capping by rejection keeps the cache radius within the distance at which the
            // near-bounds hysteresis could flip.
            retain = Mathf.Min(retain, rejection);
            // Only native outcomes for the outer camera are cached, shrunk by 0.001 so a camera on
            // the boundary recomputes.
            if (!close && outerCamera && retain > .001f)
            {
                _nativeCamera = camera;
                _nativePosition = cameraPosition;
                _nativeFactor = distanceFactor;
                float safe = retain - .001f;
                _nativeRadiusSquared = safe * safe;
            }

            // Nothing to do when the state already matches or the group is dead.
            if (_hidden == close || _disposed || _sourceRejected)
            {
                return;
            }

            if (close)
            {
                if (!planesReady)
                {
                    GeometryUtility.CalculateFrustumPlanes(cullingMatrix, planes);
                    planesReady = true;
                }

                // A proxy outside the view is not woken; for the outer camera the miss is
                // remembered for the same view.
                if (!GeometryUtility.TestPlanesAABB(planes, _batchBounds))
                {
                    _outsideFrustum = outerCamera;
                    return;
                }

                // A negative budget means no limit. Otherwise a group larger than the remaining
                // budget waits unless the budget still equals 256, and the budget drops by the
                // source count but not below zero. Example: budget 300 with 120 sources leaves
                // 180.
                if (wakeBudget >= 0)
                {
                    if (_sources.Length > wakeBudget && wakeBudget != 256)
                    {
                        return;
                    }

                    wakeBudget = Math.Max(0, wakeBudget - _sources.Length);
                }

                // Waking revalidates everything, and a failure latches _sourceRejected so the
                // group is never switched again.
                if (!ValidateFrameState(null) || !ValidateAllSources())
                {
                    _sourceRejected = true;
                    return;
                }
            }

            SetDrawingProxy(close);
        }

        /// <summary>
        /// Fragment witnesses move first, using the old _hidden; then the proxy and every live
        /// source flip together. If any step throws, the group disposes itself and rethrows.
        /// </summary>
        private void SetDrawingProxy(bool value)
        {
            if (_hidden == value)
            {
                return;
            }

            try
            {
                if (_hasFragmentWitnesses)
                {
                    foreach (SourceSlot source in _sources)
                    {
                        BuildingFragmentVisibility.Transfer(source.Renderer,
                            _proxy, _hidden);
                    }
                }

                _hidden = value;
                _proxy.SetActive(value);
                foreach (SourceSlot source in _sources)
                {
                    if (source.Renderer)
                    {
                        source.Renderer.forceRenderingOff = value;
                    }
                }
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// Full layout check of every native LODGroup, then each source through one shared
        /// AuditSlice.
        /// </summary>
        private bool ValidateAllSources()
        {
            foreach (OriginalLod lod in _originalLods)
            {
                if (!lod.MatchesLayout())
                {
                    return false;
                }
            }

            var slice = default(AuditSlice);
            for (int i = 0; i < _sources.Length; i++)
            {
                if (!ValidateRenderer(i, ref slice))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Incremental form for auditing one source at a time. The slice remembers the last LOD
        /// index checked, so consecutive sources of one unit run OriginalLod.Matches once. Example:
        /// a default slice has LastLodPlusOne 0, so a source of LOD 3 checks it and stores 4, and
        /// the next source of LOD 3 skips it.
        /// </summary>
        internal bool ValidateSource(int i, ref AuditSlice slice)
        {
            int lod = _sources[i].Lod;
            if (lod >= 0 && lod + 1 != slice.LastLodPlusOne)
            {
                if (!_originalLods[lod].Matches())
                {
                    return false;
                }
                slice.LastLodPlusOne = lod + 1;
            }

            return ValidateRenderer(i, ref slice);
        }

        /// <summary>
        /// Compares a live renderer with its SourceSlot: enabled, forceRenderingOff equal to
        /// _hidden, owner active, same mesh, identical world matrix, same material and submesh
        /// counts, same render state and extra materials, fragment bounds, overrides and renderer
        /// support.
        /// </summary>
        private bool ValidateRenderer(int i, ref AuditSlice slice)
        {
            ref SourceSlot source = ref _sources[i];
            MeshRenderer renderer = source.Renderer;
            if (!renderer || !renderer.enabled ||
                renderer.forceRenderingOff != _hidden)
            {
                return false;
            }

            GameObject owner = source.Owner;
            if (!owner.activeInHierarchy || !source.Filter ||
                source.Filter.sharedMesh != source.Mesh ||
                !renderer.localToWorldMatrix.Equals(source.World))
            {
                return false;
            }

            // Fills the shared buffer that PropertiesMatch reads below with materialsAlreadyRead
            // set.
            renderer.GetSharedMaterials(_sharedMaterials);
            int materials = source.MultipleMaterials?.Length ?? 1;
            if (_sharedMaterials.Count != materials ||
                !slice.MatchesMesh(source.Mesh, materials))
            {
                return false;
            }

            var state = ReadState(renderer, owner, _sharedMaterials[0]);
            if (state.Material != source.State.Material ||
                state.Layer != source.State.Layer ||
                state.LayerMask != source.State.LayerMask ||
                state.Shadows != source.State.Shadows ||
                state.ReceiveShadows != source.State.ReceiveShadows ||
                state.LightProbes != source.State.LightProbes ||
                state.Reflections != source.State.Reflections ||
                state.MotionVectors != source.State.MotionVectors ||
                state.Priority != source.State.Priority ||
                state.OcclusionDynamic != source.State.OcclusionDynamic ||
                state.StaticShadow != source.State.StaticShadow ||
                state.Scene != source.State.Scene)
            {
                return false;
            }

            for (int material = 1; material < materials; material++)
            {
                if (_sharedMaterials[material] !=
                    source.MultipleMaterials[material])
                {
                    return false;
                }
            }

            if (_hasFragmentWitnesses &&
                !BuildingFragmentVisibility.BoundsMatch(renderer))
            {
                return false;
            }

            return PropertiesMatch(i, true) && SupportsRenderer(renderer);
        }

        /// <summary>
        /// Runs once. Witnesses come off while _proxy and _hidden still describe the current state;
        /// then the proxy is deactivated, hidden sources are turned back on, and the proxy tree and
        /// every combined mesh are destroyed.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            if (_hasFragmentWitnesses)
            {
                foreach (SourceSlot source in _sources)
                {
                    BuildingFragmentVisibility.Remove(source.Renderer, _proxy,
                        _hidden, _committed);
                }
            }

            if (_proxy)
            {
                _proxy.SetActive(false);
            }

            if (_hidden)
            {
                foreach (SourceSlot source in _sources)
                {
                    if (source.Renderer)
                    {
                        source.Renderer.forceRenderingOff = false;
                    }
                }
            }

            if (_proxy)
            {
                Object.Destroy(_proxy);
            }

            foreach (var batch in _batches)
            {
                if (batch.mesh)
                {
                    Object.Destroy(batch.mesh);
                }
            }

            _batches.Clear();
        }

        /// <summary>
        /// Snapshot of one source taken in Prepare, which ValidateRenderer compares against the
        /// live renderer; Lod is the unit index into _originalLods, or -1 without LOD.
        /// </summary>
        private readonly struct SourceSlot
        {
            internal readonly MeshRenderer Renderer;
            internal readonly GameObject Owner;
            internal readonly MeshFilter Filter;
            internal readonly Mesh Mesh;
            internal readonly Matrix4x4 World;
            internal readonly int Lod;
            internal readonly (Material Material, int Layer, uint LayerMask,
                ShadowCastingMode Shadows, bool ReceiveShadows,
                LightProbeUsage LightProbes, ReflectionProbeUsage Reflections,
                MotionVectorGenerationMode MotionVectors, int Priority,
                bool OcclusionDynamic, bool StaticShadow, Scene Scene) State;
            internal readonly BuildingMaterialOverrides.Values Properties;
            internal readonly Material[] MultipleMaterials;

            internal SourceSlot(MeshRenderer renderer, MeshFilter filter,
                List<Material> materials, int lod,
                BuildingMaterialOverrides.Values properties)
            {
                Renderer = renderer;
                Owner = renderer.gameObject;
                Filter = filter;
                Mesh = filter.sharedMesh;
                World = renderer.localToWorldMatrix;
                Lod = lod;
                State = ReadState(renderer, Owner, materials[0]);
                Properties = properties;
                // Copied to an array because the list passed in is the reused _sharedMaterials;
                // null for a single material, which ValidateRenderer reads as a count of one.
                MultipleMaterials = materials.Count > 1 ? materials.ToArray() : null;
            }
        }

        /// <summary>
        /// Snapshot of one unit's native LODGroup and, for mixed-LOD units, of the piece's active
        /// body.
        /// </summary>
        private sealed class OriginalLod
        {
            internal readonly LODGroup Owner;
            internal readonly LOD[] Levels;
            internal readonly WearNTear MixedPiece;
            internal readonly GameObject Body;
            private readonly bool _requiresDryIntact;
            private readonly Vector3 _localReferencePoint;
            private readonly Matrix4x4 _world;
            private readonly float _size;

            internal OriginalLod(BuildingRenderSelection.Unit unit)
            {
                LODGroup group = unit.Lod;
                Owner = group;
                MixedPiece = unit.MixedLod ? unit.Piece : null;
                Body = unit.MixedLod
                    ? BuildingRenderSelection.ActiveBody(unit.Piece)
                    : null;
                _requiresDryIntact = unit.PoleBodyMaterial is not null;
                Levels = group.GetLODs();
                _size = group.size;
                _localReferencePoint = group.localReferencePoint;
                _world = group.transform.localToWorldMatrix;
            }

            /// <summary>
            /// Check without fetching the levels: the group must be live, enabled, active and not
            /// fading, with the same level count, size, reference point and exact world matrix; a
            /// mixed piece must keep the same active body and, for pole groups, stay dry and
            /// intact.
            /// </summary>
            internal bool Matches() =>
                Owner && Owner.enabled &&
                Owner.gameObject.activeInHierarchy &&
                Owner.fadeMode == LODFadeMode.None &&
                Owner.lodCount == Levels.Length &&
                Owner.size == _size &&
                Owner.localReferencePoint.Equals(_localReferencePoint) &&
                Owner.transform.localToWorldMatrix.Equals(_world) &&
                (MixedPiece is null || Body &&
                    BuildingRenderSelection.ActiveBody(MixedPiece) == Body &&
                    (!_requiresDryIntact ||
                     BuildingRenderSelection.IsDryIntact(MixedPiece)));

            /// <summary>
            /// Adds a level-by-level comparison of GetLODs against the snapshot.
            /// </summary>
            internal bool MatchesLayout()
            {
                if (!Matches())
                {
                    return false;
                }

                return SameLayout(Levels, Owner.GetLODs());
            }

            /// <summary>
            /// Levels must match in count, transition height and renderer arrays. Two slots that
            /// are both plain null match; otherwise both must be live and be the same object, so a
            /// destroyed renderer never matches.
            /// </summary>
            internal static bool SameLayout(LOD[] before, LOD[] after)
            {
                if (before.Length != after.Length)
                {
                    return false;
                }

                for (int level = 0; level < before.Length; level++)
                {
                    Renderer[] sources = before[level].renderers;
                    Renderer[] current = after[level].renderers;
                    if (before[level].screenRelativeTransitionHeight !=
                        after[level].screenRelativeTransitionHeight ||
                        sources.Length != current.Length)
                    {
                        return false;
                    }

                    for (int slot = 0; slot < sources.Length; slot++)
                    {
                        if ((sources[slot] is not null || current[slot] is not null) &&
                            (!sources[slot] || !current[slot] ||
                             sources[slot] != current[slot]))
                        {
                            return false;
                        }
                    }
                }

                return true;
            }
        }

        /// <summary>
        /// Scratch state for one audit pass: the last LOD checked and the last mesh with its
        /// submesh count, so a repeated mesh skips reading subMeshCount.
        /// </summary>
        internal struct AuditSlice
        {
            internal int LastLodPlusOne;
            private Mesh _mesh;
            private int _subMeshes;

            /// <summary>
            /// Fails for a missing mesh; a different mesh replaces the cached one.
            /// </summary>
            internal bool MatchesMesh(Mesh mesh, int materialCount)
            {
                if (!ReferenceEquals(mesh, _mesh))
                {
                    if (!mesh)
                    {
                        return false;
                    }
                    _mesh = mesh;
                    _subMeshes = mesh.subMeshCount;
                }

                return _subMeshes == materialCount;
            }
        }

        /// <summary>
        /// Iterator that builds the group in steps, yielding after each unit, source, batch and
        /// witness. It throws when the inputs are inconsistent or changed since selection, leaving
        /// whatever it already created for Dispose.
        /// </summary>
        internal IEnumerable<bool> Prepare(
            MeshRenderer[][] stages, float worldSize, float[] transitionHeights,
            Vector3 referencePoint, List<BuildingRenderSelection.Unit> units)
        {
            bool hasLod = transitionHeights.Length != 0;
            Material staticBodyMaterial = units[0].StaticBodyMaterial;
            // One or two non-empty stages; one stage without LOD, or one stage per transition
            // height with LOD; pole groups only as single-stage mixed LOD; and every unit must
            // agree with the first on LOD presence and material settings.
            if (stages.Length < 1 || stages.Length > 2 ||
                stages.Any(stage => stage.Length == 0) ||
                !hasLod && stages.Length != 1 ||
                hasLod && stages.Length != transitionHeights.Length ||
                units.Count == 0 || _poleBodyMaterial is not null &&
                    !(MixedLod && stages.Length == 1) || units.Any(unit =>
                    hasLod != (bool)unit.Lod || unit.MixedLod != MixedLod ||
                    unit.UsesColorVariation != _usesColorVariation ||
                    unit.PoleBodyMaterial != _poleBodyMaterial ||
                    unit.StaticBodyMaterial != staticBodyMaterial ||
                    unit.WornNoise != _wornNoise))
            {
                throw new ArgumentException("Incomplete building LOD stages.");
            }

            if (hasLod && (!(worldSize > 0f) || float.IsInfinity(worldSize)))
            {
                throw new ArgumentException("Invalid world size for building LOD.");
            }

            // Heights must lie in [0, 1] and strictly decrease: 0.5 then 0.1 passes, 0.1 then 0.5
            // throws.
            for (int threshold = 0; threshold < transitionHeights.Length;
                threshold++)
            {
                if (!(transitionHeights[threshold] >= 0f) ||
                    transitionHeights[threshold] > 1f ||
                    threshold > 0 && transitionHeights[threshold] >=
                        transitionHeights[threshold - 1])
                {
                    throw new ArgumentException("Invalid building LOD transition.");
                }
            }

            // Maps each native LOD renderer to (unit, stage), so the source loop can check stage
            // membership and the final count check can catch renderers missing from stages.
            var ownership = new Dictionary<MeshRenderer, (int, int)>();
            float nearSize = worldSize;
            float farSize = worldSize;

            for (int u = 0; u < _originalLods.Length; u++)
            {
                if (!units[u].Lod || !units[u].Piece)
                {
                    throw new ArgumentException(
                        "Building owner disappeared during selection.");
                }

                var lod = new OriginalLod(units[u]);
                LOD[] recordedLayout = units[u].LayoutWithEmptySlots;
                // A layout recorded during selection with empty slots must be unchanged, and those
                // null slots are then skipped.
                if (recordedLayout != null && !OriginalLod.SameLayout(recordedLayout, lod.Levels))
                {
                    throw new ArgumentException(
                        "Building LOD slots changed during selection.");
                }
                _originalLods[u] = lod;
                Vector3 scale = lod.Owner.transform.lossyScale;
                // Native size times the largest absolute scale axis: size 2 at scale (1, 3, -2)
                // gives 6.
                float scaledSize = lod.Owner.size * Mathf.Max(Mathf.Abs(scale.x),
                    Mathf.Max(Mathf.Abs(scale.y), Mathf.Abs(scale.z)));
                if (_limitLodRange)
                {
                    nearSize = Mathf.Min(nearSize, scaledSize);
                    farSize = Mathf.Max(farSize, scaledSize);
                    _lodCenters.Encapsulate(units[u].ReferencePoint);
                    _lodRadius = Mathf.Max(_lodRadius,
                        Vector3.Distance(referencePoint, units[u].ReferencePoint));
                }

                // Rechecks the snapshot against selection: reference point exactly equal, two
                // levels when the far stage stays native or else one per stage, and scaled size
                // within 0.001 of worldSize.
                if (!lod.Matches() ||
                    !lod.Owner.transform.TransformPoint(lod.Owner.localReferencePoint)
                        .Equals(units[u].ReferencePoint) ||
                    lod.Levels.Length != (units[u].NativeFarStage ? 2 : stages.Length) ||
                    Mathf.Abs(scaledSize - worldSize) > .001f)
                {
                    throw new ArgumentException(
                        "Building LOD changed during selection.");
                }

                for (int h = 0; h < stages.Length; h++)
                {
                    LOD level = lod.Levels[h];
                    if (!Mathf.Approximately(level.screenRelativeTransitionHeight,
                        transitionHeights[h]))
                    {
                        throw new ArgumentException(
                            "Building LOD thresholds differ.");
                    }

                    Renderer[] renderers = level.renderers;
                    for (int s = 0; s < renderers.Length; s++)
                    {
                        Renderer source = renderers[s];
                        if (source is null && recordedLayout != null)
                        {
                            continue;
                        }

                        if (!source || !source.transform.IsChildOf(
                            lod.Owner.transform))
                        {
                            throw new ArgumentException(
                                "Building LOD has a missing or external source.");
                        }

                        // In mixed LOD, native-only renderers stay out of the group, and every
                        // other renderer must sit under the active body.
                        WearNTear piece = lod.MixedPiece;
                        if (piece is not null)
                        {
                            Transform body = lod.Body.transform;
                            if (BuildingRenderSelection.IsNativeOnly(piece, body, source))
                            {
                                continue;
                            }
                            if (!source.transform.IsChildOf(body))
                            {
                                throw new ArgumentException("Unrecognized source in a mixed building LOD.");
                            }
                        }
                        // Duplicate rows would become two combine mappings.
                        if (!(source is MeshRenderer meshSource) ||
                            !ownership.TryAdd(meshSource, (u, h)))
                        {
                            throw new ArgumentException(
                                "Building LOD has a missing or shared source.");
                        }
                    }
                }

                yield return true;
            }

            // Size-to-height ratios used by ApplyCameraRange: near size 4 with height 0.25 gives
            // 16. A zero height gives infinity, which leaves that window unbounded.
            if (_limitLodRange)
            {
                _nearDistanceScale = transitionHeights[0] > 0f
                    ? nearSize / transitionHeights[0]
                    : float.PositiveInfinity;
                if (stages.Length == 2)
                {
                    // The far start uses the largest unit size and the far end the smallest,
                    // narrowing the far window.
                    _farStartScale = farSize / transitionHeights[0];
                    _farEndScale = transitionHeights[1] > 0f
                        ? nearSize / transitionHeights[1]
                        : float.PositiveInfinity;
                }
            }

            if (!stages[0][0])
            {
                throw new ArgumentException("Building render sources changed during selection.");
            }

            Scene scene = stages[0][0].gameObject.scene;
            // Created inactive so nothing draws until SetDrawingProxy, then moved into the
            // sources' scene.
            _proxy = new GameObject("Blasted building cell") {
                hideFlags = HideFlags.HideInHierarchy | HideFlags.DontSave
            };
            _proxy.SetActive(false);
            if (_proxy.scene != scene)
            {
                SceneManager.MoveGameObjectToScene(_proxy, scene);
            }

            _proxy.transform.position = hasLod
                ? referencePoint
                : stages[0][0].bounds.center;
            // Every transition shares the source pieces' reference point.
            // Zero local offsets can keep the internal seams connected.
            var lodLevels = hasLod ? new LOD[transitionHeights.Length] : null;
            int sources = 0;
            var sourceMeshLayouts = new Dictionary<Mesh, int>();
            var vertexAttributeLayouts = new List<VertexAttributeDescriptor[]>();
            var sourceIndex = new HashSet<MeshRenderer>();
            for (int h = 0; h < stages.Length; h++)
            {
                var proxyRenderers = new List<Renderer>();
                // Stage sizes and ownership values are validated above. The
                // shared material set can still produce several meshes.
                var batches = new
                        Dictionary<((Material Material, int Layer, uint LayerMask,
                                ShadowCastingMode Shadows, bool ReceiveShadows,
                                LightProbeUsage LightProbes,
                                ReflectionProbeUsage Reflections,
                                MotionVectorGenerationMode MotionVectors,
                                int Priority, bool OcclusionDynamic,
                                bool StaticShadow, Scene Scene) state,
                            int layout, Mesh mesh,
                            BuildingMaterialOverrides.Values properties,
                            Vector3Int cell),
                            List<(int source, int subMesh)>>();

                foreach (MeshRenderer source in stages[h])
                {
                    // sourceIndex also rejects a renderer listed twice, whether in the same stage
                    // or in another.
                    if (!source || !sourceIndex.Add(source) ||
                        !source.enabled || !source.gameObject.activeInHierarchy ||
                        source.forceRenderingOff ||
                        source.gameObject.scene != scene ||
                        !source.TryGetComponent(out MeshFilter filter) ||
                        !SupportsMesh(filter.sharedMesh))
                    {
                        throw new ArgumentException("Building render sources changed during selection.");
                    }

                    source.GetSharedMaterials(_sharedMaterials);
                    if (!SupportsMaterials(_sharedMaterials,
                        filter.sharedMesh.subMeshCount, _poleBodyMaterial,
                        staticBodyMaterial, _usesColorVariation, _wornNoise) ||
                        !BuildingMaterialOverrides.TryRead(source,
                        ref _overrideScratch, _sharedMaterials, out var properties,
                        true))
                    {
                        throw new ArgumentException("Building material slots changed during selection.");
                    }

                    int lod = -1;
                    if (hasLod)
                    {
                        // With LOD, each source must be owned by a native level of the same stage,
                        // and lod records the owning unit.
                        if (!ownership.TryGetValue(source, out var owner) ||
                            owner.Item2 != h)
                        {
                            throw new ArgumentException("Source does not belong to the declared LOD stage.");
                        }
                        lod = owner.Item1;
                    }
                    var slot = new SourceSlot(source, filter,
                        _sharedMaterials, lod, properties);
                    _sources[sources] = slot;
                    int meshLayout = sourceMeshLayouts.TryGetValue(slot.Mesh,
                        out int cachedLayout) ? cachedLayout
                        : AddLayout(slot.Mesh);

                    var state = slot.State;
                    // Bounds are read only for the near stage, so far-stage sources all fall in
                    // cell zero and do not grow the near bounds.
                    Bounds bounds = h == 0 ? source.bounds : default;
                    // Example: centre (20, 3, -5) gives cell (1, 0, -1).
                    Vector3Int cell = _cornerTimbers
                        ? Vector3Int.FloorToInt(bounds.center / 16f)
                        : default;
                    for (int i = 0; i < _sharedMaterials.Count; i++)
                    {
                        state.Material = _sharedMaterials[i];
                        // Key: the per-submesh state with that material, the vertex layout, the
                        // mesh itself only for pole groups, the overrides, and the cell. Equal
                        // keys share one combined mesh.
                        var key = (state, meshLayout, _poleBodyMaterial is not null
                            ? slot.Mesh : null, properties, cell);
                        if (!batches.TryGetValue(key, out var members))
                        {
                            batches.Add(key,
                                members = new List<(int source, int subMesh)>());
                        }

                        members.Add((sources, i));
                    }

                    if (h == 0)
                    {
                        // Counts the native near draws, one per material, for comparison with the
                        // merged count.
                        OriginalNearDrawCount += _sharedMaterials.Count;
                        if (sources == 0)
                        {
                            _nearBounds = bounds;
                        }
                        else
                        {
                            _nearBounds.Encapsulate(bounds);
                        }
                    }

                    sources++;
                    yield return true;
                }

                foreach (var pair in batches)
                {
                    proxyRenderers.Add(
                        BuildBatch(pair.Key.state, pair.Key.properties, pair.Value));
                    yield return true;
                }

                if (h == 0)
                {
                    // Only near batches exist at this point, so the triangle sum covers stage 0
                    // alone.
                    NearRendererCount = proxyRenderers.Count;
                    long triangles = 0;
                    foreach (var batch in _batches)
                    {
                        triangles += (long)batch.mesh.GetIndexCount(0) / 3;
                    }

                    // Example: near bounds of 10 x 8 x 3 have a squared diagonal of 173, which is
                    // at least 144, so with 600 triangles the group prefers the native renderers
                    // up close.
                    _preferNativeClose = !_cornerTimbers &&
                        _nearBounds.size.sqrMagnitude >=
                            WideBatchDiagonal * WideBatchDiagonal &&
                        triangles >= DetailedBatchTriangles;
                }

                if (hasLod)
                {
                    lodLevels[h] = new LOD(transitionHeights[h],
                        proxyRenderers.ToArray());
                }
            }

            // Every native LOD renderer found above must also appear in the stages.
            if (hasLod && ownership.Count != sourceIndex.Count)
            {
                throw new ArgumentException("Partial ownership of a native LOD group.");
            }

            if (hasLod)
            {
                _proxyLod = _proxy.AddComponent<LODGroup>();
                _proxyLod.fadeMode = LODFadeMode.None;
                _proxyLod.SetLODs(lodLevels);
                // The proxy sits at the reference point, so a zero local reference point keeps the
                // same LOD origin.
                _proxyLod.localReferencePoint = Vector3.zero;
                _proxyLod.size = worldSize;
            }

            // If merging saved no near draws, no fragment witnesses are attached.
            if (NearRendererCount >= OriginalNearDrawCount)
            {
                yield break;
            }

            foreach (BuildingRenderSelection.Unit unit in units)
            {
                if (!unit.Piece)
                {
                    throw new ArgumentException(
                        "Building owner disappeared during selection.");
                }

                if (!BuildingFragmentVisibility.UsesVisibleFragments(unit.Piece))
                {
                    continue;
                }

                // Fragments need native visibility support, and units with LOD must also be
                // switched by camera range.
                if (!BuildingFragmentVisibility.Available ||
                    unit.Lod && !NeedsCameraRange)
                {
                    throw new InvalidOperationException(
                        "Native fragment visibility is unavailable.");
                }

                _hasFragmentWitnesses = true;
                foreach (MeshRenderer source in unit.Stages[0])
                {
                    if (!source)
                    {
                        throw new ArgumentException(
                            "Building fragment source disappeared during selection.");
                    }

                    BuildingFragmentVisibility.Attach(_proxy,
                        unit.Piece.gameObject, source);
                    yield return true;
                }
            }

            // Gives each distinct vertex attribute layout a small index and caches it per mesh, so
            // only meshes with identical layouts combine.
            int AddLayout(Mesh mesh)
            {
                VertexAttributeDescriptor[] attributes = mesh.GetVertexAttributes();
                int result = vertexAttributeLayouts.FindIndex(other =>
                    other.SequenceEqual(attributes));
                if (result < 0)
                {
                    result = vertexAttributeLayouts.Count;
                    vertexAttributeLayouts.Add(attributes);
                }

                sourceMeshLayouts.Add(mesh, result);
                return result;
            }
        }
    }
}
