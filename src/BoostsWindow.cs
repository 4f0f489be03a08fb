using System;
using System.Collections.Generic;
using ExtensionMethods;
using UnityEngine;

/// <summary>
/// The alliance boosts. Each child of boostLineContainer is the line of one boost, named after its
/// RoomType; its child "Active" shows while that boost runs.
/// </summary>
public class BoostsWindow : MonoBehaviour
{
    public static BoostsWindow Instance { get; private set; }

    public Transform boostLineContainer;

    // Boosts funded here that the player data does not hold yet.
    private readonly HashSet<RoomType> addedBoosts = new HashSet<RoomType>();

    private void Awake()
    {
        Instance = this;
    }

    public void Open()
    {
        UpdateWindow();
        CommonUi.Instance.SwitchOverlay(gameObject);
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
    /// Marks a boost the player has just funded as running.
    /// </summary>
    public void addBoost(RoomType boostType)
    {
        addedBoosts.Add(boostType);
    }

    /// <summary>
    /// No boost runs any more (the player left the alliance).
    /// </summary>
    public void clearActiveBoosts()
    {
        addedBoosts.Clear();
        if (PlayerDataManager.Instance.ActiveBoosts != null)
        {
            PlayerDataManager.Instance.ActiveBoosts.Clear();
        }
        UpdateWindow();
    }

    private bool IsActive(RoomType type)
    {
        Dictionary<RoomType, DateTime> boosts = PlayerDataManager.Instance.ActiveBoosts;
        return addedBoosts.Contains(type) || (boosts != null && boosts.ContainsKey(type));
    }
}
