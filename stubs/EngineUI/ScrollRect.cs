// Stand-in for the Unity UI scroll view: ScrollRect moves its content (vertically) behind the viewport, keeps it
// inside its bounds after each frame's updates, and shows the position on its vertical Scrollbar.
// verticalNormalizedPosition is 1 with the content's top at the viewport's top, 0 with its bottom at the bottom.
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Scrollbar : Selectable
    {
        public float value { get; set; }
        public float size { get; set; } = 1f;
    }

    public class ScrollRect : UIBehaviour, IScrollHandler
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }

        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public Scrollbar verticalScrollbar { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public float scrollSensitivity { get; set; } = 1f;
        public Vector2 velocity { get; set; }

        private RectTransform View => viewport != null ? viewport : (RectTransform)transform;

        // The content's and the view's bottoms and heights, in world space.
        private (float contentBottom, float contentHeight, float viewBottom, float viewHeight) Extents()
        {
            var c = new Il2CppStructArray<Vector3>(4);
            content.GetWorldCorners(c);
            float contentBottom = c[0].y, contentHeight = c[1].y - c[0].y;
            View.GetWorldCorners(c);
            return (contentBottom, contentHeight, c[0].y, c[1].y - c[0].y);
        }

        public float verticalNormalizedPosition
        {
            get
            {
                if (content == null) return 0;
                var (cb, ch, vb, vh) = Extents();
                return ch <= vh ? (vb > cb ? 1 : 0) : (vb - cb) / (ch - vh);
            }
            set
            {
                if (content == null) return;
                var (cb, ch, vb, vh) = Extents();
                MoveContent(vb - value * (ch - vh) - cb);
            }
        }

        private void MoveContent(float worldDelta)
        {
            float scale = content.parent != null ? content.parent.lossyScale.y : 1f;
            content.anchoredPosition += new Vector2(0, worldDelta / scale);
        }

        // The wheel moves the content by the amount times the sensitivity; up shows what is above.
        public virtual void OnScroll(PointerEventData data)
        {
            if (!IsActive() || content == null || !vertical) return;
            content.anchoredPosition -= new Vector2(0, data.scrollDelta.y * scrollSensitivity);
            LateUpdate();
        }

        private void LateUpdate()
        {
            if (content == null) return;
            var (cb, ch, vb, vh) = Extents();
            float position = ch <= vh ? 1 : Mathf.Clamp01((vb - cb) / (ch - vh));
            if (movementType != MovementType.Unrestricted)
            {
                float shift = vb - position * (ch - vh) - cb;
                if (System.Math.Abs(shift) > 0.001f) MoveContent(shift);
            }
            if (verticalScrollbar != null)
            {
                verticalScrollbar.size = ch > 0 ? Mathf.Clamp01(vh / ch) : 1;
                verticalScrollbar.value = position;
            }
        }
    }
}
