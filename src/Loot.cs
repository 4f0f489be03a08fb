using System;
using System.Collections.Generic;

[Serializable]
public class Loot
{
    public CurrencyBag currency;
    public Hero.HeroData[] heroes;

    /// <summary>
    /// The currency displays first (left out with withoutCurrency), then one per hero.
    /// </summary>
    public List<LootDisplay> GetDisplays(bool withoutCurrency = false)
    {
        List<LootDisplay> displays = new List<LootDisplay>();
        if (currency != null && !withoutCurrency)
        {
            displays.AddRange(currency.GetDisplays());
        }
        if (heroes != null)
        {
            foreach (Hero.HeroData hero in heroes)
            {
                displays.Add(hero.GetDisplay());
            }
        }
        return displays;
    }
}
