// Stand-in for Unity's Transform: a real hierarchy with local and world position, rotation and scale.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform parentField;
        internal readonly List<Transform> children = new();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get => parentField; set => SetParent(value, true); }
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        public void SetParent(Transform p) => SetParent(p, true);
        /// <summary>
        /// Nothing here stops a parent that is this transform or one of its children, which Unity
        /// refuses; such a call makes a loop, and position then recurses without end.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            parentField?.children.Remove(this);
            parentField = p;
            p?.children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                var ps = p == null ? Vector3.one : p.lossyScale;
                localScale = new Vector3(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z);
            }
            if (p != null && gameObject.activeInHierarchy) Frames.Wake(gameObject);
        }

        public Vector3 position
        {
            get => parentField == null ? localPosition : parentField.TransformPoint(localPosition);
            set => localPosition = parentField == null ? value : parentField.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parentField == null ? localRotation : parentField.rotation * localRotation;
            set => localRotation = parentField == null ? value : Quaternion.Inverse(parentField.rotation) * value;
        }

        /// <summary>
        /// Scales are multiplied axis by axis here, whatever the rotations; Unity derives
        /// lossyScale from the whole world matrix, so under a rotated parent with uneven scale the
        /// two results differ.
        /// </summary>
        public Vector3 lossyScale => parentField == null ? localScale : Vector3.Scale(parentField.lossyScale, localScale);
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }

        public Vector3 TransformPoint(Vector3 p)
        {
            var q = localPosition + localRotation * Vector3.Scale(localScale, p);
            return parentField == null ? q : parentField.TransformPoint(q);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var q = parentField == null ? p : parentField.InverseTransformPoint(p);
            var v = Quaternion.Inverse(localRotation) * (q - localPosition);
            return new Vector3(v.x / localScale.x, v.y / localScale.y, v.z / localScale.z);
        }

        public Vector3 TransformVector(Vector3 v) => TransformPoint(v) - TransformPoint(Vector3.zero);
        public Vector3 InverseTransformVector(Vector3 v) => InverseTransformPoint(v) - InverseTransformPoint(Vector3.zero);

        public bool IsChildOf(Transform t)
        {
            for (var x = this; x != null; x = x.parentField) if (x == t) return true;
            return false;
        }

        /// <summary>A child by name, or by a path of names split by '/'.</summary>
        public Transform Find(string path)
        {
            var at = this;
            foreach (var part in path.Split('/'))
            {
                at = at.children.FirstOrDefault(c => c.name == part);
                if (at == null) return null;
            }
            return at;
        }
    }
}
