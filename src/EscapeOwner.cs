/*
 * Tracks when an Escape press belongs to the config screen and keeps the game's pause and Back
 * handlers from acting on it, through Harmony prefixes. EscapeOwner holds static state for one
 * press: OwnEscapePress claims it, and TrackEscape, polled each frame, ends the claim at release
 * and then starts a short grace. EscapeGuard reads OwnsEscape and gives both Back handlers of one
 * frame the same answer.
 */
using HarmonyLib;
using SSSGame;
using SSSGame.UI;
using UnityEngine;

namespace AskaConfigForge
{
    /// <summary>
    /// Tracks whether an ESC press belongs to Config Forge, so that the game does not act on
    /// it as well.
    /// </summary>
    internal static class EscapeOwner
    {
        // After the owned press is released, ESC stays owned this long.
        private const float EscapeGraceSeconds = 0.3f;

        /// <summary>True while ESC is owned: the owned press is still held, or it was released
        /// less than the grace ago.</summary>
        public static bool OwnsEscape => _ownedEscapeHeld || InEscapeGrace;

        // Set by OwnEscapePress, cleared by TrackEscape once ESC is up.
        private static bool _ownedEscapeHeld;

        // When the owned press was released; the grace runs from here.
        private static float _ownedEscapeReleasedAt = float.NegativeInfinity;

        /// <summary>
        /// Example: released at unscaled time 10.0, ESC stays owned while the time is below 10.3;
        /// unscaled time keeps running while the game's time scale is zero.
        /// </summary>
        private static bool InEscapeGrace => Time.unscaledTime - _ownedEscapeReleasedAt < EscapeGraceSeconds;

        /// <summary>Clears ownership on a new ESC press, and starts the grace once the owned
        /// press is released. Meant to run every frame.</summary>
        public static void TrackEscape()
        {
            // Because this clears the claim on the frame of the press, TrackEscape must run before
            // OwnEscapePress in that frame, or the claim is lost at once.
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                // A new press is not owned until OwnEscapePress says so.
                _ownedEscapeHeld = false;
                _ownedEscapeReleasedAt = float.NegativeInfinity;
            }

            if (_ownedEscapeHeld && !Input.GetKey(KeyCode.Escape))
            {
                _ownedEscapeHeld = false;
                _ownedEscapeReleasedAt = Time.unscaledTime;
            }
        }

        /// <summary>Marks the current ESC press as owned, left set for <see cref="TrackEscape"/>
        /// to clear on its release.</summary>
        public static void OwnEscapePress()
        {
            _ownedEscapeHeld = true;
        }
    }

    /// <summary>Decides whether a Back reaches the game. Both Back handlers can run for one
    /// press in the same frame, and the second gets the first's answer.</summary>
    [HarmonyPatch]
    internal static class EscapeGuard
    {
        /// <summary>
        /// -1 matches no frame, so the first Back always decides afresh.
        /// </summary>
        private static int _backFrame = -1;
        private static bool _backReachedGame;

        /// <summary>
        /// A Harmony prefix that returns false skips the original method, so the game does not
        /// start its pause while ESC is owned.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(MenuShortcutsManager), nameof(MenuShortcutsManager.Pause_started))]
        private static bool PauseStarted() => !EscapeOwner.OwnsEscape;

        [HarmonyPrefix]
        [HarmonyPatch(typeof(MenuShortcutsManager), nameof(MenuShortcutsManager.Back_performed))]
        private static bool ShortcutsBackPerformed() => BackReachesGame();

        [HarmonyPrefix]
        [HarmonyPatch(typeof(MainMenu), nameof(MainMenu.Back_performed))]
        private static bool MainMenuBackPerformed() => BackReachesGame();

        private static bool BackReachesGame()
        {
            // The first Back handler of a frame decides; a second one in that frame reuses the
            // answer instead of asking TakeBack again.
            if (Time.frameCount == _backFrame)
            {
                return _backReachedGame;
            }

            _backFrame = Time.frameCount;

            // An open confirm dialog always lets the Back through and an owned ESC always blocks
            // it; only otherwise is ConfigForgeTab.TakeBack asked, and its true keeps the Back
            // from the game.
            _backReachedGame = AskaShared.UI.KitConfirmDialog.IsOpen || (!EscapeOwner.OwnsEscape && !ConfigForgeTab.TakeBack());

            return _backReachedGame;
        }
    }
}
