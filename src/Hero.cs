/*
 * Wraps a hero's saved record with the game rules read from the global game settings. These rules
 * cover the level derived from accumulated xp, skill and power from the level and star tables, the
 * xp and cost of fusing one hero into another and whether that fusion is allowed, evolving to the
 * next star, and room assignment. Power is cached in a nullable field that is cleared wherever xp
 * or stars change in this class. Level numbers returned by GetLevel are used directly as indexes
 * into levelProgression, so that table's position must match its level field. Nested types hold
 * the raw record, the per-type definition with its asset and text lookups, sort comparers and the
 * rarity enum.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using UnityEngine;

[Serializable]
public class Hero
{
	/// <summary>
	/// Saved record; the xp, star count and trait levels read by every rule here come from it.
	/// </summary>
	public HeroData data;
	public Ship ship;
	/// <summary>
	/// Set by the constructor from a room whose heroId matches, or later by AssignToRoom or
	/// SetRoom; the special-ability check reads it.
	/// </summary>
	private Room assignedRoom;
	/// <summary>
	/// Amount actually added by the last GainXp call, which can be less than requested, or 0 when
	/// nothing was added.
	/// </summary>
	public int lastXPGain;

	/// <summary>
	/// Cached result of GetPowerForHero; null means it is recomputed on the next call.
	/// </summary>
	private float? power;

	/// <summary>
	/// When a ship is given, the first room whose stored heroId equals this hero's id becomes the
	/// assigned room; without a ship the hero starts unassigned.
	/// </summary>
	public Hero(HeroData data, Ship ship = null)
    {
        this.data = data;
        this.ship = ship;
	    
		//Assign room if this hero is already assigned
		if(this.ship != null)
			foreach (Room room in this.ship.Rooms)
				if (room.data.heroId == data.heroId)
				{
					assignedRoom = room;
					break;
				}
		
        // Numbers the type's traits before any power or unlock check reads their indexes.
        UpdateTraitLevels();
	    power = null;
	}

	public void ResetPower()
	{
		power = null;
	}

	/// <summary>
	/// Example: maxStars 5 gives ELITE, 6 or more gives LEGENDARY, 4 or fewer gives NORMAL.
	/// </summary>
	public static HeroRarityType GetRarityType(int maxStars)
    {
        if (maxStars >= 6)
        {
            return HeroRarityType.LEGENDARY;
        }

        if (maxStars >= 5)
        {
            return HeroRarityType.ELITE;
        }

        return HeroRarityType.NORMAL;
    }

    /// <summary>
    /// Adds xp with no cap and no level-up analytics, unlike GainXp, but still clears the power
    /// cache.
    /// </summary>
    public void DebugGainXp(int amount)
    {
        data.xp += amount;
        power = null;
    }

    /// <summary>
    /// Writes 0, 1, 2... onto the Trait objects held by the hero type, in array order; that index
    /// selects the trait's level in GetPowerForHero and its unlock slot in
    /// CheckIfSpecialAbilityIsUnlocked.
    /// </summary>
    public void UpdateTraitLevels()
    {
        int index = 0;
        Trait[] heroTraits = GetTraits();
        foreach(Trait trait in heroTraits){
        	trait.SetIndex(index);
        	index++;
        }
    }

    /// <summary>
    /// Writes this hero's id into the room's data and keeps the room reference. Passing null only
    /// clears the hero's own reference; no room data is changed.
    /// </summary>
    public void AssignToRoom(Room room)
    {
        if (room != null)
            room.data.heroId = data.heroId;

        assignedRoom = room;
    }

    public string GetHeroId() => data.heroId;

    public bool checkIdIsEqualTo(string idToCheckAgainst){
        return data.heroId == idToCheckAgainst;
    }
    
    public Room GetAssignedRoom()
    {
        return assignedRoom;
    }

    /// <summary>
    /// Skill is the star level's flat bonus plus the level's base skill scaled by the star factor
    /// and rounded. Example: bonusSkill 10, skill 40, skillFactor 1.5 gives 10 + 60 = 70.
    /// </summary>
    public static int GetSkill(int heroLevel, int starLevel)
    {
        return GameSettingsManager.Instance.GameSettings.heroSettings.starProgression[starLevel].bonusSkill 
            + Mathf.RoundToInt(GameSettingsManager.Instance.GameSettings.heroSettings.levelProgression[heroLevel].skill
            * GameSettingsManager.Instance.GameSettings.heroSettings.starProgression[starLevel].skillFactor);
    }

    /// <summary>
    /// Skill at the level the hero would reach with xpDiff more xp, keeping the current star count.
    /// </summary>
    public int GetSkill(int xpDiff = 0)
    {
        return GetSkill(GetLevel(xpDiff), GetCurrentStarLevel());
    }

    /// <summary>
    /// XP heroes report one level equal to their star count. Other heroes return the stored array
    /// itself, so writing to the result changes the hero.
    /// </summary>
    public int[] GetTraitLevels()
    {
        return GetCategory() == HeroCategory.XP_HERO ? new[] { GetCurrentStarLevel() } : data.traitLevels;
    }

    /// <summary>
    /// Power is the product, over all traits, of (1 + percentage × multiplier), times the current
    /// skill. The tier is the integer after the first '_' in the trait id. The multiplier rises
    /// linearly from 1 at trait level 1 to maxTraitTrainingBonus at level 6. Example:
    /// baseTraitPower 10, traitPowerPerTraitTier 5, tier 3 gives 0.2; maxTraitTrainingBonus 2 at
    /// level 6 gives 2, so the factor is 1.4, and with skill 70 one such trait yields 98.
    /// </summary>
    public float GetPowerForHero()
    {
	    if (this.power.HasValue)
		    return this.power.Value;
	    
	    float singleTraitPowers = 1.0f;
        foreach (Trait trait in GetTraits())
        {
            string[] traitStringSplit = trait.id.Split('_');

            float percentage =
                (GameSettingsManager.Instance.GameSettings.heroSettings.baseTraitPower + (Convert.ToInt32(traitStringSplit[1]) - 1)
                    * GameSettingsManager.Instance.GameSettings.heroSettings.traitPowerPerTraitTier)
                    / 100.0f;

            float traitMultiplier
                = (GameSettingsManager.Instance.GameSettings.heroSettings.maxTraitTrainingBonus - 1.0f) / 5.0f
                * (GetTraitLevels()[trait.GetTraitIndex()] - 1) + 1.0f;

            float total = percentage * traitMultiplier + 1.0f;

            singleTraitPowers *= total;
        }

        this.power = singleTraitPowers * GetSkill();
	    return this.power.Value;
    }

    /// <summary>
    /// Walks levelProgression in order and keeps the last level whose absolute threshold is
    /// reached, stopping at the first one that is not, so the table must rise. Example: thresholds
    /// 0, 100, 250 for levels 1, 2, 3 with 180 xp give level 2; if no entry is reached the result
    /// stays 1.
    /// </summary>
    public int GetLevel(int xpDiff = 0)
    {
        int level = 1;

        foreach (GameSettings.HeroLevelProgression levelProgression in GameSettingsManager.Instance.GameSettings.heroSettings.levelProgression)
        {
            if (levelProgression.requiredXpAbs > data.xp + xpDiff)
            {
                break;
            }

            level = levelProgression.level;
        }

        return level;
    }

    /// <summary>
    /// With the player-level toggle on, the player's level caps the hero. Otherwise the cap is the
    /// maxLevel of the current star entry, or of the entry starDiff stars away when starDiff is
    /// nonzero.
    /// </summary>
    public int GetMaxLevel(int starDiff = 0)
    {
        if (GameSettingsManager.Instance.GameSettings.featureToggles.usePlayerMaxLevelInsteadOfStarMaxLevelForHeroes)
        {
            return PlayerDataManager.Instance.Level;    
        }
        
        int level = GetStarProgression().maxLevel;
        if(starDiff != 0){
        	level = GameSettingsManager.Instance.GameSettings.heroSettings.starProgression[data.currentStars + starDiff].maxLevel;
        }
        return level;
    }
    
    /// <summary>
    /// Cap across all star levels: the maxLevel at the type's maxStars, or the last player level
    /// index under the toggle.
    /// </summary>
    private int GetTotalMaxLevel()
    {
        if (GameSettingsManager.Instance.GameSettings.featureToggles.usePlayerMaxLevelInsteadOfStarMaxLevelForHeroes)
        {
            return GameSettingsManager.Instance.GameSettings.playerProgression.Length - 1;
        }

        return GameSettingsManager.Instance.GameSettings.heroSettings.starProgression[GetHeroType().maxStars].maxLevel;
    }

    /// <summary>
    /// Caps the gain at what is left to reach the max level's absolute threshold. Example:
    /// threshold 1000, xp 950, amount 200 adds 50. At or past the cap nothing changes and
    /// lastXPGain stays 0. One analytics event is sent per level passed, so going from 3 to 5 logs
    /// levels 4 and 5.
    /// </summary>
    public void GainXp(int amount)
    {
        lastXPGain = 0;
        int oldLevel = GetLevel();
        int maxPossibleXp = GameSettingsManager.Instance.GameSettings.heroSettings.levelProgression[GetMaxLevel()].requiredXpAbs - data.xp;
        if (maxPossibleXp > 0)
        {
            lastXPGain = Math.Min(amount, maxPossibleXp);
            data.xp += lastXPGain;
            int newLevel = GetLevel();
            if (newLevel > oldLevel)
            {
                for (var i = oldLevel + 1; i <= newLevel; i++)
                {
                    Analytics.HeroLevelUp(GetHeroType().heroTypeId, i);
                }
            }
            PlayerAvatar.Instance.UpdatePlayerInfos();
	        this.power = null;
        }
    }

    public RoomType GetRoomType()
    {
        return data.heroType.roomType;
    }

    public Trait[] GetTraits()
    {
        return data.heroType.traits;
    }

    /// <summary>
    /// First special-ability trait of the type in array order, or null when the type has none.
    /// </summary>
    [CanBeNull]
    public Trait getSpecialAbilityTrait()
    {
        foreach(Trait trait in data.heroType.traits){
            if (trait.type.IsSpecialAbility()) return trait;
        }
        return null;
    }

    public int GetCurrentStarLevel()
    {
        return data.currentStars;
    }

    public string GetSkinName()
    {
        return data.heroType.skinName;
    }

    /// <summary>
    /// Xp above the current level's absolute threshold. Example: 180 xp at level 2 with threshold
    /// 100 gives 80.
    /// </summary>
    public int GetLevelRelativeXp(int xpDiff = 0)
    {
        return data.xp + xpDiff - GetLevelProgression(xpDiff).requiredXpAbs;
    }

    public void SetRoom(Room r){
        this.assignedRoom = r;
    }

    /// <summary>
    /// Uses the special ability's type only while it is unlocked; otherwise the room type's trait
    /// type.
    /// </summary>
    public TraitType GetTraitType()
    {
        if(getSpecialAbilityTrait() != null && CheckIfSpecialAbilityIsUnlocked(getSpecialAbilityTrait(), getSpecialAbilityTrait().GetTraitIndex())){
        	return getSpecialAbilityTrait().type;
        }
        return GetRoomType().ConvertToTraitType();
    }

    /// <summary>
    /// All four must hold: the hero sits in a room, the trait has an effect name, the current star
    /// count unlocks this trait index, and the room's type matches the hero's room type.
    /// </summary>
    public bool CheckIfSpecialAbilityIsUnlocked(Trait trait, int traitIndex)
    {
        return assignedRoom != null
               && !string.IsNullOrEmpty(trait.effectName)
               && GameSettingsManager.Instance.GameSettings.heroSettings.isTraitUnlocked(data.currentStars, traitIndex) 
               && assignedRoom.data.roomType == data.heroType.roomType;
    }

    public GameSettings.HeroLevelProgression GetLevelProgression(int xpDiff = 0)
    {
        return GameSettingsManager.Instance.GameSettings.heroSettings.levelProgression[GetLevel(xpDiff)];
    }

    public GameSettings.HeroStarProgression GetStarProgression()
    {
        return GameSettingsManager.Instance.GameSettings.heroSettings.starProgression[data.currentStars];
    }

    /// <summary>
    /// Progress toward the next level, between 0 and 1. Example: 80 relative xp with the next
    /// entry's requiredXp of 150 gives about 0.53.
    /// </summary>
    public float GetXpFillRatio(int xpDiff = 0)
    {
        if(GetLevel(xpDiff) >= GetMaxLevel()){
        	return 1.0f;
        }
        var levelsProgressions = GameSettingsManager.Instance.GameSettings.heroSettings.levelProgression;
        // At the table's last level there is no next entry, so this returns early before the
        // lookup one level ahead could run past the end.
        if(GetLevel(xpDiff) >= levelsProgressions[levelsProgressions.Length-1].level){
        	return 1.0f;
        }

        float levelRelativeXp = this.GetLevelRelativeXp(xpDiff);
        float XpDiffForLvlUp = GameSettingsManager.Instance.GameSettings.heroSettings.levelProgression[GetLevel(xpDiff) + 1].requiredXp;

        return levelRelativeXp / XpDiffForLvlUp;
    }

    /// <summary>
    /// This hero is the one that receives the xp; its current level picks the cost factor for the
    /// xp the source would give.
    /// </summary>
    public int GetFusionCost(Hero source)
    {
        return GetFusionCost(GetLevel(), GetFusionXp(source));
    }

    /// <summary>
    /// Compared against the cap over all star levels, so a hero at its current star cap is not
    /// maxed until that cap is the highest one.
    /// </summary>
    public bool IsMaxed()
    {
        return GetLevel() >= GetTotalMaxLevel();
    }
    
    /// <summary>
    /// This hero receives the xp and source is the hero being consumed; the result depends on the
    /// source's category.
    /// </summary>
    public int GetFusionXp(Hero source)
    {
        GameSettings.HeroSettings heroSettings = GameSettingsManager.Instance.GameSettings.heroSettings;

        switch (source.GetCategory())
        {
            case HeroCategory.NORMAL_HERO:
                int baseXp = heroSettings.starProgression[source.GetHeroType().maxStars].fusionXPBase;
                int heroXp = source.data.xp;
                float starLevelFusionBoost = source.GetStarProgression().fusionStarBonusFactor;

                // Same type means the source id starts with the part of this hero's id before the
                // first '_', so "A_2" accepts any source id beginning with "A".
                float factorBonusForSameHeroType =
                    source.data.heroType.heroTypeId.StartsWith(data.heroType.heroTypeId.Split('_')[0])
                        ? heroSettings.sameHeroTypeFactor
                        : 0;
                
                float factorBonusForSameRoomType =
                    source.data.heroType.roomType == data.heroType.roomType
                        ? heroSettings.sameRoomTypeFactor
                        : 0;

                float factorBonusForMaxedOut = source.IsMaxed() 
                    ? heroSettings.maxedOutFusionBonus 
                    : 0;

                float factor = heroSettings.fusionBaseXpFactor
                               + factorBonusForSameHeroType
                               + factorBonusForSameRoomType
                               + factorBonusForMaxedOut;

                // Example: base 100, source xp 300, star boost 1.2, factor 1 + 0.5 gives round(400
                // × 1.2 × 1.5) = 720.
                return Mathf.RoundToInt((baseXp + heroXp) * starLevelFusionBoost * factor);
            case HeroCategory.TRAIT_HERO:
                return 0;
            case HeroCategory.XP_HERO:
                // For an XP hero the trait level equals its star count, so this reads its first
                // trait's first value row at position stars − 1.
                return Mathf.RoundToInt(source.GetTraits()[0].values[0][source.GetTraitLevels()[0] - 1]);
            default:
                throw new ArgumentOutOfRangeException();
        }
    }
    
    public Analytics.HeroFusionType GetFusionType()
    {
        // Maxed takes precedence over the hero's category.
        if(IsMaxed())
            return Analytics.HeroFusionType.MAXED;
        
        switch (data.heroType.category)
        {
            case HeroCategory.NORMAL_HERO:
                return Analytics.HeroFusionType.NORMAL;
            case HeroCategory.TRAIT_HERO:
                return Analytics.HeroFusionType.TRAIT;
            case HeroCategory.XP_HERO:
                return Analytics.HeroFusionType.XP;
            default:
                throw new ArgumentOutOfRangeException();
        }
    }

    /// <summary>
    /// Example: 720 fusion xp, fusionCostFactor 0.5, level factor 2 gives 720.
    /// </summary>
    public static int GetFusionCost(int heroLevel, int fusionXp)
    {
        float fusionLevelCostFactor = GameSettingsManager.Instance.GameSettings.heroSettings.levelProgression[heroLevel].fusionLevelCostFactor;
        float fusionCostFactor = GameSettingsManager.Instance.GameSettings.heroSettings.fusionCostFactor;
        return Mathf.RoundToInt(fusionXp * fusionCostFactor * fusionLevelCostFactor);
    }

    public HeroCategory GetCategory()
    {
        return data.heroType.category;
    }

    public CurrencyBag GetEvolutionCost()
    {
        // Indexed by the current star count, so the type needs a material entry for each star
        // level below maxStars.
        return data.heroType.evolutionMaterial[GetCurrentStarLevel()];
    }

    /// <summary>
    /// Only normal heroes below their type's maxStars evolve, and only when the player meets the
    /// minimum level and can pay the current cost.
    /// </summary>
    public bool IsEvolvable()
    {
        return GetHeroType().category == HeroCategory.NORMAL_HERO
            && PlayerDataManager.Instance.Level >= GameSettingsManager.Instance.GameSettings.heroSettings.evolutionMinPlayerLevel
            && GetCurrentStarLevel() < GetHeroType().maxStars
            && PlayerDataManager.Instance.CanPay(GetEvolutionCost());
    }

    public HeroType GetHeroType()
    {
        return data.heroType;
    }

    /// <summary>
    /// Throws at max stars. Analytics records the star count and cost before the increment. No
    /// currency is deducted in this method. Power is reset because skill depends on stars.
    /// </summary>
    public void EvolveLocal()
    {
        if(GetCurrentStarLevel() >= data.heroType.maxStars)
        {
            throw new TitanException("Hero is already at max star levels");
        }

        Analytics.HeroEvolution(GetHeroType().heroTypeId, data.currentStars, GetEvolutionCost());
        
        data.currentStars++;
        ResetPower();
    }

    /// <summary>
    /// Compares totals only: the sum of current trait levels plus the incoming ones against the sum
    /// of this star level's caps. Example: levels [2, 1], caps [3, 3], 2 incoming gives 5 &lt; 6,
    /// so true. traitMaxLevels needs at least as many entries as traitLevels.
    /// </summary>
    public bool CanUpgradeTrait(int fusionTraitLevels){
        int totalPossibleTraitLevels = 0;
        int completedTraitLevels = 0;
        for(int i = 0; i < data.traitLevels.Length; i++){
        	completedTraitLevels += data.traitLevels[i];
        	totalPossibleTraitLevels += this.GetStarProgression().traitMaxLevels[i];
        }
        completedTraitLevels += fusionTraitLevels;
        if(completedTraitLevels < totalPossibleTraitLevels){
            return true;
        }
        return false;
    }

    /// <summary>
    /// Trait sources only need room in the destination's trait caps. Normal and XP sources need the
    /// destination's level after fusionXp to stay below its cap, and a source that the ship still
    /// needs cannot be consumed; XP sources pass that second check.
    /// </summary>
    public static bool FusionPossible(Hero source, Hero destination, int fusionXp, int fusionTraitLevels, List<Hero> selectedHeroes)
    {
        switch (source.GetCategory())
        {
            case HeroCategory.TRAIT_HERO:
                return destination.CanUpgradeTrait(fusionTraitLevels);
            case HeroCategory.NORMAL_HERO:
            case HeroCategory.XP_HERO:
                return destination.GetLevel(fusionXp) < destination.GetMaxLevel() && !source.RequiredForMininumTeam(selectedHeroes);
            default:
                throw new ArgumentOutOfRangeException();
        }
    }

    /// <summary>
    /// Decides whether consuming this normal hero would leave too few normal heroes for the ship's
    /// ability rooms. The dictionary counts ability rooms per room type, not heroes. The number
    /// needed is the smaller of ability rooms and combat slots. Each other unselected normal
    /// inventory hero fills one open room of its type, and once enough are found the hero is not
    /// required. Example: 3 ability rooms and 2 slots need 2 other matching heroes.
    /// </summary>
    public bool RequiredForMininumTeam(List<Hero> selectedHeroes)
    {
        if (GetCategory() != HeroCategory.NORMAL_HERO)
        {
            return false;
        }

        // The check is skipped entirely while the fusion tutorial is running.
        if (FusionTutorial.Instance != null)
        {
            return false;
        }

        Dictionary<RoomType, int> heroesInShip = new Dictionary<RoomType, int>();
        int abilityRooms = 0;
        foreach (Room room in SceneController.Instance.PlayerShip.Rooms)
        {
            
            if (room.data.roomType.IsAbility())
            {
                abilityRooms++;
                if (heroesInShip.ContainsKey(room.data.roomType))
                {
                    heroesInShip[room.data.roomType]++;
                }
                else
                {
                    heroesInShip.Add(room.data.roomType, 1);
                }
            }
        }

        // A hero whose room type has no ability room on the ship is never needed.
        if (!heroesInShip.ContainsKey(this.GetRoomType()))
        {
            return false;
        }

        int minimumHeroesNeeded = Math.Min(abilityRooms, PlayerDataManager.Instance.CombatSlots + PlayerDataManager.Instance.PremiumCombatSlots);
        foreach (Hero inventoryHero in HeroSelectionLine.Instance.HeroInventory)
        {
            if (inventoryHero.GetHeroId() == GetHeroId())
            {
                continue;
            }

            if (inventoryHero.GetCategory() != HeroCategory.NORMAL_HERO)
            {
                continue;
            }

            bool alreadySelected = false;
            foreach (Hero selectedHero in selectedHeroes)
            {
                if (selectedHero.GetHeroId() == inventoryHero.GetHeroId())
                {
                    alreadySelected = true;
                    break;
                }
            }

            if (alreadySelected)
            {
                continue;
            }

            // Decrementing the per-type count stops several heroes from filling the same room.
            if (heroesInShip.ContainsKey(inventoryHero.GetRoomType()) && heroesInShip[inventoryHero.GetRoomType()] > 0)
            {
                {
                    heroesInShip[inventoryHero.GetRoomType()]--;
                    minimumHeroesNeeded--;
                    if (minimumHeroesNeeded <= 0)
                    {
                        return false;
                    }
                }
            }
        }

        Debug.Log(GetHeroType().GetLocalizedName() + " required for minimum team!");
        return true;
    }

    [Serializable]
    public class HeroData
    {
        public string heroId;
        public string playerid;
        public int xp;
        public HeroType heroType;
        public int currentStars;
        public int[] traitLevels;
        public bool active;

        public HeroData()
        {
        }

        /// <summary>
        /// Field-by-field copy; heroType and the traitLevels array are references, so both records
        /// share them.
        /// </summary>
        public HeroData(HeroData toCopy)
        {
            this.heroId = toCopy.heroId;
            this.playerid = toCopy.playerid;
            this.xp = toCopy.xp;
            this.heroType = toCopy.heroType;
            this.currentStars = toCopy.currentStars;
            this.traitLevels = toCopy.traitLevels;
            this.active = toCopy.active;
        }

        /// <summary>
        /// Builds a loot entry for a single hero of this type, using the player-side small image.
        /// </summary>
        public LootDisplay GetDisplay()
        {
            LootDisplay display = new LootDisplay();
            display.fieldName = "Hero";
            display.amount = 1;
            display.icon = heroType.GetSmallImage();
            display.localizedName = this.heroType.GetLocalizedName();
            display.toolTip = this.heroType.GetLocalizedFlavorText();
            display.displayString = display.localizedName;
            display.heroDisplay = new LootHeroDisplay();
            display.heroDisplay.heroRarityType = this.heroType.GetRarityType();
            display.heroDisplay.currentStars = currentStars;
            display.heroDisplay.maxStars = heroType.maxStars;
            display.heroDisplay.weaponTypeImage = heroType.GetWeaponTypeImage();

            return display;
        }
    }

    [Serializable]
    public class HeroType
    {
        public string heroTypeId;
        public string skinName;
        public int maxStars;
        public RoomType roomType;
        public string flavorText;
        public HeroCategory category;
        public CurrencyBag[] evolutionMaterial;
        public Trait[] traits;

        public class HeroTypeComparer : IComparer<HeroType>
        {
            /// <summary>
            /// Ascending by maxStars, then by heroTypeId.
            /// </summary>
            public int Compare(HeroType h1, HeroType h2)
            {
                if(h1.maxStars != h2.maxStars)
                    return h1.maxStars.CompareTo(h2.maxStars);
        
                return h1.heroTypeId.CompareTo(h2.heroTypeId);
            }
        }

        public HeroType()
        {
        }

        public override string ToString()
        {
            return string.Format("<activeHeroes - id:{0}, skinName:{1}", heroTypeId, skinName);
        }

        public Sprite GetFullImage()
        {
            return ResourceLoader.Instance.Load<Sprite>("Heroes/Skins/" + skinName);
        }

        /// <summary>
        /// Loads the _Blue sprite for the player and _Red otherwise. A missing player sprite falls
        /// back to the red one once; a missing red sprite returns null.
        /// </summary>
        public Sprite GetSmallImage(bool isPlayer = true)
        {
            string spritePath = string.Format("Heroes/Skins/Small/" + skinName + (isPlayer ? "_Blue" : "_Red"));
            Sprite sprite = ResourceLoader.Instance.Load<Sprite>(spritePath);
            
            if (sprite == null)
            {
                if (isPlayer)
                {
                    sprite = this.GetSmallImage(false);
                }
            }

            return sprite;
        }

        /// <summary>
        /// Normal heroes use their room type in the path and other heroes their category; the enum
        /// names form the file names.
        /// </summary>
        public Sprite GetWeaponTypeImage()
        {
            string spritePath;
            if (category == HeroCategory.NORMAL_HERO)
            {
                spritePath = string.Format("Heroes/UI/Hero_WeaponType_{0}", this.roomType);
            }
            else
            {
                spritePath = string.Format("Heroes/UI/Hero_Category_{0}", this.category);
            }

            return ResourceLoader.Instance.Load<Sprite>(spritePath);
        }

        /// <summary>
        /// Builds the localization key the same way as the image path: room type for normal heroes,
        /// category otherwise.
        /// </summary>
        public string GetWeaponTypeLocalizedDescription()
        {
            string localizedText;
            if (category == HeroCategory.NORMAL_HERO)
            {
                localizedText = String.Format("HeroWeapon_{0}", roomType);
            }
            else
            {
                localizedText = String.Format("HeroCategory_{0}", category);
            }
            
            return LocalizationController.instance.Localize(localizedText);
        }

        public string GetLocalizedName()
        {
            return LocalizationController.instance.Localize(string.Format("{0}_HERONAME", heroTypeId));
        }

        public string GetLocalizedFlavorText()
        {
            return LocalizationController.instance.Localize(flavorText);
        }

        public Hero.HeroRarityType GetRarityType()
        {
            return Hero.GetRarityType(maxStars);
        }
    }
    
    public class HeroComparer : IComparer<Hero>
    {
        /// <summary>
        /// Category is ordered descending (h2 against h1), then ascending max stars, current stars,
        /// xp, type id and finally hero id, so distinct ids always give an order.
        /// </summary>
        public int Compare(Hero h1, Hero h2)
        {
            if (h1.GetCategory() != h2.GetCategory())
                return h2.GetCategory().CompareTo(h1.GetCategory());

            if(h1.data.heroType.maxStars != h2.data.heroType.maxStars)
                return h1.data.heroType.maxStars.CompareTo(h2.data.heroType.maxStars);
            
            if (h1.GetCurrentStarLevel() != h2.GetCurrentStarLevel())
                return h1.GetCurrentStarLevel().CompareTo(h2.GetCurrentStarLevel());

            if (h1.data.xp != h2.data.xp)
                return h1.data.xp.CompareTo(h2.data.xp);

            if (h1.data.heroType.heroTypeId != h2.data.heroType.heroTypeId)
                return h1.data.heroType.heroTypeId.CompareTo(h2.data.heroType.heroTypeId);

            return h1.GetHeroId().CompareTo(h2.GetHeroId());
        }
    }

    public class HeroPowerComparer : IComparer<Hero>
    {
        /// <summary>
        /// Orders by GetSkill rather than the cached power value, with hero id as the tie-break.
        /// </summary>
        public int Compare(Hero h1, Hero h2)
        {
            if(h1.GetSkill() != h2.GetSkill())
                return h1.GetSkill().CompareTo(h2.GetSkill());
            
            return h1.GetHeroId().CompareTo(h2.GetHeroId());
        }
    }
    
    [Serializable]
    public enum HeroRarityType
    {
        NORMAL,
        ELITE,
        LEGENDARY
    }
}
