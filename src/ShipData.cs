using System;
using System.Collections.Generic;
using ExtensionMethods;
using Newtonsoft.Json;

/// <summary>
/// A ship as the server stores it: its rooms, its active heroes, its research and, for AI ships,
/// how the AI plays it.
/// </summary>
[Serializable]
public class ShipData
{
    public string shipId;
    public string playerId;
    public string name;
    public int difficulty;
    public ShipCategory category;
    public ShipType shipType;
    public string skinId = "default";
    public FightAi.AiDifficultyLevel aiDifficultyLevel;
    public float aiDifficultyFactor;
    public DateTime? rebuildStartedAt;
    public List<RoomData> rooms = new List<RoomData>();
    public Hero.HeroData[] activeHeroes;

    /// <summary>
    /// Research levels keyed by the research name in camel case starting lower, e.g.
    /// "explosiveShells".
    /// </summary>
    public Dictionary<string, int> researchLevels = new Dictionary<string, int>();

    private Dictionary<ArmoryResearchType, int> armoryUpgrades;

    public ShipData()
    {
    }

    /// <summary>
    /// Copies rooms, heroes and research, so changing the copy leaves the original untouched.
    /// </summary>
    public ShipData(ShipData shipData)
    {
        shipId = shipData.shipId;
        playerId = shipData.playerId;
        name = shipData.name;
        difficulty = shipData.difficulty;
        category = shipData.category;
        shipType = shipData.shipType;
        skinId = shipData.skinId;
        aiDifficultyLevel = shipData.aiDifficultyLevel;
        aiDifficultyFactor = shipData.aiDifficultyFactor;
        rebuildStartedAt = shipData.rebuildStartedAt;

        rooms = new List<RoomData>();
        if (shipData.rooms != null)
        {
            foreach (RoomData room in shipData.rooms)
            {
                rooms.Add(new RoomData(room));
            }
        }

        if (shipData.activeHeroes != null)
        {
            activeHeroes = new Hero.HeroData[shipData.activeHeroes.Length];
            for (int i = 0; i < activeHeroes.Length; i++)
            {
                activeHeroes[i] = new Hero.HeroData(shipData.activeHeroes[i]);
            }
        }

        researchLevels = shipData.researchLevels == null ? null : new Dictionary<string, int>(shipData.researchLevels);
        if (shipData.armoryUpgrades != null)
        {
            armoryUpgrades = new Dictionary<ArmoryResearchType, int>(shipData.armoryUpgrades);
        }
    }

    /// <summary>
    /// The research level of every research type, 0 where researchLevels has none. Built from
    /// researchLevels on first use and changed in place afterwards; it is not sent, so whoever
    /// sends the ship writes it back into researchLevels first.
    /// </summary>
    [JsonIgnore]
    public Dictionary<ArmoryResearchType, int> ArmoryUpgrades
    {
        get
        {
            if (armoryUpgrades == null)
            {
                armoryUpgrades = new Dictionary<ArmoryResearchType, int>();
                foreach (ArmoryResearchType type in Enum.GetValues(typeof(ArmoryResearchType)))
                {
                    int level;
                    if (researchLevels == null || !researchLevels.TryGetValue(type.ToString().EnumNameToCamelCaseStartingLower(), out level))
                    {
                        level = 0;
                    }
                    armoryUpgrades[type] = level;
                }
            }
            return armoryUpgrades;
        }
    }
}
