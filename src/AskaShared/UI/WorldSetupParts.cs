using SSSGame.UI;
using UnityEngine;

namespace AskaShared.UI;

// Parts of the game's world-setup menu the kit's pieces are cut from, found among the loaded prefabs by
// name. Both carry the game's icon-and-text pair.
internal static class WorldSetupParts
{
    // A category's header: TitleDiv/TitleText over the category's settings.
    internal static Transform CategoryHeader() => Find("CategoryHeader");

    // One of the menu's section tabs: a framed button with its name in Text (TMP).
    internal static Transform SectionTabButton() => Find("SectionTabButton");

    private static Transform Find(string name)
        => Resources.FindObjectsOfTypeAll<IconTextPairComponent>().FirstOrDefault(part => part.name == name)?.transform
           ?? throw new InvalidOperationException($"The world-setup part '{name}' was not found.");
}
