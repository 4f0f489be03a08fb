/*
 * Button handlers for the chest window that pass each click to ExpeditionUi; Init must run first
 * so Instance is set.
 */
using UnityEngine;
using TMPro;

public class ChestUIWindow : MonoBehaviour {

    public static ChestUIWindow Instance
    {
        get;
        private set;
    }

    public void Init()
    {
        Instance = this;
    }

    public void OpenTreasureClicked()
    {		
		ExpeditionUi.Instance.OpenChestButtonClicked();
    }

    public void OpenPremiumChestClicked()
	{
		ExpeditionUi.Instance.PremiumChestOpenClicked();
	}
}
