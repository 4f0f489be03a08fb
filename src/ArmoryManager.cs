/*
 * Loads the armory research table on first use and keeps it in a static field shared by every
 * later caller.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

public static class ArmoryManager
{
    private static Dictionary<ArmoryResearchType, ArmoryResearchUpgrade[]> researchArmoryData;

    /// <summary>
    /// The levels of every research, read once from Resources/armorydata. Index 0 is the
    /// unresearched level.
    /// </summary>
    public static Dictionary<ArmoryResearchType, ArmoryResearchUpgrade[]> GetResearchArmoryData()
    {
        // The null check makes the load run once; a missing asset throws and leaves the field
        // null, so the next call tries again.
        if (researchArmoryData == null)
        {
            TextAsset data = ResourceLoader.Instance.Load<TextAsset>("armorydata");
            if (data == null)
            {
                throw new TitanException("No armory data in Resources/armorydata");
            }
            researchArmoryData = JsonConvert.DeserializeObject<Dictionary<ArmoryResearchType, ArmoryResearchUpgrade[]>>(data.text);
        }
        return researchArmoryData;
    }
}
