// Part of the stand-in for Unity's engine: GameObject, which holds components and is active or not.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum PrimitiveType
    {
        Sphere,
        Cylinder,
        Cube,
        Quad
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        readonly Transform ownTransform;
        bool active = true;

        public GameObject(string name)
        {
            this.name = name;
            ownTransform = new Transform();
            Attach(ownTransform);
        }

        public Transform transform { get { return ownTransform; } }
        /// <summary>
        /// Any int is kept as the layer in this stub, unlike Unity, which accepts only 0 to 31 and
        /// logs an error for other values without changing the layer.
        /// </summary>
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf { get { return active; } }

        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = ownTransform; t != null; t = t.parent)
                    if (!t.gameObject.active) return false;
                return true;
            }
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            GameObject go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = PrimitiveMeshes.Get(type);
            go.AddComponent<MeshRenderer>();
            Collider.AddPrimitiveCollider(go, type);
            return go;
        }

        // Attaches, then runs Awake at once if the object is active (otherwise when it becomes so).
        public T AddComponent<T>() where T : Component, new()
        {
            T c = new T();
            Attach(c);
            MonoBehaviour b = c as MonoBehaviour;
            if (b != null)
            {
                Host.Add(b);
                if (activeInHierarchy) b.Wake();
            }
            return c;
        }

        void Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
            c.OnAttached();
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components)
                if (c is T) return (T)(object)c;
            return default(T);
        }

        public void SetActive(bool value)
        {
            if (active == value) return;
            active = value;
            // Deactivating only clears the flag in this stub, whereas Unity also sends OnDisable
            // to the object's enabled behaviours.
            if (value && activeInHierarchy) WakeAll();
        }

        // Awake for the behaviours that became active in the hierarchy before they ever were.
        internal void WakeAll()
        {
            for (int i = 0; i < components.Count; i++)
            {
                MonoBehaviour b = components[i] as MonoBehaviour;
                if (b != null && !b.awake) b.Wake();
            }
            foreach (Transform child in ownTransform.children.ToArray())
                if (child.gameObject.active) child.gameObject.WakeAll();
        }

        // OnDestroy of its behaviours, then the children go, then the object and its components.
        internal override void DestroyNow()
        {
            if (destroyed) return;
            foreach (Component c in components.ToArray())
            {
                MonoBehaviour b = c as MonoBehaviour;
                if (b != null) b.Dying();
            }
            foreach (Transform child in ownTransform.children.ToArray()) child.gameObject.DestroyNow();
            ownTransform.Detach();
            foreach (Component c in components) c.Forget();
            components.Clear();
            Forget();
        }
    }
}
