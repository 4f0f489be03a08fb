/*
 * Builds the reward entries a LootDisplayBox shows. The full constructor fills the currency fields
 * and composes displayString once. The static factories build fixed rewards, each from a resource
 * icon path and two localization keys.
 */
using UnityEngine;

/// <summary>
/// What a LootDisplayBox shows for one reward: a currency amount, or a hero when heroDisplay is
/// set.
/// </summary>
public class LootDisplay
{
    public string fieldName;
    public float amount;
    public Sprite icon;
    public string localizedName;
    public string toolTip;
    public string displayString;
    public LootHeroDisplay heroDisplay;

    /// <summary>
    /// Leaves every field at its default, so the caller sets the fields it needs, such as
    /// heroDisplay.
    /// </summary>
    public LootDisplay()
    {
    }

    /// <summary>
    /// displayString is built here only, so a later change to amount or localizedName does not
    /// update it. With amount 250 and localized name "Honor", it reads "250 Honor".
    /// </summary>
    public LootDisplay(string fieldName, int amount, Sprite icon, string localizedName, string toolTip)
    {
        this.fieldName = fieldName;
        this.amount = amount;
        this.icon = icon;
        this.localizedName = localizedName;
        this.toolTip = toolTip;
        displayString = amount + " " + localizedName;
    }

    /// <summary>
    /// A single chest, so amount is always 1; the tooltip uses the closed-chest key.
    /// </summary>
    public static LootDisplay GetExpeditionChestLootDisplay()
    {
        return new LootDisplay("expeditionChest", 1, ResourceLoader.Instance.Load<Sprite>("Expeditions/Graphic_ExpeditionChest"),
            LocalizationController.instance.Localize("Loot_ExpeditionChest"), LocalizationController.instance.Localize("Tooltip_ExpeditionChestClosed"));
    }

    public static LootDisplay GetRankingPointsLootDisplay(int rankingPointsReward)
    {
        return new LootDisplay("rankingPoints", rankingPointsReward, ResourceLoader.Instance.Load<Sprite>("StatIcons/Graphic_Stat_RankingPoints"),
            LocalizationController.instance.Localize("Loot_RankingPoints"), LocalizationController.instance.Localize("Tooltip_RankingPoints"));
    }

    public static LootDisplay GetHonorPointsLootDisplay(int honorPoints)
    {
        return new LootDisplay("honorPoints", honorPoints, ResourceLoader.Instance.Load<Sprite>("League/Graphic_HonorPoints"),
            LocalizationController.instance.Localize("Loot_HonorPoints"), LocalizationController.instance.Localize("Tooltip_HonorPoints"));
    }
}
