// Stand-in for the game engine, written from the mod's calls; not the real thing.
// Transform: the parent/child hierarchy and local/world position, rotation and scale.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> Children = new List<Transform>();
        private Transform _parent;
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => _parent; set => SetParent(value, true); }
        public int childCount => Children.Count;
        public Transform GetChild(int index) => Children[index];
        public IEnumerator GetEnumerator() => Children.ToArray().GetEnumerator();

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
        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);
        /// <summary>
        /// forward is read-only here. In Unity, setting it rotates the transform to face the given
        /// direction.
        /// </summary>
        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 TransformPoint(Vector3 p)
        {
            var local = localPosition + localRotation * Vector3.Scale(localScale, p);
            return _parent == null ? local : _parent.TransformPoint(local);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var local = _parent == null ? p : _parent.InverseTransformPoint(p);
            var s = localScale;
            var v = Quaternion.Inverse(localRotation) * (local - localPosition);
            return new Vector3(s.x == 0 ? 0 : v.x / s.x, s.y == 0 ? 0 : v.y / s.y, s.z == 0 ? 0 : v.z / s.z);
        }

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == _parent) return;
            for (var a = p; a != null; a = a._parent) if (a == this) return; // no loops
            bool was = gameObject.activeInHierarchy;
            Vector3 wp = position, ws = lossyScale;
            Quaternion wr = rotation;
            Reparent(p);
            if (worldPositionStays)
            {
                position = wp;
                rotation = wr;
                var ps = p == null ? Vector3.one : p.lossyScale;
                localScale = new Vector3(ps.x == 0 ? ws.x : ws.x / ps.x, ps.y == 0 ? ws.y : ws.y / ps.y, ps.z == 0 ? ws.z : ws.z / ps.z);
            }
            gameObject.ActiveChanged(was);
        }

        /// <summary>Moves under a new parent keeping the local values, with no activation.</summary>
        internal void Reparent(Transform p)
        {
            _parent?.Children.Remove(this);
            _parent = p;
            p?.Children.Add(this);
        }

        public Transform Find(string path)
        {
            Transform t = this;
            foreach (var part in path.Split('/'))
            {
                Transform next = null;
                foreach (var c in t.Children) if (c.name == part) { next = c; break; }
                if (next == null) return null;
                t = next;
            }
            return t;
        }

        public void SetSiblingIndex(int index)
        {
            // A root transform keeps its place in this stub. Unity reorders root objects among the
            // scene's roots.
            if (_parent == null) return;
            _parent.Children.Remove(this);
            _parent.Children.Insert(Mathf.Clamp(index, 0, _parent.Children.Count), this);
        }
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        /// <summary>Takes the place of the transform it replaces (a RectTransform replacing a plain one).</summary>
        internal void TakeOver(Transform old)
        {
            CopyPose(old);
            if (old._parent != null) old._parent.Children[old._parent.Children.IndexOf(old)] = this;
            _parent = old._parent;
            foreach (var c in old.Children) { c._parent = this; Children.Add(c); }
            old.Children.Clear();
            old._destroyed = true;
        }

        internal void CopyPose(Transform src)
        {
            localPosition = src.localPosition;
            localRotation = src.localRotation;
            localScale = src.localScale;
        }
    }
}
