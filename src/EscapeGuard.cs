using AskaShared.UI;
using HarmonyLib;
using SSSGame;
using SSSGame.UI;
using UnityEngine;

namespace AskaConfigForge;

[HarmonyPatch]
internal static class EscapeGuard {
    private static int _backFrame = -1;
    private static bool _backReachedGame;

    [HarmonyPrefix]
    [HarmonyPatch(typeof(MenuShortcutsManager), nameof(MenuShortcutsManager.Pause_started))]
    private static bool PauseStarted() {
        return !EscapeOwner.OwnsEscape;
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(MenuShortcutsManager), nameof(MenuShortcutsManager.Back_performed))]
    private static bool ShortcutsBackPerformed() {
        return BackReachesGame();
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(MainMenu), nameof(MainMenu.Back_performed))]
    private static bool MainMenuBackPerformed() {
        return BackReachesGame();
    }

    private static bool BackReachesGame() {
        if (Time.frameCount == _backFrame) {
            return _backReachedGame;
        }
        _backFrame = Time.frameCount;
        _backReachedGame = KitConfirmDialog.IsOpen
            || (!EscapeOwner.OwnsEscape && !ConfigForgeTab.TakeBack());
        return _backReachedGame;
    }
}

internal static class EscapeOwner {
    private const float EscapeGraceSeconds = 0.3f;

    private static bool _ownedEscapeHeld;
    private static float _ownedEscapeReleasedAt = float.NegativeInfinity;

    public static bool OwnsEscape => _ownedEscapeHeld || InEscapeGrace;

    private static bool InEscapeGrace {
        get => Time.unscaledTime - _ownedEscapeReleasedAt < EscapeGraceSeconds;
    }

    public static void TrackEscape() {
        if (Input.GetKeyDown(KeyCode.Escape)) {
            _ownedEscapeHeld = false;
            _ownedEscapeReleasedAt = float.NegativeInfinity;
        }
        if (_ownedEscapeHeld && !Input.GetKey(KeyCode.Escape)) {
            _ownedEscapeHeld = false;
            _ownedEscapeReleasedAt = Time.unscaledTime;
        }
    }

    public static void OwnEscapePress() {
        _ownedEscapeHeld = true;
    }
}
