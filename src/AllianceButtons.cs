using UnityEngine;

/// <summary>
/// The alliance buttons of the common UI: the alliance button (with its notification badge) for a
/// member, the join button for a player without an alliance, and the chat button with its badge.
/// </summary>
public class AllianceButtons : MonoBehaviour
{
    public static AllianceButtons Instance { get; private set; }

    public GameObject allianceButton;

    public GameObject allianceNotification;

    public GameObject joinAllianceButton;

    public GameObject chatButton;

    public GameObject chatNotification;

    private void Awake()
    {
        Instance = this;
    }

    public void UpdateButtons()
    {
        bool inAlliance = PlayerDataManager.Instance.Alliance != null;
        allianceButton.SetActive(inAlliance);
        joinAllianceButton.SetActive(!inAlliance);
        chatButton.SetActive(inAlliance);
        UpdateAllianceNotification();
    }

    /// <summary>
    /// The badge shows while a coin donation is ready, and for the leader while players ask to
    /// join.
    /// </summary>
    public void UpdateAllianceNotification()
    {
        AllianceData alliance = PlayerDataManager.Instance.Alliance;
        bool requestsWaiting = alliance != null
            && PlayerDataManager.Instance.AllianceRole == AllianceMemberType.LEADER
            && alliance.memberRequests != null && alliance.memberRequests.Length > 0;
        allianceNotification.SetActive(alliance != null && (PlayerDataManager.Instance.CoinDonationReady() || requestsWaiting));
    }

    /// <summary>
    /// Forgets the chat of the alliance left behind: its unread badge goes.
    /// </summary>
    public void ResetChat()
    {
        chatNotification.SetActive(false);
    }

    /// <summary>
    /// Opens the player's alliance on its info view, or the list of alliances to join.
    /// </summary>
    public void AllianceInfoClicked()
    {
        if (PlayerDataManager.Instance.Alliance != null)
        {
            AllianceWindow.Instance.Open(false);
        }
        else
        {
            JoinAllianceWindow.Instance.Open();
        }
    }
}
