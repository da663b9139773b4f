using AskaShared.Game;

namespace AskaShared.UI;

// The kit's own texts, from the mod's string table like every other text it shows.
internal static class KitStrings
{
    internal static string ApplyChangesMessage => ModStrings.Get("kit.apply_changes_message");

    internal static string Applied => ModStrings.Get("kit.applied");

    internal static string WorldReloadMarker => ModStrings.Get("kit.world_reload_marker");

    internal static string WorldReloadLine => ModStrings.Get("kit.world_reload_line");

    internal static string AtOnceLine => ModStrings.Get("kit.at_once_line");

    // The settings that take effect once the loaded world is loaded again, by name.
    internal static string WorldReloadNote(IReadOnlyList<string> names)
        => ModStrings.Get("kit.world_reload_note", string.Join(", ", names));
}
