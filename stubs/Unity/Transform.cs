// Stand-in for UnityEngine's Transform: position, rotation and scale in a parent hierarchy.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        private Transform parentT;
        private readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        internal IEnumerable<Transform> Children { get { return children; } }
        /// <summary>
        /// Enumerates a copy of the children, so reparenting one inside a foreach skips none. Unity
        /// walks the live list by index, where that skips the next child.
        /// </summary>
        public IEnumerator GetEnumerator() { return children.ToList().GetEnumerator(); }
        public Transform root { get { return parentT == null ? this : parentT.root; } }

        public Transform parent { get { return parentT; } set { SetParent(value, true); } }
        public void SetParent(Transform p) { SetParent(p, true); }
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position; Quaternion rot = rotation;
            parentT?.children.Remove(this);
            parentT = p;
            p?.children.Add(this);
            // Only world position and rotation are kept. Unity also changes localScale to keep the
            // world scale, but this stub leaves localScale as it was.
            if (worldPositionStays) { position = pos; rotation = rot; }
        }
        public int GetSiblingIndex() { return parentT == null ? 0 : parentT.children.IndexOf(this); }

        public Vector3 position
        {
            get { return parentT == null ? localPosition : parentT.position + parentT.rotation * Vector3.Scale(parentT.lossyScale, localPosition); }
            set
            {
                if (parentT == null) { localPosition = value; return; }
                Vector3 local = Quaternion.Inverse(parentT.rotation) * (value - parentT.position);
                Vector3 s = parentT.lossyScale;
                localPosition = new Vector3(s.x == 0 ? 0 : local.x / s.x, s.y == 0 ? 0 : local.y / s.y, s.z == 0 ? 0 : local.z / s.z);
            }
        }
        public Quaternion rotation
        {
            get { return parentT == null ? localRotation : parentT.rotation * localRotation; }
            set { localRotation = parentT == null ? value : Quaternion.Inverse(parentT.rotation) * value; }
        }
        public Vector3 lossyScale { get { return parentT == null ? localScale : Vector3.Scale(parentT.lossyScale, localScale); } }
        public Vector3 eulerAngles { get { return rotation.eulerAngles; } set { rotation = Quaternion.Euler(value); } }
        public Vector3 forward { get { return rotation * Vector3.forward; } set { rotation = Quaternion.LookRotation(value); } }
        public Vector3 right { get { return rotation * Vector3.right; } }
        public Vector3 up { get { return rotation * Vector3.up; } }

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public void LookAt(Vector3 target) { Vector3 d = target - position; if (d.sqrMagnitude > 0) rotation = Quaternion.LookRotation(d); }
        public void LookAt(Transform target) { LookAt(target.position); }

        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/'))
            {
                t = t.children.FirstOrDefault(c => c.gameObject.name == part);
                if (t == null) return null;
            }
            return t;
        }
        public bool IsChildOf(Transform other) { for (Transform t = this; t != null; t = t.parentT) if (t == other) return true; return false; }
    }
}
