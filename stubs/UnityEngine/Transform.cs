// Stand-in for Unity's Transform: parents and children, local and world position, rotation and
// scale with real math (TransformPoint, InverseTransformPoint, directions).
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component
    {
        internal readonly List<Transform> children = new();
        Transform _parent;
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent
        {
            get => _parent;
            set => SetParent(value, true);
        }
        public Transform root => _parent == null ? this : _parent.root;

        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            if (p == this) return;
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            _parent?.children.Remove(this);
            _parent = p;
            p?.children.Add(this);
            if (p == null && gameObject != null && !gameObject.destroyed) gameObject.sceneInternal = SceneManagement.SceneManager.GetActiveScene();
            if (!worldPositionStays) return;
            position = pos;
            rotation = rot;
            var ps = p == null ? Vector3.one : p.lossyScale;
            localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
        }

        static float Div(float a, float b) => Mathf.Abs(b) < 1e-6f ? a : a / b;

        public Matrix4x4 localToWorldMatrix =>
            _parent == null ? Matrix4x4.TRS(localPosition, localRotation, localScale)
                            : _parent.localToWorldMatrix * Matrix4x4.TRS(localPosition, localRotation, localScale);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 lossyScale
        {
            get
            {
                var s = _parent == null ? Vector3.one : _parent.lossyScale;
                return Vector3.Scale(s, localScale);
            }
        }

        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public void SetPositionAndRotation(Vector3 pos, Quaternion rot)
        {
            position = pos;
            rotation = rot;
        }

        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformDirection(Vector3 d) => rotation * d;

        /// <summary>
        /// This stub only compares the names of direct children, so a path such as "a/b" never
        /// matches, unlike Unity's Find, which follows slash-separated paths down through
        /// descendants.
        /// </summary>
        public Transform Find(string n)
        {
            foreach (var c in children)
                if (c.name == n) return c;
            return null;
        }

        public bool IsChildOf(Transform p)
        {
            for (var t = this; t != null; t = t._parent)
                if (t == p) return true;
            return false;
        }

        internal override void DestroyNow()
        {
            // A transform goes only with its GameObject.
            if (gameObject == null || gameObject.destroyed) base.DestroyNow();
        }
    }
}
