/*
 * Icon of a part tier, via its CurrencyBag field name.
 */
using UnityEngine;

public static class ModulePartTypeExtensions
{
    public static Sprite GetIcon(this ModulePartType type, int upgradeLevel)
    {
        return CurrencyBag.GetCurrencyIcon(CurrencyBag.PartFieldName(type, upgradeLevel));
    }
}
