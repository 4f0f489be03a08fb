using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// The game's balancing settings, loaded from the server by GameSettingsManager (JSON, field names
/// as here).
/// </summary>
public class GameSettings
{
    public HeroSettings heroSettings;
    public FightSettings fightSettings;
    public AllianceSettings allianceSettings;
    public ModuleSettings moduleSettings;
    public LeagueSettings leagueSettings;
    public NightmareAiSettings nightmareAiSettings;
    public GachaSettings gacha;
    public StoreSettings store;
    public FeatureToggles featureToggles;
    public PowerFormulaSettings powerFormulaSettings;

    /// <summary>
    /// Player levels by index; the last index is the highest level.
    /// </summary>
    public PlayerLevelProgression[] playerProgression;
    public Dictionary<string, ExpeditionSettings> expeditions;
    public double secondsEventGachaActiveAfterEventExpeditionExpired;
    public Dictionary<string, LoyaltyCardParameter> loyaltyCardSettings;

    /// <summary>
    /// Gem price of the next builder, indexed by the number of builders owned.
    /// </summary>
    public int[] builderCost;
    public List<OfferedShipSkin> offeredShipSkins;
    public CurrencyBag connectToFacebookReward;

    /// <summary>
    /// Per premium ability, its values indexed by bridge level, in the order the fight shows them.
    /// </summary>
    public Dictionary<PremiumAbilityButton.PremiumAbilityType, PremiumAbility[]> premiumAbilities;

    // Read through GameSettingsManager.
    public Dictionary<RoomType, int> baseStorage;
    public float resourcesPerPremium;
    public float secondsPerPremium;
    public int freeFinishSeconds;
    public float reviveBaseCost;
    public List<DefeatTip> defeatTips;

    public List<KeyValuePair<PremiumAbilityButton.PremiumAbilityType, PremiumAbility[]>> GetPremiumAbilities()
    {
        return premiumAbilities == null
            ? new List<KeyValuePair<PremiumAbilityButton.PremiumAbilityType, PremiumAbility[]>>()
            : premiumAbilities.ToList();
    }

    /// <summary>
    /// The player level reached with xp: the highest level whose requiredXpAbs is at most xp, 1 below
    /// every entry.
    /// </summary>
    public int Xp2Level(long xp)
    {
        int level = 1;
        foreach (PlayerLevelProgression progression in playerProgression)
        {
            if (progression.requiredXpAbs > xp)
            {
                break;
            }
            level = progression.level;
        }
        return level;
    }

    /// <summary>
    /// The event expedition the event gacha is about: the running one (up to the grace seconds after
    /// its end), else the next to start; null when there is none.
    /// </summary>
    public ExpeditionSettings GetCurrentOrNextEventExpeditionForGacha()
    {
        if (expeditions == null)
        {
            return null;
        }
        DateTime now = TitanTime.TitanUtcNow();
        return expeditions.Values
            .Where(e => e.eventExpeditionSettings != null
                        && e.eventExpeditionSettings.availableUntil.ToUniversalTime().AddSeconds(secondsEventGachaActiveAfterEventExpeditionExpired) > now)
            .OrderBy(e => e.eventExpeditionSettings.availableAt.ToUniversalTime())
            .FirstOrDefault();
    }

    public class PlayerLevelProgression
    {
        public int level;
        public int requiredXpAbs;
    }

    public class HeroSettings
    {
        /// <summary>
        /// Indexed by level.
        /// </summary>
        public HeroLevelProgression[] levelProgression;

        /// <summary>
        /// Indexed by stars.
        /// </summary>
        public List<HeroStarProgression> starProgression;

        /// <summary>
        /// Indexed by the player's inventory slot level.
        /// </summary>
        public InventorySlotProgression[] inventorySlotProgression;

        public int baseTraitPower;
        public int traitPowerPerTraitTier;
        public float maxTraitTrainingBonus;
        public int fusionMinPlayerLevel;
        public int evolutionMinPlayerLevel;
        public float fusionBaseXpFactor;
        public float fusionCostFactor;
        public int sameHeroTypeFactor;
        public int sameRoomTypeFactor;
        public int maxedOutFusionBonus;
        public int heroSellBadgeBaseAmount;
        public int heroSellLevelMultiplicative;
        public double starSellFactor;
        public int traitHeroSellPrice;

        /// <summary>
        /// A trait is unlocked at the stars whose maximum level for it is above 0.
        /// </summary>
        public bool isTraitUnlocked(int currentStars, int traitIndex)
        {
            List<int> traitMaxLevels = starProgression[currentStars].traitMaxLevels;
            return traitMaxLevels != null && traitIndex < traitMaxLevels.Count && traitMaxLevels[traitIndex] > 0;
        }
    }

    public class HeroLevelProgression
    {
        public int level;

        /// <summary>
        /// Xp from the previous level to this one.
        /// </summary>
        public int requiredXp;

        /// <summary>
        /// Total xp needed for this level.
        /// </summary>
        public int requiredXpAbs;
        public int skill;
        public float fusionLevelCostFactor;
    }

    public class HeroStarProgression
    {
        public int maxLevel;
        public int bonusSkill;
        public int skillFactor;
        public List<int> traitMaxLevels;
        public int fusionXPBase;
        public float fusionStarBonusFactor;
        public double baseHeroSellPrice;
        public float heroSellBadgeFactor;
        public int xpHeroSellPrice;
    }

    public class InventorySlotProgression
    {
        public int numberOfSlots;
        public CurrencyBag cost;
    }

    public class FightSettings
    {
        public float crewPrechargeRate;
        public float damageTransferToBridge;
        public float shieldDepletionRate;
        public double critChance;
        public float critDamageFactor;

        /// <summary>
        /// Base heal amount indexed by the bridge level a room requires.
        /// </summary>
        public List<int> baseHealPerBridgeLevelRequirement;

        /// <summary>
        /// Overcharge steps by rising charge time (1 = fully charged): a charge gets the factor of
        /// the last step it has reached, 0 before the first.
        /// </summary>
        public List<OverchargeStep> overcharge;

        public float GetOverchargeFactorForChargeTime(float charge)
        {
            float factor = 0f;
            foreach (OverchargeStep step in overcharge)
            {
                if (charge < step.chargeTime)
                {
                    break;
                }
                factor = step.factor;
            }
            return factor;
        }

        public float GetMaxOverchargeTime()
        {
            return overcharge[overcharge.Count - 1].chargeTime;
        }

        public float GetMaxOverchargeValue()
        {
            return overcharge[overcharge.Count - 1].factor;
        }
    }

    public class OverchargeStep
    {
        public float chargeTime;
        public float factor;
    }

    public class AllianceSettings
    {
        /// <summary>
        /// Indexed by alliance level.
        /// </summary>
        public AllianceProgression[] allianceProgression;
        public double donationCooldown;
        public int requiredBridgeLevel;

        /// <summary>
        /// Seconds an alliance boost runs.
        /// </summary>
        public double boostDuration;

        /// <summary>
        /// Resource bonus tiers by rising ranking points.
        /// </summary>
        public List<ResourceBonus> resourceBonuses;

        /// <summary>
        /// Logo colours by index.
        /// </summary>
        public List<Color> logoColors;

        public static Color GetColor(int colorIndex)
        {
            return GameSettingsManager.Instance.GameSettings.allianceSettings.logoColors[colorIndex];
        }

        /// <summary>
        /// The tier the alliance's ranking points have reached (a zero bonus below the first), or
        /// with next the tier after it (the last tier once every tier is reached).
        /// </summary>
        public ResourceBonus GetResourceBonus(AllianceData alliance, bool next)
        {
            int points = alliance.rankingPoints ?? 0;
            ResourceBonus reached = new ResourceBonus();
            if (resourceBonuses == null)
            {
                return reached;
            }
            foreach (ResourceBonus tier in resourceBonuses)
            {
                if (tier.rankingPointsRequirement > points)
                {
                    return next ? tier : reached;
                }
                reached = tier;
            }
            return reached;
        }
    }

    public class AllianceProgression
    {
        public int maxMembers;
        public int levelUpCost;
        public int boostCost;
        public Dictionary<RoomType, double> boostFactors;
    }

    public class ResourceBonus
    {
        public int rankingPointsRequirement;

        /// <summary>
        /// A fraction: 0.05 is 5 %.
        /// </summary>
        public double resourceBonus;
    }

    public class ModuleSettings
    {
        public float moduleRadius;
        public float moduleDuration;
        public int modulePartsFuse;
        public float stardustBonusFactor;
        public double stardustDuration;
        public int stardustGemPrice;
    }

    public class LeagueSettings
    {
        public int bridgeLevelRequired;

        /// <summary>
        /// Indexed by league level - 1.
        /// </summary>
        public List<LeagueLevel> leagueLevels;
    }

    public class LeagueLevel
    {
        /// <summary>
        /// Indexed by rank - 1.
        /// </summary>
        public List<int> rankingRewards;
        public int recordBreakRewards;
        public int nbPromotion;
        public int nbDemotion;
    }

    public class NightmareAiSettings
    {
        public int longestWalkDistanceToCheck;
        public float selfHealDurabilityFactor;
        public double traitCountPowerOfFactor;
        public List<SpareRoomsFactor> leastSpareNoOfRoomsToFactor;
        public AdjustableFactors adjustableFactorsDefault;
        public AdjustableFactors adjustableFactorsEmp;
    }

    public class SpareRoomsFactor
    {
        public int noOfRooms;
        public float roomFactor;
    }

    public class AdjustableFactors
    {
        public float leastSpareRoomsAdjustableFactor;
        public float longestWalkAdjustableFactor;
        public float durabilityAdjustableFactor;
        public float powerAdjustableFactor;
    }

    public class GachaSettings
    {
        public bool eventEnabled;
        public int multiCount;
        public int premiumSingleGemPrice;
        public int eventSingleGemPrice;
        public int gacha4StarCost;
        public int gacha5StarCost;
        public Dictionary<GachaUi.GachaType, GachaPreview> gachaPreview;
    }

    public class GachaPreview
    {
        public string selectionButtonHeroTypeName;

        /// <summary>
        /// Hero type or currency ids; the first is the featured one.
        /// </summary>
        public string[] content;
    }

    public class StoreSettings
    {
        public List<StandardPack> standardPacks;
    }

    public class StandardPack
    {
        public string titanId;
        public int amount;
    }

    public class LoyaltyCardParameter
    {
        public int durationInDays;
        public LoyaltyCardReward instantReward;
        public LoyaltyCardReward dailyReward;
    }

    public class LoyaltyCardReward
    {
        public CurrencyBag currencyBag;
    }

    public class OfferedShipSkin
    {
        public string shipSkinID;
        public int cost;
    }

    public class FeatureToggles
    {
        public bool usePlayerMaxLevelInsteadOfStarMaxLevelForHeroes;
    }

    public class DefeatTip
    {
        public string imagePath;
        public string titleLocaKey;
        public string textLocaKey;
    }

    public class ExpeditionSettings
    {
        public string locationId;
        public string background;
        public string previewImage;
        public int requiredPlayerLevel;
        public int maxStage;
        public float resetCostPerFight;
        public List<RoomType> restrictions;
        public Dictionary<RoomType, float> bonusDamage;
        public Loot rewardPreview;
        /// <summary>
        /// Gems to open the premium chest after a victory.
        /// </summary>
        public int premiumChestCost;

        /// <summary>
        /// Null for an expedition that is not an event.
        /// </summary>
        public EventExpeditionSettings eventExpeditionSettings;

        public List<LootDisplay> GetRewardPreviewDisplays()
        {
            return rewardPreview == null ? new List<LootDisplay>() : rewardPreview.GetDisplays();
        }
    }

    public class EventExpeditionSettings
    {
        public DateTime availableAt;
        public DateTime availableUntil;
        public string rewardedHeroTypeId;

        /// <summary>
        /// By rising token count.
        /// </summary>
        public EventExpeditionReward[] rewards;

        public Hero.HeroType GetHeroType()
        {
            return GachaUi.Instance.GetHeroType(rewardedHeroTypeId);
        }

        /// <summary>
        /// The index of the first reward the player's expedition tokens have not unlocked yet
        /// (rewards.Length once all are).
        /// </summary>
        public int GetCurrentRewardTierIndex()
        {
            int tokens = PlayerDataManager.Instance.CurrencyBag.expeditionToken;
            int index = 0;
            while (index < rewards.Length && tokens >= rewards[index].expeditionTokensRequired)
            {
                index++;
            }
            return index;
        }
    }

    public class EventExpeditionReward
    {
        public int expeditionTokensRequired;
        public Loot reward;

        public LootDisplay GetLootDisplay()
        {
            return reward.GetDisplays()[0];
        }
    }

    public class PowerFormulaSettings
    {
        public float armoryPowerBase;
        public float armoryPowerConstant;
        public PowerFactors powerFactors;
        public float minScalingNoOfHeroes;
        public float maxScalingNoOfHeroes;
        public float minHeroes;
        public float maxHeroes;
        public float minScalingPowerRatio;
        public float maxScalingPowerRatio;
        public List<IdealRatioMap> idealRatios;
    }

    public class PowerFactors
    {
        public float heroes;
        public float bridge;
        public float assignedRooms;
        public float unassignedRooms;
        public float armory;
        public float autoTurret;
    }

    public class IdealRatioMap
    {
        public int MinLevel;
        public int MaxLevel;
        public float Heroes;
        public float Bridge;
        public float AssignedRooms;
        public float UnassignedRooms;
        public float Armory;
        public float AutoTurret;
    }
}
