// A stand-in for the game engine: Transform, a position, rotation and scale in a parent-child hierarchy.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Which space Rotate and Translate work in.</summary>
    public enum Space { World, Self }

    /// <summary>Position, rotation and scale of an object, local to its parent.</summary>
    public partial class Transform : Component, IEnumerable
    {
        [NonSerialized] internal Transform parentValue;
        [NonSerialized] internal readonly List<Transform> children = new List<Transform>();

        private Vector3 localPositionValue = Vector3.zero;
        private Quaternion localRotationValue = Quaternion.identity;
        private Vector3 localScaleValue = Vector3.one;

        internal Transform() { }

        /// <summary>Takes the place and children of the transform that this one replaces.</summary>
        internal void TakeOver(Transform old)
        {
            localPositionValue = old.localPositionValue;
            localRotationValue = old.localRotationValue;
            localScaleValue = old.localScaleValue;
            parentValue = old.parentValue;
            if (parentValue != null)
                parentValue.children[parentValue.children.IndexOf(old)] = this;
            foreach (Transform child in old.children) {
                child.parentValue = this;
                children.Add(child);
            }
            old.children.Clear();
        }

        public Vector3 localPosition { get { return GetLocalPosition(); } set { SetLocalPosition(value); } }

        /// <summary>The stored local position, as written by TakeOver and Instantiate; a RectTransform keeps its anchored position in x and y.</summary>
        internal Vector3 StoredLocalPosition { get { return localPositionValue; } set { localPositionValue = value; } }

        /// <summary>The local position; a RectTransform works it out from its anchors and its parent's rect.</summary>
        internal virtual Vector3 GetLocalPosition() { return localPositionValue; }

        /// <summary>Sets the local position; a RectTransform turns it into its anchored position.</summary>
        internal virtual void SetLocalPosition(Vector3 value) { localPositionValue = value; }

        public Quaternion localRotation { get { return localRotationValue; } set { localRotationValue = Normalize(value); } }

        public Vector3 localScale { get { return localScaleValue; } set { localScaleValue = value; } }

        public Vector3 localEulerAngles { get { return localRotationValue.eulerAngles; } set { localRotationValue = Quaternion.Euler(value); } }

        public Transform parent
        {
            get { return parentValue; }
            set { SetParent(value, true); }
        }

        /// <summary>The world position.</summary>
        public Vector3 position
        {
            get { return parentValue == null ? GetLocalPosition() : parentValue.TransformPoint(GetLocalPosition()); }
            set { SetLocalPosition(parentValue == null ? value : parentValue.InverseTransformPoint(value)); }
        }

        /// <summary>The world rotation.</summary>
        public Quaternion rotation
        {
            get { return parentValue == null ? localRotationValue : parentValue.rotation * localRotationValue; }
            set { localRotationValue = Normalize(parentValue == null ? value : Quaternion.Inverse(parentValue.rotation) * value); }
        }

        public Vector3 eulerAngles { get { return rotation.eulerAngles; } set { rotation = Quaternion.Euler(value); } }

        /// <summary>The world scale, as the product of the scales up the hierarchy.</summary>
        public Vector3 lossyScale { get { return parentValue == null ? localScaleValue : Vector3.Scale(parentValue.lossyScale, localScaleValue); } }

        public Vector3 forward { get { return rotation * Vector3.forward; } }

        public Vector3 right { get { return rotation * Vector3.right; } }

        public Vector3 up { get { return rotation * Vector3.up; } }

        public Matrix4x4 localToWorldMatrix { get { return Matrix4x4.TRS(position, rotation, lossyScale); } }

        public Transform root
        {
            get
            {
                Transform t = this;
                while (t.parentValue != null)
                    t = t.parentValue;
                return t;
            }
        }

        public int childCount { get { return children.Count; } }

        /// <summary>
        /// An index out of range throws the list's ArgumentOutOfRangeException here, unlike Unity,
        /// which throws a UnityException saying the transform child is out of bounds.
        /// </summary>
        public Transform GetChild(int index) { return children[index]; }

        public IEnumerator GetEnumerator() { return children.ToArray().GetEnumerator(); }

        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t != null; t = t.parentValue) {
                if (t == parent)
                    return true;
            }
            return false;
        }

        /// <summary>Finds a child by name, or by a path of names separated by '/'.</summary>
        public Transform Find(string n)
        {
            Transform current = this;
            foreach (string part in n.Split('/')) {
                Transform next = null;
                foreach (Transform child in current.children) {
                    if (child.name == part) {
                        next = child;
                        break;
                    }
                }
                if (next == null)
                    return null;
                current = next;
            }
            return current;
        }

        public void SetParent(Transform p) { SetParent(p, true); }

        /// <summary>Moves the transform under a new parent, keeping its world pose when worldPositionStays.</summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == parentValue)
                return;
            bool wasActive = gameObjectValue.activeInHierarchy;
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            Vector3 worldScale = lossyScale;
            SetParentInternal(p);
            if (worldPositionStays) {
                position = worldPosition;
                rotation = worldRotation;
                Vector3 parentScale = p == null ? Vector3.one : p.lossyScale;
                localScaleValue = new Vector3(Divide(worldScale.x, parentScale.x), Divide(worldScale.y, parentScale.y), Divide(worldScale.z, parentScale.z));
            }
            if (p != null && p.gameObjectValue.isAsset)
                foreach (GameObject g in gameObjectValue.Hierarchy())
                    g.isAsset = true;
            bool nowActive = gameObjectValue.activeInHierarchy;
            if (wasActive != nowActive) {
                foreach (GameObject g in gameObjectValue.Hierarchy()) {
                    if (g.activeSelf || !nowActive)
                        foreach (Component c in g.components.ToArray()) {
                            if (nowActive)
                                c.Activate();
                            else
                                c.Deactivate();
                        }
                }
            }
        }

        internal void SetParentInternal(Transform p)
        {
            if (parentValue != null)
                parentValue.children.Remove(this);
            parentValue = p;
            if (p != null)
                p.children.Add(this);
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        /// <summary>
        /// The world scale is applied first, then the world rotation, then the world position.
        /// Unity multiplies the full chain of parent matrices instead, so the two give different
        /// points once a rotated object sits under a parent with non-uniform scale.
        /// InverseTransformPoint and localToWorldMatrix are built the same way, and they differ
        /// from Unity in the same cases.
        /// </summary>
        public Vector3 TransformPoint(Vector3 point) { return position + rotation * Vector3.Scale(lossyScale, point); }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 local = Quaternion.Inverse(rotation) * (point - position);
            Vector3 s = lossyScale;
            return new Vector3(Divide(local.x, s.x), Divide(local.y, s.y), Divide(local.z, s.z));
        }

        public Vector3 TransformDirection(Vector3 direction) { return rotation * direction; }

        public Vector3 InverseTransformDirection(Vector3 direction) { return Quaternion.Inverse(rotation) * direction; }

        public void Rotate(Vector3 eulers, Space relativeTo = Space.Self)
        {
            Quaternion r = Quaternion.Euler(eulers);
            if (relativeTo == Space.Self)
                localRotation = localRotationValue * r;
            else
                rotation = r * rotation;
        }

        public void Rotate(float xAngle, float yAngle, float zAngle, Space relativeTo = Space.Self) { Rotate(new Vector3(xAngle, yAngle, zAngle), relativeTo); }

        public void LookAt(Transform target) { LookAt(target.position, Vector3.up); }

        public void LookAt(Vector3 worldPosition) { LookAt(worldPosition, Vector3.up); }

        /// <summary>Turns the forward axis toward a point; nothing happens when the point is this position.</summary>
        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            Vector3 direction = worldPosition - position;
            if (direction.sqrMagnitude > 1e-10f)
                rotation = Quaternion.LookRotation(direction, worldUp);
        }

        private static float Divide(float a, float b) { return b == 0f ? 0f : a / b; }

        private static Quaternion Normalize(Quaternion q)
        {
            float m = Mathf.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            return m > 0f ? new Quaternion(q.x / m, q.y / m, q.z / m, q.w / m) : Quaternion.identity;
        }
    }
}
