using BepInEx.Logging;
using Il2CppInterop.Runtime;
using SandSailorStudio.UI;
using SSSGame.UI;
using UnityEngine;

namespace AskaShared.UI;

internal static class KitConfirmDialog
{
    private const string ApplyKey = "common.apply";
    private const string DiscardKey = "common.discard";
    private const float OpenGraceSeconds = 5f;

    private static readonly Il2CppSystem.Action<ConfirmActionMenu> OnConfirm = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<ConfirmActionMenu>>((Action<ConfirmActionMenu>)HandleConfirm);
    private static readonly Il2CppSystem.Action<ConfirmActionMenu> OnCancel = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<ConfirmActionMenu>>((Action<ConfirmActionMenu>)HandleCancel);

    private static Menu? _menu;
    private static float _openedAt;
    private static Action? _apply;
    private static Action? _discard;
    private static ManualLogSource? _log;

    // A press that clicks one of the dialog's buttons reaches the page in that same frame too,
    // so the page keeps ignoring input for the frame the dialog closed in.
    private static int _closedFrame = -1;

    // IsActive is still false for the first moments after the dialog is built, so a freshly
    // opened dialog counts as open for OpenGraceSeconds even before it reports itself active.
    internal static bool IsBlockingInput
        => IsOpen || Time.frameCount == _closedFrame;

    internal static bool IsOpen
        => _menu != null && (_menu.IsActive || Time.unscaledTime - _openedAt < OpenGraceSeconds);

    internal static void Ask(string message, int aboveSortingOrder, Action apply, Action discard, ManualLogSource log)
    {
        if (IsOpen)
        {
            return;
        }

        MenuManager menus = MenuManager.Instance
            ?? throw new InvalidOperationException("MenuManager.Instance is null; the confirm dialog cannot open.");
        ConfirmActionMenu prefab = menus.GetPrefab<ConfirmActionMenu>()
            ?? throw new InvalidOperationException("MenuManager has no ConfirmActionMenu prefab.");

        // An empty title reads as absent and the message carries the dialog
        ConfirmActionMenu.ConfirmActionMenuParameters arguments = new()
        {
            Title = "",
            Message = message,
            ConfirmMessage = ApplyKey,
            CancelMessage = DiscardKey,
            OnConfirm = OnConfirm,
            OnCancel = OnCancel,
            CloseOnConfirm = true,
        };

        _apply = apply;
        _discard = discard;
        _log = log;
        _menu = menus.OpenMenuPrefab(prefab, arguments);
        _openedAt = Time.unscaledTime;

        // Opened over the page's own sorting order; this dialog draws over when the two share a parent camera.
        Canvas? canvas = _menu.GetComponent<Canvas>();
        if (canvas == null)
        {
            Menu opened = _menu;
            Forget();
            opened.Close();

            throw new InvalidOperationException("The confirm dialog has no Canvas to raise.");
        }

        canvas.sortingOrder = aboveSortingOrder + 1;
    }

    private static void HandleConfirm(ConfirmActionMenu _)
    {
        Action? apply = _apply;
        ManualLogSource? log = _log;
        Forget();
        Run(apply, "Applying", log);
    }

    private static void HandleCancel(ConfirmActionMenu _)
    {
        Action? discard = _discard;
        ManualLogSource? log = _log;
        Forget();
        Run(discard, "Discarding", log);
    }

    private static void Run(Action? action, string what, ManualLogSource? log)
    {
        try
        {
            action?.Invoke();
        }
        catch (Exception ex)
        {
            log!.LogError($"{what} the changes failed: {ex}");
        }
    }

    private static void Forget()
    {
        _apply = null;
        _discard = null;
        _log = null;
        _menu = null;

        _closedFrame = Time.frameCount;
    }
}
