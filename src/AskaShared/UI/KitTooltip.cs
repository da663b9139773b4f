using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace AskaShared.UI;

// A tooltip in the look of the game's tab details box: one text that grows downward with its lines,
// placed below and right of a screen point and kept on screen.
internal sealed class KitTooltip
{
    private const float Padding = 10f;
    private const float Offset = 12f;

    private readonly RectTransform _rect;
    private readonly TMP_Text _text;

    private KitTooltip(RectTransform rect, TMP_Text text)
    {
        _rect = rect;
        _text = text;
    }

    internal bool IsShown => _rect.gameObject.activeSelf;

    internal static KitTooltip Build(Transform source, RectTransform parent)
    {
        GameObject box = UiParts.CloneInto(source, parent);
        box.SetActive(false);
        UiParts.StripAll(box, "LocalizedText");

        // It shows over everything on the page and never takes a click.
        box.transform.SetAsLastSibling();
        foreach (Graphic graphic in box.GetComponentsInChildren<Graphic>(true))
        {
            graphic.raycastTarget = false;
        }

        // Its width is kept; its top left corner is the point it follows.
        RectTransform rect = box.GetComponent<RectTransform>();
        Vector2 size = rect.rect.size;
        rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.pivot = new Vector2(0f, 1f);
        rect.sizeDelta = size;

        TMP_Text text = box.GetComponentInChildren<TMP_Text>(true)
                        ?? throw new InvalidOperationException($"'{source.name}' has no text for a tooltip.");
        UiParts.Stretch(text.rectTransform);
        text.rectTransform.offsetMin = new Vector2(Padding, Padding);
        text.rectTransform.offsetMax = new Vector2(-Padding, -Padding);
        text.enableWordWrapping = true;
        text.text = "";
        return new KitTooltip(rect, text);
    }

    // As tall as the text needs at the box's width.
    internal void Show(string text)
    {
        _text.text = text;
        float width = _rect.sizeDelta.x - 2 * Padding;
        float height = _text.GetPreferredValues(text, width, float.PositiveInfinity).y;
        _rect.sizeDelta = new Vector2(_rect.sizeDelta.x, height + 2 * Padding);
        _rect.gameObject.SetActive(true);
    }

    internal void Hide()
    {
        _rect.gameObject.SetActive(false);
    }

    internal void Follow(Vector2 screenPoint)
    {
        _rect.position = new Vector3(screenPoint.x + Offset, screenPoint.y - Offset, 0f);
        UiParts.KeepOnScreen(_rect);
    }
}
