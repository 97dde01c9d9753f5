// Stand-in for the Unity engine (UnityEngine): the transform hierarchy, with local and world
// position, rotation and scale worked out through the parents.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform parentTransform;

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => parentTransform; set => SetParent(value, true); }
        public Transform root => parentTransform ? parentTransform.root : this;
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; t; t = t.parentTransform) if (t == other) return true;
            return false;
        }

        public void SetParent(Transform newParent) => SetParent(newParent, true);

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            if (newParent == parentTransform) return;
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            if (parentTransform) parentTransform.children.Remove(this);
            parentTransform = newParent ? newParent : null;
            if (parentTransform) parentTransform.children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                Vector3 ps = parentTransform ? parentTransform.lossyScale : Vector3.one;
                localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            Engine.Refresh(gameObject);
        }

        // The same place in the hierarchy as a RectTransform (Unity's swap when a UI component is added).
        internal RectTransform ToRect()
        {
            var rt = new RectTransform { localPosition = localPosition, localRotation = localRotation, localScale = localScale, gameObject = gameObject };
            rt.parentTransform = parentTransform;
            if (parentTransform) parentTransform.children[parentTransform.children.IndexOf(this)] = rt;
            foreach (Transform c in children) { c.parentTransform = rt; rt.children.Add(c); }
            return rt;
        }

        private static float Div(float a, float b) => b == 0f ? 0f : a / b;

        public Vector3 position
        {
            get => parentTransform ? parentTransform.TransformPoint(localPosition) : localPosition;
            set => localPosition = parentTransform ? parentTransform.InverseTransformPoint(value) : value;
        }

        public Quaternion rotation
        {
            get => parentTransform ? parentTransform.rotation * localRotation : localRotation;
            set => localRotation = parentTransform ? Quaternion.Inverse(parentTransform.rotation) * value : value;
        }

        /// <summary>
        /// Multiplies the scales axis by axis and ignores rotation. Unity works lossy scale out
        /// from the world matrix, so a rotated child under a non-uniformly scaled parent gets a
        /// skewed value there but not here.
        /// </summary>
        public Vector3 lossyScale => parentTransform ? Vector3.Scale(parentTransform.lossyScale, localScale) : localScale;
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 local = localRotation * Vector3.Scale(localScale, p) + localPosition;
            return parentTransform ? parentTransform.TransformPoint(local) : local;
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 local = parentTransform ? parentTransform.InverseTransformPoint(p) : p;
            Vector3 v = Quaternion.Inverse(localRotation) * (local - localPosition);
            return new Vector3(Div(v.x, localScale.x), Div(v.y, localScale.y), Div(v.z, localScale.z));
        }


        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }

        // A direct child by name, or a path of names separated by '/'.
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/'))
            {
                Transform next = null;
                foreach (Transform c in t.children) if (c.name == part) { next = c; break; }
                if (!next) return null;
                t = next;
            }
            return t;
        }
    }
}
