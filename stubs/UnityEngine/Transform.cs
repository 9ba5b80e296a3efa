// Part of the stand-in for Unity's engine: Transform, a GameObject's place in the hierarchy and in the world.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    // Only world space is used by the game.
    public enum Space
    {
        World
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parentTransform;
        Vector3 localPos;
        Quaternion localRot = Quaternion.identity;
        Vector3 localScl = Vector3.one;
        // World values, kept until this transform or one above it changes.
        bool dirty = true;
        Matrix4x4 toWorld;
        Quaternion worldRot;

        /// <summary>
        /// The parent here can only be read, unlike Unity, where assigning it reparents the
        /// transform and keeps its world position, rotation and scale; here, reparenting goes
        /// through SetParent.
        /// </summary>
        public Transform parent { get { return parentTransform; } }

        public Vector3 localPosition
        {
            get { return localPos; }
            set { localPos = value; Changed(); }
        }

        public Quaternion localRotation
        {
            get { return localRot; }
            set { localRot = value; Changed(); }
        }

        public Vector3 localScale
        {
            get { return localScl; }
            set { localScl = value; Changed(); }
        }

        /// <summary>
        /// Only a getter here, unlike Unity, where setting localEulerAngles sets localRotation.
        /// </summary>
        public Vector3 localEulerAngles { get { return localRot.eulerAngles; } }

        public Vector3 position
        {
            get { Refresh(); return new Vector3(toWorld.m03, toWorld.m13, toWorld.m23); }
            set { localPosition = parentTransform == null ? value : parentTransform.InverseTransformPoint(value); }
        }

        public Quaternion rotation
        {
            get { Refresh(); return worldRot; }
            set { localRotation = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value; }
        }

        public Vector3 eulerAngles { get { return rotation.eulerAngles; } }

        // The scale along this transform's own axes, as far as one vector can tell it.
        public Vector3 lossyScale
        {
            get
            {
                Refresh();
                return new Vector3(Vector3.Dot(worldRot * Vector3.right, toWorld.MultiplyVector(Vector3.right)),
                                   Vector3.Dot(worldRot * Vector3.up, toWorld.MultiplyVector(Vector3.up)),
                                   Vector3.Dot(worldRot * Vector3.forward, toWorld.MultiplyVector(Vector3.forward)));
            }
        }

        /// <summary>
        /// The forward, right and up properties have no setters here, unlike Unity, where setting
        /// one rotates the transform so that this axis points along the given direction.
        /// </summary>
        public Vector3 forward { get { return rotation * Vector3.forward; } }
        public Vector3 right { get { return rotation * Vector3.right; } }
        public Vector3 up { get { return rotation * Vector3.up; } }

        public Vector3 TransformPoint(Vector3 position)
        {
            Refresh();
            return toWorld.MultiplyPoint3x4(position);
        }

        public Vector3 TransformVector(Vector3 vector)
        {
            Refresh();
            return toWorld.MultiplyVector(vector);
        }

        public Vector3 TransformDirection(Vector3 direction)
        {
            return rotation * direction;
        }

        public Vector3 InverseTransformPoint(Vector3 position)
        {
            if (parentTransform != null) position = parentTransform.InverseTransformPoint(position);
            return Unscale(Quaternion.Inverse(localRot) * (position - localPos));
        }

        public Vector3 InverseTransformVector(Vector3 vector)
        {
            if (parentTransform != null) vector = parentTransform.InverseTransformVector(vector);
            return Unscale(Quaternion.Inverse(localRot) * vector);
        }

        public Vector3 InverseTransformDirection(Vector3 direction)
        {
            return Quaternion.Inverse(rotation) * direction;
        }

        public void Rotate(float xAngle, float yAngle, float zAngle, Space relativeTo)
        {
            rotation = Quaternion.Euler(xAngle, yAngle, zAngle) * rotation;
        }

        // True for the transform itself too.
        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t != null; t = t.parentTransform)
                if (t == parent) return true;
            return false;
        }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent == parentTransform) return;
            bool wasActive = gameObject.activeInHierarchy;
            Vector3 p = position, s = lossyScale;
            Quaternion r = rotation;
            Detach();
            parentTransform = parent;
            if (parent != null) parent.children.Add(this);
            if (worldPositionStays)
            {
                localPos = parent == null ? p : parent.InverseTransformPoint(p);
                localRot = parent == null ? r : Quaternion.Inverse(parent.rotation) * r;
                if (parent != null)
                {
                    Vector3 ps = parent.lossyScale;
                    s = new Vector3(s.x / ps.x, s.y / ps.y, s.z / ps.z);
                }
                localScl = s;
            }
            Changed();
            if (!wasActive && gameObject.activeInHierarchy) gameObject.WakeAll();
        }

        public IEnumerator GetEnumerator()
        {
            return children.ToArray().GetEnumerator();
        }

        internal void Detach()
        {
            if (parentTransform == null) return;
            parentTransform.children.Remove(this);
            parentTransform = null;
        }

        Vector3 Unscale(Vector3 v)
        {
            return new Vector3(v.x / localScl.x, v.y / localScl.y, v.z / localScl.z);
        }

        // A transform is clean only when the ones above it are, so a dirty one has only dirty ones below.
        void Changed()
        {
            if (dirty) return;
            dirty = true;
            for (int i = 0; i < children.Count; i++) children[i].Changed();
        }

        void Refresh()
        {
            if (!dirty) return;
            toWorld = Matrix4x4.TRS(localPos, localRot, localScl);
            worldRot = localRot;
            if (parentTransform != null)
            {
                parentTransform.Refresh();
                toWorld = parentTransform.toWorld * toWorld;
                worldRot = parentTransform.worldRot * localRot;
            }
            dirty = false;
        }
    }
}
