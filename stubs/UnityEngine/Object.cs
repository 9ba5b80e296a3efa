// Part of the stand-in for Unity's engine: Object, the base of every engine object, and its destruction.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        // Every created, not yet destroyed Object, in creation order.
        static readonly LinkedList<Object> live = new LinkedList<Object>();
        // Destroy requests of this frame, carried out by Host at the end of the frame.
        static readonly List<Object> doomed = new List<Object>();

        readonly LinkedListNode<Object> node;
        string objectName = "";
        bool doomedFlag;
        internal bool destroyed;

        public Object()
        {
            node = live.AddLast(this);
        }

        // A component shares its GameObject's name.
        public string name
        {
            get { Component c = this as Component; return c != null ? c.gameObject.name : objectName; }
            set { Component c = this as Component; if (c != null) c.gameObject.name = value; else objectName = value; }
        }

        // Takes effect at the end of the frame.
        public static void Destroy(Object obj)
        {
            if (obj == null || obj.doomedFlag) return;
            obj.doomedFlag = true;
            doomed.Add(obj);
        }

        // Components on active GameObjects.
        public static T[] FindObjectsByType<T>() where T : Object
        {
            List<T> found = new List<T>();
            foreach (T o in Live<T>())
            {
                Component c = o as Component;
                if (c != null && c.gameObject.activeInHierarchy) found.Add(o);
            }
            return found.ToArray();
        }

        internal static IEnumerable<T> Live<T>() where T : Object
        {
            foreach (Object o in live)
            {
                T t = o as T;
                if (t != null) yield return t;
            }
        }

        // Carries out the frame's destroy requests, including those made while carrying them out.
        internal static void DestroyDoomed()
        {
            for (int i = 0; i < doomed.Count; i++) doomed[i].DestroyNow();
            doomed.Clear();
        }

        // Destroys every object at once (the player's shutdown). A GameObject comes before its components
        // in creation order, and takes them and its children with it.
        internal static void DestroyAll()
        {
            while (live.Count > 0) live.First.Value.DestroyNow();
            doomed.Clear();
        }

        internal virtual void DestroyNow()
        {
            if (!destroyed) Forget();
        }

        internal void Forget()
        {
            destroyed = true;
            live.Remove(node);
        }

        public static bool operator ==(Object x, Object y)
        {
            if ((object)y == null) return (object)x == null || x.destroyed;
            if ((object)x == null) return y.destroyed;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y)
        {
            return !(x == y);
        }

        public static implicit operator bool(Object exists)
        {
            return exists != null;
        }

        public override bool Equals(object other)
        {
            return ReferenceEquals(this, other);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
