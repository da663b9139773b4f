// Stand-in for the Unity UI graphics: Graphic, MaskableGraphic, Image, Mask and RectMask2D. Nothing is drawn;
// they hold what a renderer (or the host's text view) would read.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public abstract class Graphic : UIBehaviour
    {
        private Color _color = Color.white;

        public virtual Color color { get => _color; set => _color = value; }
        public virtual bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform ?? gameObject.AddComponent<RectTransform>();
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }

        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public bool fillCenter { get; set; } = true;
        public bool preserveAspect { get; set; }

        // Its preferred size in a layout is the sprite's size.
        internal float LayoutSize(int axis, int kind) =>
            kind == 1 && sprite != null ? (axis == 0 ? sprite.rect.width : sprite.rect.height) : kind == 2 ? -1 : 0;
    }

    // Children are shown only inside the rect (and the graphic on this object only if showMaskGraphic).
    public class Mask : UIBehaviour
    {
        public bool showMaskGraphic { get; set; } = true;
    }

    public class RectMask2D : UIBehaviour { }
}
