// Stand-in for the Unity engine: the Transform hierarchy.
using System;
using System.Collections;
using System.Collections.Generic;
namespace UnityEngine
{
    public partial class Transform : Component, IEnumerable
    {
        internal Transform parentField;
        internal readonly List<Transform> children = new();
        // Raised by every change of any transform, so that physics knows when its world-space data is stale.
        internal static int version;
        Vector3 localPositionField, localScaleField = Vector3.one;
        Quaternion localRotationField = Quaternion.identity;
        public Vector3 localPosition { get => localPositionField; set { localPositionField = value; version++; } }
        public Quaternion localRotation { get => localRotationField; set { localRotationField = value; version++; } }
        public Vector3 localScale { get => localScaleField; set { localScaleField = value; version++; } }
        internal void TakeOver(Transform old)
        {
            localPosition = old.localPosition; localRotation = old.localRotation; localScale = old.localScale;
            parentField = old.parentField; children.AddRange(old.children);
            foreach (var c in children) c.parentField = this;
            if (parentField is not null) parentField.children[parentField.children.IndexOf(old)] = this;
        }
        public Transform parent { get => parentField; set => SetParent(value); }
        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (ReferenceEquals(p, parentField)) return;
            for (var a = p; a is not null; a = a.parentField) if (ReferenceEquals(a, this)) throw new InvalidOperationException("Cannot make a transform its own ancestor.");
            var wasActive = gameObject.activeInHierarchy;
            Vector3 pos = position, scale = lossyScale; var rot = rotation;
            parentField?.children.Remove(this);
            parentField = p; version++;
            p?.children.Add(this);
            if (p is not null) gameObject.scene = p.gameObject.scene;
            if (worldPositionStays)
            {
                localPosition = p is null ? pos : p.InverseTransformPoint(pos);
                localRotation = p is null ? rot : Quaternion.Inverse(p.rotation) * rot;
                var ps = p is null ? Vector3.one : p.lossyScale;
                localScale = new(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            var nowActive = gameObject.activeInHierarchy;
            if (nowActive && !wasActive) gameObject.Activate();
            else if (wasActive && !nowActive) foreach (var g in gameObject.Tree()) foreach (var c in g.components.ToArray()) c.Deactivate();
        }
        static float Div(float a, float b) => b == 0 ? 0 : a / b;
        public Transform root { get { var t = this; while (t.parentField is not null) t = t.parentField; return t; } }
        public int childCount => children.Count;
        public Transform GetChild(int i) => children[i];
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
        public bool IsChildOf(Transform p) { for (var t = this; t is not null; t = t.parentField) if (ReferenceEquals(t, p)) return true; return false; }
        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/')) { t = t.children.Find(c => c.name == part); if (t is null) return null; }
            return t;
        }
        List<Transform> Siblings => parentField?.children;
        /// <summary>
        /// A root transform always reports index 0 here, whereas Unity gives its position among the
        /// scene's root objects.
        /// </summary>
        public int GetSiblingIndex() => Siblings?.IndexOf(this) ?? 0;
        /// <summary>
        /// Reordering a root transform does nothing here, whereas Unity moves it among the scene's
        /// root objects.
        /// </summary>
        public void SetSiblingIndex(int i) { var s = Siblings; if (s == null) return; s.Remove(this); s.Insert(Math.Clamp(i, 0, s.Count), this); }
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        public Vector3 position { get => parentField is null ? localPosition : parentField.TransformPoint(localPosition); set => localPosition = parentField is null ? value : parentField.InverseTransformPoint(value); }
        public Quaternion rotation { get => parentField is null ? localRotation : parentField.rotation * localRotation; set => localRotation = parentField is null ? value : Quaternion.Inverse(parentField.rotation) * value; }
        public Vector3 lossyScale => parentField is null ? localScale : Vector3.Scale(parentField.lossyScale, localScale);
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        internal Bounds TransformBounds(Bounds local)
        {
            Vector3 c = local.center, e = local.extents; var b = new Bounds(TransformPoint(c - e), Vector3.zero);
            for (int i = 1; i < 8; i++) b.Encapsulate(TransformPoint(c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
            return b;
        }
        public Vector3 TransformPoint(Vector3 p) { var l = localPosition + localRotation * Vector3.Scale(localScale, p); return parentField is null ? l : parentField.TransformPoint(l); }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (parentField is not null) p = parentField.InverseTransformPoint(p);
            var v = Quaternion.Inverse(localRotation) * (p - localPosition);
            return new(Div(v.x, localScale.x), Div(v.y, localScale.y), Div(v.z, localScale.z));
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 TransformVector(Vector3 v) => TransformPoint(v) - TransformPoint(Vector3.zero);
        public Vector3 InverseTransformVector(Vector3 v) => InverseTransformPoint(v) - InverseTransformPoint(Vector3.zero);
        public Matrix4x4 worldToLocalMatrix => Matrix4x4.TRS(position, rotation, lossyScale).inverse;
        public void Rotate(float x, float y, float z) => localRotation *= Quaternion.Euler(x, y, z);
        public void LookAt(Vector3 p) { var d = p - position; if (d != Vector3.zero) rotation = Quaternion.LookRotation(d, Vector3.up); }
    }
}
