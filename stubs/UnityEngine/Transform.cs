// Stand-in for the engine's Transform (hierarchy, sibling order, local and world position/rotation/scale) and scenes.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        /// <summary>
        /// Roots of every scene share this one list, so a root's sibling index and order count the
        /// roots of other scenes too, whereas Unity orders root transforms within each scene.
        /// </summary>
        internal static readonly List<Transform> s_roots = new List<Transform>();
        internal Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();
        private Vector3 m_position, m_scale = Vector3.one;
        private Quaternion m_rotation = Quaternion.identity;

        protected Transform() { }

        public Transform parent { get => m_parent; set => SetParent(value, true); }
        public Transform root { get { Transform t = this; while (t.m_parent is not null) t = t.m_parent; return t; } }
        public int childCount => m_children.Count;
        public Transform GetChild(int index) => m_children[index];
        private List<Transform> Siblings => m_parent?.m_children ?? s_roots;
        public int GetSiblingIndex() => Siblings.IndexOf(this);
        /// <summary>
        /// Enumerates a copy of the child list taken when the loop starts, so children added,
        /// removed or reordered during the loop are not seen; Unity reads each child by index as
        /// the loop goes.
        /// </summary>
        public IEnumerator GetEnumerator() => m_children.ToArray().GetEnumerator();

        // A name, or a path of names separated by '/', below this transform.
        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                t = t.m_children.Find(c => c.m_go.m_name == part);
                if (t is null) return null;
            }
            return t;
        }

        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t is not null; t = t.m_parent) if (t == parent) return true;
            return false;
        }

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (ReferenceEquals(parent, m_parent)) return;
            if (parent is not null && parent.IsChildOf(this)) { Debug.LogError("Cannot make a transform the child of its own child."); return; }
            Vector3 position = this.position, scale = lossyScale;
            Quaternion rotation = this.rotation;
            bool wasActive = m_go.activeInHierarchy;
            var scene = m_go.scene;
            Siblings.Remove(this);
            m_parent = parent ? parent : null;
            Siblings.Add(this);
            if (m_parent is null) m_go.m_scene = scene;
            if (worldPositionStays)
            {
                this.position = position;
                this.rotation = rotation;
                Vector3 s = m_parent is null ? Vector3.one : m_parent.lossyScale;
                m_scale = new Vector3(scale.x / s.x, scale.y / s.y, scale.z / s.z);
            }
            if (wasActive != m_go.activeInHierarchy) m_go.RefreshTree();
        }

        internal void Detach() { Siblings.Remove(this); m_parent = null; }

        public Vector3 localPosition { get => m_position; set => m_position = value; }
        public Quaternion localRotation { get => m_rotation; set => m_rotation = value; }
        public Vector3 localScale { get => m_scale; set => m_scale = value; }
        public Vector3 position
        {
            get => m_parent is null ? m_position : m_parent.TransformPoint(m_position);
            set => m_position = m_parent is null ? value : m_parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => m_parent is null ? m_rotation : m_parent.rotation * m_rotation;
            set => m_rotation = m_parent is null ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }
        public Vector3 lossyScale => m_parent is null ? m_scale : Vector3.Scale(m_parent.lossyScale, m_scale);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(m_position, m_rotation, m_scale);
                return m_parent is null ? local : m_parent.localToWorldMatrix * local;
            }
        }

        public Vector3 TransformPoint(Vector3 position)
        {
            Vector3 p = m_rotation * Vector3.Scale(m_scale, position) + m_position;
            return m_parent is null ? p : m_parent.TransformPoint(p);
        }
        public Vector3 InverseTransformPoint(Vector3 position)
        {
            Vector3 p = Quaternion.Inverse(m_rotation) * ((m_parent is null ? position : m_parent.InverseTransformPoint(position)) - m_position);
            return new Vector3(p.x / m_scale.x, p.y / m_scale.y, p.z / m_scale.z);
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene : IEquatable<Scene>
    {
        internal int m_Handle;
        public int handle => m_Handle;
        public string name => m_Handle > 0 && m_Handle < SceneManager.s_names.Count ? SceneManager.s_names[m_Handle] : null;
        /// <summary>
        /// Any valid handle counts as loaded in this stub, unlike Unity, where a valid scene can
        /// still be loading and report false.
        /// </summary>
        public bool isLoaded => IsValid();
        public bool IsValid() => m_Handle != 0;
        public static bool operator ==(Scene lhs, Scene rhs) => lhs.m_Handle == rhs.m_Handle;
        public static bool operator !=(Scene lhs, Scene rhs) => lhs.m_Handle != rhs.m_Handle;
        public bool Equals(Scene other) => m_Handle == other.m_Handle;
        public override bool Equals(object other) => other is Scene s && Equals(s);
        public override int GetHashCode() => m_Handle;
    }

    // Every GameObject starts in the active scene.
    public static class SceneManager
    {
        internal static readonly List<string> s_names = new List<string> { null, "Main" };
        private static Scene s_active = new Scene { m_Handle = 1 };
        public static Scene GetActiveScene() => s_active;
        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            if (!go) throw new ArgumentException("The GameObject is null.");
            if (!scene.IsValid()) throw new ArgumentException("Scene to move to is invalid.");
            if (go.transform.parent is not null) throw new ArgumentException("Gameobject is not a root in a scene");
            go.m_scene = scene;
        }
    }
}
