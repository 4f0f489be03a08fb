/*
 * Adds the shared button sound to Button: a left click on an active, interactable button plays it
 * before Button's own click handling, unless DisableButtonSound has switched it off.
 */
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// The game's button: a Button that plays the button sound when clicked.
/// </summary>
public class TitanButton : Button
{
    private bool buttonSoundEnabled = true;

    public void EnableButtonSound()
    {
        buttonSoundEnabled = true;
    }

    public void DisableButtonSound()
    {
        buttonSoundEnabled = false;
    }

    public void SetInteractable(bool value)
    {
        interactable = value;
    }

    public override void OnPointerClick(PointerEventData eventData)
    {
        // Without a CommonUi instance the click makes no sound but still goes through.
        if (buttonSoundEnabled && eventData.button == PointerEventData.InputButton.Left && IsActive() && IsInteractable() && CommonUi.Instance != null)
        {
            CommonUi.Instance.PlayButtonSound();
        }
        base.OnPointerClick(eventData);
    }
}
