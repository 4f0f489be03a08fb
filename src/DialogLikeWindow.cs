using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// A window that closes like a dialog: its close button hides it and runs the close callback.
/// </summary>
public class DialogLikeWindow : MonoBehaviour
{
    private UnityAction onClose;

    /// <summary>
    /// Replaces the callback that runs when the window is closed.
    /// </summary>
    public void SetOnCloseCallback(UnityAction callbackOnClose)
    {
        onClose = callbackOnClose;
    }

    /// <summary>
    /// The window closes before the callback runs, so the callback can open another one.
    /// </summary>
    public void CloseClicked()
    {
        if (gameObject.activeSelf)
        {
            CommonUi.Instance.SwitchOverlay(gameObject);
        }
        if (onClose != null)
        {
            onClose();
        }
    }
}
