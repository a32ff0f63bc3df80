// Stand-in for the engine's rendering types: Renderer, MeshRenderer, MeshFilter, Mesh, Material, Shader,
// MaterialPropertyBlock, LODGroup, Camera, Sprite and the UnityEngine.Rendering enums and structs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum CameraType { Game = 1, SceneView = 2, Preview = 4, VR = 8, Reflection = 16 }
    public enum MotionVectorGenerationMode { Camera, Object, ForceNoMotion }
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }
    public enum LODFadeMode { None, CrossFade, SpeedTree }

    public class Renderer : Component
    {
        private Material[] m_materials = Array.Empty<Material>();
        private MaterialPropertyBlock m_block;
        private MaterialPropertyBlock[] m_blocks = Array.Empty<MaterialPropertyBlock>();
        private Bounds? m_bounds, m_localBounds;
        private bool m_visible;

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public bool isVisible => m_visible;
        // Host side: the engine's culling result for this renderer.
        public void SetVisible(bool visible) => m_visible = visible;

        // A set value is kept until reset; otherwise the local bounds carried to world space.
        public Bounds bounds { get => m_bounds ?? localBounds.Transformed(localToWorldMatrix); set => m_bounds = value; }
        public Bounds localBounds { get => m_localBounds ?? MeshBounds; set => m_localBounds = value; }
        internal virtual Bounds MeshBounds => default;

        public Material sharedMaterial
        {
            get => m_materials.Length > 0 ? m_materials[0] : null;
            set { m_materials = m_materials.Length > 0 ? (Material[])m_materials.Clone() : new Material[1]; m_materials[0] = value; }
        }
        public Material[] sharedMaterials { get => (Material[])m_materials.Clone(); set => m_materials = value == null ? Array.Empty<Material>() : (Material[])value.Clone(); }
        public void GetSharedMaterials(List<Material> m) { m.Clear(); m.AddRange(m_materials); }

        // Blocks are stored as copies, per renderer and per material index; null clears.
        public bool HasPropertyBlock() => m_block != null || m_blocks.Any(b => b != null);
        public void SetPropertyBlock(MaterialPropertyBlock properties) => Internal_SetPropertyBlock(properties);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Internal_SetPropertyBlock(MaterialPropertyBlock properties) => m_block = properties?.Copy();
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (materialIndex >= m_blocks.Length) Array.Resize(ref m_blocks, materialIndex + 1);
            m_blocks[materialIndex] = properties?.Copy();
        }
        public void GetPropertyBlock(MaterialPropertyBlock properties) => properties.CopyFrom(m_block);
        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) => properties.CopyFrom(materialIndex < m_blocks.Length ? m_blocks[materialIndex] : null);

        public int lightmapIndex { get; set; } = -1;
        public int realtimeLightmapIndex { get; set; } = -1;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; } = MotionVectorGenerationMode.Object;
        public int sortingLayerID { get; set; }
        public int sortingOrder { get; set; }
        public uint renderingLayerMask { get; set; } = 1;
        public int rendererPriority { get; set; }
        public bool allowOcclusionWhenDynamic { get; set; } = true;
        public bool staticShadowCaster { get; set; }
        public bool isPartOfStaticBatch { get; set; }
        public Transform probeAnchor { get; set; }
        public GameObject lightProbeProxyVolumeOverride { get; set; }
        public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;
    }

    public class MeshRenderer : Renderer
    {
        public Mesh additionalVertexStreams { get; set; }
        internal override Bounds MeshBounds => TryGetComponent(out MeshFilter filter) && filter.sharedMesh ? filter.sharedMesh.bounds : default;
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public struct CombineInstance
    {
        public Mesh mesh { get; set; }
        public int subMeshIndex { get; set; }
        public Matrix4x4 transform { get; set; }
    }

    public sealed class Mesh : Object
    {
        private Vector3[] m_vertices = Array.Empty<Vector3>();
        private int[][] m_indices = Array.Empty<int[]>();
        private MeshTopology[] m_topology = Array.Empty<MeshTopology>();
        private bool m_readable = true;

        public Mesh() { }
        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }
        public bool isReadable => m_readable;
        public int vertexCount => m_vertices.Length;
        public Vector3[] vertices { get => Read(m_vertices, "vertices"); set { m_vertices = (Vector3[])value.Clone(); RecalculateBounds(); } }
        public int[] triangles
        {
            get => m_readable ? Enumerable.Range(0, subMeshCount).Where(i => m_topology[i] == MeshTopology.Triangles).SelectMany(i => m_indices[i]).ToArray() : Read(Array.Empty<int>(), "triangles");
            set { subMeshCount = 1; SetIndices(value, MeshTopology.Triangles, 0); }
        }
        public int subMeshCount
        {
            get => m_indices.Length;
            set
            {
                int old = m_indices.Length;
                Array.Resize(ref m_indices, value);
                Array.Resize(ref m_topology, value);
                for (int i = old; i < value; i++) m_indices[i] = Array.Empty<int>();
            }
        }

        private T[] Read<T>(T[] data, string what)
        {
            if (m_readable) return (T[])data.Clone();
            Debug.LogError("Not allowed to access " + what + " on mesh '" + name + "' (isReadable is false; Read/Write must be enabled in import settings)");
            return Array.Empty<T>();
        }

        public void SetIndices(int[] indices, MeshTopology topology, int submesh)
        {
            // Only the submesh index is checked here; index values are not compared with
            // vertexCount, unlike the engine, which rejects indices past the last vertex.
            if (submesh < 0 || submesh >= subMeshCount) throw new IndexOutOfRangeException("Failed setting triangles. Submesh index is out of bounds.");
            m_indices[submesh] = (int[])indices.Clone();
            m_topology[submesh] = topology;
        }
        public uint GetIndexCount(int submesh) => (uint)m_indices[submesh].Length;
        public MeshTopology GetTopology(int submesh) => m_topology[submesh];
        public VertexAttributeDescriptor[] GetVertexAttributes()
        {
            var attributes = new List<VertexAttributeDescriptor>();
            // Only positions are stored, so at most Position is reported, unlike the engine, which
            // lists every vertex stream the mesh carries.
            if (m_vertices.Length > 0) attributes.Add(new VertexAttributeDescriptor(VertexAttribute.Position));
            return attributes.ToArray();
        }
        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(m_vertices[0], Vector3.zero);
            foreach (Vector3 v in m_vertices) b.Encapsulate(v);
            bounds = b;
        }
        /// <summary>
        /// Only turns off readability here; no data is sent anywhere.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable) { if (markNoLongerReadable) m_readable = false; }
        public void Clear() { m_vertices = Array.Empty<Vector3>(); subMeshCount = 0; bounds = default; }

        // Vertices of every instance are appended (carried by its matrix when useMatrices); the chosen submesh's
        // indices become one merged submesh, or one submesh per instance.
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes = true, bool useMatrices = true, bool hasLightmapData = false)
        {
            // hasLightmapData is ignored, unlike the engine, which rescales the second UV set by
            // each instance's lightmap offset; only positions are combined, as this stub stores no
            // other vertex data.
            var vertices = new List<Vector3>();
            var submeshes = new List<(int[], MeshTopology)>();
            foreach (CombineInstance instance in combine)
            {
                Mesh mesh = instance.mesh;
                if (!mesh) { Debug.LogError("Combine mesh instance is null."); continue; }
                if (!mesh.m_readable) { Debug.LogError("Cannot combine mesh that does not allow access: " + mesh.name); continue; }
                Matrix4x4 matrix = useMatrices ? instance.transform : Matrix4x4.identity;
                int offset = vertices.Count;
                vertices.AddRange(mesh.m_vertices.Select(matrix.MultiplyPoint3x4));
                submeshes.Add((mesh.m_indices[instance.subMeshIndex].Select(i => i + offset).ToArray(), mesh.m_topology[instance.subMeshIndex]));
            }
            if (indexFormat == IndexFormat.UInt16 && vertices.Count > ushort.MaxValue)
            {
                Debug.LogError("Mesh '" + name + "' with " + vertices.Count + " vertices does not fit 16-bit indices.");
                return;
            }
            Clear();
            m_vertices = vertices.ToArray();
            if (mergeSubMeshes)
            {
                subMeshCount = 1;
                m_indices[0] = submeshes.SelectMany(s => s.Item1).ToArray();
            }
            else
            {
                subMeshCount = submeshes.Count;
                for (int i = 0; i < submeshes.Count; i++) (m_indices[i], m_topology[i]) = submeshes[i];
            }
            RecalculateBounds();
        }
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();
        private static readonly Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();
        private Shader() { }
        public int renderQueue { get; set; } = (int)RenderQueue.Geometry;
        public static int PropertyToID(string name)
        {
            if (!s_ids.TryGetValue(name, out int id)) s_ids[name] = id = s_ids.Count + 1;
            return id;
        }
        public static Shader Find(string name)
        {
            // Any name yields a shader, created on first request and reused after, unlike the
            // engine, which returns null for a shader it cannot find.
            if (!s_shaders.TryGetValue(name, out Shader shader) || !shader) s_shaders[name] = shader = new Shader { name = name };
            return shader;
        }
    }

    public class Material : Object
    {
        private Dictionary<int, float> m_floats = new Dictionary<int, float>();
        private Dictionary<int, Vector4> m_vectors = new Dictionary<int, Vector4>();
        private HashSet<string> m_keywords = new HashSet<string>();
        private Dictionary<string, string> m_tags = new Dictionary<string, string>();
        private int m_renderQueue = -1;

        private Material() { }
        public Material(Shader shader) => this.shader = shader;
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            enableInstancing = source.enableInstancing;
            m_renderQueue = source.m_renderQueue;
            m_floats = new Dictionary<int, float>(source.m_floats);
            m_vectors = new Dictionary<int, Vector4>(source.m_vectors);
            m_keywords = new HashSet<string>(source.m_keywords);
            m_tags = new Dictionary<string, string>(source.m_tags);
        }
        internal override void AfterClone()
        {
            m_floats = new Dictionary<int, float>(m_floats);
            m_vectors = new Dictionary<int, Vector4>(m_vectors);
            m_keywords = new HashSet<string>(m_keywords);
            m_tags = new Dictionary<string, string>(m_tags);
        }

        public Shader shader { get; set; }
        // -1 stands for the shader's queue.
        public int renderQueue { get => m_renderQueue >= 0 ? m_renderQueue : shader ? shader.renderQueue : (int)RenderQueue.Geometry; set => m_renderQueue = value; }
        public bool enableInstancing { get; set; }
        /// <summary>
        /// True only for a value set on this material, unlike the engine, which asks whether the
        /// shader declares the property; a declared but unset property gives false here.
        /// </summary>
        public bool HasProperty(int nameID) => m_floats.ContainsKey(nameID) || m_vectors.ContainsKey(nameID);
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => m_floats.TryGetValue(nameID, out float value) ? value : 0f;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public void SetFloat(int nameID, float value) => m_floats[nameID] = value;
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public int GetInt(string name) => (int)GetFloat(name);
        public void SetInt(string name, int value) => SetFloat(name, value);
        public bool IsKeywordEnabled(string keyword) => m_keywords.Contains(keyword);
        public string GetTag(string tag, bool searchFallbacks) => GetTag(tag, searchFallbacks, "");
        /// <summary>
        /// searchFallbacks is ignored and tags come from the material's own table, which only the
        /// copy constructor fills, so this mostly returns defaultValue; the engine reads the
        /// shader's tags.
        /// </summary>
        public string GetTag(string tag, bool searchFallbacks, string defaultValue) => m_tags.TryGetValue(tag, out string value) ? value : defaultValue;
    }

    /// <summary>
    /// Holds only floats and vectors, unlike the engine's, which also stores textures, matrices and
    /// arrays.
    /// </summary>
    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
        private readonly Dictionary<int, Vector4> m_vectors = new Dictionary<int, Vector4>();
        public bool isEmpty => m_floats.Count == 0 && m_vectors.Count == 0;
        public void Clear() { m_floats.Clear(); m_vectors.Clear(); }
        public bool HasProperty(int nameID) => HasFloat(nameID) || HasVector(nameID);
        public bool HasFloat(int nameID) => m_floats.ContainsKey(nameID);
        public float GetFloat(int nameID) => m_floats.TryGetValue(nameID, out float value) ? value : 0f;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public void SetFloat(int nameID, float value) => m_floats[nameID] = value;
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public bool HasVector(int nameID) => m_vectors.ContainsKey(nameID);
        public Vector4 GetVector(int nameID) => m_vectors.TryGetValue(nameID, out Vector4 value) ? value : default;
        public Vector4 GetVector(string name) => GetVector(Shader.PropertyToID(name));
        public void SetVector(int nameID, Vector4 value) => m_vectors[nameID] = value;
        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);
        internal MaterialPropertyBlock Copy() { var copy = new MaterialPropertyBlock(); copy.CopyFrom(this); return copy; }
        internal void CopyFrom(MaterialPropertyBlock other)
        {
            Clear();
            if (other == null) return;
            foreach (KeyValuePair<int, float> p in other.m_floats) m_floats[p.Key] = p.Value;
            foreach (KeyValuePair<int, Vector4> p in other.m_vectors) m_vectors[p.Key] = p.Value;
        }
    }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public float fadeTransitionWidth;
        public Renderer[] renderers;
        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            this.renderers = renderers;
            fadeTransitionWidth = 0f;
        }
    }

    public class LODGroup : Component
    {
        private LOD[] m_lods = Array.Empty<LOD>();
        public bool enabled { get; set; } = true;
        public float size { get; set; } = 1f;
        public Vector3 localReferencePoint { get; set; }
        public LODFadeMode fadeMode { get; set; }
        public int lodCount => m_lods.Length;
        // Copies both ways, renderer arrays included, as the engine does.
        public LOD[] GetLODs() => Copy(m_lods);
        public void SetLODs(LOD[] lods) => m_lods = Copy(lods);
        private static LOD[] Copy(LOD[] lods) => lods.Select(l => new LOD(l.screenRelativeTransitionHeight, (Renderer[])l.renderers?.Clone() ?? Array.Empty<Renderer>()) { fadeTransitionWidth = l.fadeTransitionWidth }).ToArray();
    }

    public class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreCull, onPreRender, onPostRender;
        internal static readonly List<Camera> s_cameras = new List<Camera>();

        public Camera() => s_cameras.Add(this);
        internal override void Teardown() { base.Teardown(); s_cameras.Remove(this); }

        /// <summary>
        /// Picks the first camera in creation order with m_running set and cameraType Game, unlike
        /// the engine, which looks for an enabled camera tagged MainCamera.
        /// </summary>
        public static Camera main => s_cameras.FirstOrDefault(c => c.m_running && c.cameraType == CameraType.Game);
        public CameraType cameraType { get; set; } = CameraType.Game;
        public int cullingMask { get; set; } = -1;
        public float depth { get; set; }
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public bool stereoEnabled { get; set; }
        public float fieldOfView { get; set; } = 60f;
        public float aspect { get; set; } = 16f / 9f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        // View space looks down -z, as the engine's does.
        public Matrix4x4 worldToCameraMatrix => Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
        public Matrix4x4 projectionMatrix => orthographic
            ? Matrix4x4.Ortho(-orthographicSize * aspect, orthographicSize * aspect, -orthographicSize, orthographicSize, nearClipPlane, farClipPlane)
            : Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);
        /// <summary>
        /// Always returns true and fills only the culling matrix and LOD parameters, unlike the
        /// engine, which can return false for a camera it cannot cull.
        /// </summary>
        public bool TryGetCullingParameters(out ScriptableCullingParameters cullingParameters)
        {
            cullingParameters = new ScriptableCullingParameters
            {
                cullingMatrix = projectionMatrix * worldToCameraMatrix,
                lodParameters = new LODParameters { cameraPosition = transform.position, fieldOfView = fieldOfView, isOrthographic = orthographic, orthoSize = orthographicSize },
            };
            return true;
        }
    }

    public class Sprite : Object { }
}

namespace UnityEngine.Rendering
{
    public enum BlendMode { Zero, One, DstColor, SrcColor, OneMinusDstColor, SrcAlpha, OneMinusSrcColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate, OneMinusSrcAlpha }
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, OpenGLES3 = 11, Metal = 16, OpenGLCore = 17, Direct3D12 = 18, Vulkan = 21 }
    public enum IndexFormat { UInt16, UInt32 }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }
    public enum ReflectionProbeUsage { Off, BlendProbes, BlendProbesAndSkybox, Simple }
    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, GeometryLast = 2500, Transparent = 3000, Overlay = 4000 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum VertexAttribute { Position, Normal, Tangent, Color, TexCoord0, TexCoord1, TexCoord2, TexCoord3 }
    public enum VertexAttributeFormat { Float32, Float16, UNorm8, SNorm8, UNorm16, SNorm16, UInt8, SInt8, UInt16, SInt16, UInt32, SInt32 }

    public struct VertexAttributeDescriptor : IEquatable<VertexAttributeDescriptor>
    {
        public VertexAttributeDescriptor(VertexAttribute attribute = VertexAttribute.Position, VertexAttributeFormat format = VertexAttributeFormat.Float32, int dimension = 3, int stream = 0)
        {
            this.attribute = attribute; this.format = format; this.dimension = dimension; this.stream = stream;
        }
        public VertexAttribute attribute { get; set; }
        public VertexAttributeFormat format { get; set; }
        public int dimension { get; set; }
        public int stream { get; set; }
        public bool Equals(VertexAttributeDescriptor other) => attribute == other.attribute && format == other.format && dimension == other.dimension && stream == other.stream;
        public override bool Equals(object other) => other is VertexAttributeDescriptor d && Equals(d);
        public override int GetHashCode() => HashCode.Combine(attribute, format, dimension, stream);
    }

    public struct LODParameters
    {
        public bool isOrthographic { get; set; }
        public Vector3 cameraPosition { get; set; }
        public float fieldOfView { get; set; }
        public float orthoSize { get; set; }
    }

    public struct ScriptableCullingParameters
    {
        public Matrix4x4 cullingMatrix { get; set; }
        public LODParameters lodParameters { get; set; }
    }
}
