using TMPro;
using UnityEngine;

/// <summary>
/// The alliance chat. No chat service is reached here: the overlay shows which alliance it talks
/// to and who is in it.
/// </summary>
public class ChatOverlay : MonoBehaviour
{
    public static ChatOverlay Instance { get; private set; }

    public TextMeshProUGUI titleText;

    public TextMeshProUGUI membersText;

    private void Awake()
    {
        Instance = this;
    }

    /// <summary>
    /// Shows the player's alliance as it stands after its latest reload.
    /// </summary>
    public void UpdateWindow()
    {
        AllianceData alliance = PlayerDataManager.Instance.Alliance;
        titleText.text = alliance == null ? string.Empty : alliance.name;
        membersText.text = alliance == null || alliance.members == null ? string.Empty : string.Join(", ", System.Array.ConvertAll(alliance.members, member => member.name));
    }

    public void Open()
    {
        AllianceButtons.Instance.ResetChat();
        UpdateWindow();
        CommonUi.Instance.SwitchOverlay(gameObject);
    }

    public void CloseClicked()
    {
        CommonUi.Instance.CloseAllOverlays();
    }
}
