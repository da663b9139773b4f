// Stand-in for the Unity engine's Transform and RectTransform: parents and sibling order, Find by name or path,
// and the rect arithmetic (anchors, pivot, anchoredPosition, sizeDelta, offsets, rect, world corners).
// No rotation: world = parent world position + parent lossy scale * local position. A root RectTransform's
// own sizeDelta is its rect (a screen-sized root of 1920x1080 at position (960,540) makes world = screen pixels).
using System;
using System.Collections;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform _parent;
        internal List<Transform> children = new();
        private Vector3 _localPosition;

        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => _parent; set => SetParent(value, true); }
        public Transform root => _parent == null ? this : _parent.root;
        public int childCount => children.Count;

        public virtual Vector3 localPosition { get => _localPosition; set => _localPosition = value; }

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);

        public Vector3 TransformPoint(Vector3 p) => position + Vector3.Scale(lossyScale, p);

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 d = p - position, s = lossyScale;
            return new Vector3(d.x / s.x, d.y / s.y, s.z == 0 ? 0 : d.z / s.z);
        }

        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            var world = position;
            _parent?.children.Remove(this);
            _parent = p;
            p?.children.Add(this);
            if (worldPositionStays) position = world;
            Behaviour.Refresh(gameObject);
        }

        public Transform GetChild(int index) => children[index];
        /// <summary>
        /// A root always answers 0 here; in Unity root transforms keep their own order within their
        /// scene.
        /// </summary>
        public int GetSiblingIndex() => _parent == null ? 0 : _parent.children.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            // On a root this does nothing here, while Unity reorders the root among the scene's
            // root objects.
            if (_parent == null) return;
            var list = _parent.children;
            list.Remove(this);
            list.Insert(Math.Clamp(index, 0, list.Count), this);
        }

        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        public bool IsChildOf(Transform p)
        {
            for (var t = this; t != null; t = t._parent)
                if (t == p) return true;
            return false;
        }

        // A direct child by name, or a path of names separated by '/'.
        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/'))
            {
                t = t.children.Find(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }

        /// <summary>
        /// Enumerates a copy taken at the start, so reparenting inside the loop skips no child;
        /// Unity's enumerator reads children by index as it goes.
        /// </summary>
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        // Puts a RectTransform in this plain Transform's place (as adding a RectTransform does).
        internal void ReplaceWith(RectTransform rt)
        {
            var go = gameObject;
            rt.gameObject = go;
            go.components[0] = rt;
            rt._parent = _parent;
            if (_parent != null) _parent.children[_parent.children.IndexOf(this)] = rt;
            rt.children = children;
            foreach (var c in children) c._parent = rt;
            rt.localScale = localScale;
            destroyed = true;
        }
    }

    public sealed class RectTransform : Transform
    {
        private Vector2 _anchorMin = new(0.5f, 0.5f), _anchorMax = new(0.5f, 0.5f), _pivot = new(0.5f, 0.5f);
        private Vector2 _anchoredPosition, _sizeDelta = new(100, 100);
        private float _z;

        public Vector2 anchorMin { get => _anchorMin; set => _anchorMin = value; }
        public Vector2 anchorMax { get => _anchorMax; set => _anchorMax = value; }
        public Vector2 pivot { get => _pivot; set => _pivot = value; }
        public Vector2 anchoredPosition { get => _anchoredPosition; set => _anchoredPosition = value; }
        public Vector2 sizeDelta { get => _sizeDelta; set => _sizeDelta = value; }

        public Vector2 offsetMin
        {
            get => _anchoredPosition - Vector2.Scale(_sizeDelta, _pivot);
            set
            {
                var d = value - offsetMin;
                _sizeDelta -= d;
                _anchoredPosition += Vector2.Scale(d, Vector2.one - _pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => _anchoredPosition + Vector2.Scale(_sizeDelta, Vector2.one - _pivot);
            set
            {
                var d = value - offsetMax;
                _sizeDelta += d;
                _anchoredPosition += Vector2.Scale(d, _pivot);
            }
        }

        private RectTransform ParentRect => _parent as RectTransform;

        // The size of the area between the anchors in the parent's rect (zero for a root).
        private Vector2 AnchorSpan
        {
            get
            {
                if (ParentRect == null) return Vector2.zero;
                return Vector2.Scale(_anchorMax - _anchorMin, ParentRect.rect.size);
            }
        }

        // The point in the parent's local space that anchoredPosition is measured from.
        private Vector2 AnchorReference
        {
            get
            {
                if (ParentRect == null) return Vector2.zero;
                var p = ParentRect.rect;
                var min = p.min + Vector2.Scale(_anchorMin, p.size);
                return min + Vector2.Scale(Vector2.Scale(_anchorMax - _anchorMin, p.size), _pivot);
            }
        }

        public Rect rect
        {
            get
            {
                var size = AnchorSpan + _sizeDelta;
                return new Rect(-_pivot.x * size.x, -_pivot.y * size.y, size.x, size.y);
            }
        }

        public override Vector3 localPosition
        {
            get
            {
                if (ParentRect == null) return base.localPosition;
                var p = AnchorReference + _anchoredPosition;
                return new Vector3(p.x, p.y, _z);
            }
            set
            {
                if (ParentRect == null) { base.localPosition = value; return; }
                _anchoredPosition = (Vector2)value - AnchorReference;
                _z = value.z;
            }
        }

        public void SetSizeWithCurrentAnchors(RectTransform.Axis axis, float size)
        {
            var d = _sizeDelta;
            if (axis == Axis.Horizontal) d.x = size - AnchorSpan.x; else d.y = size - AnchorSpan.y;
            _sizeDelta = d;
        }

        // Bottom-left, top-left, top-right, bottom-right, in world space.
        public void GetWorldCorners(Il2CppStructArray<Vector3> corners)
        {
            // A null array or one shorter than four throws here; Unity logs an error and returns
            // without writing.
            var r = rect;
            corners[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0));
            corners[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0));
            corners[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0));
            corners[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0));
        }


        public enum Axis { Horizontal, Vertical }
    }
}
