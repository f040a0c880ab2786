// Stand-in for Unity's Transform and RectTransform: a plain parent/child tree; world position, rotation and scale compose down the tree, and a RectTransform's position follows its anchors and anchoredPosition.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> Children = new List<Transform>();
        private Transform _parent;

        private Vector3 _localPosition;

        public virtual Vector3 localPosition
        {
            get => _localPosition;
            set => _localPosition = value;
        }

        public Quaternion localRotation { get; set; } = Quaternion.identity;

        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent
        {
            get => _parent;
            set => SetParent(value);
        }

        public Transform root => _parent == null ? this : _parent.root;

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

        public Vector3 eulerAngles
        {
            get => rotation.eulerAngles;
            set => rotation = Quaternion.Euler(value);
        }

        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 right => rotation * Vector3.right;

        public Vector3 up => rotation * Vector3.up;

        public int childCount => Children.Count;

        public Transform GetChild(int index) => Children[index];

        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            // By reference: a transform being destroyed already compares equal to null.
            if (ReferenceEquals(p, this)) return;
            bool was = gameObject != null && gameObject.activeInHierarchy;
            Vector3 world = position;
            Quaternion turn = rotation;
            Vector3 scale = lossyScale;
            _parent?.Children.Remove(this);
            _parent = p;
            p?.Children.Add(this);
            if (worldPositionStays)
            {
                Vector3 under = p == null ? Vector3.one : p.lossyScale;
                localScale = new Vector3(Divide(scale.x, under.x), Divide(scale.y, under.y), Divide(scale.z, under.z));
                rotation = turn;
                position = world;
            }
            if (gameObject != null && was != gameObject.activeInHierarchy) Engine.ActiveChanged(gameObject, !was);
        }

        /// <summary>
        /// A transform with no parent gives 0 here, while Unity gives its place among the scene's
        /// root objects.
        /// </summary>
        public int GetSiblingIndex() => _parent == null ? 0 : _parent.Children.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            if (_parent == null) return;
            _parent.Children.Remove(this);
            _parent.Children.Insert(Mathf.Clamp(index, 0, _parent.Children.Count), this);
        }

        public void SetAsFirstSibling() => SetSiblingIndex(0);

        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        public Transform Find(string path)
        {
            Transform at = this;
            foreach (string part in path.Split('/'))
            {
                at = at.Children.FirstOrDefault(child => child.gameObject.name == part);
                if (at == null) return null;
            }
            return at;
        }

        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; t != null; t = t._parent)
            {
                if (t == other) return true;
            }
            return false;
        }

        public void DetachChildren()
        {
            foreach (Transform child in Children.ToList()) child.SetParent(null);
        }

        public void LookAt(Vector3 target) => LookAt(target, Vector3.up);

        public void LookAt(Vector3 target, Vector3 worldUp) => rotation = Quaternion.LookRotation(target - position, worldUp);

        public void LookAt(Transform target) => LookAt(target.position);

        /// <summary>
        /// Applies the lossy scale and then the rotation. Unity uses the full localToWorldMatrix,
        /// so the results differ under a rotated parent with non-uniform scale, where that matrix
        /// carries skew.
        /// </summary>
        public Vector3 TransformPoint(Vector3 point) => position + rotation * Vector3.Scale(lossyScale, point);

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 local = Quaternion.Inverse(rotation) * (point - position);
            Vector3 scale = lossyScale;
            return new Vector3(Divide(local.x, scale.x), Divide(local.y, scale.y), Divide(local.z, scale.z));
        }

        private static float Divide(float a, float b) => Mathf.Abs(b) < 1e-8f ? 0f : a / b;

        public IEnumerator GetEnumerator() => Children.ToList().GetEnumerator();

        // Moves this transform's place in the tree over to its replacement.
        internal void MoveTo(Transform other)
        {
            if (_parent != null)
            {
                int index = _parent.Children.IndexOf(this);
                _parent.Children[index] = other;
                other._parent = _parent;
            }
            other.localPosition = localPosition;
            other.localRotation = localRotation;
            other.localScale = localScale;
            foreach (Transform child in Children)
            {
                child._parent = other;
                other.Children.Add(child);
            }
            Children.Clear();
        }
    }

    public sealed class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }

        public enum Edge { Left, Right, Top, Bottom }

        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 anchoredPosition { get; set; }

        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        private float _z;

        /// <summary>The parent rect's anchor point (weighted by the pivot) plus anchoredPosition, as in Unity.</summary>
        public override Vector3 localPosition
        {
            get
            {
                Vector2 at = AnchorPoint() + anchoredPosition;
                return new Vector3(at.x, at.y, _z);
            }
            set
            {
                anchoredPosition = new Vector2(value.x, value.y) - AnchorPoint();
                _z = value.z;
            }
        }

        private Vector2 AnchorPoint()
        {
            if (!(parent is RectTransform p)) return Vector2.zero;
            Rect r = p.rect;
            return new Vector2(r.xMin + r.width * Mathf.LerpUnclamped(anchorMin.x, anchorMax.x, pivot.x),
                r.yMin + r.height * Mathf.LerpUnclamped(anchorMin.y, anchorMax.y, pivot.y));
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 max = offsetMax;
                sizeDelta = max - value;
                anchoredPosition = value + Vector2.Scale(sizeDelta, pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 min = offsetMin;
                sizeDelta = value - min;
                anchoredPosition = min + Vector2.Scale(sizeDelta, pivot);
            }
        }

        /// <summary>The size that the anchors and sizeDelta give against the parent's rect.</summary>
        public Rect rect
        {
            get
            {
                Vector2 parentSize = parent is RectTransform p ? p.rect.size : new Vector2(Screen.width, Screen.height);
                Vector2 size = Vector2.Scale(anchorMax - anchorMin, parentSize) + sizeDelta;
                return new Rect(-Vector2.Scale(size, pivot), size);
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            Vector2 parentSize = parent is RectTransform p ? p.rect.size : new Vector2(Screen.width, Screen.height);
            Vector2 delta = sizeDelta;
            int i = (int)axis;
            delta[i] = size - (anchorMax[i] - anchorMin[i]) * parentSize[i];
            sizeDelta = delta;
        }

        public void GetLocalCorners(Vector3[] corners)
        {
            Rect r = rect;
            corners[0] = new Vector3(r.xMin, r.yMin);
            corners[1] = new Vector3(r.xMin, r.yMax);
            corners[2] = new Vector3(r.xMax, r.yMax);
            corners[3] = new Vector3(r.xMax, r.yMin);
        }

        public void GetWorldCorners(Vector3[] corners)
        {
            GetLocalCorners(corners);
            for (int i = 0; i < 4; i++) corners[i] = TransformPoint(corners[i]);
        }
    }
}
