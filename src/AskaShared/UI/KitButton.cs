using UnityEngine;
using UnityEngine.UI;

namespace AskaShared.UI;

internal static class KitButton
{
    // The game's button carries the close state swap and every colour of a press, hover and
    // disabled; bolting a Button on by hand leaves the copy looking like nothing else.
    internal static Button Build(Transform source, Transform parent, Action onClick, List<object> keepAlive)
    {
        Button button = UiParts.CloneInto(source, parent).GetComponent<Button>()
            ?? throw new InvalidOperationException($"'{source.name}' has no Button.");
        UiParts.Hook(button, onClick, keepAlive);

        return button;
    }
}
