using Il2CppInterop.Runtime.InteropTypes.Arrays;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace AskaShared.UI;

// The small moves every kit piece makes on the game's own UI: finding parts by path, cloning them, and
// stripping the game's behaviours from the clones.
internal static class UiParts
{
    // A part below the root by its '/'-separated path; a part the game no longer has stops the build.
    internal static Transform Child(Transform root, string path)
        => root.Find(path) ?? throw new InvalidOperationException($"'{root.name}' has no '{path}'.");

    // A copy of the part under the parent, under the part's own name, so it is found the way the original is.
    internal static GameObject CloneInto(Transform source, Transform parent)
    {
        GameObject clone = UnityEngine.Object.Instantiate(source.gameObject, parent, false);
        clone.name = source.name;
        return clone;
    }

    internal static RectTransform NewRect(string name, Transform parent)
    {
        RectTransform rect = new GameObject(name).AddComponent<RectTransform>();
        rect.SetParent(parent, false);
        return rect;
    }

    // Over the whole parent.
    internal static void Stretch(RectTransform rect)
    {
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;
    }

    internal static void CopyRect(RectTransform from, RectTransform to)
    {
        to.anchorMin = from.anchorMin;
        to.anchorMax = from.anchorMax;
        to.pivot = from.pivot;
        to.anchoredPosition = from.anchoredPosition;
        to.sizeDelta = from.sizeDelta;
    }

    // The game's components of these class names go from the object at once, so the clone never runs them.
    internal static void Strip(GameObject go, params string[] typeNames)
    {
        foreach (Component component in go.GetComponents<Component>())
        {
            if (component != null && typeNames.Contains(component.GetIl2CppType().Name))
            {
                UnityEngine.Object.DestroyImmediate(component);
            }
        }
    }

    // As Strip, over the object and everything below it.
    internal static void StripAll(GameObject go, params string[] typeNames)
    {
        foreach (Transform part in go.GetComponentsInChildren<Transform>(true))
        {
            Strip(part.gameObject, typeNames);
        }
    }

    // The click does only what is hooked here: a cloned game button's own handlers are switched off.
    internal static void Hook(Button button, Action onClick, List<object> keepAlive)
    {
        for (int i = 0; i < button.onClick.GetPersistentEventCount(); i++)
        {
            button.onClick.SetPersistentListenerState(i, UnityEventCallState.Off);
        }

        UnityAction listener = onClick;
        keepAlive.Add(listener);
        button.onClick.AddListener(listener);
    }

    // A button that tints its target white while hovered and shows the rest colour otherwise.
    internal static Button HoverButton(GameObject go, Graphic target, Color rest)
    {
        Button button = go.AddComponent<Button>();
        button.targetGraphic = target;
        button.transition = Selectable.Transition.ColorTint;
        ColorBlock colours = button.colors;
        colours.normalColor = rest;
        colours.highlightedColor = Color.white;
        colours.pressedColor = Color.white;
        colours.selectedColor = rest;
        colours.disabledColor = rest;
        colours.colorMultiplier = 1f;
        colours.fadeDuration = 0.1f;
        button.colors = colours;
        return button;
    }

    // A button's words.
    internal static TMP_Text Label(Transform button)
        => button.GetComponentInChildren<TMP_Text>(true)
           ?? throw new InvalidOperationException($"'{button.name}' has no label.");

    // A cloned button that carries its own words: the game's localisation no longer writes over them, and
    // words longer than the game's shrink to fit.
    internal static void FitOwnLabel(GameObject button)
    {
        StripAll(button, "LocalizedText");
        TMP_Text label = Label(button.transform);
        label.enableAutoSizing = true;
        label.fontSizeMax = label.fontSize;
        label.fontSizeMin = label.fontSize * 0.6f;
    }

    // Moves the rect back inside the screen where it reaches past an edge.
    internal static void KeepOnScreen(RectTransform rect)
    {
        Il2CppStructArray<Vector3> corners = new(4);
        rect.GetWorldCorners(corners);
        float x = Math.Max(0f, -corners[0].x) - Math.Max(0f, corners[2].x - Screen.width);
        float y = Math.Max(0f, -corners[0].y) - Math.Max(0f, corners[2].y - Screen.height);
        rect.position += new Vector3(x, y, 0f);
    }
}
