using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Shows a price: the icon of its first currency and the amounts of all of them.
/// </summary>
public class CostDisplay : MonoBehaviour
{
    public Image icon;

    public TextMeshProUGUI amountText;

    // The amount text's own colour, kept before the first Set may change it.
    private Color? normalColor;

    /// <summary>
    /// With markUnaffordable the amounts take the "not enough resources" colour when the player
    /// cannot pay the cost.
    /// </summary>
    public void Set(CurrencyBag cost, bool markUnaffordable = false)
    {
        List<string> amounts = new List<string>();
        Sprite firstIcon = null;
        foreach (LootDisplay display in cost.GetDisplays())
        {
            if (firstIcon == null)
            {
                firstIcon = display.icon;
            }
            amounts.Add(display.displayString);
        }
        icon.sprite = firstIcon;
        icon.gameObject.SetActive(firstIcon != null);
        amountText.text = amounts.Count > 0 ? string.Join(" ", amounts) : "0";
        if (normalColor == null)
        {
            normalColor = amountText.color;
        }
        amountText.color = markUnaffordable && !PlayerDataManager.Instance.CanPay(cost) ? Properties.instance.notEnoughResourcesColor : normalColor.Value;
    }
}
