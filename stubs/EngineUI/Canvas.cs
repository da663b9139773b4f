// Stand-in for the Unity engine's Canvas, CanvasGroup and RectTransformUtility. Nothing is drawn: a root canvas
// (one with no canvas above it) lays out its tree every frame after the updates, and ForceUpdateCanvases lays out
// every root canvas at once. The canvases are screen-space overlay ones, so screen points are world points.
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.UI;

namespace UnityEngine
{
    public sealed class Canvas : MonoBehaviour
    {
        public int sortingOrder { get; set; }

        public bool isRootCanvas => transform.parent == null || transform.parent.GetComponentInParent<Canvas>() == null;

        public static void ForceUpdateCanvases()
        {
            foreach (var canvas in FindObjectsOfType<Canvas>())
                if (canvas.isActiveAndEnabled && canvas.isRootCanvas) LayoutRebuilder.ForceRebuildLayoutImmediate(canvas.transform as RectTransform);
        }

        private void LateUpdate()
        {
            if (isRootCanvas) LayoutRebuilder.ForceRebuildLayoutImmediate(transform as RectTransform);
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }

        // Whether the enabled groups at and above the object let it be interacted with (or hit by the pointer).
        internal static bool Allows(GameObject go, bool interaction)
        {
            for (var t = go.transform; t != null; t = t.parent)
            {
                foreach (var g in t.GetComponents<CanvasGroup>())
                {
                    if (!g.enabled) continue;
                    if (!(interaction ? g.interactable : g.blocksRaycasts)) return false;
                    if (g.ignoreParentGroups) return true;
                }
            }
            return true;
        }
    }

    public static class RectTransformUtility
    {
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            var c = new Il2CppStructArray<Vector3>(4);
            rect.GetWorldCorners(c);
            return screenPoint.x >= c[0].x && screenPoint.x <= c[2].x && screenPoint.y >= c[0].y && screenPoint.y <= c[2].y;
        }
    }
}
