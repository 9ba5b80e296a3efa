// Part of the stand-in for Unity's engine: Component, Behaviour, MonoBehaviour and the script attributes.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }

        // Called by AddComponent right after the component is attached, before Awake.
        internal virtual void OnAttached()
        {
        }

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }

        public T[] GetComponents<T>()
        {
            List<T> found = new List<T>();
            Collect(gameObject, found);
            return found.ToArray();
        }

        public T[] GetComponentsInChildren<T>()
        {
            return GetComponentsInChildren<T>(false);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> found = new List<T>();
            if (includeInactive || gameObject.activeInHierarchy) CollectInChildren(transform, includeInactive, found);
            return found.ToArray();
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (!t.gameObject.activeInHierarchy) continue;
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default(T);
        }

        // Calls the method on every script of the GameObject that declares it.
        public void SendMessage(string methodName, object value)
        {
            foreach (Component c in gameObject.components.ToArray())
            {
                MonoBehaviour b = c as MonoBehaviour;
                if (b != null) Host.Invoke(b, methodName, value);
            }
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            MonoBehaviour b = this as MonoBehaviour;
            if (b != null) b.Dying();
            Forget();
            gameObject.components.Remove(this);
        }

        static void Collect<T>(GameObject go, List<T> found)
        {
            foreach (Component c in go.components)
                if (c is T) found.Add((T)(object)c);
        }

        static void CollectInChildren<T>(Transform t, bool includeInactive, List<T> found)
        {
            Collect(t.gameObject, found);
            foreach (Transform child in t.children)
                if (includeInactive || child.gameObject.activeSelf) CollectInChildren(child, includeInactive, found);
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting it runs no code here, while Unity's setter calls OnEnable or OnDisable on a
        /// script.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    // A script. Host runs its messages (found once per type): Awake, Start, Update, LateUpdate, OnGUI, OnDestroy.
    public class MonoBehaviour : Behaviour
    {
        internal readonly Messages messages;
        internal bool awake, started;

        public MonoBehaviour()
        {
            messages = Messages.Of(GetType());
        }

        internal void Wake()
        {
            awake = true;
            Host.Call(this, messages.Awake);
        }

        internal void Dying()
        {
            if (awake) Host.Call(this, messages.OnDestroy);
        }

        internal bool isActiveAndEnabled
        {
            get { return enabled && !destroyed && gameObject.activeInHierarchy; }
        }
    }

    // In the order the player calls them.
    public enum RuntimeInitializeLoadType
    {
        /// <summary>
        /// These are numbered 0 to 4 in call order, while Unity's enum has AfterSceneLoad as 0 and
        /// BeforeSceneLoad as 1, so the int values do not match Unity's.
        /// </summary>
        SubsystemRegistration,
        AfterAssembliesLoaded,
        BeforeSplashScreen,
        BeforeSceneLoad,
        AfterSceneLoad
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        /// <summary>
        /// The only constructor here takes a load type; Unity also has one with no arguments, which
        /// means AfterSceneLoad.
        /// </summary>
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType)
        {
            this.loadType = loadType;
        }

        public RuntimeInitializeLoadType loadType { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order)
        {
            this.order = order;
        }

        public int order { get; }
    }

    // Inspector-only attributes: nothing reads them here.
    public sealed class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header)
        {
        }
    }

    public sealed class RangeAttribute : Attribute
    {
        public RangeAttribute(float min, float max)
        {
        }
    }

    public sealed class TooltipAttribute : Attribute
    {
        public TooltipAttribute(string tooltip)
        {
        }
    }

    public sealed class HideInInspector : Attribute
    {
    }
}
