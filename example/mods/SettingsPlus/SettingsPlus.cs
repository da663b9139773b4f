using BepInEx;
using BepInEx.Unity.IL2CPP;
using SandSailorStudio.Game;

namespace AskaSettingsPlus;

// A sample stand-in for the Settings Plus mod: the plate opens its panel, which may be opened only in a world.
[BepInPlugin("ixretro.settingsplus", "Settings Plus", "1.2.0")]
public class SettingsPlusPlugin : BasePlugin
{
    internal static SettingsPlusPlugin Instance;

    public override void Load()
    {
        Instance = this;
        Config.Bind("Panel", "Scale", 1.0f, "The panel's scale.");
    }
}

public static class SettingsPanel
{
    public static bool IsHostOrSingleplayer() => GameState<SSSGame.GameState_Play>.IsActive;

    public static void Open() => SettingsPlusPlugin.Instance.Log.LogInfo("Settings Plus panel opened.");
}
