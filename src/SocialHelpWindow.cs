using System;
using System.Collections.Generic;
using ExtensionMethods;
using TMPro;
using UnityEngine;

/// <summary>
/// The friends who can shorten the running upgrade with their build time reduction.
/// </summary>
public class SocialHelpWindow : MonoBehaviour
{
    public static SocialHelpWindow Instance { get; private set; }

    /// <summary>
    /// One line per friend: "Name" and "SkipButton" (with its "Text").
    /// </summary>
    public GameObject friendLinePrefab;

    private readonly List<Transform> lines = new List<Transform>();

    private void Awake()
    {
        Instance = this;
    }

    /// <summary>
    /// Lists the friends and their reductions for the room being upgraded. The only caller passes
    /// false and does not tell what flag changes; the list is the same either way.
    /// </summary>
    public void UpdateUI(bool flag)
    {
        Transform container = transform.Find("ScrollRect/Content/Grid");
        Room upgradingRoom = SceneController.Instance.PlayerShip.BuildShip.GetCurrentlyUpgradingRoom();
        FacebookManager.Instance.GetFriendsListWithInstalledApp(friends =>
        {
            int used = 0;
            foreach (FacebookFriend friend in friends)
            {
                if (used == lines.Count)
                {
                    Transform created = Instantiate(friendLinePrefab).transform;
                    created.SetParent(container, false);
                    lines.Add(created);
                }
                Transform line = lines[used++];
                line.gameObject.SetActive(true);
                line.Find("Name").GetComponent<TextMeshProUGUI>().text = friend.name;

                TimeSpan reduction = TimeSpan.FromMinutes(friend.buildTimeReduction);
                TitanButton skipButton = line.Find("SkipButton").GetComponent<TitanButton>();
                skipButton.GetComponentInChildren<TextMeshProUGUI>().text = string.Format(
                    LocalizationController.instance.Localize("buildTimeBooster_SkipTime"), ((int)reduction.TotalSeconds).FormatAsDurationStatic());
                FacebookFriend helper = friend;
                skipButton.onClick.RemoveAllListeners();
                skipButton.onClick.AddListener(() => ReductionButtonListener(skipButton, helper, reduction, upgradingRoom));
                skipButton.SetInteractable(upgradingRoom != null && friend.buildTimeReductionAvailableAt != DateTime.MaxValue
                    && friend.buildTimeReductionAvailableAt.ToUniversalTime() <= TitanTime.TitanUtcNow());
            }
            for (; used < lines.Count; used++)
            {
                lines[used].gameObject.SetActive(false);
            }
        });
    }

    /// <summary>
    /// Uses the friend's reduction on the room being upgraded: the upgrade counts that much time
    /// as done, and the friend's help is used up (DateTime.MaxValue, which the lists show as not
    /// available).
    /// </summary>
    public void ReductionButtonListener(TitanButton skipButton, FacebookFriend friend, TimeSpan reductionTime, Room currentlyUpgradingRoom)
    {
        if (currentlyUpgradingRoom == null || friend.buildTimeReductionAvailableAt == DateTime.MaxValue)
        {
            return;
        }
        currentlyUpgradingRoom.data.speedupInSeconds += (int)reductionTime.TotalSeconds;
        friend.buildTimeReductionAvailableAt = DateTime.MaxValue;
        skipButton.SetInteractable(false);
        MiscButtons.Instance.UpdateButtons();
    }
}
