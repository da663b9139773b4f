using AskaShared.UI;
using UnityEngine;

namespace AskaConfigForge;

public class ConfigForgeTool : MonoBehaviour
{
    private void Update()
    {
        EscapeOwner.TrackEscape();
        KeyCapture.TrackClick();
        ModSettingsContent.TrackMouse();
        PadInput.Tick();
        // While the shared confirm dialog blocks input, nothing below runs.
        if (AskaShared.UI.KitConfirmDialog.IsBlockingInput) return;

        // The page's Escape steps back one layer at a time; a press it takes is not passed on.
        if (Input.GetKeyDown(KeyCode.Escape) && ConfigForgeTab.Escape())
        {
            ConfigForgeTab.Tick();
            return;
        }

        // A key capture in progress gets the frame ahead of the page.
        if (KeyCapture.IsBlockingInput)
        {
            KeyCapture.Tick();
            return;
        }

        // An open editor owns the keyboard; the page does not tick while it does.
        if (TextEntry.IsBlockingInput)
            return;

        ConfigForgeTab.Tick();
    }

    // Late in the frame the game's parts hidden for the page are switched off again, in case anything
    // switched them back on earlier in the frame.
    private void LateUpdate()
    {
        ConfigForgeTab.HoldForeignPartsHidden();
    }
}
