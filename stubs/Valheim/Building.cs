// Stands in for the game's building pieces (WearNTear, Piece), its shared material property manager (MaterialMan
// and the components that feed it) and MaterialFader.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Piece : MonoBehaviour { public string m_name; }

public class WearNTear : MonoBehaviour
{
    public static readonly List<WearNTear> s_allInstances = new List<WearNTear>();
    public static readonly int s_snowLevel = Shader.PropertyToID("_SnowLevel");
    private static readonly Collider[] s_tempColliders = new Collider[128];
    public GameObject m_new, m_worn, m_broken, m_wet;
    public MeshRenderer m_snow, m_snowWorn, m_snowBroken;
    public GameObject[] m_fragmentRoots;
    public bool m_staticPosition = true, m_autoCreateFragments = true, m_isWet;
    public Collider[] m_colliders;
    public Vector3 m_comOffset;
    public float m_health = 1f, m_snowAmount, m_support, m_maxSupport = 100f, m_supportLoss = 10f;

    public static List<WearNTear> GetAllInstances() => s_allInstances;
    private void Awake() => s_allInstances.Add(this);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        m_colliders = gameObject.GetComponentsInChildren<Collider>(true);
        SetHealthVisual(m_health, false);
        UpdateSnowVisual();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy() => s_allInstances.Remove(this);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateWear(float time)
    {
        if (m_wet) m_wet.SetActive(m_isWet);
        UpdateSnowVisual();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSnowVisual()
    {
        bool snowy = m_snowAmount > 0f;
        ShowSnow(m_snow, snowy && m_new && m_new.activeSelf);
        ShowSnow(m_snowWorn, snowy && m_worn && m_worn.activeSelf);
        ShowSnow(m_snowBroken, snowy && m_broken && m_broken.activeSelf);
        if (MaterialMan.instance) MaterialMan.instance.SetValue(gameObject, s_snowLevel, m_snowAmount);
    }

    private static void ShowSnow(MeshRenderer snow, bool show) { if (snow) snow.gameObject.SetActive(show); }

    // health is the fraction left: above 0.75 shows the new model, above 0.25 the worn one, else the broken one.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetHealthVisual(float health, bool triggerEffects)
    {
        GameObject shown = health > 0.75f ? m_new : health > 0.25f ? m_worn : m_broken;
        if (m_new) m_new.SetActive(m_new == shown);
        if (m_worn) m_worn.SetActive(m_worn == shown);
        if (m_broken) m_broken.SetActive(m_broken == shown);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_CreateFragments(long peer)
    {
        if (m_fragmentRoots != null && m_fragmentRoots.Length > 0)
            foreach (GameObject root in m_fragmentRoots) { root.SetActive(true); Destructible.CreateFragments(root, false); }
        else if (m_autoCreateFragments) Destructible.CreateFragments(gameObject, true);
    }

    // Full support when the piece rests on something that is not a piece, else the best neighbour's support less the loss.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSupport()
    {
        if (m_colliders == null) return;
        float best = 0f;
        foreach (Collider own in m_colliders)
        {
            Bounds bounds = own.bounds;
            Vector3 below = bounds.center - new Vector3(0f, bounds.extents.y, 0f);
            int count = Physics.OverlapBoxNonAlloc(below, new Vector3(bounds.extents.x, 0.1f, bounds.extents.z), s_tempColliders, Quaternion.identity, -1, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                Collider ground = s_tempColliders[i];
                if (!Enumerable.Contains(m_colliders, ground) && !ground.GetComponentInParent<WearNTear>()) { m_support = m_maxSupport; return; }
            }
            count = Physics.OverlapBoxNonAlloc(bounds.center, bounds.extents + new Vector3(0.1f, 0.1f, 0.1f), s_tempColliders, Quaternion.identity, -1, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                Collider other = s_tempColliders[i];
                if (Enumerable.Contains(m_colliders, other)) continue;
                WearNTear piece = other.GetComponentInParent<WearNTear>();
                if (piece && piece != this) best = Mathf.Max(best, piece.m_support - m_supportLoss);
            }
        }
        m_support = best;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 GetCOM() => transform.position + transform.rotation * m_comOffset;
}

// Keeps one property block per registered object and writes it to that object's renderers once a value changed.
public class MaterialMan : MonoBehaviour
{
    public static MaterialMan instance { get; private set; }
    private Dictionary<int, PropertyContainer> m_blocks = new Dictionary<int, PropertyContainer>();
    private readonly List<PropertyContainer> m_queued = new List<PropertyContainer>();

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    private void LateUpdate()
    {
        foreach (PropertyContainer container in m_queued) container.UpdateBlock();
        m_queued.Clear();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RegisterRenderers(GameObject gameObject)
    {
        int id = gameObject.GetInstanceID();
        if (!m_blocks.TryGetValue(id, out PropertyContainer container))
            m_blocks[id] = container = new PropertyContainer { MarkDirty = QueuePropertyUpdate };
        gameObject.GetComponentsInChildren(true, container.m_assignedRenderers);
        container.MarkDirty(container);
    }

    public void UnregisterRenderers(GameObject gameObject) => m_blocks.Remove(gameObject.GetInstanceID());

    // updateRenderers collects the object's renderers again (its visible model changed).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetValue<T>(GameObject go, int nameId, T value, bool updateRenderers = false)
    {
        if (updateRenderers || !m_blocks.ContainsKey(go.GetInstanceID())) RegisterRenderers(go);
        m_blocks[go.GetInstanceID()].SetValue(nameId, value);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void QueuePropertyUpdate(PropertyContainer container) { if (!m_queued.Contains(container)) m_queued.Add(container); }

    private class PropertyContainer
    {
        private Dictionary<int, ShaderPropertyBase> m_shaderProperties = new Dictionary<int, ShaderPropertyBase>();
        public MaterialPropertyBlock m_propertyBlock = new MaterialPropertyBlock();
        public List<Renderer> m_assignedRenderers = new List<Renderer>();
        public Action<PropertyContainer> MarkDirty;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetValue<T>(int nameId, T value)
        {
            if (m_shaderProperties.TryGetValue(nameId, out ShaderPropertyBase property)) ((ShaderProperty<T>)property).Set(value);
            else { m_shaderProperties[nameId] = new ShaderProperty<T>(this, nameId, value); MarkDirty(this); }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateBlock()
        {
            m_propertyBlock.Clear();
            foreach (ShaderPropertyBase property in m_shaderProperties.Values) property.Write(m_propertyBlock);
            foreach (Renderer renderer in m_assignedRenderers) if (renderer) renderer.SetPropertyBlock(m_propertyBlock);
        }
    }

    private abstract class ShaderPropertyBase
    {
        protected readonly PropertyContainer m_container;
        protected readonly int m_nameId;
        protected ShaderPropertyBase(PropertyContainer container, int nameId) { m_container = container; m_nameId = nameId; }
        public abstract void Write(MaterialPropertyBlock block);
    }

    private class ShaderProperty<T> : ShaderPropertyBase
    {
        private T _value;
        public ShaderProperty(PropertyContainer container, int nameId, T value) : base(container, nameId) => _value = value;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Set(T value)
        {
            if (EqualityComparer<T>.Default.Equals(_value, value)) return;
            _value = value;
            m_container.MarkDirty(m_container);
        }

        public override void Write(MaterialPropertyBlock block)
        {
            if (_value is float number) block.SetFloat(m_nameId, number);
            else if (_value is Vector4 vector) block.SetVector(m_nameId, vector);
        }
    }
}

public class MaterialManNotifier : MonoBehaviour
{
    private void Start() { if (MaterialMan.instance) MaterialMan.instance.RegisterRenderers(gameObject); }
    private void OnDestroy() { if (MaterialMan.instance) MaterialMan.instance.UnregisterRenderers(gameObject); }
}

public class RandomMaterialValues : MonoBehaviour
{
    private static readonly System.Random s_random = new System.Random();
    public string m_property = "_UVOffset";

    private void Start()
    {
        if (MaterialMan.instance)
            MaterialMan.instance.SetValue(gameObject, Shader.PropertyToID(m_property), new Vector4((float)s_random.NextDouble(), (float)s_random.NextDouble(), 0f, 0f));
    }
}

/// <summary>
/// An empty component in this stub, unlike the game's RandomPieceRotation, which turns its piece by
/// a random amount.
/// </summary>
public class RandomPieceRotation : MonoBehaviour { }

// Fades material properties of its renderers towards their end values through one shared property block.
public class MaterialFader : MonoBehaviour
{
    public List<Renderer> m_renderers = new List<Renderer>();
    public List<FadeProperty> m_fadeProperties = new List<FadeProperty>();
    public MaterialPropertyBlock m_propertyBlock;
    public bool m_started;

    private void Start() { m_propertyBlock = new MaterialPropertyBlock(); m_started = true; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (!m_started) return;
        foreach (FadeProperty property in m_fadeProperties) property.Update(Time.deltaTime, ref m_propertyBlock);
        foreach (Renderer renderer in m_renderers) renderer.SetPropertyBlock(m_propertyBlock);
    }

    public class FadeProperty
    {
        public string m_propertyName;
        public float m_startValue, m_endValue, m_fadeTime, m_time;
        public bool m_finished;

        public void Update(float dt, ref MaterialPropertyBlock block)
        {
            if (block == null) block = new MaterialPropertyBlock();
            m_time += dt;
            float t = m_fadeTime > 0f ? Mathf.Min(m_time / m_fadeTime, 1f) : 1f;
            block.SetFloat(Shader.PropertyToID(m_propertyName), m_startValue + (m_endValue - m_startValue) * t);
            m_finished = t >= 1f;
        }
    }
}
