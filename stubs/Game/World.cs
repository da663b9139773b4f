// Stand-in for the game's localization (the current language and a small key table), its game states,
// its characters, and the world-setup templates that hold the world-setup prefabs.
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace SandSailorStudio.Localization
{
    public enum Language { english, englishUS, german, french, spanish, polish }

    public class LocalizationManager : MonoBehaviour
    {
        public static LocalizationManager Instance { get; internal set; }

        public Language SystemLanguage;

        // The few game keys the stand-in's menus show: English, German.
        private static readonly Dictionary<string, (string English, string German)> Table = new()
        {
            ["common.apply"] = ("Apply", "Übernehmen"),
            ["common.discard"] = ("Discard", "Verwerfen"),
            ["common.reset"] = ("Reset", "Zurücksetzen"),
            ["settings.gameplay"] = ("Gameplay", "Spiel"),
            ["settings.video"] = ("Video", "Grafik"),
            ["settings.audio"] = ("Audio", "Audio"),
            ["settings.controls"] = ("Controls", "Steuerung"),
            ["settings.resolution"] = ("Resolution", "Auflösung"),
            ["settings.invert_look_x"] = ("Invert look X", "Blick X umkehren"),
            ["settings.camera_sensitivity"] = ("Camera sensitivity", "Kameraempfindlichkeit"),
            ["settings.seed"] = ("Seed", "Startwert"),
            ["controls.jump"] = ("Jump", "Springen"),
            ["worldsetup.world"] = ("World", "Welt"),
            ["worldsetup.terrain"] = ("Terrain", "Gelände"),
        };

        // The key's text in the current language, English where it has none; an unknown key shows as itself.
        public static string Localize(string key)
        {
            if (key == null || !Table.TryGetValue(key, out var text)) return key;
            return Instance != null && Instance.SystemLanguage == Language.german ? text.German : text.English;
        }
    }

    // Writes its key's text into the text beside it when it starts (which is why clones that carry their own
    // words must lose it).
    public class LocalizedText : MonoBehaviour
    {
        public string key;

        private void Start()
        {
            var text = GetComponent<TMP_Text>();
            if (text != null) text.text = LocalizationManager.Localize(key);
        }
    }
}

namespace SandSailorStudio.Game
{
    // Whether the game is in state T; for SSSGame.GameState_Play, whether a world is loaded.
    public static class GameState<T>
    {
        public static bool IsActive { get; set; }
    }
}

namespace SSSGame
{
    public class GameState_Play { }

    public class Character : MonoBehaviour
    {
        public bool isPlayer;
        // Which machines have authority over the character: 1 is this machine alone.
        public int localAuthorityMask;

        public bool IsPlayer() => isPlayer;
        public int GetLocalAuthorityMask() => localAuthorityMask;
    }
}

namespace SandSailorStudio.WorldGen
{
    // A world-setup range setting; its row prefab is WorldCustomizationSelectorPanel.
    public class CustomizationRangeTemplate : UnityEngine.Object
    {
        public GameObject uiPanelPrefab;
    }

    // The world-setup deed choice; its panel prefab holds the deed cards.
    public class DeedCustomizationSelector : UnityEngine.Object
    {
        public DeedCustomizationSelectorPanel panelPrefab;
    }

    public class DeedCustomizationSelectorPanel : MonoBehaviour { }
}
