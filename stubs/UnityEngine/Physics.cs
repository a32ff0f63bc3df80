// Stand-in for the engine's physics: colliders with world bounds, axis-aligned overlap queries, layers, Rigidbody,
// collision contacts.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Collider : Component
    {
        internal static readonly List<Collider> s_all = new List<Collider>();
        public Collider() => s_all.Add(this);
        internal override void Teardown() => s_all.Remove(this);

        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        // World-space box; empty for a disabled collider or an inactive object, as in the engine.
        public Bounds bounds => enabled && m_go.activeInHierarchy ? Shape.Transformed(transform.localToWorldMatrix) : default;
        internal virtual Bounds Shape => default;
        public Vector3 ClosestPointOnBounds(Vector3 position) => bounds.ClosestPoint(position);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds Shape => new Bounds(center, size);
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
        internal override Bounds Shape
        {
            get
            {
                Vector3 size = Vector3.one * (radius * 2f);
                size[direction] = Mathf.Max(height, radius * 2f);
                return new Bounds(center, size);
            }
        }
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
    }

    public class Physics
    {
        public const int IgnoreRaycastLayer = 4, DefaultRaycastLayers = -5, AllLayers = -1;
        public static bool queriesHitTriggers { get; set; } = true;

        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int mask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            // The rotated query box is widened to the axis-aligned box around it and tested
            // against colliders' world boxes, so a rotated query matches more here than with the
            // engine's oriented shape test.
            Bounds box = new Bounds(Vector3.zero, halfExtents * 2f).Transformed(Matrix4x4.TRS(center, orientation, Vector3.one));
            return Fill(results, mask, queryTriggerInteraction, c => box.Intersects(c.bounds));
        }

        /// <summary>
        /// Distance is measured to each collider's world box, not its shape, so a sphere near the
        /// corner of a capsule or rotated box can count here though the engine would miss it.
        /// </summary>
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(results, layerMask, queryTriggerInteraction, c => c.bounds.SqrDistance(position) <= radius * radius);

        // Enabled colliders on active objects whose layer is in the mask, up to the length of results.
        private static int Fill(Collider[] results, int mask, QueryTriggerInteraction triggers, Func<Collider, bool> overlaps)
        {
            bool hitTriggers = triggers == QueryTriggerInteraction.Collide || triggers == QueryTriggerInteraction.UseGlobal && queriesHitTriggers;
            int count = 0;
            foreach (Collider c in Collider.s_all.ToArray())
            {
                if (count >= results.Length) break;
                if (c.enabled && c.m_go.activeInHierarchy && (mask & (1 << c.m_go.layer)) != 0 && (hitTriggers || !c.isTrigger) && overlaps(c)) results[count++] = c;
            }
            return count;
        }
    }

    public struct LayerMask
    {
        // The layer table: the engine's built-in layers and the game's "WaterVolume".
        private static readonly string[] s_names = Names();
        private static string[] Names()
        {
            var names = new string[32];
            names[0] = "Default"; names[1] = "TransparentFX"; names[2] = "Ignore Raycast"; names[4] = "Water"; names[5] = "UI"; names[8] = "WaterVolume";
            return names;
        }
        private int m_Mask;
        public int value { get => m_Mask; set => m_Mask = value; }
        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };
        public static int NameToLayer(string layerName) => Array.IndexOf(s_names, layerName);
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string name in layerNames) { int layer = NameToLayer(name); if (layer >= 0) mask |= 1 << layer; }
            return mask;
        }
    }

    public struct ContactPoint
    {
        public ContactPoint(Vector3 point, Vector3 normal, float separation = 0f) { this.point = point; this.normal = normal; this.separation = separation; }
        public Vector3 point { get; }
        public Vector3 normal { get; }
        public float separation { get; }
    }

    public class Collision
    {
        private readonly ContactPoint[] m_contacts;
        public Collision() : this(Array.Empty<ContactPoint>()) { }
        // Host side: a collision with these contacts, against a collider.
        public Collision(ContactPoint[] contacts, Collider collider = null)
        {
            m_contacts = (ContactPoint[])contacts.Clone();
            this.collider = collider;
        }
        public Collider collider { get; }
        public GameObject gameObject => collider ? collider.gameObject : null;
        public Transform transform => collider ? collider.transform : null;
        // A fresh copy on every read, as the engine's.
        public ContactPoint[] contacts { [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] get => (ContactPoint[])m_contacts.Clone(); }
        public int contactCount => m_contacts.Length;
        public ContactPoint GetContact(int index) => m_contacts[index];
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
    }

    /// <summary>
    /// Empty here, unlike the engine's, which describes a ray to cast.
    /// </summary>
    public struct RaycastCommand { }
}
