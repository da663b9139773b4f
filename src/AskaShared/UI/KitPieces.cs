using System.Linq;
using BepInEx.Logging;
using SandSailorStudio.Localization;
using SSSGame;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace AskaShared.UI;

internal static class KitHeader
{
    internal static GameObject Template(Transform source, Transform parent)
    {
        GameObject header = UiParts.CloneInto(source, parent);
        header.SetActive(false);

        // A heading carries its own words.
        UiParts.Strip(header, "IconTextPairComponent");
        UiParts.StripAll(header, "LocalizedText");

        LayoutElement layout = header.GetComponent<LayoutElement>() ?? header.AddComponent<LayoutElement>();

        // The grid spaces rows by what each reserves, and an unreserving header let the first
        // control's compensating inset reach into it.
        layout.preferredHeight = source.GetComponent<RectTransform>().rect.height;

        return header;
    }

    internal static TMP_Text Add(GameObject template, Transform parent, string text)
    {
        GameObject header = UnityEngine.Object.Instantiate(template, parent, false);
        header.SetActive(true);

        TMP_Text label = Title(header);
        label.text = text;
        return label;
    }

    internal static TMP_Text Title(GameObject header)
        => UiParts.Child(header.transform, "TitleDiv/TitleText").GetComponent<TMP_Text>();
}

internal sealed class KitNote
{
    private const float Gap = 2f;

    private readonly Vector2 _position;
    private readonly float _lineHeight;

    private RectTransform? _below;
    private Vector2 _belowTop;

    private KitNote(TMP_Text label, float lineHeight)
    {
        Label = label;
        RestColor = label.color;
        _position = label.rectTransform.anchoredPosition;
        _lineHeight = lineHeight;
    }

    internal TMP_Text Label { get; }

    internal Color RestColor { get; }

    internal static KitNote Under(TMP_Text caption, float width)
    {
        TMP_Text label = UiParts.CloneInto(caption.transform, caption.transform.parent).GetComponent<TMP_Text>();
        label.name = "Note";

        // Under the caption, one caption high and as wide as asked; rich text carries each line's colour.
        RectTransform rect = label.rectTransform;
        RectTransform source = caption.rectTransform;
        rect.anchoredPosition = source.anchoredPosition - new Vector2(0f, source.sizeDelta.y + Gap);
        rect.sizeDelta = new Vector2(width, source.sizeDelta.y);
        label.richText = true;

        // One line each; what does not fit shrinks, down to 0.6 of the caption's size.
        label.enableWordWrapping = false;
        label.enableAutoSizing = true;
        label.fontSizeMax = label.fontSize;
        label.fontSizeMin = label.fontSize * 0.6f;

        return new KitNote(label, source.sizeDelta.y);
    }

    // The control below rides down by whatever extra lines the note takes; its top is
    // remembered here so Show can always put it back from where it started.
    internal void Push(RectTransform below)
    {
        _below = below;
        _belowTop = below.offsetMax;
    }

    internal void Show(IReadOnlyList<(string Text, Color Colour)> lines)
    {
        // Each line carries its own colour.
        Label.text = string.Join("\n", lines.Select(line
            => $"<color=#{ColorUtility.ToHtmlStringRGB(line.Colour)}>{line.Text}</color>"));

        // The note grows downward from its first line, whatever the rect's pivot.
        float extra = (Math.Max(1, lines.Count) - 1) * _lineHeight;
        RectTransform rect = Label.rectTransform;
        rect.sizeDelta = new Vector2(rect.sizeDelta.x, _lineHeight + extra);
        rect.anchoredPosition = _position - new Vector2(0f, extra * (1f - rect.pivot.y));

        if (_below != null)
        {
            _below.offsetMax = _belowTop - new Vector2(0f, extra);
        }
    }
}

/// <summary>
/// A border drawn around a value field: muted at rest, white while highlighted, and the
/// focus colour while it is pressed or being typed into.
/// </summary>
internal static class KitFieldFrame
{
    // 8x8 with a 2-pixel border at 100 pixels per unit.
    private const int Size = 8;
    private const int BorderWidth = 2;
    private const float PixelsPerUnit = 100f;

    // Setting Image.color multiplies this frame, so it must be white for the colour to come out
    // the way it was chosen.

    // The unused gray that sits on the navy: about 129, 152, 144 after gamma.

    internal static readonly Color RestColor = new(0.506f, 0.596f, 0.565f);

    private static Sprite? _sprite;

    internal static Sprite Sprite
        => _sprite ??= Create();

    internal static Image Add(Transform parent)
    {
        RectTransform rect = UiParts.NewRect("Frame", parent);
        UiParts.Stretch(rect);

        Image image = rect.gameObject.AddComponent<Image>();
        image.sprite = Sprite;
        image.type = Image.Type.Sliced;
        image.fillCenter = false;
        image.raycastTarget = false;
        image.color = Color.white;

        return image;
    }

    // The frame sits behind the field's own pieces and becomes the graphic its colours tint.
    internal static void Frame(TMP_InputField field, Color focus)
    {
        Image image = Add(field.transform);
        image.transform.SetAsFirstSibling();
        field.targetGraphic = image;
        field.transition = Selectable.Transition.ColorTint;

        // The pressed colour doubles as the focus, so a field being typed into keeps shining;
        // a field at rest shows the rest colour.
        ColorBlock colours = field.colors;
        colours.normalColor = RestColor;
        colours.highlightedColor = Color.white;
        colours.pressedColor = focus;
        colours.selectedColor = focus;
        colours.disabledColor = RestColor;
        colours.colorMultiplier = 1f;
        colours.fadeDuration = 0.1f;
        field.colors = colours;
    }

    private static Sprite Create()
    {
        // unity-never-destroyed: these two survive every menu close; nothing unloads the UI.
        Texture2D texture = new(Size, Size, TextureFormat.RGBA32, false)
        {
            filterMode = FilterMode.Point,
            wrapMode = TextureWrapMode.Clamp,
        };

        Color[] pixels = new Color[Size * Size];
        for (int row = 0; row < Size; row++)
        {
            for (int column = 0; column < Size; column++)
            {
                bool border = column < BorderWidth || row < BorderWidth
                    || column >= Size - BorderWidth || row >= Size - BorderWidth;

                pixels[row * Size + column] = border ? Color.white : Color.clear;
            }
        }

        texture.SetPixels(pixels);
        texture.Apply();
        texture.hideFlags = HideFlags.HideAndDontSave;

        Sprite sprite = Sprite.Create(texture, new Rect(0, 0, Size, Size),
            new Vector2(0.5f, 0.5f), PixelsPerUnit, 0, SpriteMeshType.FullRect,
            new Vector4(BorderWidth, BorderWidth, BorderWidth, BorderWidth));

        sprite.hideFlags = HideFlags.HideAndDontSave;

        return sprite;
    }
}
