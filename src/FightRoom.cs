/*
 * Runs one ship room during combat: it tracks the room's hit points, its charge toward the next
 * action and how long it stays disabled, and it works out the room's final damage, shield, max hp,
 * cooldown and crit values from upgrade tables, armory research, alliance boosts, expedition
 * bonuses and hero traits. Damage lowers hp, forwards part of the hit to the bridge and runs
 * Destruction once when hp first reaches zero. AddCharge fills charge over time, and Shoot then
 * spends it by picking a behaviour from the room type and the crew hero's trait, usually by
 * starting FireOneProjectile coroutines. InitFloaters must run before Init, because Init calls
 * UpdateHealthBar, which uses the health bar objects without a null check. Update lets turrets
 * charge and fire on their own, and TriggerAtInterval shows pooled healing text and refreshes the
 * passive healing effect every second.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;


/// <summary>
/// Init and InitFloaters fetch the Room with GetComponent, and Init also fetches the AudioSource,
/// so both components must sit on the same GameObject as this script.
/// </summary>
public class FightRoom : TimedScript
{
	/// <summary>
	/// Starts at max 1 rather than 0 because UpdateExternalInfluence divides by the old max hp when
	/// it rescales current hp.
	/// </summary>
	private RoomStatus status = new RoomStatus(1f, 1f);
	/// <summary>
	/// The share of each hit on a non-bridge room that Damage also deals to the bridge. Init reads
	/// it from the fight settings.
	/// </summary>
	public float TransferToBridgeFactor { get; private set; }

	public AudioClip bridgeDescrutionSound;
	public ParticleSystem bridgeDestrutionEffect;
	public CrewHero crewHero;
	public AudioClip roomDescrutionSound;
	public ParticleSystem roomDestrutionEffect;
	public Room Room { get; private set; }
	public float ChargeTime {get; private set;} //Not the 'current' charge time with bonuses, but the raw charge time

	public Color floatingTextDamgeColor;
	public Color floatingTextHealColor;
	public Vector3 floatingTextSpeed;
	public int floatingTextFontSize;

	private AudioSource audioSource;

	/// <summary>
	/// Goes from 0 to 1 over one final cooldown. Values above 1 are overcharge, which AddCharge
	/// caps at the settings' max overcharge time. Shoot and Destruction set it back to 0.
	/// </summary>
	private float charge;
	public float CurrentHp { get { return status.currentHp; } }
	public float MaxHp { get { return status.maxHp; } }
	/// <summary>
	/// Cached damage per shot that FireOneProjectile reads. UpdateExternalInfluence refreshes it
	/// only for weapon room types, and TutoSetDamage can override it.
	/// </summary>
	int damage;
	/// <summary>
	/// A game time in seconds. Init sets it to -1, which is always in the past, so the room starts
	/// enabled.
	/// </summary>
	float disabledUntil;
	
	Slider healthBar;
	GameObject healthBarGo;

	GameObject lights;

	/// <summary>
	/// Sums heals passed to Heal with showText. TriggerAtInterval shows the rounded total once per
	/// interval and then clears it.
	/// </summary>
	float cumulatedHeal;

	/// <summary>
	/// The long-running heal effect that CheckForHealerAndApplyHealing adds. Keeping the reference
	/// lets later intervals change its amount instead of adding another component.
	/// </summary>
	RepairAbilityEffect currentHealEffect;

	public bool IsDestroyed {
		get {
			return status.currentHp <= 0;
		}
	}

	public float DisabledUntil {
		get { return disabledUntil; }
		// Keeps the later of the two end times, so a shorter disable never cuts a longer one
		// short: with 12 stored, setting 10 leaves 12.
		set { disabledUntil = Mathf.Max (value, disabledUntil); }
	}

	public bool IsCharged {
		// Both conditions are needed, so a room that filled its charge and was then disabled or
		// destroyed cannot shoot.
		get { return this.charge >= 1 && this.CanWork; }
	}

	public float Charge {
		get { return this.charge; }
		set { this.charge = value; }
	}

	public bool IsDisabled {
		get { return this.disabledUntil > Time.time; }
	}

	// Can the room make a weapon fire or heal hp when charging
	public bool CanWork {
		// A room at upgrade level 0 never works. Both the live hp and the saved destroyed flag are
		// checked.
		get { return !IsDestroyed && !this.Room.data.destroyed && Room.data.upgradeLevel != 0 && !IsDisabled; }
	}
	
	/// <summary>
	/// Rebuilds the fight state from the saved room data. Call it after InitFloaters, since
	/// UpdateHealthBar needs healthBarGo.
	/// </summary>
	public void Init() {
		Room = GetComponent<Room> ();
		audioSource = GetComponent<AudioSource>();
		TransferToBridgeFactor = GameSettingsManager.Instance.GameSettings.fightSettings.damageTransferToBridge;
		disabledUntil = -1;

		// Get the base charge time from room properties
		UpgradeValue.RoomUpgradeValue roomUpgradeValue = RoomPropertiesManager.Instance.GetRoomProperties(Room.data.roomType).upgradeValues[Room.data.upgradeLevel];
		ChargeTime = roomUpgradeValue.speed;                                                                 


		if (FightController.Instance != null) {
			// This check reads the status from before the rebuild below. A saved health of zero or
			// less reports the room as destroyed to the fight controller.
			if (status.maxHp == 0 || Room.data.health <= 0) {
				FightController.Instance.RoomDestroyed (Room);
			}
		}

		// After this reset, UpdateExternalInfluence scales current hp from 1/1 to full max hp. The
		// next lines then set the real starting hp.
		status = new RoomStatus(1,1);
		UpdateExternalInfluence ();

		// Player rooms always start at full health. Enemy rooms use the saved health as a
		// percentage: max 400 with health 25 gives 100 hp.
		float fighterCurrentHp = Room.ParentShip.isPlayer ? 100 : Room.data.health;

		status.currentHp = status.maxHp * fighterCurrentHp / 100;
		UpdateHealthBar ();

		if (Room.data.roomType == RoomType.BRIDGE) {
			FightUi.Instance.UpdateBridgeHealthBar (this);
		}
		// The warning lights child is optional. SetLights does nothing when it was not found.
		Transform lightsTransform = Room.RoomModel.transform.Find("Ability_room_warning_Lights");
		if (lightsTransform != null) {
			lights = lightsTransform.gameObject;
		}
		SetLights (false);

		interval = 1f; //So that the healing increments in per seconds for visual
	}

	/// <summary>
	/// Recomputes max hp for the current crew hero and keeps the hp ratio: 50 of 100 becomes 60 of
	/// 120. Weapon rooms then recache their damage. Shield rooms make the active shield recompute
	/// its max, and other types only update hp.
	/// </summary>
	public void UpdateExternalInfluence() {
		float maxHp = GetFinalMaxHp (crewHero == null ? null : crewHero.Hero);
		float oldMaxHp = status.maxHp;
		// The old max must be nonzero for this ratio. The 1/1 status set up before the first call
		// meets that.
		status.currentHp *= maxHp / oldMaxHp;
		status.maxHp = maxHp;
		switch (Room.data.roomType) {
		case RoomType.LASER:
		case RoomType.ROCKET:
		case RoomType.EMP:
		case RoomType.PLASMA:
		case RoomType.TURRET:
			damage = GetFinalDamage (crewHero == null ? null : crewHero.Hero);
                    break;
                case RoomType.SHIELD:
                    if(Room.ParentShip.FightShip.ActiveShield != null)
                        Room.ParentShip.FightShip.ActiveShield.UpdateMaxShieldHps();
                    break;
            }
        }

	/// <summary>
	/// Combines the upgrade table's base damage with hero, armory, module, alliance and expedition
	/// factors into the damage of one shot. The trait bonuses are only added when both a hero is
	/// passed and the room has a crew hero.
	/// </summary>
	public int GetFinalDamage (Hero hero) { 

		double damage;
		double commanderDamageFactor = 1;
		double skillFactor = 0;
		float damageTypeFactor = 1;
		
		double allianceDamageFactor = 1;
		AllianceData alliance = Room.ParentShip.isPlayer ? PlayerDataManager.Instance.Alliance : null;
		GameSettings.AllianceProgression[] allianceProgression = GameSettingsManager.Instance.GameSettings.allianceSettings.allianceProgression;


		float expeditionFactor = GetExpeditionFactor ();

		double commanderAllDamageFactor = 0;
		double commanderTypeDamageFactor = 0;
		double individualSkillBonus = 0;


		// Adds leader bonuses from every active hero whose assigned room's crew hero is in its
		// room and able to work. Room-type leader traits count only when that hero's room type
		// matches this room.
		List<Hero> heroes = Room.ParentShip.GetActiveHeroes ();
		if (hero != null && crewHero != null) {
			foreach (Hero heroIndividual in heroes) {
				if (heroIndividual.GetAssignedRoom () != null && heroIndividual.GetAssignedRoom ().FightRoom.crewHero != null && heroIndividual.GetAssignedRoom ().FightRoom.crewHero.IsCurrentlyInRoomAndCanWork() ) {
					int traitIndex = 0;
					foreach (Trait trait in heroIndividual.GetTraits()) {
						if (trait.type == TraitType.LEADER_DAMAGE_FOR_ALL_ROOMTYPE) {
							if (heroIndividual.GetRoomType () == Room.data.roomType) {
								// Trait levels are 1-based, so level minus one picks the column in
								// values[0]. traitIndex follows each trait's position in GetTraits
								// to read the matching level.
								commanderTypeDamageFactor += trait.values [0] [heroIndividual.GetTraitLevels () [traitIndex] - 1];
							}
						} else if (trait.type == TraitType.LEADER_DAMAGE_FOR_ALL) {
							commanderAllDamageFactor += trait.values [0] [heroIndividual.GetTraitLevels () [traitIndex] - 1];
						}
						traitIndex++;
					}
				}
			}
			// Levels are read from crewHero.Hero while iterating the passed hero's traits.
			// UpdateExternalInfluence passes crewHero.Hero, so the two are the same there.
			foreach (Trait trait in hero.GetTraits()) {
				switch (trait.type) {
				case TraitType.BONUS_DAMAGE:
					individualSkillBonus += trait.values[0][crewHero.Hero.GetTraitLevels()[trait.GetTraitIndex()] - 1];
					break;
				// Each special weapon trait listed here adds its values[0] entry to the same flat
				// bonus as BONUS_DAMAGE.
				case TraitType.LASERPROTON:
				case TraitType.LASERGAMMARAY:
				case TraitType.PLASMASUPERNOVACANNON:
				case TraitType.PLASMATACHYONBEAM:
				case TraitType.ROCKETDISRUPTORTORPEDO:
				case TraitType.ROCKETQUANTUMBARRAGE:
				case TraitType.EMPBLACKHOLE:
				case TraitType.LASERDELTARAY:
				case TraitType.PLASMASHURIKEN:
				case TraitType.ROCKETSTRINGBARRAGE:
					individualSkillBonus += trait.values[0][crewHero.Hero.GetTraitLevels()[trait.GetTraitIndex()] - 1];
					break;
				}//end switch
			}//end traits	
		}

		// Each weapon type reads its own upgrade value type. Lasers and plasma use the energy
		// armory factor, and rockets and EMP use the physical one. Turrets take only base damage
		// and keep every other factor at its default. Any other room type throws.
		switch (Room.data.roomType) {
		case RoomType.LASER:
			UpgradeValue.LaserRoomUpgradeValue laserValue = RoomPropertiesManager.Instance.GetRoomUpgradeValues <UpgradeValue.LaserRoomUpgradeValue> (Room.data.roomType, Room.data.upgradeLevel);
			
			damage = laserValue.damage;
			commanderDamageFactor = laserValue.commander_damage_factor;
			damageTypeFactor = GetEnergyWeaponDamageFactor ();

			// The alliance boost applies only to the player ship, only when an alliance exists,
			// and only when a boost is active for this room type. Its factor comes from the
			// progression entry at the alliance's level.
			if (alliance != null && PlayerDataManager.Instance.ActiveBoosts != null && PlayerDataManager.Instance.ActiveBoosts.ContainsKey(RoomType.LASER) ) {
				allianceDamageFactor = allianceProgression[alliance.level].boostFactors[RoomType.LASER];
			}

			if (hero != null) {
				skillFactor = hero.GetSkill(0);
			}

			break;

		case RoomType.ROCKET:
			UpgradeValue.RocketRoomUpgradeValue rocketValue = RoomPropertiesManager.Instance.GetRoomUpgradeValues <UpgradeValue.RocketRoomUpgradeValue> (Room.data.roomType, Room.data.upgradeLevel);
			damage = rocketValue.damage;
			commanderDamageFactor = rocketValue.commander_damage_factor;
			damageTypeFactor = GetPhysicalWeaponDamageFactor ();
			
			if (alliance != null && PlayerDataManager.Instance.ActiveBoosts != null && PlayerDataManager.Instance.ActiveBoosts.ContainsKey(RoomType.ROCKET) ) {
				allianceDamageFactor = allianceProgression[alliance.level].boostFactors[RoomType.ROCKET];
			}
			
			if (hero != null) {
				skillFactor = hero.GetSkill(0);
			}
			break;
		case RoomType.EMP:
			UpgradeValue.EmpRoomUpgradeValue empValue = RoomPropertiesManager.Instance.GetRoomUpgradeValues <UpgradeValue.EmpRoomUpgradeValue> (Room.data.roomType, Room.data.upgradeLevel);
			damage = empValue.damage;
			commanderDamageFactor = empValue.commander_damage_factor;
			damageTypeFactor = GetPhysicalWeaponDamageFactor ();
			// EMP rooms ignore the expedition bonus even when the expedition defines one for their
			// type.
			expeditionFactor = 1;

			if (alliance != null && PlayerDataManager.Instance.ActiveBoosts != null && PlayerDataManager.Instance.ActiveBoosts.ContainsKey(RoomType.EMP) ) {
				allianceDamageFactor = allianceProgression[alliance.level].boostFactors[RoomType.EMP];
			}
			
			if (hero != null) {
				skillFactor = hero.GetSkill(0);
			}
			break;
		case RoomType.PLASMA:
			UpgradeValue.PlasmaRoomUpgradeValue plasmaValue = RoomPropertiesManager.Instance.GetRoomUpgradeValues <UpgradeValue.PlasmaRoomUpgradeValue> (Room.data.roomType, Room.data.upgradeLevel);
			damage = plasmaValue.damage;
			commanderDamageFactor = plasmaValue.commander_damage_factor;
			damageTypeFactor = GetEnergyWeaponDamageFactor ();
			
			if (alliance != null && PlayerDataManager.Instance.ActiveBoosts != null && PlayerDataManager.Instance.ActiveBoosts.ContainsKey(RoomType.PLASMA) ) {
				allianceDamageFactor = allianceProgression[alliance.level].boostFactors[RoomType.PLASMA];
			}
			
			if (hero != null) {
				skillFactor = hero.GetSkill(0);
			}
			break;
		case RoomType.TURRET:
			UpgradeValue.TurretRoomUpgradeValue turretValue = RoomPropertiesManager.Instance.GetRoomUpgradeValues <UpgradeValue.TurretRoomUpgradeValue> (Room.data.roomType, Room.data.upgradeLevel);
			damage = turretValue.damage;
			break;
		default:
			throw new TitanException("Trying to get final damage from room without damage : " + this.Room.data, TitanErrorCode.UNKNOWN);
		}

		// Formula: (base + skill × commander factor) × type × module × alliance × expedition × (1
		// + bonuses). Example: base 100, skill 20, commander factor 0.5, other factors 1 and
		// bonuses summing to 0.2 give (100 + 10) × 1.2 = 132.
		return Mathf.RoundToInt((float)((damage + (skillFactor * commanderDamageFactor)) * damageTypeFactor * Room.ModuleBonuses.damage * allianceDamageFactor * expeditionFactor * (1 + commanderAllDamageFactor + individualSkillBonus + commanderTypeDamageFactor)));
	}

	/// <summary>
	/// Works out how many shield points one shield activation adds. It throws for non-shield rooms
	/// and returns 0 once the room is destroyed.
	/// </summary>
	public int GetFinalShieldHp (Hero hero) {
		if (Room.data.roomType != RoomType.SHIELD) {
			throw new TitanException("Trying to get shield HP from " + Room.data, TitanErrorCode.UNKNOWN);
		}
		if (IsDestroyed) {
			return 0;
		}
		UpgradeValue.ShieldRoomUpgradeValue shieldValue = RoomPropertiesManager.Instance.GetRoomUpgradeValues <UpgradeValue.ShieldRoomUpgradeValue> (RoomType.SHIELD, Room.data.upgradeLevel);
		int charge = shieldValue.charge;
		if (hero != null) {
			// The commander bonus is truncated to an int before it is added. With charge 200,
			// factor 2 and skill 15, the result is 230, and a graviton value of 0.5 then makes it
			// 345.
			int commanderBonus = (int)(shieldValue.commander_charge_factor * hero.GetSkill(0));
			charge += commanderBonus;
			float gravitonBonusFactor = 1;
			Trait heroTrait = hero.getSpecialAbilityTrait();
			if (heroTrait != null && heroTrait.type == TraitType.SHIELDGRAVITON) {
				gravitonBonusFactor += heroTrait.values[0][crewHero.Hero.GetTraitLevels()[heroTrait.GetTraitIndex()] - 1];
			}
			charge = (int)(charge * gravitonBonusFactor);
		}
		double allianceShieldFactor = 1;
		AllianceData alliance = Room.ParentShip.isPlayer ? PlayerDataManager.Instance.Alliance : null;
		GameSettings.AllianceProgression[] allianceProgression = GameSettingsManager.Instance.GameSettings.allianceSettings.allianceProgression;
		
		if (alliance != null && PlayerDataManager.Instance.ActiveBoosts != null && PlayerDataManager.Instance.ActiveBoosts.ContainsKey(RoomType.SHIELD) ) {
			allianceShieldFactor = allianceProgression[alliance.level].boostFactors[RoomType.SHIELD];
		}

		// The Mega Shields research level stored on the ship picks the shield hp factor row.
		int armoryLevel = Room.ParentShip.ShipController.ShipData.ArmoryUpgrades [ArmoryResearchType.MEGASHIELDS];
		float armoryShieldFactor = ArmoryManager.GetResearchArmoryData () [ArmoryResearchType.MEGASHIELDS] [armoryLevel].values ["shield_hp_factor"];

		float expeditionFactor = GetExpeditionFactor ();
		// The remaining factors are multiplied in and rounded once at the end.
		charge = Mathf.RoundToInt((float)charge * expeditionFactor * armoryShieldFactor * Room.ModuleBonuses.shield * (float)allianceShieldFactor);
		return charge;
	}

	/// <summary>
	/// Returns 1 except for the player ship at an expedition location whose settings list a bonus
	/// for this room type. The settings entry is picked by the current expedition id.
	/// </summary>
	public float GetExpeditionFactor () {
		float expeditionFactor = 1;
		if (Room.ParentShip.isPlayer && SceneController.Instance.CurrentLocation != null && SceneController.Instance.CurrentLocation.IsExpedition ()) {
			GameSettings.ExpeditionSettings expeditionSettings = GameSettingsManager.Instance.GameSettings.expeditions[SceneController.Instance.CurrentExpeditionId];
			if (expeditionSettings.bonusDamage.ContainsKey(Room.data.roomType)) {
				expeditionFactor = expeditionSettings.bonusDamage[Room.data.roomType];
			}
		}
		return expeditionFactor;
	}

	/// <summary>
	/// Works out the max hp for the current upgrade level, applies armory research and module
	/// bonuses, and adds hero health traits when a hero is given.
	/// </summary>
	public int GetFinalMaxHp (Hero hero) {
		float hp;

		UpgradeValue.RoomProperties roomProperties = RoomPropertiesManager.Instance.GetRoomProperties(Room.data.roomType);

		// Module rooms take their hp from the ship's tech lab upgrade values instead of their own.
		// If the ship has several tech labs, the last one found wins, and with none this throws.
		// Module levels 0 and 1 both use the first module value.
		if (RoomTypeExtensions.GetCategory(Room.data.roomType) == RoomCategory.MODULE) {
			Room techLabRoom = null;
			for (int i = 0; i < Room.ParentShip.Rooms.Length; i++) {
				if (Room.ParentShip.Rooms[i].data.roomType == RoomType.TECH_LAB) {
					techLabRoom = Room.ParentShip.Rooms[i];
				}
			}
			if (techLabRoom == null) {
				throw new TitanException("Looking for module max hp but the parent ship has no tech lab", TitanErrorCode.UNKNOWN);
			}
			UpgradeValue.TechLabRoomUpgradeValue techLabValue = RoomPropertiesManager.Instance.GetRoomUpgradeValues <UpgradeValue.TechLabRoomUpgradeValue> (RoomType.TECH_LAB, techLabRoom.data.upgradeLevel);
			switch(Room.data.upgradeLevel) {
			case 0: //FALLTHROUGH
			case 1:
				hp = techLabValue.module1maxHp;
				break;
			case 2:
				hp = techLabValue.module2maxHp;
				break;
			case 3:
				hp = techLabValue.module3maxHp;
				break;
			default:
				throw new TitanException("Unknown module upgrade level : " + Room.data.upgradeLevel, TitanErrorCode.UNKNOWN);
			}
		} else {
			hp = roomProperties.upgradeValues[Room.data.upgradeLevel].maxHp;
		}

		float commanderTraitBonusTypeAll = 0;
		float skillBonus = 0;

		// Bonuses are skipped when the base hp is 0 or no hero is passed. The leader check tests
		// this room's crew hero, not the leader's, so every active hero's LEADER_ROOM_HEALTH_ALL
		// counts while this room's crew is working.
		if (hp > 0 && hero != null) {
			List<Hero> heroes = Room.ParentShip.GetActiveHeroes ();
			foreach (Hero heroIndividual in heroes) {
				foreach (Trait trait in heroIndividual.GetTraits()) {
					if (crewHero.IsCurrentlyInRoomAndCanWork() && trait.type == TraitType.LEADER_ROOM_HEALTH_ALL) {
						commanderTraitBonusTypeAll += trait.values[0][heroIndividual.GetTraitLevels()[trait.GetTraitIndex()] - 1];
					}
				}
			}
			foreach (Trait trait in crewHero.Hero.GetTraits()) {
				if (trait.type == TraitType.BONUS_ROOM_HEALTH) {
					skillBonus += trait.values[0][crewHero.Hero.GetTraitLevels()[trait.GetTraitIndex()] - 1];
				}
			}
		}

		// The bridge scales with Hardened Hull research, and every other room scales with
		// Reinforced Walls.
		if (Room.data.roomType == RoomType.BRIDGE) {
			int armoryLevel = Room.ParentShip.ShipController.ShipData.ArmoryUpgrades [ArmoryResearchType.HARDENED_HULL];
			hp *= ArmoryManager.GetResearchArmoryData () [ArmoryResearchType.HARDENED_HULL] [armoryLevel].values ["bridge_hp_factor"];
		} else {
			int armoryLevel = Room.ParentShip.ShipController.ShipData.ArmoryUpgrades [ArmoryResearchType.REINFORCED_WALLS];
			hp *= ArmoryManager.GetResearchArmoryData () [ArmoryResearchType.REINFORCED_WALLS] [armoryLevel].values ["room_hp_factor"];
		}

		// Example: base 300 with armory factor 1.2 gives 360, and with module factor 1 and bonuses
		// summing to 0.25 the result is 450.
		return Mathf.RoundToInt(hp * Room.ModuleBonuses.hp * (1 + skillBonus + commanderTraitBonusTypeAll));
	}

	/// <summary>
	/// Used for laser and plasma damage. The factor comes from the Supercharge research level.
	/// </summary>
	float GetEnergyWeaponDamageFactor() {
		int armoryLevel = Room.ParentShip.ShipController.ShipData.ArmoryUpgrades [ArmoryResearchType.SUPERCHARGE];
		return ArmoryManager.GetResearchArmoryData () [ArmoryResearchType.SUPERCHARGE] [armoryLevel].values ["energy_damage_factor"];
	}

	/// <summary>
	/// Used for rocket and EMP damage. The factor comes from the Explosive Shells research level.
	/// </summary>
	float GetPhysicalWeaponDamageFactor() {
		int armoryLevel = Room.ParentShip.ShipController.ShipData.ArmoryUpgrades [ArmoryResearchType.EXPLOSIVE_SHELLS];
		return ArmoryManager.GetResearchArmoryData () [ArmoryResearchType.EXPLOSIVE_SHELLS] [armoryLevel].values ["physical_damage_factor"];
	}

	/// <summary>
	/// Finds and places the world-space health bar and starts it hidden. It also sets Room, so it
	/// can run before Init.
	/// </summary>
	public void InitFloaters() {
		Room = GetComponent<Room> ();
		healthBarGo = Room.WorldFloaterFight.transform.Find("HealthBar").gameObject;
		healthBarGo.SetActive(false);
		Vector3 healthBarPosition;
		// Only rooms 2 or 3 cells wide have a bar position. Any other width throws.
		switch (Room.data.roomType.Size().x) {
			case 2:
				healthBarPosition = new Vector3(-13.5f, -13.9f, 42f);
				break;
			case 3:
				healthBarPosition = new Vector3(-39f, 14f, 42f);
				break;
			default:
				throw new TitanException("No health bar position defined for room size " + Room.data.roomType.Size().x, TitanErrorCode.UNKNOWN);
		}
		healthBarGo.GetComponent<RectTransform>().anchoredPosition = healthBarPosition;
		// Includes inactive children and takes the first Slider found. The fill sprite is then
		// chosen by which side owns the ship.
		healthBar = healthBarGo.GetComponentsInChildren<Slider> (true) [0];
		healthBar.transform.Find ("Fill Area/Fill").GetComponent<Image> ().sprite = Room.ParentShip.isPlayer ? FightUi.Instance.playerRoomHealthBar : FightUi.Instance.enemyRoomHealthBar;
	}

	// returns whether the room is destroyed
	public bool Damage (float damageTaken, bool showDamages, bool isCritical = false, bool reportInCombatLog = true, float overCharge = 1) {
		if (Room.data.roomType == RoomType.BRIDGE) {
			int armorLevel = this.Room.ParentShip.otherShip.ShipController.ShipData.ArmoryUpgrades [ArmoryResearchType.HULLBREAKER];
			damageTaken *= ArmoryManager.GetResearchArmoryData () [ArmoryResearchType.HULLBREAKER] [armorLevel].values ["bridge_damage_factor"];
		} else {
			int armorLevel = this.Room.ParentShip.otherShip.ShipController.ShipData.ArmoryUpgrades [ArmoryResearchType.SHOCK_SHOTS];
			damageTaken *= ArmoryManager.GetResearchArmoryData () [ArmoryResearchType.SHOCK_SHOTS] [armorLevel].values ["room_damage_factor"];
		}

		float oldhp = status.currentHp;
		status.currentHp -= damageTaken;
		status.currentHp = Mathf.Max (0, status.currentHp);
		// Destruction runs only on the hit that takes hp to 0. A later hit on a room already at 0
		// leaves hp unchanged, so it does not run again.
		if (status.currentHp <= 0 && !Room.data.destroyed && oldhp != status.currentHp) {
			Destruction ();
			// When an ability room falls, this checks whether any living ability room still
			// matches an active hero's room type and stores the answer on the fight ship. The
			// inner break only stops the hero loop, but the flag stays false once it is cleared.
			if (Room.data.roomType.IsAbility ()) {
				bool allAbilitiesDestroyed = true;
				List<Hero> heroes = Room.ParentShip.GetActiveHeroes ();
				foreach (Room room in Room.ParentShip.Rooms) {
					foreach (Hero hero in heroes) {
						if (room.data.roomType.IsAbility () && !room.FightRoom.IsDestroyed && room.data.roomType == hero.GetRoomType ()) {
							allAbilitiesDestroyed = false;
							break;
						}
					}
				}
				Room.ParentShip.FightShip.AllUseableAbilitiesDestroyed = allAbilitiesDestroyed;
			}
		}

		if (Room.data.roomType != RoomType.BRIDGE) {
			// Forwards the already scaled damage, silently, and the bridge then applies its own
			// Hullbreaker factor. Example: 100 damage with a transfer factor of 0.2 sends 20
			// before that factor. The bridge never forwards, so this does not recurse.
			this.Room.ParentShip.Bridge.FightRoom.Damage (damageTaken * TransferToBridgeFactor, false);
		}

		UpdateHealthBar ();
		// Hits that round to 0, such as 0.4, show no floating text but are still logged.
		int finalDamageDisplay = Mathf.RoundToInt (damageTaken);
		if (finalDamageDisplay > 0) {
			if (showDamages && !FightController.Instance.Gameover) {
				int fontSize = floatingTextFontSize;
				Color? glowColor = null;
				// Overcharge above 1.8 doubles the font and adds a glow. Above 1.3 it makes the
				// font 1.5 times larger.
				if (overCharge > 1.8f) {
					fontSize *= 2;
					glowColor = CommonUi.Instance.floatingTextOverchargeGlowColor;
				} else if (overCharge > 1.3f) {
					fontSize = (int)(floatingTextFontSize * 1.5f);
				}
				CommonUi.Instance.MakeFloatingText (Room.Center, finalDamageDisplay.ToString (), floatingTextDamgeColor, floatingTextSpeed, fontSize, isCritical, true, glowColor);
			}
		}
		if (reportInCombatLog) {
			CombatLog.Instance.Log (CombatLog.EventType.DAMAGE, Room.ParentShip.isPlayer, string.Format ("{0} dmg:{1}", Room.data.roomId, damageTaken));
		}
		// Reports the current state, so a hit on a room that was already destroyed also returns
		// true.
		return IsDestroyed;
	}

	/// <summary>
	/// Plays the destruction feedback and releases what the room held: charge, crosshair, crew
	/// assignment, module bonuses and lights.
	/// </summary>
	private void Destruction() {
		Room.UpdateModel ();
		if (Room.TargetCrosshair != null) {
			Room.TargetCrosshair.SetActive(false);
		}

		charge = 0;

		GameObject explosionGo;

		if (Room.data.roomType == RoomType.BRIDGE) {
			// The explosion comes from the object pool and is handed back after the particle
			// duration.
			explosionGo = ObjectPoolManager.Instance.Get(bridgeDestrutionEffect.gameObject);
			CameraControl.Instance.PlayBridgeDestroyedShake();
			audioSource.PlayOneShot(bridgeDescrutionSound);
		}else{
			explosionGo = ObjectPoolManager.Instance.Get(roomDestrutionEffect.gameObject);
			CameraControl.Instance.PlayRoomDestroyedShake();
			audioSource.PlayOneShot(roomDescrutionSound);
		}

		ParticleSystem destructionEffect = explosionGo.GetComponent<ParticleSystem> ();

		destructionEffect.transform.position = Room.Center;
		destructionEffect.transform.SetParent(this.Room.transform, true);
		destructionEffect.Play ();
		// Raises the material's render queue by one, so the effect draws after objects at its
		// original queue.
		destructionEffect.GetComponent<Renderer>().material.renderQueue = destructionEffect.GetComponent<Renderer>().material.renderQueue + 1; 
		ObjectPoolManager.Instance.ResetDelayed (explosionGo, destructionEffect.duration);
		Room.UpdateAbilityIcon ();
		SetLights (false);

		if (crewHero != null) {
			// Moves the crew hero out through the crew manager, since a destroyed room cannot
			// work.
			this.Room.ParentShip.FightShip.CrewManager.Reassign(crewHero);
		}
		// Module rooms give bonuses to other rooms, so losing one recomputes them.
		if (RoomTypeExtensions.GetCategory(this.Room.data.roomType) == RoomCategory.MODULE) {
			this.Room.SetModuleBonuses();
		}

		if (Room.ParentShip.isPlayer) {
			FightController.Instance.RoomDestroyed (Room);
		}
		CombatLog.Instance.Log (CombatLog.EventType.DESTROY, Room.ParentShip.isPlayer, Room.data.roomId);
	}

	/// <summary>
	/// Only acts on a destroyed room. It brings the room back with exactly 1 hp and clears the
	/// saved destroyed flag.
	/// </summary>
	public void Revive() {
		if (IsDestroyed) {
			status.currentHp = 1;
			Room.data.destroyed = false;
			Room.UpdateModel ();
			Room.UpdateAbilityIcon ();
			SetLights (true);
		}
	}

	public void Heal(float heal, bool showText) {
		// Clamped at max hp. The floating text total adds the requested amount, not just the part
		// that was applied.
		status.currentHp = Mathf.Min (status.maxHp, status.currentHp + heal);
		UpdateHealthBar ();
		if (showText) {
			cumulatedHeal += heal;
		}
	}

	/// <summary>
	/// Showing calls UpdateHealthBar, which hides the bar again at full hp or when the room is
	/// destroyed.
	/// </summary>
	public void ShowHealthBar(bool show) {
		if (healthBarGo != null) {
			healthBarGo.SetActive (show);
		}
		if (show) {
			UpdateHealthBar ();
		}
	}

	/// <summary>
	/// The bar is visible only while the room is damaged and alive. Its fill is the hp ratio, so 30
	/// of 120 gives 0.25. The bridge also always refreshes the fight UI's bridge bar.
	/// </summary>
	private void UpdateHealthBar() {
		if (status.currentHp < status.maxHp && IsDestroyed == false) {
			if (!healthBarGo.activeSelf) {
				healthBarGo.SetActive(true);
			}
			float newFill = status.currentHp / status.maxHp;
			healthBar.value = newFill;
		} else {
			if (healthBarGo.activeSelf) {
				healthBarGo.SetActive(false);
			}
		}

		if (Room.data.roomType == RoomType.BRIDGE) {
			FightUi.Instance.UpdateBridgeHealthBar (this);
		}
	}

	void CheckForHealerAndApplyHealing() {
		// This does nothing at full hp without a running effect; at full hp or destroyed, a running effect ends.
		if (this.CurrentHp < this.MaxHp || currentHealEffect != null) {
			// Stays true unless this room's own crew contributes. It is passed to the effect as
			// its heal type.
			bool isSelf = true;
			float healthAmount = 0;

			// Leader healers count only when the crew hero of their assigned room is in that room
			// and able to work.
			List<Hero> heroes = Room.ParentShip.GetActiveHeroes();
			foreach(Hero hero in heroes) {
				if (hero.GetAssignedRoom () == null || hero.GetAssignedRoom ().FightRoom.crewHero == null || hero.GetAssignedRoom ().FightRoom.crewHero.IsCurrentlyInRoomAndCanWork() == false) {
					continue;
				}

				int traitIndex = 0;
				foreach(Trait trait in hero.GetTraits()) {
					if (trait.type == TraitType.LEADER_HEALTH_PERSECOND_ALL_ROOMS) {
						UpgradeValue.RoomUpgradeValue[] heroRoomUpgradeValues = RoomPropertiesManager.Instance.GetRoomProperties(hero.GetAssignedRoom().data.roomType).upgradeValues;
						int baseHealAmount = GameSettingsManager.Instance.GameSettings.fightSettings.baseHealPerBridgeLevelRequirement[heroRoomUpgradeValues[hero.GetAssignedRoom().data.upgradeLevel].requirement];
						// Heal per second is (base + values[0] × skill) × values[1] at the trait
						// level. The base comes from the heal table, indexed by the requirement of
						// the healer's room at its upgrade level. Example: base 10, v0 2, skill 5
						// and v1 0.5 give (10 + 10) × 0.5 = 10.
						healthAmount += (baseHealAmount + trait.values[0][hero.GetTraitLevels()[traitIndex] - 1] * hero.GetSkill(0)) * trait.values[1][hero.GetTraitLevels()[traitIndex] - 1];
					}
					traitIndex++;
				}
			}

			if (this.crewHero != null) {
				int traitIndex = 0;
				foreach(Trait trait in this.crewHero.Hero.GetTraits()) {
					if (trait.type == TraitType.HEALTH_PER_SECOND_ROOM && crewHero.IsCurrentlyInRoomAndCanWork()) {
						UpgradeValue.RoomUpgradeValue[] roomUpgradeValues = RoomPropertiesManager.Instance.GetRoomProperties(this.Room.data.roomType).upgradeValues;
						int baseHealAmount = GameSettingsManager.Instance.GameSettings.fightSettings.baseHealPerBridgeLevelRequirement[roomUpgradeValues[this.Room.data.upgradeLevel].requirement];
						healthAmount += (baseHealAmount + trait.values[0][this.crewHero.Hero.GetTraitLevels()[traitIndex] - 1] * this.crewHero.Hero.GetSkill(0)) * trait.values[1][this.crewHero.Hero.GetTraitLevels()[traitIndex] - 1];
						isSelf = false;
					}
					traitIndex++;
				}
			}
			// Healing starts with a very long duration of 10000 and is updated every interval.
			// When there is nothing to heal or no healer, a duration of -1 hands the effect back
			// to end it, and the reference is dropped.
			if (healthAmount > 0 && this.CurrentHp < this.MaxHp && !IsDestroyed) {
				if (currentHealEffect == null) {
					currentHealEffect = this.gameObject.AddComponent<RepairAbilityEffect> ();
					currentHealEffect.Init(this, 10000, healthAmount,  isSelf);
				} else {
					currentHealEffect.amount = healthAmount;
					currentHealEffect.SetHealType (isSelf);
				}
			} else {
				if (currentHealEffect != null) {
					currentHealEffect.duration = -1;
					currentHealEffect = null;
				}
			}
		}
	}

	/// <summary>
	/// Spends the charge according to room type and the crew hero's trait. Every branch except
	/// turret reads crewHero.Hero, so those rooms need a crew hero. An uncharged room only logs a
	/// warning.
	/// </summary>
	public void Shoot (Vector3 destination) {
		if (!this.IsCharged) {
			Debug.LogWarning("Trying to shoot from a non charged room");
			return; 
		}

		FightRoom target = null;

		// For projectile rooms, an aim point on an enemy room snaps to that room's center and sets
		// it as the target.
		if (RoomTypeExtensions.UsesProjectiles(this.Room.data.roomType)) {
			Room targetRoom = this.Room.ParentShip.otherShip.GetRoomAtPosition(destination);
			if (targetRoom != null) {
				target = targetRoom.FightRoom;
				destination = targetRoom.Center;
			}
		}

		switch (this.Room.data.roomType) {
		case RoomType.LASER: {
				TraitType traitType = crewHero.Hero.GetTraitType();

				switch (traitType) {
				case TraitType.LASERPROTON:
					// Each call passes the current charge by value, so the reset at the end of
					// Shoot does not change the overcharge that the coroutine uses.
					StartCoroutine(FireOneProjectile(destination, target, 0, 0, true, false, true, TraitType.LASERPROTON, charge));
					break;
				case TraitType.LASERGAMMARAY:
					StartCoroutine(FireOneProjectile(destination, target, 0, 0, true, false, false, TraitType.LASERGAMMARAY, charge));
					break;
				default:
					switch (traitType) {
					case TraitType.LASER:
						StartCoroutine(FireOneProjectile(destination, target, 0, 0, true, false, true, TraitType.LASER, charge));
						break;
					case TraitType.LASERDELTARAY:
						StartCoroutine(FireOneProjectile(destination, target, 0, 0, true, false, false, TraitType.LASERDELTARAY, charge));
						break;
					default:
						throw new Exception("Cannot find this traitType for the laser: " + traitType);
					}
                        break;
                    }
            }
                break;
		
		case RoomType.ROCKET:
			{
				TraitType traitType = crewHero.Hero.GetTraitType();

				switch (traitType) {
				case TraitType.ROCKETQUANTUMBARRAGE:
					break;
				case TraitType.ROCKETDISRUPTORTORPEDO:
					// The torpedo aims slightly above the point and gets no direct target. It
					// works as area damage over time using the upgrade radius.
					Vector3 torpedoOffset = new Vector3(0,0.3f,0);
					float radiusTorpedo = (float)RoomPropertiesManager.Instance.GetRoomUpgradeValues<UpgradeValue.RocketRoomUpgradeValue>(Room.data.roomType, Room.data.upgradeLevel).radius;
					StartCoroutine(FireOneProjectile(destination + torpedoOffset, null, radiusTorpedo, 0, false, true, false, TraitType.ROCKETDISRUPTORTORPEDO, charge));
					break;
				default:
					switch (traitType) {
					case TraitType.ROCKET:
						float radius = (float)RoomPropertiesManager.Instance.GetRoomUpgradeValues<UpgradeValue.RocketRoomUpgradeValue>(Room.data.roomType, Room.data.upgradeLevel).radius;
						StartCoroutine(FireOneProjectile(destination, null, radius, 0, false, false, true, TraitType.ROCKET, charge));
						break;
					case TraitType.ROCKETSTRINGBARRAGE:
						Trait specialAbilityTrait = crewHero.Hero.getSpecialAbilityTrait();

						// String barrage: the rocket count comes from values[1], the per-rocket
						// radius is the upgrade radius scaled by values[2], and the scatter comes
						// from values[3]. Each rocket picks its own target room and launches 0.1 s
						// after the one before it.
						float radiusDestination = (float)RoomPropertiesManager.Instance.GetRoomUpgradeValues<UpgradeValue.RocketRoomUpgradeValue>(this.Room.data.roomType, this.Room.data.upgradeLevel).radius * specialAbilityTrait.values[2][crewHero.Hero.GetTraitLevels()[specialAbilityTrait.GetTraitIndex()] - 1];
						float scatterRadius = specialAbilityTrait.values[3][crewHero.Hero.GetTraitLevels()[specialAbilityTrait.GetTraitIndex()] - 1];

						int numberOfRockets = (int)specialAbilityTrait.values[1][crewHero.Hero.GetTraitLevels()[specialAbilityTrait.GetTraitIndex()] - 1];

						for (int i = 0; i < numberOfRockets; i++) {
							Vector2 randomPointInsideCircle = UnityEngine.Random.insideUnitCircle * scatterRadius;
							Vector3 targetDestination = new Vector3(destination.x + randomPointInsideCircle.x, destination.y, destination.z + randomPointInsideCircle.y);
							
							Room targetRoomSB = this.Room.ParentShip.otherShip.GetRoomAtPosition(targetDestination);
							if (targetRoomSB != null) {
								target = targetRoomSB.FightRoom;
							} else {
								target = null;
							}

							StartCoroutine(FireOneProjectile(targetDestination, target, radiusDestination, 0.1f*i, false, false, true, traitType, charge));
						}
						break;
					default:
						throw new Exception("Cannot find this traitType for the rocket: " + traitType);
					} //end internal switch
					break;
				} //end external switch
			}
			break;

		case RoomType.EMP: {
				TraitType traitType = crewHero.Hero.GetTraitType();

				switch (traitType) {
				case TraitType.EMP:
					float radius = (float)RoomPropertiesManager.Instance.GetRoomUpgradeValues<UpgradeValue.EmpRoomUpgradeValue>(Room.data.roomType, Room.data.upgradeLevel).radius;
					StartCoroutine(FireOneProjectile(destination, null, radius, 0, false, false, true, TraitType.EMP, charge));
					break;

				case TraitType.EMPBLACKHOLE:
					float radiusBlackHole = (float)RoomPropertiesManager.Instance.GetRoomUpgradeValues<UpgradeValue.EmpRoomUpgradeValue>(Room.data.roomType, Room.data.upgradeLevel).radius;
					StartCoroutine(FireOneProjectile(destination, null, radiusBlackHole, 0, false, true, true, TraitType.EMPBLACKHOLE, charge));
					break;
				default:
					
					throw new Exception("Cannot find this traitType for the emp: " + traitType);
				}
			}
			break;
		case RoomType.PLASMA: {
				TraitType traitType = crewHero.Hero.GetTraitType();
				
				switch (traitType) {
				case TraitType.PLASMA:
					float radius = (float)RoomPropertiesManager.Instance.GetRoomUpgradeValues<UpgradeValue.PlasmaRoomUpgradeValue>(Room.data.roomType, Room.data.upgradeLevel).radius;
					// Fires numberOfShots shots scattered within the upgrade radius on the ground
					// plane (x/z). Shot j waits 0.1 × j seconds, so 3 shots leave at 0, 0.1 and
					// 0.2 s.
					for (int i = RoomPropertiesManager.Instance.GetRoomUpgradeValues<UpgradeValue.PlasmaRoomUpgradeValue>(Room.data.roomType, Room.data.upgradeLevel).numberOfShots, j = 0; j < i; j++) {
						Vector2 randomPointInsideCircle = UnityEngine.Random.insideUnitCircle * radius;
						Vector3 targetDestination = new Vector3(destination.x + randomPointInsideCircle.x, destination.y, destination.z + randomPointInsideCircle.y);
						
						Room targetRoom = this.Room.ParentShip.otherShip.GetRoomAtPosition(targetDestination);
						if (targetRoom != null) {
							target = targetRoom.FightRoom;
						} else {
							target = null;
						}

						StartCoroutine(FireOneProjectile(targetDestination, target, 0, 0.1f*j, true, false, true, TraitType.PLASMA, charge));
					}
					break;
				case TraitType.PLASMASUPERNOVACANNON:
				case TraitType.PLASMASHURIKEN:
					float radiusSuperNovaCannon = (float)RoomPropertiesManager.Instance.GetRoomUpgradeValues<UpgradeValue.PlasmaRoomUpgradeValue>(Room.data.roomType, Room.data.upgradeLevel).radius;
					
					Trait specialAbilityTrait1 = crewHero.Hero.getSpecialAbilityTrait();
					
					// Supernova and shuriken add values[1] shots to the base shot count.
					int bonusSustainedNumberOfShots = (int)specialAbilityTrait1.values[1][crewHero.Hero.GetTraitLevels()[specialAbilityTrait1.GetTraitIndex()] - 1];

					for (int i = RoomPropertiesManager.Instance.GetRoomUpgradeValues<UpgradeValue.PlasmaRoomUpgradeValue>(Room.data.roomType, Room.data.upgradeLevel).numberOfShots + bonusSustainedNumberOfShots, j = 0; j < i; j++) {
						Vector2 randomPointInsideCircle = UnityEngine.Random.insideUnitCircle * radiusSuperNovaCannon;
						Vector3 targetDestination = new Vector3(destination.x + randomPointInsideCircle.x, destination.y, destination.z + randomPointInsideCircle.y);
						
						Room targetRoom = this.Room.ParentShip.otherShip.GetRoomAtPosition(targetDestination);
						if (targetRoom != null) {
							target = targetRoom.FightRoom;
						} else {
							target = null;
						}

						StartCoroutine(FireOneProjectile(targetDestination, target, 0, 0.1f*j, true, false, true, traitType, charge));
					}
					break;
				case TraitType.PLASMATACHYONBEAM:
					float radiusTachyonBeam = (float)RoomPropertiesManager.Instance.GetRoomUpgradeValues<UpgradeValue.PlasmaRoomUpgradeValue>(Room.data.roomType, Room.data.upgradeLevel).radius;
					
					Trait specialAbilityTrait2 = crewHero.Hero.getSpecialAbilityTrait();

					float heroTraitValue = specialAbilityTrait2.values[2][crewHero.Hero.GetTraitLevels()[specialAbilityTrait2.GetTraitIndex()] - 1];
					// Tachyon beam widens the scatter by values[2] and adds values[1] shots.
					float scatterRadius = radiusTachyonBeam * heroTraitValue;

					int numberOfPlasmaCannonShots = (int)specialAbilityTrait2.values[1][crewHero.Hero.GetTraitLevels()[specialAbilityTrait2.GetTraitIndex()] - 1];

					for (int i = RoomPropertiesManager.Instance.GetRoomUpgradeValues<UpgradeValue.PlasmaRoomUpgradeValue>(Room.data.roomType, Room.data.upgradeLevel).numberOfShots + numberOfPlasmaCannonShots, j = 0; j < i; j++) {

						Vector2 randomPointInsideCircle = UnityEngine.Random.insideUnitCircle * scatterRadius;
						Vector3 targetDestination = new Vector3(destination.x + randomPointInsideCircle.x, destination.y, destination.z + randomPointInsideCircle.y);
						
						Room targetRoom = this.Room.ParentShip.otherShip.GetRoomAtPosition(targetDestination);
						if (targetRoom != null) {
							target = targetRoom.FightRoom;
						} else {
							target = null;
						}
						
						StartCoroutine(FireOneProjectile(targetDestination, target, 0, 0.1f*j, true, false, true, traitType, charge));
					}
					break;
				default:
					throw new Exception("Cannot find this traitType for the Plasma: " + traitType);
				}
			}
			break;
		case RoomType.SHIELD: {
				TraitType traitType = crewHero.Hero.GetTraitType ();
				switch (traitType) {
					case TraitType.SHIELD:
						// A basic shield shot falls back from a graviton shield only once that
						// shield has less than 1 hp left.
						if (Room.ParentShip.FightShip.ActiveShield.shieldType == Shield.ShieldType.GRAVITON && Room.ParentShip.FightShip.ActiveShield.CurrentShieldHps < 1) {
							Room.ParentShip.FightShip.switchShield(Shield.ShieldType.BASIC);
						}
						break;
					case TraitType.SHIELDGRAVITON:
						Room.ParentShip.FightShip.switchShield(Shield.ShieldType.GRAVITON);
						
							Trait specialAbilityTrait = crewHero.Hero.getSpecialAbilityTrait();

							//compute heal
							float cooldown = GetFinalCooldownTime ();
							UpgradeValue.RoomUpgradeValue[] roomUpgradeValues = RoomPropertiesManager.Instance.GetRoomProperties(this.Room.data.roomType).upgradeValues;
							int baseHealAmount = GameSettingsManager.Instance.GameSettings.fightSettings.baseHealPerBridgeLevelRequirement[roomUpgradeValues[this.Room.data.upgradeLevel].requirement];
							// Heal rate is (base + values[1] × skill) × values[2]. Every room that
							// is not destroyed gets a repair effect lasting one final cooldown.
							float healRate = (baseHealAmount + specialAbilityTrait.values[1][crewHero.Hero.GetTraitLevels()[specialAbilityTrait.GetTraitIndex()] - 1] * crewHero.Hero.GetSkill(0)) * specialAbilityTrait.values[2][crewHero.Hero.GetTraitLevels()[specialAbilityTrait.GetTraitIndex()] - 1];
							
							//add healing to rooms
							foreach (Room r in Room.ParentShip.Rooms) {
								if (!r.FightRoom.IsDestroyed) {
									r.FightRoom.gameObject.AddComponent<RepairAbilityEffect>().Init(r.FightRoom, cooldown, healRate, true);
								}
							}
						break;
				default:
					throw new Exception("Cannot find this traitType for the Shield: " + traitType);
				}

				// Both shield traits end by charging the active shield with the final shield hp
				// scaled by the overcharge factor for the current charge.
				float overchargeForShield = GameSettingsManager.Instance.GameSettings.fightSettings.GetOverchargeFactorForChargeTime (Charge);
				Room.ParentShip.FightShip.ActiveShield.Charge(GetFinalShieldHp (crewHero == null ? null : crewHero.Hero) * overchargeForShield);
			}
			break;
		case RoomType.REPAIR_STATION: {
				// Repair targets a room on this ship, not the enemy ship. Nothing happens if the
				// point hits no room, but the charge is still spent.
				Room repairTargetRoom = this.Room.ParentShip.GetRoomAtPosition(destination);
				if (repairTargetRoom != null) {
					target = repairTargetRoom.FightRoom;

					UpgradeValue.RepairRoomUpgradeValue repairroomUpgradeValues = RoomPropertiesManager.Instance.GetRoomUpgradeValues<UpgradeValue.RepairRoomUpgradeValue> (Room.data.roomType, Room.data.upgradeLevel);
					float repairDurationFinal = (float)repairroomUpgradeValues.repairDuration;
					float totalHealthReparationFinal = (float)repairroomUpgradeValues.repairAmount;

					if (crewHero != null) {
						totalHealthReparationFinal += (float)repairroomUpgradeValues.commander_damage_factor;
					}

					target.gameObject.AddComponent<RepairAbilityEffect> ().Init (target, repairDurationFinal, totalHealthReparationFinal, false);
				}
			}
			break;

		case RoomType.TURRET: {
				// Turrets always shoot with a charge time of 1, so they get the overcharge factor
				// for a plain full charge.
				StartCoroutine (FireOneProjectile (destination, target, 0, 0, false, false, true, TraitType.TURRET, 1));
				int numberOfTurrets = 0;
				List<FightRoom> turretList = new List<FightRoom> ();
				foreach (Room room in Room.ParentShip.Rooms) {
					if (room.data.roomType.GetCategory () == RoomCategory.TURRET && !room.FightRoom.IsDestroyed) {
						numberOfTurrets++;
						turretList.Add (room.FightRoom);
					}
				}
				// Staggers the other living turrets so they do not fire together. With 3 alive,
				// counting this one, the other two get 1/3 and 2/3 charge.
				int position = 1;
				foreach (FightRoom fightroom in turretList) {
					if (fightroom != this) {
						fightroom.Charge = (float)(position) / (float)(numberOfTurrets);
						position++;
					}
				}
			}
			break;

		default:
			throw new TitanException ("Undefined behaviour for ability " + this.Room.data.roomType, TitanErrorCode.UNKNOWN);
		}
		CombatLog.Instance.Log (CombatLog.EventType.SHOOT, Room.ParentShip.isPlayer, this.Room.data.roomId + " fires dmg:" + this.damage + ", dest:" + destination + ", tgt:" + (target != null ? target.Room.data.roomId : "X"));
		// The charge is spent, the lights go off and the fight controller is told a room shot.
		// This happens even when a branch launched nothing.
		charge = 0;
		SetLights (false);
		FightController.Instance.StartFight("RoomShot");
		FightUi.Instance.reviveStartTime = 0;
	}

	/// <summary>
	/// Sums the base crit chance with crew and leader crit traits, then multiplies by the module
	/// crit bonus. The passed crewHero must be non-null, since its traits are read. Example: (0.05
	/// + 0.1 + 0.05) × 1.5 = 0.3.
	/// </summary>
	public double GetCritChance (CrewHero crewHero) {

		double commanderTraitBonusTypeAll = 0;
		double skillBonus = 0;
		
		List<Hero> heroes = Room.ParentShip.GetActiveHeroes();
		foreach(Hero heroIndividual in heroes) {
			int traitIndex = 0;
			foreach(Trait trait in heroIndividual.GetTraits()) {
				if (crewHero != null && crewHero.IsCurrentlyInRoomAndCanWork() && trait.type == TraitType.LEADER_CRIT_CHANCE_ALL) {
					commanderTraitBonusTypeAll += trait.values[0][heroIndividual.GetTraitLevels()[traitIndex] - 1];
				}
				traitIndex++;
			}
		}
		int crewTraitIndex = 0;
		foreach(Trait trait in crewHero.Hero.GetTraits()) {
			if (trait.type == TraitType.BONUS_CRIT_CHANCE) {
				skillBonus += trait.values[0][crewHero.Hero.GetTraitLevels()[crewTraitIndex] - 1];
			}
			crewTraitIndex++;
		}

		return (GameSettingsManager.Instance.GetCritChance() + skillBonus + commanderTraitBonusTypeAll) * Room.ModuleBonuses.critChance;
	}

	/// <summary>
	/// Adds crew crit-damage traits to the base crit factor. Gamma and delta ray lasers add their
	/// values[1] entry.
	/// </summary>
	public double GetCritDamage (CrewHero crewHero) {
		Trait[] traits = crewHero.Hero.GetTraits();
		double skillBonus = 0;
		foreach(Trait trait in traits) {
			switch (trait.type) { 
			case TraitType.BONUS_CRIT_DAMAGE:
				skillBonus += trait.values[0][crewHero.Hero.GetTraitLevels()[trait.GetTraitIndex()] - 1];
				break;
			case TraitType.LASERGAMMARAY:
			case TraitType.LASERDELTARAY:
				skillBonus += trait.values[1][crewHero.Hero.GetTraitLevels()[trait.GetTraitIndex()] - 1];
				break;
			}
		}
		return GameSettingsManager.Instance.GetCritDamageFactor ()	+ skillBonus;
	}

	/// <summary>
	/// Launches one shot after waitTime, which is how volleys are staggered. A projectile is only
	/// made for rooms with a crew hero or for turrets.
	/// </summary>
	private IEnumerator FireOneProjectile(Vector3 destination, FightRoom target, float radius, float waitTime, bool collideWithShield, bool isDamageOverTime, bool resetGameObjectOnHit, TraitType effectType, float chargeTime) {
		yield return new WaitForSeconds(waitTime);
		float overchargeFactor = GameSettingsManager.Instance.GameSettings.fightSettings.GetOverchargeFactorForChargeTime (chargeTime);
		bool isTurret = Room.data.roomType.GetCategory () == RoomCategory.TURRET;
		if (crewHero != null || isTurret) {
			Projectile projectile = Room.ParentShip.FightShip.GetProjectile (Room.data.roomType, isTurret ? TraitType.TURRET : crewHero.Hero.GetTraitType());
			projectile.transform.parent = this.transform;
			// The projectile is kept inactive while it is moved to the weapon source and reset,
			// then activated.
			projectile.gameObject.SetActive (false);
			projectile.transform.position = Room.ParentShip.FightShip.GetWeaponSource (Room.data.roomType, RoomTypeExtensions.GetCategory (Room.data.roomType) == RoomCategory.TURRET ? TraitType.TURRET : crewHero.Hero.GetTraitType());

			projectile.transform.rotation = Quaternion.identity;
			projectile.gameObject.SetActive (true);
			if (effectType == TraitType.ROCKETDISRUPTORTORPEDO) {
				projectile.maxHeight = 12f;
				projectile.speed = 20f;
			} else if (effectType == TraitType.LASERGAMMARAY || effectType == TraitType.LASERDELTARAY){
				projectile.speed = 60f;
			} else if (effectType == TraitType.LASERPROTON) {
				projectile.speed = 30f;
			} 
			int sendDamage = damage;
			float empDurationFactor = 1f;
			// EMP turns overcharge into a longer effect instead of more damage. Other rooms scale
			// damage: 100 × 1.5 gives 150.
			if (Room.data.roomType == RoomType.EMP) {
				empDurationFactor = overchargeFactor;
			} else {
				sendDamage = (int)((float)sendDamage * overchargeFactor);
			}
			bool isCriticalHit = false;
			if (crewHero != null) {
				double critChance = GetCritChance(crewHero);
				// The roll passes when Random.value is at or below the chance, so a chance of 1 or
				// more always crits. A 150 hit with factor 2 becomes 300, truncated to an int.
				if (UnityEngine.Random.value <=  critChance) {
					isCriticalHit = true;
					sendDamage = (int)(sendDamage * GetCritDamage (crewHero));
				}
			}

			projectile.Init (sendDamage, this, destination, target, radius, isCriticalHit, collideWithShield, isDamageOverTime, resetGameObjectOnHit, effectType, crewHero, empDurationFactor, overchargeFactor);
		}
		if (crewHero != null || RoomTypeExtensions.GetCategory(Room.data.roomType) == RoomCategory.TURRET) {
			Room.ParentShip.FightShip.ShootEffect (Room.data.roomType, destination, RoomTypeExtensions.GetCategory (Room.data.roomType) == RoomCategory.TURRET ? TraitType.TURRET : crewHero.Hero.GetTraitType());
		}
	}

	internal void OnEnable() {
		// An ability room still being built, and not destroyed, refreshes its model when enabled.
		if (Room.data.roomType.IsAbility() && !this.Room.data.buildFinished && !this.Room.data.destroyed) {
			this.Room.UpdateModel();
		}
	}

	/// <summary>
	/// Leaving the fight restores the room to full saved health, clears projectiles left as
	/// children, stops the repair particles and turns the lights off. All of this is skipped while
	/// the application quits or reloads.
	/// </summary>
	internal void OnDisable() {
		if (SceneController.ApplicationQuittingOrReloading) {
			return;
		}

		healthBarGo.SetActive (false);
		charge = 0;
		Room.data.destroyed = false;
		Room.data.health = 100;
		status.currentHp = status.maxHp;
		Room.UpdateModel ();
		foreach (Projectile projectile in GetComponentsInChildren<Projectile>(true)) {
			Destroy (projectile.gameObject);
		}
		RepairAbilityEffect repairEffect = GetComponent<RepairAbilityEffect> ();
		if (repairEffect != null && repairEffect.GetComponent<ParticleSystem> () != null) {
			repairEffect.GetComponent<ParticleSystem> ().Stop ();//dirty, because can be in object pool
		}
		SetLights (false);
		if (Room.data.roomType.IsAbility () && !this.Room.data.buildFinished && !this.Room.data.destroyed) {
			//If it is building, it should be covered in debris
			this.Room.UpdateModel();
		}
	}

	internal void Update() {
		// The TimedScript update runs first, before the turret-only logic below.
		base.Update();

		// Only turrets go past this point, and only while a fight is running, not over, not
		// animating and resumed after any revive.
		if (this.Room.data.roomType != RoomType.TURRET || FightController.Instance == null || !FightController.Instance.FightStarted || FightController.Instance.Gameover||FightController.currentlyAnimating || !FightController.Instance.FightStartedAfterRevive) {
			return;
		}

		AddCharge (Time.deltaTime);

		if (charge > 1) {
			Room target = null;
			// Targeting priority : crewed ability room with the lowest hp ratio > bridge
			foreach (Room r in this.Room.ParentShip.otherShip.Rooms) {
				// Targets the enemy's crewed, living ability room with the lowest hp ratio, so
				// 20/100 beats 30/60. The enemy bridge is the fallback.
				if (r.data.roomType.IsAbility() && !r.FightRoom.IsDestroyed && r.FightRoom.crewHero != null) {
					if (target == null || r.FightRoom.CurrentHp / r.FightRoom.MaxHp < target.FightRoom.CurrentHp / target.FightRoom.MaxHp) {
						target = r;
					}
				}
			}
			if (target == null) {
				target = Room.ParentShip.otherShip.Bridge;
			}
			this.Shoot(target.Center);
		}
	}

	public void AddCharge(float time) {
		// CanWork already includes the disabled check, so a room that cannot work gains no charge.
		if (!CanWork || IsDisabled) {
			return;
		}
		// Charge rises by the elapsed time over the final cooldown: 0.5 s of a 4 s cooldown adds
		// 0.125. The lights stay on only while charge is above 1.
		charge += (time / GetFinalCooldownTime ());
		charge = Math.Min(charge, GameSettingsManager.Instance.GameSettings.fightSettings.GetMaxOverchargeTime());
		SetLights (charge > 1);
	}

	/// <summary>
	/// Raw charge time × module cooldown factor × (1 − leader reduction − crew reduction). Example:
	/// 10 × 1 × (1 − 0.1 − 0.15) = 7.5 s. Without a crew hero there is no reduction, and the
	/// reductions must sum below 1 for the result to stay positive.
	/// </summary>
	public float GetFinalCooldownTime () {
		float commanderTraitBonusTypeAll = 0;
		float skillBonus = 0;
		if (crewHero != null) {
			List<Hero> heroes = Room.ParentShip.GetActiveHeroes ();
			foreach (Hero heroIndividual in heroes) {
				int traitIndex = 0;
				foreach (Trait trait in heroIndividual.GetTraits()) {
					if (crewHero.IsCurrentlyInRoomAndCanWork() && trait.type == TraitType.LEADER_COOLDOWN_REDUCTION_ALL) {
						commanderTraitBonusTypeAll += trait.values[0][heroIndividual.GetTraitLevels()[traitIndex] - 1];
					}
					traitIndex++;
				}
			}
			int crewTraitIndex = 0;
			foreach (Trait trait in crewHero.Hero.GetTraits()) {
				if (trait.type == TraitType.BONUS_COOLDOWN_REDUCTION) {
					skillBonus += trait.values[0][crewHero.Hero.GetTraitLevels()[crewTraitIndex] - 1];
				}
				crewTraitIndex++;
			}
		}
		return ChargeTime * Room.ModuleBonuses.cooldown * (1 - commanderTraitBonusTypeAll - skillBonus);
	}

	public void FullCharge() {
		// Sets exactly 1, which also drops any overcharge.
		charge = 1;
		SetLights (true);
	}

	/// <summary>
	/// Estimated seconds until the room can act. It returns float.MaxValue without a crew hero or
	/// once destroyed. Example: charge 0.25 with an 8 s cooldown gives 6 s, plus any remaining
	/// disable time and the hero's travel time to the room.
	/// </summary>
	public float FullyChargedIn () {
		if (crewHero == null || this.IsDestroyed) {
			return float.MaxValue;
		}
		float fullyChargedIn = charge < 1 ? (1 - charge) * GetFinalCooldownTime() : 0;
		if (DisabledUntil > Time.time) {
			fullyChargedIn += DisabledUntil - Time.time;
		}
		if (!crewHero.IsCurrentlyInRoomAndCanWork()) {
			fullyChargedIn += crewHero.GetTimeUntilArrivedAtTarget();
		}
		return fullyChargedIn;
	}

	/// <summary>
	/// The override holds until the next UpdateExternalInfluence recaches damage.
	/// </summary>
	public void TutoSetDamage(int damageIn) {
		this.damage = damageIn;
	}

	/// <summary>
	/// Sets both values, so the room starts this max at full health.
	/// </summary>
	public void TutoSetMaxHp(int maxHp) {
		this.status.maxHp = maxHp;
		this.status.currentHp = maxHp;
	}

	private void SetLights(bool on) {
		if (lights == null) {
			return;
		}
		lights.SetActive(on);
	}

    public override void TriggerAtInterval() {
		// The total is read before healing is refreshed. When it rounds to 0 it is not cleared, so
		// 0.3 and then 0.3 more builds to 0.6 and shows as 1.
		int healingToShow = Mathf.RoundToInt(this.cumulatedHeal);
		CheckForHealerAndApplyHealing();

		if (healingToShow <= 0) {
			return;
		}

		CommonUi.Instance.MakeFloatingText(Room.Center, healingToShow.ToString(), floatingTextHealColor, floatingTextSpeed, floatingTextFontSize);
		cumulatedHeal = 0;
    }
}
