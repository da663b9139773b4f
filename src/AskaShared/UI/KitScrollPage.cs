using UnityEngine;
using UnityEngine.UI;

namespace AskaShared.UI;

internal static class KitScrollPage
{
    // A scroll area cloned from one of the game's settings pages, with the page's own rows taken out:
    // what is added to its content stacks downward at each row's preferred height, as wide as the content.
    internal static ScrollRect Build(Transform source, RectTransform parent)
    {
        GameObject clone = UiParts.CloneInto(source, parent);
        clone.SetActive(true);
        UiParts.StripAll(clone, "LocalizedText");
        ScrollRect scroll = clone.GetComponent<ScrollRect>()
                            ?? throw new InvalidOperationException($"'{source.name}' has no ScrollRect.");
        RectTransform content = scroll.content
                                ?? throw new InvalidOperationException($"'{source.name}' has no scroll content.");
        for (int i = content.childCount - 1; i >= 0; i--)
        {
            UnityEngine.Object.DestroyImmediate(content.GetChild(i).gameObject);
        }

        VerticalLayoutGroup layout = content.GetComponent<VerticalLayoutGroup>() ?? content.gameObject.AddComponent<VerticalLayoutGroup>();
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        layout.childForceExpandWidth = true;
        layout.childForceExpandHeight = false;
        ContentSizeFitter fitter = content.GetComponent<ContentSizeFitter>() ?? content.gameObject.AddComponent<ContentSizeFitter>();
        fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        scroll.verticalNormalizedPosition = 1f;
        return scroll;
    }
}
