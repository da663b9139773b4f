// Stand-in for the Unity UI auto layout: LayoutElement, the horizontal, vertical and grid layout groups, the
// content size fitter and LayoutRebuilder. A rebuild does the widths of the whole tree first, then the heights
// (a wrapped text's height depends on its width), each pass from the root down. A group gives its children their
// minimum sizes, then towards their preferred sizes as space allows, then shares what is left by flexibility;
// children it places get their anchors at the group's top left and their anchoredPosition/sizeDelta set.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class LayoutElement : UIBehaviour
    {
        public bool ignoreLayout { get; set; }
        public float minWidth { get; set; } = -1;
        public float minHeight { get; set; } = -1;
        public float preferredWidth { get; set; } = -1;
        public float preferredHeight { get; set; } = -1;
        public float flexibleWidth { get; set; } = -1;
        public float flexibleHeight { get; set; } = -1;

        internal float Get(int axis, int kind) => (kind, axis) switch
        {
            (0, 0) => minWidth, (0, _) => minHeight,
            (1, 0) => preferredWidth, (1, _) => preferredHeight,
            (_, 0) => flexibleWidth, _ => flexibleHeight
        };
    }

    // An object's minimum (kind 0), preferred (1) and flexible (2) size along an axis (0 width, 1 height): what its
    // LayoutElement sets, else the largest that its layout group, text or image asks.
    internal static class LayoutSizes
    {
        private static float Get(RectTransform rt, int axis, int kind)
        {
            var element = rt.GetComponent<LayoutElement>();
            if (element != null && element.enabled && element.Get(axis, kind) >= 0) return element.Get(axis, kind);
            float value = 0;
            foreach (var b in rt.GetComponents<Behaviour>())
            {
                if (!b.enabled) continue;
                float v = b switch
                {
                    LayoutGroup g => g.Size(axis, kind),
                    TMP_Text t => t.LayoutSize(axis, kind),
                    Image i => i.LayoutSize(axis, kind),
                    _ => 0
                };
                value = Math.Max(value, v);
            }
            return value;
        }

        internal static float Min(RectTransform rt, int axis) => Get(rt, axis, 0);
        internal static float Preferred(RectTransform rt, int axis) => Math.Max(Get(rt, axis, 0), Get(rt, axis, 1));
        internal static float Flexible(RectTransform rt, int axis) => Get(rt, axis, 2);
        internal static float Of(Vector2 v, int axis) => axis == 0 ? v.x : v.y;
    }

    public abstract class LayoutGroup : UIBehaviour
    {
        public RectOffset padding { get; set; } = new();
        public TextAnchor childAlignment { get; set; }

        protected RectTransform rectTransform => (RectTransform)transform;

        // The active children that take part in the layout.
        protected List<RectTransform> Children()
        {
            var list = new List<RectTransform>();
            for (int i = 0; i < transform.childCount; i++)
            {
                if (transform.GetChild(i) is not RectTransform c || !c.gameObject.activeSelf) continue;
                var e = c.GetComponent<LayoutElement>();
                if (e == null || !e.enabled || !e.ignoreLayout) list.Add(c);
            }
            return list;
        }

        protected float Padding(int axis) => axis == 0 ? padding.horizontal : padding.vertical;
        protected float Start(int axis) => axis == 0 ? padding.left : padding.top;

        // Where the children sit in spare room: 0 at the left/top, 0.5 centred, 1 at the right/bottom.
        protected float Alignment(int axis) => (axis == 0 ? (int)childAlignment % 3 : (int)childAlignment / 3) * 0.5f;

        internal float Size(int axis, int kind)
        {
            var (min, preferred, flexible) = Totals(axis);
            return kind == 0 ? min : kind == 1 ? preferred : flexible;
        }

        internal abstract (float min, float preferred, float flexible) Totals(int axis);
        internal abstract void Arrange(int axis);

        // Puts a child at pos from the group's left/top edge along the axis, at the given size (or its own).
        protected static void Place(RectTransform child, int axis, float pos, float? size)
        {
            float s = size ?? LayoutSizes.Of(child.rect.size, axis);
            Vector2 min = child.anchorMin, max = child.anchorMax, delta = child.sizeDelta, at = child.anchoredPosition;
            if (axis == 0) { min.x = max.x = 0; delta.x = s; at.x = pos + s * child.pivot.x; }
            else { min.y = max.y = 1; delta.y = s; at.y = -pos - s * (1 - child.pivot.y); }
            child.anchorMin = min;
            child.anchorMax = max;
            child.sizeDelta = delta;
            child.anchoredPosition = at;
        }
    }

    /// <summary>
    /// Child scale is never taken into account and children always go in hierarchy order, unlike
    /// Unity's group, whose childScaleWidth/childScaleHeight and reverseArrangement options change
    /// both; neither option exists here.
    /// </summary>
    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;

        protected abstract bool Vertical { get; }

        private bool Controls(int axis) => axis == 0 ? childControlWidth : childControlHeight;

        // A child's sizes: its layout sizes where the group controls them, else its current size.
        private (float min, float preferred, float flexible) ChildSizes(RectTransform child, int axis)
        {
            float min, preferred, flexible = 0;
            if (Controls(axis))
            {
                min = LayoutSizes.Min(child, axis);
                preferred = LayoutSizes.Preferred(child, axis);
                flexible = LayoutSizes.Flexible(child, axis);
            }
            else min = preferred = LayoutSizes.Of(child.rect.size, axis);
            if (axis == 0 ? childForceExpandWidth : childForceExpandHeight) flexible = Math.Max(flexible, 1);
            return (min, preferred, flexible);
        }

        internal override (float, float, float) Totals(int axis)
        {
            var children = Children();
            bool along = (axis == 1) == Vertical;
            float min = 0, preferred = 0, flexible = 0;
            foreach (var c in children)
            {
                var (cMin, cPreferred, cFlexible) = ChildSizes(c, axis);
                if (along) { min += cMin; preferred += cPreferred; flexible += cFlexible; }
                else { min = Math.Max(min, cMin); preferred = Math.Max(preferred, cPreferred); flexible = Math.Max(flexible, cFlexible); }
            }
            if (along && children.Count > 1) { min += spacing * (children.Count - 1); preferred += spacing * (children.Count - 1); }
            return (min + Padding(axis), Math.Max(min, preferred) + Padding(axis), flexible);
        }

        internal override void Arrange(int axis)
        {
            var children = Children();
            float inner = LayoutSizes.Of(rectTransform.rect.size, axis) - Padding(axis);
            float align = Alignment(axis);
            bool control = Controls(axis);

            if ((axis == 1) != Vertical)
            {
                foreach (var c in children)
                {
                    var (cMin, cPreferred, cFlexible) = ChildSizes(c, axis);
                    float s = control ? Math.Max(cMin, cFlexible > 0 ? inner : Math.Min(cPreferred, inner)) : cPreferred;
                    Place(c, axis, Start(axis) + (inner - s) * align, control ? s : null);
                }
                return;
            }

            var (min, preferred, flexible) = Totals(axis);
            min -= Padding(axis);
            preferred -= Padding(axis);
            float towardsPreferred = preferred > min ? Mathf.Clamp01((inner - min) / (preferred - min)) : 1;
            float spare = Math.Max(0, inner - preferred);
            float pos = Start(axis) + (flexible > 0 ? 0 : spare * align);
            foreach (var c in children)
            {
                var (cMin, cPreferred, cFlexible) = ChildSizes(c, axis);
                float s = cMin + (cPreferred - cMin) * towardsPreferred + (flexible > 0 ? spare * cFlexible / flexible : 0);
                if (control) Place(c, axis, pos, s);
                else Place(c, axis, pos + (s - LayoutSizes.Of(c.rect.size, axis)) * align, null);
                pos += s + spacing;
            }
        }
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        protected override bool Vertical => true;
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        protected override bool Vertical => false;
    }

    // Cells of one size in rows from the top left, as many columns as the constraint says (or as fit the width).
    public class GridLayoutGroup : LayoutGroup
    {
        public enum Constraint { Flexible, FixedColumnCount, FixedRowCount }

        public Vector2 cellSize { get; set; } = new(100, 100);
        public Vector2 spacing { get; set; }
        public Constraint constraint { get; set; }
        public int constraintCount { get; set; } = 2;

        private int Columns(int count, float width) => constraint switch
        {
            Constraint.FixedColumnCount => Math.Max(1, constraintCount),
            Constraint.FixedRowCount => Math.Max(1, (count + constraintCount - 1) / Math.Max(1, constraintCount)),
            _ => Math.Max(1, (int)Math.Floor((width - padding.horizontal + spacing.x + 0.001f) / (cellSize.x + spacing.x)))
        };

        private static float Span(int count, float cell, float gap) => count <= 0 ? 0 : count * cell + (count - 1) * gap;

        internal override (float, float, float) Totals(int axis)
        {
            int count = Children().Count;
            if (axis == 0)
            {
                int least = constraint == Constraint.Flexible ? 1 : Columns(count, 0);
                int wanted = constraint == Constraint.Flexible ? (int)Math.Ceiling(Math.Sqrt(count)) : least;
                return (Span(least, cellSize.x, spacing.x) + padding.horizontal, Span(wanted, cellSize.x, spacing.x) + padding.horizontal, 0);
            }
            int columns = Columns(count, rectTransform.rect.width);
            // Rows come from the children actually placed, so a FixedRowCount grid is as tall as
            // the rows it fills, unlike Unity, which always makes it constraintCount rows tall: 4
            // children with a constraint of 3 give 2 columns and here only 2 rows of height, where
            // Unity gives 3.
            float height = Span((count + columns - 1) / columns, cellSize.y, spacing.y) + padding.vertical;
            return (height, height, 0);
        }

        internal override void Arrange(int axis)
        {
            var children = Children();
            int columns = Math.Min(Columns(children.Count, rectTransform.rect.width), Math.Max(1, children.Count));
            int lines = axis == 0 ? columns : (children.Count + columns - 1) / columns;
            float cell = LayoutSizes.Of(cellSize, axis), gap = LayoutSizes.Of(spacing, axis);
            float inner = LayoutSizes.Of(rectTransform.rect.size, axis) - Padding(axis);
            float start = Start(axis) + (inner - Span(lines, cell, gap)) * Alignment(axis);
            // Cells always fill row by row from the top left, unlike Unity's grid, whose
            // startCorner and startAxis can begin at any corner or fill by column; neither option
            // exists here.
            for (int i = 0; i < children.Count; i++)
                Place(children[i], axis, start + (axis == 0 ? i % columns : i / columns) * (cell + gap), cell);
        }
    }

    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }

        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }

        internal void Fit(int axis)
        {
            var mode = axis == 0 ? horizontalFit : verticalFit;
            if (mode == FitMode.Unconstrained || transform is not RectTransform rt) return;
            rt.SetSizeWithCurrentAnchors((RectTransform.Axis)axis, mode == FitMode.MinSize ? LayoutSizes.Min(rt, axis) : LayoutSizes.Preferred(rt, axis));
        }
    }

    public static class LayoutRebuilder
    {
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            if (layoutRoot == null) return;
            Pass(layoutRoot, 0);
            Pass(layoutRoot, 1);
        }

        private static void Pass(RectTransform rt, int axis)
        {
            if (!rt.gameObject.activeInHierarchy) return;
            foreach (var fitter in rt.GetComponents<ContentSizeFitter>())
                if (fitter.enabled) fitter.Fit(axis);
            foreach (var group in rt.GetComponents<LayoutGroup>())
                if (group.enabled) group.Arrange(axis);
            for (int i = 0; i < rt.childCount; i++)
                if (rt.GetChild(i) is RectTransform child) Pass(child, axis);
        }
    }
}
