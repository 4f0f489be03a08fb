using System;

/// <summary>
/// The enemy waiting at a location, in an expedition stage or behind a league player: who it is,
/// how strong, and what beating it gives.
/// </summary>
[Serializable]
public class EncounterData
{
    public string shipId;
    public string name;
    public int level;
    public int power;
    public bool isHuman;
    public Loot reward;
    public int heroXp;
    public int rankingPointsReward;

    /// <summary>
    /// A player's name is shown as it is. An AI ship's name is a localization key when the table
    /// has it, and is shown as it is otherwise.
    /// </summary>
    public string GetLocalizedName()
    {
        if (isHuman || string.IsNullOrEmpty(name) || !LocalizationController.instance.Exists(name))
        {
            return name;
        }

        return LocalizationController.instance.Localize(name);
    }
}
