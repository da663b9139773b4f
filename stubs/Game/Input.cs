// Stand-in for the game's input handling (SSSGame.UI): the menu shortcuts (pause, Back, the menu hotkeys),
// the main menu's Back, the game's UI input module with its panel action, and the bindings that call them
// from the engine's input each frame.
using System;
using System.Runtime.CompilerServices;
using SandSailorStudio.Game;
using SandSailorStudio.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;

namespace SSSGame.UI
{
    public class MenuShortcutsManager : MonoBehaviour
    {
        private static MenuManager Menus => MenuManager.Instance;
        private static bool InWorld => GameState<GameState_Play>.IsActive;

        // In a world, Escape pauses (the pause menu opens) or, with a menu open, closes the menu on top.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Pause_started()
        {
            if (!InWorld) return;
            if (Menus.Top == null) Menus.Open("PauseMenu");
            else Menus.CloseTop();
        }

        // In a world, Back closes the menu on top.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Back_performed()
        {
            if (InWorld) Menus.CloseTop();
        }

        // The player menu shows while its key is held.
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void EnterPlayerMenu_started() => Menus.Open("PlayerMenu");

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void EnterPlayerMenu_canceled()
        {
            if (Menus.Top != null && Menus.Top.name == "PlayerMenu") Menus.CloseMenu(Menus.Top);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void EnterMap_performed() => Menus.Toggle("MapMenu");

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void EnterTutorial_performed() => Menus.Toggle("TutorialMenu");

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void EnterJournal_performed() => Menus.Toggle("JournalMenu");

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void EnterIssues_performed() => Menus.Toggle("IssuesMenu");

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void EnterDeeds_performed() => Menus.Toggle("DeedsMenu");

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void EnterBuild_performed() => Menus.Toggle("BuildMenu");

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void Inventory_performed() => Menus.Toggle("InventoryMenu");
    }

    public class MainMenu : MonoBehaviour
    {
        // On the main menu (no world loaded), Back closes the menu on top.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Back_performed()
        {
            if (!GameState<GameState_Play>.IsActive) MenuManager.Instance.CloseTop();
        }
    }

    // The game's UI input module: the UI moves and submits, plus the panel action, which closes the menu on top.
    public class CustomInputModule : InputSystemUIInputModule
    {
        public bool _customActionPerformedThisFrame;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Process()
        {
            if (_customActionPerformedThisFrame)
            {
                _customActionPerformedThisFrame = false;
                MenuManager.Instance.CloseTop();
            }

            base.Process();
        }
    }

    // The game's input bindings: the action callbacks the player's keys and pad call. Created before the
    // EventSystem, so the panel action is set in Update before the module processes it; the menu callbacks come
    // in LateUpdate, after the frame's updates, as the input system's callbacks do.
    public class InputBindings : MonoBehaviour
    {
        public MenuShortcutsManager shortcuts;
        public MainMenu mainMenu;
        public CustomInputModule module;

        private static readonly (KeyCode Key, Action<MenuShortcutsManager> Callback)[] Hotkeys =
        {
            (KeyCode.M, s => s.EnterMap_performed()),
            (KeyCode.H, s => s.EnterTutorial_performed()),
            (KeyCode.J, s => s.EnterJournal_performed()),
            (KeyCode.U, s => s.EnterIssues_performed()),
            (KeyCode.K, s => s.EnterDeeds_performed()),
            (KeyCode.B, s => s.EnterBuild_performed()),
            (KeyCode.I, s => s.Inventory_performed()),
        };

        private void Update()
        {
            // The menu input mode follows the device the player used last.
            var mode = Mouse.current.wasUpdatedThisFrame ? MenuManager.InputMode.Mouse
                : Gamepad.current.wasUpdatedThisFrame ? MenuManager.InputMode.Gamepad : MenuManager.CurrentInputMode;
            if (mode != MenuManager.CurrentInputMode) MenuManager.CurrentInputMode = mode;

            if (Input.GetKeyDown(KeyCode.X)) module._customActionPerformedThisFrame = true;
        }

        private void LateUpdate()
        {
            var escape = Input.GetKeyDown(KeyCode.Escape);
            if (escape) shortcuts.Pause_started();
            if (escape || Gamepad.current.buttonEast.wasPressedThisFrame)
            {
                shortcuts.Back_performed();
                mainMenu.Back_performed();
            }

            if (Input.GetKeyDown(KeyCode.Tab)) shortcuts.EnterPlayerMenu_started();
            if (Input.GetKeyUp(KeyCode.Tab)) shortcuts.EnterPlayerMenu_canceled();
            foreach (var (key, callback) in Hotkeys)
                if (Input.GetKeyDown(key)) callback(shortcuts);

            var step = Input.GetKeyDown(KeyCode.E) ? 1 : Input.GetKeyDown(KeyCode.Q) ? -1 : 0;
            if (step != 0) MenuManager.Instance.Top?.GetComponentInChildren<TabGroupControls>()?.PageNavigation_Performed(step);
        }
    }
}
