using System.Linq;
using UnityEngine;

/// <summary>
/// Shows what a treasure chest held.
/// </summary>
public class ChestsRewardWindow : MonoBehaviour
{
    public static ChestsRewardWindow Instance { get; private set; }

    public LootDisplayContainer lootContainer;

    /// <summary>
    /// The chest shown above the rewards: the basic or the premium one.
    /// </summary>
    public GameObject basicChest;

    public GameObject premiumChest;

    private void Awake()
    {
        Instance = this;
    }

    /// <summary>
    /// Shows the loot of a basic or premium chest; animated, the rewards come in one by one.
    /// </summary>
    public void Open(Loot loot, bool premium, bool animated)
    {
        basicChest.SetActive(!premium);
        premiumChest.SetActive(premium);
        if (!gameObject.activeSelf)
        {
            CommonUi.Instance.SwitchOverlay(gameObject, true);
        }
        LootDisplay[] displays = loot.GetDisplays().ToArray();
        if (animated)
        {
            lootContainer.Clear();
            StartCoroutine(lootContainer.AnimateAllDisplays(displays));
        }
        else
        {
            lootContainer.Set(displays);
        }
    }

    public void CloseClicked()
    {
        if (gameObject.activeSelf)
        {
            CommonUi.Instance.SwitchOverlay(gameObject);
        }
    }
}
