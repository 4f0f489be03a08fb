using System;
using UnityEngine;

/// <summary>
/// The friends who can shorten the running upgrade with their build time reduction.
/// </summary>
public class SocialHelpWindow : MonoBehaviour
{
    public static SocialHelpWindow Instance { get; private set; }

    private void Awake()
    {
        Instance = this;
    }

    /// <summary>
    /// Lists the friends and their reductions.
    /// </summary>
    public void UpdateUI(bool flag)
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// Uses the friend's reduction on the room being upgraded.
    /// </summary>
    public void ReductionButtonListener(TitanButton skipButton, FacebookFriend friend, TimeSpan reductionTime, Room currentlyUpgradingRoom)
    {
        throw new NotImplementedException();
    }
}
