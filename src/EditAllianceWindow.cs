using System;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Creates a new alliance or edits the player's own: its name, description, language, entry rule
/// and logo.
/// </summary>
public class EditAllianceWindow : MonoBehaviour
{
    public static EditAllianceWindow Instance { get; private set; }

    public InputField nameInput;

    public InputField descriptionInput;

    /// <summary>
    /// True while the window makes a new alliance, false while it edits the player's own.
    /// </summary>
    public bool Creating { get; private set; }

    private void Awake()
    {
        Instance = this;
    }

    public void Open(bool create)
    {
        Creating = create;
        AllianceData alliance = PlayerDataManager.Instance.Alliance;
        nameInput.text = create || alliance == null ? string.Empty : alliance.name;
        descriptionInput.text = create || alliance == null ? string.Empty : alliance.description;
        if (!gameObject.activeSelf)
        {
            CommonUi.Instance.SwitchOverlay(gameObject, true);
        }
    }

    /// <summary>
    /// Sends the new or changed alliance to the server.
    /// </summary>
    public void SaveClicked()
    {
        throw new NotImplementedException();
    }
}
