using System;
using System.Collections.Generic;
using System.Linq;
using ExtensionMethods;
using UpgradeValue;
using UnityEngine;

/// <summary>
/// Holds no state of its own; each call reads the Properties, LocalizationController,
/// ResourceLoader, RoomPropertiesManager and ArmoryManager singletons at the moment it runs.
/// </summary>
public static class RoomTypeExtensions {
	/// <summary>
	/// Only the six ability rooms have a glow color, taken from the heroFloaterGlowColors set on
	/// Properties.instance; any other type throws ArgumentOutOfRangeException naming the "type"
	/// parameter.
	/// </summary>
	public static Color GetColor (this RoomType type) {
		switch (type) {
		case RoomType.LASER:
			return Properties.instance.heroFloaterGlowColors.laser;
		case RoomType.REPAIR_STATION:
			return Properties.instance.heroFloaterGlowColors.repair;
		case RoomType.SHIELD:
			return Properties.instance.heroFloaterGlowColors.shield;
		case RoomType.ROCKET:
			return Properties.instance.heroFloaterGlowColors.rocket;
		case RoomType.EMP:
			return Properties.instance.heroFloaterGlowColors.emp;
		case RoomType.PLASMA:
			return Properties.instance.heroFloaterGlowColors.plasma;
		default:
			throw new ArgumentOutOfRangeException("type", type, null);
		}
	}	

	public static string GetLocalizedName (this RoomType type) {
		// The localization key is "RoomName_" followed by the enum name passed through
		// EnumNameToCamelCase, so renaming an enum member changes the key that must exist in the
		// localization data.
		return LocalizationController.instance.Localize("RoomName_" + type.ToString().EnumNameToCamelCase());
	}

	/// <summary>
	/// Every type listed maps to one of five categories; any other type throws a TitanException.
	/// The ABILITY group is the same set IsAbility accepts, MODULE matches IsModule, and RESOURCES
	/// is the union of IsStorage and IsResourceProduction, so changes should be kept in step.
	/// </summary>
	public static RoomCategory GetCategory (this RoomType type) {
		switch (type) {
		case RoomType.URANIUM_REACTOR:
		case RoomType.URANIUM_STORAGE:
		case RoomType.TITANIUM_FOUNDRY:
		case RoomType.TITANIUM_STORAGE:
		case RoomType.VAULT:
		case RoomType.TRADE_CENTER:
			return RoomCategory.RESOURCES;
		case RoomType.LASER:
		case RoomType.ROCKET:
		case RoomType.EMP:
		case RoomType.PLASMA:
		case RoomType.SHIELD:
		case RoomType.REPAIR_STATION:
			return RoomCategory.ABILITY;
		case RoomType.ARMORY:
		case RoomType.BRIDGE:
		case RoomType.RADAR:
		case RoomType.TECH_LAB:
		case RoomType.ALLIANCE_CENTER:
			return RoomCategory.OPERATIONS;
		case RoomType.MODULE_CHANCE_ENFORCER:
		case RoomType.MODULE_DAMAGE_AMPLIFIER:
		case RoomType.MODULE_DEFENCE_REINFORCER:
		case RoomType.MODULE_RESOURCE_MULTIPLIER:
		case RoomType.MODULE_SHIELD_EXTENDER:
		case RoomType.MODULE_TIME_ACCELERATOR:
			return RoomCategory.MODULE;
		case RoomType.TURRET:
			return RoomCategory.TURRET;
		default:
			throw new TitanException("Room category not defined for " + type, TitanErrorCode.UNKNOWN);
		}
	}

	/// <summary>
	/// The eight types returning 3 are exactly those that Size gives IntVector2.threes; every other
	/// type, including unknown ones, gets 2.
	/// </summary>
	public static int GetDoors(this RoomType type) {
		switch (type) {
		case RoomType.ALLIANCE_CENTER:
		case RoomType.ARMORY:
		case RoomType.URANIUM_REACTOR:
		case RoomType.BRIDGE:
		case RoomType.TRADE_CENTER:
		case RoomType.TECH_LAB:
		case RoomType.TITANIUM_FOUNDRY:
		case RoomType.RADAR:
			return 3;
		default:
			return 2;
		}
	}

	/// <summary>
	/// Storage rooms are the three RESOURCES-category types that are not producers; this returns
	/// false, not an exception, for anything else.
	/// </summary>
	public static bool IsStorage (this RoomType type) {
		switch (type) {
		case RoomType.VAULT:
		case RoomType.TITANIUM_STORAGE:
		case RoomType.URANIUM_STORAGE:
			return true;
		default:
			return false;
		}
	}


	/// <summary>
	/// Covers four of the six ability rooms plus TURRET; SHIELD and REPAIR_STATION are abilities
	/// but return false here.
	/// </summary>
	public static bool UsesProjectiles (this RoomType type) {
		switch (type) {
		case RoomType.LASER:
		case RoomType.ROCKET:
		case RoomType.EMP:
		case RoomType.PLASMA:
		case RoomType.TURRET:
			return true;
		default:
			return false;
		}
	}

	/// <summary>
	/// Handles five ability types only; REPAIR_STATION, although an ability, has no trait and
	/// throws like every non-ability type.
	/// </summary>
	public static TraitType ConvertToTraitType(this RoomType type) {
		switch (type) {
		case RoomType.EMP:
			return TraitType.EMP;
		case RoomType.LASER:
			return TraitType.LASER;
		case RoomType.PLASMA:
			return TraitType.PLASMA;
		case RoomType.ROCKET:
			return TraitType.ROCKET;
		case RoomType.SHIELD:
			return TraitType.SHIELD;
		default:
			throw new TitanException("No ConvertedEffectType defined for " + type, TitanErrorCode.UNKNOWN);
		}
	}

	/// <summary>
	/// Same six types that GetCategory places in RoomCategory.ABILITY.
	/// </summary>
	public static bool IsAbility(this RoomType type) {
		switch (type) {
		case RoomType.EMP:
		case RoomType.LASER:
		case RoomType.PLASMA:
		case RoomType.REPAIR_STATION:
		case RoomType.ROCKET:
		case RoomType.SHIELD:
			return true;
		default:
			return false;
		}
	}

	/// <summary>
	/// Large rooms are 3x3 (IntVector2.threes); every other type, including turrets and modules, is
	/// treated as 2x2.
	/// </summary>
	public static IntVector2 Size(this RoomType type) {
		switch (type) {
		case RoomType.ALLIANCE_CENTER:
		case RoomType.ARMORY:
		case RoomType.BRIDGE:
		case RoomType.RADAR:
		case RoomType.TECH_LAB:
		case RoomType.TITANIUM_FOUNDRY:
		case RoomType.TRADE_CENTER:
		case RoomType.URANIUM_REACTOR:
			return IntVector2.threes;
		default:
			return IntVector2.twoes;
		}
	}

	/// <summary>
	/// The three RESOURCES-category rooms that IsStorage rejects.
	/// </summary>
	public static bool IsResourceProduction(this RoomType type) {
		switch (type) {
		case RoomType.TITANIUM_FOUNDRY:
		case RoomType.TRADE_CENTER:
		case RoomType.URANIUM_REACTOR:
			return true;
		default:
			return false;
		}
	}

	/// <summary>
	/// Same six types that GetCategory places in RoomCategory.MODULE; these are not handled by
	/// FormatStats and go through FormatStatsForModule.
	/// </summary>
	public static bool IsModule(this RoomType type) {
		switch (type) {
		case RoomType.MODULE_CHANCE_ENFORCER:
		case RoomType.MODULE_DAMAGE_AMPLIFIER:
		case RoomType.MODULE_DEFENCE_REINFORCER:
		case RoomType.MODULE_RESOURCE_MULTIPLIER:
		case RoomType.MODULE_SHIELD_EXTENDER:
		case RoomType.MODULE_TIME_ACCELERATOR:
			return true;
		default:
			return false;
		}
	}

	public static Sprite GetIcon (this RoomType type, int level) {
		// The level is zero-padded to two digits by the {1:00} format, so level 3 gives a path
		// ending in "03" and level 12 one ending in "12", placed right after the converted enum
		// name.
		return ResourceLoader.Instance.Load<Sprite>(string.Format("TechLab/Textures/Graphic_{0}{1:00}", type.ToString().EnumNameToCamelCase(), level));
	}

	public static Sprite GetIcon (this RoomType type) {
		// Shop icon path with no level part; it uses the same enum-name conversion as
		// GetLocalizedName.
		return ResourceLoader.Instance.Load<Sprite>("Rooms/Textures/ShopIcons/Graphic_Shop_" + type.ToString().EnumNameToCamelCase());
	}

	/// <summary>
	/// Formats the stats for a scout. Will return names of the stats, their currently values and the icons that the scout should display.
	/// </summary>
	public static void FormatStatsForScout(this RoomType type, int level, out List<string> names, out List<string> currentValuesString, out List<string> iconNames) {
		// Declared only to satisfy FormatStats' out parameter; with combatOnly true every bonus
		// entry is empty and the list is dropped.
		List<string> bonusValuesString;
		FormatStats(type, level, out names, out currentValuesString, out bonusValuesString, out iconNames, true, null);
	}

	/// <summary>
	/// Formats the stats for an upgrade. Will return names of the stats, their currently values, the bonus values for the next level and the icons that the scout should display.
	/// </summary>
	public static void FormatStatsForUpgrade(this RoomType type, int level, out List<string> names, out List<string> currentValuesString, out List<string> bonusValuesString, out List<string> iconNames) {
		// combatOnly false and armoryLevels null, so bonuses compare with the next level whenever
		// the properties array has one.
		FormatStats(type, level, out names, out currentValuesString, out bonusValuesString, out iconNames, false, null);
	}

	/// <summary>
	/// Formats the stats for room info. Will return names of the stats, their currently values the icons that the scout should display (and optional bonus values from armory research).
	/// </summary>
	public static void FormatStatsForInfo(this RoomType type, int level, out List<string> names, out List<string> currentValuesString, out List<string> bonusValuesString, out List<string> iconNames, Dictionary<ArmoryResearchType, int> armoryLevels) {
		// A non-null armoryLevels turns off next-level comparison and shows armory research boosts
		// instead. The dictionary must hold REINFORCED_WALLS (HARDENED_HULL for BRIDGE) for every
		// type, plus EXPLOSIVE_SHELLS, SUPERCHARGE or MEGASHIELDS for the rooms that read them;
		// otherwise the Dictionary indexer throws KeyNotFoundException.
		FormatStats(type, level, out names, out currentValuesString, out bonusValuesString, out iconNames, false, armoryLevels);
	}

	private static void FormatStats(this RoomType type, int level, out List<string> names, out List<string> currentValuesString, out List<string> bonusValuesString, out List<string> iconNames, bool combatOnly, Dictionary<ArmoryResearchType, int> armoryLevels) {
		// Level 0 is shown as level 1, so index 0 of the upgradeValues array is never read here.
		if (level == 0) {
			level = 1;
		}

		UpgradeValue.RoomProperties roomProperties = RoomPropertiesManager.Instance.GetRoomProperties(type);
		// The array is indexed directly by level, so a level at or past its Length throws
		// IndexOutOfRangeException.
		UpgradeValue.RoomUpgradeValue upgradeValues = roomProperties.upgradeValues[level];
		UpgradeValue.RoomUpgradeValue nextLevelUpgradeValues = null;
		// A next level exists only when Length > level + 1. With Length 6 (indices 0 to 5), level
		// 4 compares against index 5, while level 5 gives false and every bonus stays empty.
		bool hasUpgradeValues = !combatOnly && armoryLevels == null && roomProperties.upgradeValues.Length > level + 1;
		// The two flags never hold together: hasUpgradeValues needs armoryLevels null and this one
		// needs it non-null, while combatOnly clears both. Each bonus branch below therefore picks
		// at most one source.
		bool hasArmoryResearchValues = !combatOnly && armoryLevels != null; // Case for info
		names = new List<string>();
		currentValuesString = new List<string>();
		iconNames = new List<string>();
		// All four lists are created before any row is added and are filled in lockstep. Every
		// branch below appends exactly one entry to each list, using string.Empty for a missing
		// bonus so that indices stay aligned.
		bonusValuesString = new List<string>();

		if (hasUpgradeValues) {
			nextLevelUpgradeValues = roomProperties.upgradeValues[level + 1];
		}

		// Research data is indexed by research type, then by armory level; each entry's values
		// dictionary maps factor names to multipliers.
		var armoryResearches = ArmoryManager.GetResearchArmoryData();

		// HP is added first for every type, so index 0 of each list is the hitpoints row.
		names.Add(LocalizationController.instance.Localize("FormatStats_HP"));
		iconNames.Add("Hitpoints");
		currentValuesString.Add(string.Format("{0:0}", upgradeValues.maxHp));

		if (hasUpgradeValues) {
			bonusValuesString.Add(string.Format("+{0:0}", nextLevelUpgradeValues.maxHp - upgradeValues.maxHp));
		} else if (hasArmoryResearchValues) {
			// The bridge's hull is boosted by HARDENED_HULL; every other room uses
			// REINFORCED_WALLS.
			int armoryLevel = (type == RoomType.BRIDGE) ?
				armoryLevels[ArmoryResearchType.HARDENED_HULL] :
				armoryLevels[ArmoryResearchType.REINFORCED_WALLS];

			if (armoryLevel > 0) {
				float factor;
				if (type == RoomType.BRIDGE) {
					factor = armoryResearches[ArmoryResearchType.HARDENED_HULL][armoryLevel].values["bridge_hp_factor"];
				} else {
					factor = armoryResearches[ArmoryResearchType.REINFORCED_WALLS][armoryLevel].values["room_hp_factor"];
				}
				// The bonus is shown as an absolute gain, not the factor. With maxHp 1000 and
				// factor 1.2 the entry is "+200", rounded to a whole number by {0:0}.
				bonusValuesString.Add(string.Format("+{0:0}", (upgradeValues.maxHp * factor) - upgradeValues.maxHp));
			} else {
				// Research level 0 means no boost, so an empty entry keeps the row aligned.
				bonusValuesString.Add(string.Empty);
			}
		} else {
			bonusValuesString.Add(string.Empty);
		}

		// Adds the type-specific rows after HP. The number of rows depends on the type, from zero
		// for ARMORY, BRIDGE and TECH_LAB up to four for EMP.
		switch (type) {
		// The three producers each show speed and capacity rows, differing only in icon name.
		// Their bonuses come from the next level only and have no armory branch.
		case RoomType.TITANIUM_FOUNDRY:
			names.Add(LocalizationController.instance.Localize("FormatStats_Production"));
			iconNames.Add("Titanium");
			currentValuesString.Add(string.Format("{0:0}", upgradeValues.speed));
			if (hasUpgradeValues) {
				bonusValuesString.Add(string.Format("+{0:0}", nextLevelUpgradeValues.speed - upgradeValues.speed));
			} else {
				bonusValuesString.Add(string.Empty);
			}

			names.Add(LocalizationController.instance.Localize("FormatStats_Capacity"));
			iconNames.Add("Titanium");
			currentValuesString.Add(string.Format("{0:0}", upgradeValues.capacity));
			if (hasUpgradeValues) {
				bonusValuesString.Add(string.Format("+{0:0}", nextLevelUpgradeValues.capacity - upgradeValues.capacity));
			} else {
				bonusValuesString.Add(string.Empty);
			}
			break;
		case RoomType.URANIUM_REACTOR:
			names.Add(LocalizationController.instance.Localize("FormatStats_Production"));
			iconNames.Add("Uranium");
			currentValuesString.Add(string.Format("{0:0}", upgradeValues.speed));
			if (hasUpgradeValues) {
				bonusValuesString.Add(string.Format("+{0:0}", nextLevelUpgradeValues.speed - upgradeValues.speed));
			} else {
				bonusValuesString.Add(string.Empty);
			}

			names.Add(LocalizationController.instance.Localize("FormatStats_Capacity"));
			iconNames.Add("Uranium");
			currentValuesString.Add(string.Format("{0:0}", upgradeValues.capacity));
			if (hasUpgradeValues) {
				bonusValuesString.Add(string.Format("+{0:0}", nextLevelUpgradeValues.capacity - upgradeValues.capacity));
			} else {
				bonusValuesString.Add(string.Empty);
			}
			break;
		case RoomType.TRADE_CENTER:
			names.Add(LocalizationController.instance.Localize("FormatStats_Production"));
			iconNames.Add("Coins");
			currentValuesString.Add(string.Format("{0:0}", upgradeValues.speed));
			if (hasUpgradeValues) {
				bonusValuesString.Add(string.Format("+{0:0}", nextLevelUpgradeValues.speed - upgradeValues.speed));
			} else {
				bonusValuesString.Add(string.Empty);
			}

			names.Add(LocalizationController.instance.Localize("FormatStats_Capacity"));
			iconNames.Add("Coins");
			currentValuesString.Add(string.Format("{0:0}", upgradeValues.capacity));
			if (hasUpgradeValues) {
				bonusValuesString.Add(string.Format("+{0:0}", nextLevelUpgradeValues.capacity - upgradeValues.capacity));
			} else {
				bonusValuesString.Add(string.Empty);
			}
			break;

		// Storage rooms show only a capacity row, using the same next-level difference as the
		// producers.
		case RoomType.TITANIUM_STORAGE:
			names.Add(LocalizationController.instance.Localize("FormatStats_Capacity"));
			iconNames.Add("Titanium");
			currentValuesString.Add(string.Format("{0:0}", upgradeValues.capacity));
			if (hasUpgradeValues) {
				bonusValuesString.Add(string.Format("+{0:0}", nextLevelUpgradeValues.capacity - upgradeValues.capacity));
			} else {
				bonusValuesString.Add(string.Empty);
			}
			break;
		case RoomType.URANIUM_STORAGE:
			names.Add(LocalizationController.instance.Localize("FormatStats_Capacity"));
			iconNames.Add("Uranium");
			currentValuesString.Add(string.Format("{0:0}", upgradeValues.capacity));
			if (hasUpgradeValues) {
				bonusValuesString.Add(string.Format("+{0:0}", nextLevelUpgradeValues.capacity - upgradeValues.capacity));
			} else {
				bonusValuesString.Add(string.Empty);
			}
			break;
		case RoomType.VAULT:
			names.Add(LocalizationController.instance.Localize("FormatStats_Capacity"));
			iconNames.Add("Coins");
			currentValuesString.Add(string.Format("{0:0}", upgradeValues.capacity));
			if (hasUpgradeValues) {
				bonusValuesString.Add(string.Format("+{0:0}", nextLevelUpgradeValues.capacity - upgradeValues.capacity));
			} else {
				bonusValuesString.Add(string.Empty);
			}
			break;

		// ARMORY and BRIDGE add nothing beyond HP; they are listed so they do not fall through to
		// the default case, which throws.
		case RoomType.ARMORY:

		break;
		case RoomType.BRIDGE:

		break;
		case RoomType.RADAR:
			// Reach is the room level itself rather than a property value, and the next-level
			// bonus is always the literal "+1". A level-0 radar therefore shows "1", because of
			// the earlier adjustment.
			names.Add(LocalizationController.instance.Localize("FormatStats_Reach"));
			iconNames.Add("Radar");
			currentValuesString.Add(level.ToString());
			if (hasUpgradeValues) {
				bonusValuesString.Add("+1");
			} else {
				bonusValuesString.Add(string.Empty);
			}
			break;
		case RoomType.EMP:
			// Reads the EMP-specific values attached to the same level entry; the next level's
			// counterpart is read the same way below.
			var empUpgrade = upgradeValues.GetSpecificRoomUpgradeValue<UpgradeValue.EmpRoomUpgradeValue>();
			names.Add(LocalizationController.instance.Localize("FormatStats_Damage"));
			iconNames.Add("Damage");
			currentValuesString.Add(string.Format("{0:0}", empUpgrade.damage));
			if (hasUpgradeValues) {
				double diff = nextLevelUpgradeValues.GetSpecificRoomUpgradeValue<UpgradeValue.EmpRoomUpgradeValue>().damage - empUpgrade.damage;
				// Differences at or below 0.0001, including zero and negative ones, give an empty
				// entry instead of "+0".
				if (diff > 0.0001) {
					bonusValuesString.Add(string.Format("+{0:0}", diff));
				} else {
					bonusValuesString.Add(string.Empty);
				}
			} else if (hasArmoryResearchValues) {
				int armoryLevel = armoryLevels[ArmoryResearchType.EXPLOSIVE_SHELLS];
				if (armoryLevel > 0) {
					float boost = armoryResearches[ArmoryResearchType.EXPLOSIVE_SHELLS][armoryLevel].values["physical_damage_factor"];
					// With damage 50 and a physical_damage_factor of 1.5, the difference is 75 -
					// 50 and is shown as "+25". EMP and ROCKET share the EXPLOSIVE_SHELLS
					// research.
					double diff = empUpgrade.damage * boost - empUpgrade.damage;
					bonusValuesString.Add(string.Format("+{0:0}", diff));
				} else {
					bonusValuesString.Add(string.Empty);
				}
			} else {
				bonusValuesString.Add(string.Empty);
			}

			names.Add(LocalizationController.instance.Localize("FormatStats_Duration"));
			iconNames.Add("Duration");
			// {0:0.#} shows at most one decimal, so 2.5 prints "2.5" and 3.0 prints "3".
			currentValuesString.Add(string.Format("{0:0.#}", empUpgrade.duration));
			if (hasUpgradeValues) {
				double diff = nextLevelUpgradeValues.GetSpecificRoomUpgradeValue<UpgradeValue.EmpRoomUpgradeValue>().duration - empUpgrade.duration;
				if (diff > 0.0001) {
					bonusValuesString.Add(string.Format("+{0:0.#}", diff));
				} else {
					bonusValuesString.Add(string.Empty);
				}
			} else {
				bonusValuesString.Add(string.Empty);
			}

			names.Add(LocalizationController.instance.Localize("FormatStats_Radius"));
			iconNames.Add("Radius");
			currentValuesString.Add(string.Format("{0:0.#}", empUpgrade.radius));
			if (hasUpgradeValues) {
				// The radius bonus is shown as a percent of the current radius: going from 4 to 5
				// gives 1 / 4 * 100 = 25, printed "+25%".
				float radius = (float)empUpgrade.radius;
				var radiusDiff = (float)(nextLevelUpgradeValues.GetSpecificRoomUpgradeValue<UpgradeValue.EmpRoomUpgradeValue>().radius - radius);
				if (radiusDiff > 0.0f) {
					bonusValuesString.Add(string.Format("+{0:0}%", Mathf.RoundToInt(radiusDiff / radius * 100.0f)));
				} else {
					bonusValuesString.Add(string.Empty);
				}
			} else {
				bonusValuesString.Add(string.Empty);
			}
			
			names.Add(LocalizationController.instance.Localize("FormatStats_Cooldown"));
			iconNames.Add("Cooldown");
			// The cooldown row shows upgradeValues.speed, and a bonus appears only when the next
			// level's speed is strictly greater.
			currentValuesString.Add(string.Format("{0:0.#}", upgradeValues.speed));
			if (hasUpgradeValues) {
				float speedDiff = nextLevelUpgradeValues.speed - upgradeValues.speed;
				if (speedDiff > 0.0f) {
					bonusValuesString.Add(string.Format("+{0:0.#}", speedDiff));
				} else {
					bonusValuesString.Add(string.Empty);
				}
			} else {
				bonusValuesString.Add(string.Empty);
			}
			break;
		case RoomType.LASER:
			// LASER, PLASMA, ROCKET, SHIELD, REPAIR_STATION and TURRET all start with this same
			// cooldown row, so the damage or effect row comes second.
			var laserUpgrade = upgradeValues.GetSpecificRoomUpgradeValue<UpgradeValue.LaserRoomUpgradeValue>();
			names.Add(LocalizationController.instance.Localize("FormatStats_Cooldown"));
			iconNames.Add("Cooldown");
			currentValuesString.Add(string.Format("{0:0.#}", upgradeValues.speed));
			if (hasUpgradeValues) {
				float speedDiff = nextLevelUpgradeValues.speed - upgradeValues.speed;
				if (speedDiff > 0.0f) {
					bonusValuesString.Add(string.Format("+{0:0.#}", speedDiff));
				} else {
					bonusValuesString.Add(string.Empty);
				}
			} else {
				bonusValuesString.Add(string.Empty);
			}
			names.Add(LocalizationController.instance.Localize("FormatStats_Damage"));
			iconNames.Add("Damage");
			currentValuesString.Add(string.Format("{0:0}", laserUpgrade.damage));
			if (hasUpgradeValues) {
				// Unlike EMP, there is no threshold here, so an unchanged damage prints "+0".
				bonusValuesString.Add(string.Format("+{0:0}", nextLevelUpgradeValues.GetSpecificRoomUpgradeValue<UpgradeValue.LaserRoomUpgradeValue>().damage - laserUpgrade.damage));
			} else if (hasArmoryResearchValues) {
				// Energy weapons (LASER and PLASMA) are boosted by SUPERCHARGE through its
				// energy_damage_factor.
				int armoryLevel = armoryLevels[ArmoryResearchType.SUPERCHARGE];
				if (armoryLevel > 0) {
					float factor = ArmoryManager.GetResearchArmoryData()[ArmoryResearchType.SUPERCHARGE][armoryLevel].values["energy_damage_factor"];
					bonusValuesString.Add(string.Format("+{0:0}", (laserUpgrade.damage * factor) - laserUpgrade.damage));
				} else {
					bonusValuesString.Add(string.Empty);
				}
			} else {
				bonusValuesString.Add(string.Empty);
			}
			break;
		case RoomType.PLASMA:
			var plasmaUpgrade = upgradeValues.GetSpecificRoomUpgradeValue<UpgradeValue.PlasmaRoomUpgradeValue>();
			names.Add(LocalizationController.instance.Localize("FormatStats_Cooldown"));
			iconNames.Add("Cooldown");
			currentValuesString.Add(string.Format("{0:0.#}", upgradeValues.speed));
			if (hasUpgradeValues) {
				float speedDiff = nextLevelUpgradeValues.speed - upgradeValues.speed;
				if (speedDiff > 0.0f) {
					bonusValuesString.Add(string.Format("+{0:0.#}", speedDiff));
				} else {
					bonusValuesString.Add(string.Empty);
				}
			} else {
				bonusValuesString.Add(string.Empty);
			}
			names.Add(LocalizationController.instance.Localize("FormatStats_Damage"));
			iconNames.Add("Damage");
			// Damage is printed as shots x damage, so 3 shots of 40 give "3x40".
			currentValuesString.Add(string.Format("{0}x{1:0}", plasmaUpgrade.numberOfShots, plasmaUpgrade.damage));
			if (hasUpgradeValues) {
				// This bonus is the full next-level value rather than a difference; for example,
				// "4x45" next to a current "3x40".
				bonusValuesString.Add(string.Format("{0}x{1:0}",
					nextLevelUpgradeValues.GetSpecificRoomUpgradeValue<UpgradeValue.PlasmaRoomUpgradeValue>().numberOfShots,
					nextLevelUpgradeValues.GetSpecificRoomUpgradeValue<UpgradeValue.PlasmaRoomUpgradeValue>().damage));
			} else if (hasArmoryResearchValues) {
				int armoryLevel = armoryLevels[ArmoryResearchType.SUPERCHARGE];
				if (armoryLevel > 0) {
					float factor = ArmoryManager.GetResearchArmoryData()[ArmoryResearchType.SUPERCHARGE][armoryLevel].values["energy_damage_factor"];
					// The armory branch keeps the shot count and scales per-shot damage: 3x40 with
					// factor 1.25 prints "3x50".
					bonusValuesString.Add(string.Format("{0}x{1:0}", plasmaUpgrade.numberOfShots, plasmaUpgrade.damage * factor));
				} else {
					bonusValuesString.Add(string.Empty);
				}
			} else {
				bonusValuesString.Add(string.Empty);
			}

			names.Add(LocalizationController.instance.Localize("FormatStats_Radius"));
			iconNames.Add("Radius");
			currentValuesString.Add(string.Format("{0:0.#}", plasmaUpgrade.radius));
			if (hasUpgradeValues) {
				float radius = (float)plasmaUpgrade.radius;
				var radiusDiff = (float)(nextLevelUpgradeValues.GetSpecificRoomUpgradeValue<UpgradeValue.PlasmaRoomUpgradeValue>().radius - radius);
				// Unlike EMP and ROCKET, which accept any positive radius change, PLASMA needs a
				// gain above 0.0001 before showing a percentage.
				if (radiusDiff > 0.0001f) {
					bonusValuesString.Add(string.Format("+{0:0}%", Mathf.RoundToInt(radiusDiff / radius * 100.0f)));
				} else {
					bonusValuesString.Add(string.Empty);
				}
			} else {
				bonusValuesString.Add(string.Empty);
			}
			break;
		case RoomType.ROCKET:
			var rocketUpgrade = upgradeValues.GetSpecificRoomUpgradeValue<UpgradeValue.RocketRoomUpgradeValue>();
			names.Add(LocalizationController.instance.Localize("FormatStats_Cooldown"));
			iconNames.Add("Cooldown");
			currentValuesString.Add(string.Format("{0:0.#}", upgradeValues.speed));
			if (hasUpgradeValues) {
				float speedDiff = nextLevelUpgradeValues.speed - upgradeValues.speed;
				if (speedDiff > 0.0f) {
					bonusValuesString.Add(string.Format("+{0:0.#}", speedDiff));
				} else {
					bonusValuesString.Add(string.Empty);
				}
			} else {
				bonusValuesString.Add(string.Empty);
			}
			names.Add(LocalizationController.instance.Localize("FormatStats_Damage"));
			iconNames.Add("Damage");
			currentValuesString.Add(string.Format("{0:0}", rocketUpgrade.damage));
			if (hasUpgradeValues) {
				// As with LASER, there is no threshold, so an unchanged damage prints "+0".
				bonusValuesString.Add(string.Format("+{0:0}", nextLevelUpgradeValues.GetSpecificRoomUpgradeValue<UpgradeValue.RocketRoomUpgradeValue>().damage - rocketUpgrade.damage));
			} else if (hasArmoryResearchValues) {
				int armoryLevel = armoryLevels[ArmoryResearchType.EXPLOSIVE_SHELLS];
				if (armoryLevel > 0) {
					// Same EXPLOSIVE_SHELLS physical_damage_factor lookup as the EMP branch, shown
					// as an absolute gain.
					float factor = ArmoryManager.GetResearchArmoryData()[ArmoryResearchType.EXPLOSIVE_SHELLS][armoryLevel].values["physical_damage_factor"];
					bonusValuesString.Add(string.Format("+{0:0}", (rocketUpgrade.damage * factor) - rocketUpgrade.damage));
				} else {
					bonusValuesString.Add(string.Empty);
				}
			} else {
				bonusValuesString.Add(string.Empty);
			}

			names.Add(LocalizationController.instance.Localize("FormatStats_Radius"));
			iconNames.Add("Radius");
			currentValuesString.Add(string.Format("{0:0.#}", rocketUpgrade.radius));
			if (hasUpgradeValues) {
				var radius = (float)rocketUpgrade.radius;
				var radiusDiff = (float)(nextLevelUpgradeValues.GetSpecificRoomUpgradeValue<UpgradeValue.RocketRoomUpgradeValue>().radius - radius);
				if (radiusDiff > 0.0f) {
					bonusValuesString.Add(string.Format("+{0:0}%", Mathf.RoundToInt(radiusDiff / radius * 100.0f)));
				} else {
					bonusValuesString.Add(string.Empty);
				}
			} else {
				bonusValuesString.Add(string.Empty);
			}
			break;
		case RoomType.SHIELD:
			var shieldUpgrades = upgradeValues.GetSpecificRoomUpgradeValue<UpgradeValue.ShieldRoomUpgradeValue>();
			names.Add(LocalizationController.instance.Localize("FormatStats_Cooldown"));
			iconNames.Add("Cooldown");
			currentValuesString.Add(string.Format("{0:0.#}", upgradeValues.speed));
			if (hasUpgradeValues) {
				float speedDiff = nextLevelUpgradeValues.speed - upgradeValues.speed;
				if (speedDiff > 0.0f) {
					bonusValuesString.Add(string.Format("+{0:0.#}", speedDiff));
				} else {
					bonusValuesString.Add(string.Empty);
				}
			} else {
				bonusValuesString.Add(string.Empty);
			}
			names.Add(LocalizationController.instance.Localize("FormatStats_Shield"));
			iconNames.Add("Shieldpoints");
			// The shield row reports the charge value; its armory boost comes from MEGASHIELDS'
			// shield_hp_factor.
			currentValuesString.Add(string.Format("{0:0}", shieldUpgrades.charge));
			
			if (hasUpgradeValues) {
				bonusValuesString.Add(string.Format("+{0:0}", nextLevelUpgradeValues.GetSpecificRoomUpgradeValue<UpgradeValue.ShieldRoomUpgradeValue>().charge - shieldUpgrades.charge));
			} else if (hasArmoryResearchValues) {
				int armoryLevel = armoryLevels[ArmoryResearchType.MEGASHIELDS];
				if (armoryLevel > 0) {
					float factor = ArmoryManager.GetResearchArmoryData()[ArmoryResearchType.MEGASHIELDS][armoryLevel].values["shield_hp_factor"];
					// With charge 200 and factor 1.5 the entry is "+100".
					bonusValuesString.Add(string.Format("+{0:0}", (shieldUpgrades.charge * factor) - shieldUpgrades.charge));
				} else {
					bonusValuesString.Add(string.Empty);
				}
			} else {
				bonusValuesString.Add(string.Empty);
			}
			break;
		case RoomType.REPAIR_STATION:
			// Repair rows: cooldown, repair amount and duration. None of them has an armory
			// branch, so in the info view their bonuses are empty.
			var repairUpgrades = upgradeValues.GetSpecificRoomUpgradeValue<UpgradeValue.RepairRoomUpgradeValue>();
			names.Add(LocalizationController.instance.Localize("FormatStats_Cooldown"));
			iconNames.Add("Cooldown");
			currentValuesString.Add(string.Format("{0:0.#}", upgradeValues.speed));
			if (hasUpgradeValues) {
				float speedDiff = nextLevelUpgradeValues.speed - upgradeValues.speed;
				if (speedDiff > 0.0f) {
					bonusValuesString.Add(string.Format("+{0:0.#}", speedDiff));
				} else {
					bonusValuesString.Add(string.Empty);
				}
			} else {
				bonusValuesString.Add(string.Empty);
			}
			names.Add(LocalizationController.instance.Localize("FormatStats_Repair"));
			iconNames.Add("Hitpoints");
			currentValuesString.Add(string.Format("{0:0}", repairUpgrades.repairAmount));
			if (hasUpgradeValues) {
				bonusValuesString.Add(string.Format("+{0:0}", nextLevelUpgradeValues.GetSpecificRoomUpgradeValue<UpgradeValue.RepairRoomUpgradeValue>().repairAmount - repairUpgrades.repairAmount));
			} else {
				bonusValuesString.Add(string.Empty);
			}
			names.Add(LocalizationController.instance.Localize("FormatStats_Duration"));
			iconNames.Add("Duration");
			currentValuesString.Add(string.Format("{0:0.#}", repairUpgrades.repairDuration));
			if (hasUpgradeValues) {
				var durationDiff = (float)(nextLevelUpgradeValues.GetSpecificRoomUpgradeValue<UpgradeValue.RepairRoomUpgradeValue>().repairDuration - repairUpgrades.repairDuration);
				// A duration bonus appears only when the next level's duration is more than 0.0001
				// longer.
				if (durationDiff > 0.0001f) {
					bonusValuesString.Add(string.Format("+{0:0.#}", durationDiff));
				} else {
					bonusValuesString.Add(string.Empty);
				}
			} else {
				bonusValuesString.Add(string.Empty);
			}
			break;
		case RoomType.TURRET:
			// The turret shows cooldown and damage; its damage has no armory branch even when
			// armoryLevels is given.
			var turretUpgrades = upgradeValues.GetSpecificRoomUpgradeValue<UpgradeValue.TurretRoomUpgradeValue>();
			names.Add(LocalizationController.instance.Localize("FormatStats_Cooldown"));
			iconNames.Add("Cooldown");
			currentValuesString.Add(string.Format("{0:0.#}", upgradeValues.speed));
			if (hasUpgradeValues) {
				float speedDiff = nextLevelUpgradeValues.speed - upgradeValues.speed;
				if (speedDiff > 0.0f) {
					bonusValuesString.Add(string.Format("+{0:0.#}", speedDiff));
				} else {
					bonusValuesString.Add(string.Empty);
				}
			} else {
				bonusValuesString.Add(string.Empty);
			}
			names.Add(LocalizationController.instance.Localize("FormatStats_Damage"));
			iconNames.Add("Damage");
			currentValuesString.Add(string.Format("{0:0}", turretUpgrades.damage));
			if (hasUpgradeValues) {
				bonusValuesString.Add(string.Format("+{0:0}", nextLevelUpgradeValues.GetSpecificRoomUpgradeValue<UpgradeValue.TurretRoomUpgradeValue>().damage - turretUpgrades.damage));
			} else {
				bonusValuesString.Add(string.Empty);
			}
			break;

		// TECH_LAB shows only the HP row and, like ARMORY, is listed to avoid the throwing
		// default.
		case RoomType.TECH_LAB:

			break;
		case RoomType.ALLIANCE_CENTER:
			// The alliance center shows a single donation row in coins from its own upgrade-value
			// type.
			var upgrades = upgradeValues.GetSpecificRoomUpgradeValue<UpgradeValue.AllianceCenterRoomUpgradeValue>();
			names.Add(LocalizationController.instance.Localize("FormatStats_Donation"));
			iconNames.Add("Coins");
			currentValuesString.Add(string.Format("{0:0}", upgrades.donationAmountCoins));
			if (hasUpgradeValues) {
				bonusValuesString.Add(string.Format("+{0:0}", nextLevelUpgradeValues.GetSpecificRoomUpgradeValue<UpgradeValue.AllianceCenterRoomUpgradeValue>().donationAmountCoins - upgrades.donationAmountCoins));
			} else {
				bonusValuesString.Add(string.Empty);
			}
			break;
		default:
			// The failure message is shown to the player before the exception is raised. Module
			// types end here whenever their property lookup succeeds, because they are not handled
			// in this switch.
			MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_Fail_Load_Room_Stats"));
			throw new TitanException("No format defined for " + type, TitanErrorCode.UNKNOWN);
		}
	}

	/// <summary>
	/// Formats the stats for modules. Will return names of the stats, their currently values and the icons that the scout should display.
	/// </summary>
	public static void FormatStatsForModule(this RoomType moduleType, int moduleLevel, string moduleFactor, int techLabLevel, out List<string> names, out List<string> currentValuesString, out List<string> iconNames) {
		// Module HP comes from the tech lab's upgrade values at techLabLevel, not from the
		// module's own properties, so the same module shows different HP under different tech lab
		// levels.
		UpgradeValue.TechLabRoomUpgradeValue techLabProps = RoomPropertiesManager.Instance.GetRoomUpgradeValues<UpgradeValue.TechLabRoomUpgradeValue>(RoomType.TECH_LAB, techLabLevel);

		names = new List<string>();
		currentValuesString = new List<string>();
		iconNames = new List<string>();

		names.Add(LocalizationController.instance.Localize("FormatStats_HP"));
		iconNames.Add("Hitpoints");
		// Levels 0 and 1 share module1maxHp; levels 2 and 3 have their own fields, and any other
		// value, including a negative one, throws.
		int moduleMaxHp;
		switch (moduleLevel) {
			case 0:
			case 1:
				moduleMaxHp = techLabProps.module1maxHp;
				break;
			case 2:
				moduleMaxHp = techLabProps.module2maxHp;
				break;
			case 3:
				moduleMaxHp = techLabProps.module3maxHp;
				break;
			default:
				throw new TitanException ("Unknown module level : " + moduleLevel, TitanErrorCode.UNKNOWN);
		}
		currentValuesString.Add(string.Format("{0:0}", moduleMaxHp));

		// moduleFactor is added verbatim, already formatted by the caller. Its name and icon are
		// added by the switch below, which has no default. For a non-module type,
		// currentValuesString ends with two entries while names and iconNames have one.
		currentValuesString.Add( moduleFactor);
		// Each of the six module types adds one localized label and one icon name for the factor
		// row; there is no bonus list for modules.
		switch (moduleType) {
			case RoomType.MODULE_CHANCE_ENFORCER:
				names.Add(LocalizationController.instance.Localize("FormatStats_Crit"));
				iconNames.Add("Percent");
				break;
			case RoomType.MODULE_DAMAGE_AMPLIFIER:
				names.Add(LocalizationController.instance.Localize("FormatStats_Boost"));
				iconNames.Add("Damage");
				break;
			case RoomType.MODULE_DEFENCE_REINFORCER:
				names.Add(LocalizationController.instance.Localize("FormatStats_HpBonus"));
				iconNames.Add("Hitpoints");
				break;
			case RoomType.MODULE_RESOURCE_MULTIPLIER:
				names.Add(LocalizationController.instance.Localize("FormatStats_Resource"));
				iconNames.Add("Percent");
				break;
			case RoomType.MODULE_SHIELD_EXTENDER:
				names.Add(LocalizationController.instance.Localize("FormatStats_ShieldBoost"));
				iconNames.Add("Shieldpoints");
				break;
			case RoomType.MODULE_TIME_ACCELERATOR:
				names.Add(LocalizationController.instance.Localize("FormatStats_ShortCooldown"));
				iconNames.Add("Cooldown");
				break;
		}
	}
}
