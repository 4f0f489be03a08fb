using System;
using TMPro;
using UnityEngine;

/// <summary>
/// Asks the player a yes-or-no question.
/// </summary>
public class ConfirmWindow : MonoBehaviour
{
    public static ConfirmWindow Instance { get; private set; }

    public TextMeshProUGUI titleText;

    public TextMeshProUGUI messageText;

    private Action onYes;
    private Action onNo;

    private void Awake()
    {
        Instance = this;
    }

    /// <summary>
    /// Opens as an overlay: it takes the place of the open ones, or with overCurrent stays over
    /// them.
    /// </summary>
    public void Pop(string title, string message, Action yes, Action no, bool overCurrent = false)
    {
        titleText.text = title;
        messageText.text = message;
        onYes = yes;
        onNo = no;
        if (!gameObject.activeSelf)
        {
            CommonUi.Instance.SwitchOverlay(gameObject, overCurrent);
        }
    }

    /// <summary>
    /// The window closes before the answer runs, so the answer can open its own window again.
    /// </summary>
    public void YesClicked()
    {
        Action answer = onYes;
        Close();
        if (answer != null)
        {
            answer();
        }
    }

    public void NoClicked()
    {
        Action answer = onNo;
        Close();
        if (answer != null)
        {
            answer();
        }
    }

    private void Close()
    {
        onYes = null;
        onNo = null;
        if (gameObject.activeSelf)
        {
            CommonUi.Instance.SwitchOverlay(gameObject);
        }
    }
}
