using System;
using System.Collections;
using System.Collections.Generic;
using ExtensionMethods;
using UnityEngine;

/// <summary>
/// The alliance boosts. Each child of boostLineContainer is the line of one boost, named after its
/// RoomType; its child "Active" shows while that boost runs (PlayerDataManager.ActiveBoosts).
/// </summary>
public class BoostsWindow : MonoBehaviour
{
    public static BoostsWindow Instance { get; private set; }

    public Transform boostLineContainer;

    private void Awake()
    {
        Instance = this;
    }

    /// <summary>
    /// Shows the boosts, then the player's boosts as the server keeps them: one it refused no
    /// longer shows.
    /// </summary>
    public void Open()
    {
        UpdateWindow();
        CommonUi.Instance.SwitchOverlay(gameObject);
        if (gameObject.activeSelf)
        {
            StartCoroutine(SyncBoosts());
        }
    }

    private IEnumerator SyncBoosts()
    {
        yield return StartCoroutine(PlayerDataManager.Instance.SyncWithServer());
        UpdateWindow();
    }

    public void UpdateWindow()
    {
        foreach (Transform line in boostLineContainer)
        {
            RoomType type;
            if (!Enum.TryParse(line.name, out type))
            {
                continue;
            }
            Transform active = line.Find("Active");
            if (active != null)
            {
                active.gameObject.SetActive(IsActive(type));
            }
        }
    }

    /// <summary>
    /// Funds the boost of that line: the donation window for boosts.
    /// </summary>
    public void BoostClicked(RoomType boostType)
    {
        DonationWindow.Instance.Open(LocalizationController.instance.Localize("AllianceBoost_" + Utils.EnumNameToCamelCase(boostType.ToString())), boostType);
    }

    public void CloseClicked()
    {
        AllianceWindow.Instance.Open(true);
    }

    /// <summary>
    /// A boost the player has just funded runs for the settings' boostDuration, as the server
    /// keeps it.
    /// </summary>
    public void addBoost(RoomType boostType)
    {
        if (PlayerDataManager.Instance.ActiveBoosts == null)
        {
            PlayerDataManager.Instance.ActiveBoosts = new Dictionary<RoomType, DateTime>();
        }
        PlayerDataManager.Instance.ActiveBoosts[boostType] = TitanTime.TitanUtcNow().AddSeconds(GameSettingsManager.Instance.GameSettings.allianceSettings.boostDuration);
    }

    /// <summary>
    /// No boost runs any more (the player left the alliance).
    /// </summary>
    public void clearActiveBoosts()
    {
        if (PlayerDataManager.Instance.ActiveBoosts != null)
        {
            PlayerDataManager.Instance.ActiveBoosts.Clear();
        }
        UpdateWindow();
    }

    private bool IsActive(RoomType type)
    {
        Dictionary<RoomType, DateTime> boosts = PlayerDataManager.Instance.ActiveBoosts;
        return boosts != null && boosts.ContainsKey(type);
    }
}
