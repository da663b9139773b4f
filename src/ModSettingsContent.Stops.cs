using AskaShared.UI;
using UnityEngine;
using UnityEngine.UI;

namespace AskaConfigForge;

// The rows' stops: what key and pad navigation select, one per row.
internal sealed partial class ModSettingsContent
{
    // A row's stop is its own control where the whole row is one (a key button, a flags list), else a
    // selectable over the row. The row's other shown controls are left out of navigation and reached
    // through the stop. A frame in the name color shows on the focused row, as on the search stop.
    private void MakeStop(RowView view, GameObject go)
    {
        var stop = go.GetComponent<Selectable>();
        if (stop == null)
        {
            stop = go.AddComponent<Selectable>();
            stop.transition = Selectable.Transition.None;
        }

        foreach (var part in go.GetComponentsInChildren<Selectable>())
        {
            if (part.Pointer != stop.Pointer)
            {
                SetNavigation(part, Navigation.Mode.None);
            }
        }

        SetNavigation(stop, Navigation.Mode.Vertical);

        var frame = KitFieldFrame.Add(go.transform);
        frame.name = "FocusFrame";
        frame.color = _nameColor;
        frame.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
        frame.gameObject.SetActive(false);
        view.Stop = stop;
        view.FocusFrame = frame.gameObject;
    }

    // The content's own child that holds the item.
    private Transform ListItem(Transform item)
    {
        while (item.parent != _content)
        {
            item = item.parent;
        }

        return item;
    }
}
