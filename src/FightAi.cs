/*
 * Drives an enemy ship in a fight. At each timer interval it fires the first charged ability room,
 * and the difficulty level decides where it aims. Easy hits any undestroyed room, medium a random
 * ability room, and hard the crewed ability room with the least hp. Nightmare scores the other
 * ship's rooms from spare-room, walking, durability and power factors taken from nightmare
 * settings, then picks the best single room or the best cluster. Scoring refreshes three caches
 * before computing each room's score, and the cluster search then reads those scores. SetAiLevel
 * sets both the level and a factor that shortens the interval and narrows aim spread.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using UnityEngine;

public class FightAi : TimedScript
{
    /// <summary>
    /// A value type, so assignments copy it. Code that accumulates into FactorValue changes only
    /// its own local copy.
    /// </summary>
    private struct RoomWithPriorityValue
    {
        public readonly Room Room;
        public float FactorValue;

        public RoomWithPriorityValue(Room roomIn, float factorValueIn)
        {
            Room = roomIn;
            FactorValue = factorValueIn;
        }
    }

    public enum AiDifficultyLevel
    {
        EASY,
        MEDIUM,
        HARD,
        NIGHTMARE
    }

    public AiDifficultyLevel aiLevel = AiDifficultyLevel.EASY;

    /// <summary>
    /// Expected to lie between 0 and 1. At 1, aim spread disappears and the interval is shortest.
    /// </summary>
    private float aiDifficultyFactor;

    private FightShip fightShip;

    public FightShip FightShip
    {
        get
        {
            // Cached on first use. GetMostDamagedRoom reads the field directly, so it depends on
            // this getter having run first, which TriggerAtInterval does.
            return fightShip ?? (fightShip = GetComponent<FightShip>());
        }
    }

    /// <summary>
    /// Keyed by room type. Entries are added or overwritten only when an unassigned-room count
    /// passes a settings threshold.
    /// </summary>
    private Dictionary<RoomType, float> leastSpareRoomsFactorCache;
    /// <summary>
    /// Keyed by roomId and rebuilt on every scoring pass. Holds each crewed enemy room's walk
    /// distance scaled to 0..1.
    /// </summary>
    private Dictionary<string, float> longestWalkFactorCache;
    /// <summary>
    /// Keyed by roomId. Holds each crewed enemy room's raw power, which is later divided by
    /// highestPowerFactor.
    /// </summary>
    private Dictionary<string, float> powerFactorCache;
    /// <summary>
    /// The nightmare score per enemy room. It is rebuilt by CalculatePriorityRoomValues and read by
    /// target selection.
    /// </summary>
    private Dictionary<string, RoomWithPriorityValue> roomPriorityFactors;

    /// <summary>
    /// Static, so one setting applies to every FightAi. It switches nightmare aim between the
    /// single best room and the best cluster.
    /// </summary>
    public static bool singleTargeting;
    private float highestRoomHp;
    private float highestPowerFactor;

    /// <summary>
    /// Only one ability fires per tick: the first charged ability room in ship order. A later
    /// charged room waits for a following tick.
    /// </summary>
    public override void TriggerAtInterval()
    {
        // Starts util we found ability which has charged and start a fight for it.
        foreach (var room in FightShip.Ship.Rooms)
        {
            if (room.FightRoom.IsCharged && room.data.roomType.IsAbility())
            {
                UseAbility(room.FightRoom);
                break;
            }
        }
    }

    /// <summary>
    /// Finds the largest MaxHp among undestroyed enemy ability rooms whose type matches some active
    /// hero's room type. The inner break stops at the first hero that matches.
    /// </summary>
    private void CalculateHighestHp()
    {
        highestRoomHp = 0;
        foreach (var room in FightShip.Ship.otherShip.Rooms)
        {
            if (room.data.roomType.IsAbility() && !room.FightRoom.IsDestroyed)
            {
                foreach (var hero in FightShip.Ship.otherShip.GetActiveHeroes())
                {
                    if (room.data.roomType == hero.GetRoomType() && room.FightRoom.MaxHp > highestRoomHp) // because of hero types!
                    {
                        highestRoomHp = room.FightRoom.MaxHp;
                        break;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Ability rooms that are undestroyed and whose crew hero is present and able to work right
    /// now.
    /// </summary>
    private List<Room> GetAssignedAbilityRoomListFromShip(Ship ship)
    {
        return ship.Rooms.Where(room => room.data.roomType.IsAbility()).Where(
            room => room.FightRoom.crewHero != null && !room.FightRoom.IsDestroyed && room.FightRoom.crewHero.IsCurrentlyInRoomAndCanWork()).ToList();
    }

    /// <summary>
    /// Counts, for each room type that an active enemy hero uses, the undestroyed ability rooms of
    /// that type with no crew. Each count is then mapped to a factor through the settings list.
    /// </summary>
    private void CalculateUnassignedRoomsCache()
    {
        if (leastSpareRoomsFactorCache == null)
        {
            leastSpareRoomsFactorCache = new Dictionary<RoomType, float>();
        }
        var roomTypes = new Dictionary<RoomType, int>();
        foreach (var hero in FightShip.Ship.otherShip.GetActiveHeroes())
        {
            if (!roomTypes.ContainsKey(hero.GetRoomType()))
            {
                roomTypes.Add(hero.GetRoomType(), 0);
            }
        }

        foreach (var room in FightShip.Ship.otherShip.Rooms)
        {
            if (room.data.roomType.IsAbility() && room.FightRoom.crewHero == null && !room.FightRoom.IsDestroyed && roomTypes.ContainsKey(room.data.roomType))
            {
                roomTypes[room.data.roomType]++;
            }
        }
        foreach (var roomType in roomTypes)
        {
            // Every threshold the count exceeds overwrites the value, so the last matching entry
            // in the list wins. With entries {0, 0.5} and {2, 1}, a count of 3 ends at 1 and a
            // count of 1 ends at 0.5.
            foreach (var noOfRoomsToFactor in GameSettingsManager.Instance.GameSettings.nightmareAiSettings.leastSpareNoOfRoomsToFactor)
            {
                if (roomType.Value > noOfRoomsToFactor.noOfRooms)
                {
                    if (!leastSpareRoomsFactorCache.ContainsKey(roomType.Key))
                    {
                        leastSpareRoomsFactorCache.Add(roomType.Key, noOfRoomsToFactor.roomFactor);
                    }
                    else
                    {
                        leastSpareRoomsFactorCache[roomType.Key] = noOfRoomsToFactor.roomFactor;
                    }
                }
            }
        }
    }

    private void CalculateWalkingDistanceCache()
    {
        if (longestWalkFactorCache == null)
        {
            longestWalkFactorCache = new Dictionary<string, float>();
        }
        if (longestWalkFactorCache.Count > 0)
        {
            longestWalkFactorCache.Clear();
        }
        var assignedAbilityRoomList = GetAssignedAbilityRoomListFromShip(FightShip.Ship.otherShip);
        foreach (var room in assignedAbilityRoomList)
        {
            var closestDistance = CalculateClosestRoomPathLength(room.FightRoom.crewHero);
            var maxDistance = GameSettingsManager.Instance.GameSettings.nightmareAiSettings.longestWalkDistanceToCheck;
            // The distance to the closest room is scaled to the configured maximum and capped at
            // 1. With a maximum of 10, a distance of 4 gives 0.4 and a distance of 15 gives 1.
            var longestWalkFactor = 1.0f/maxDistance*closestDistance;
            if (closestDistance > maxDistance)
            {
                longestWalkFactor = 1f;
            }
            longestWalkFactorCache.Add(room.data.roomId, longestWalkFactor);
        }
    }

    /// <summary>
    /// Gives a negative number, so rooms that are tougher or healthier score lower. With hp 50
    /// against a highest of 200 the ratio is 0.25, and one self-heal trait worth 0.5 makes the
    /// result -0.75.
    /// </summary>
    private float CalculateDurabilityOfRoomFactor(Room room)
    {
        // The highest hp is computed only while it is still below 1. After the first successful
        // pass it stays fixed for later calls.
        if (Math.Abs(highestRoomHp) < 1f)
        {
            CalculateHighestHp();
        }

        var currentHpRatio = room.FightRoom.CurrentHp/highestRoomHp;

        var toughRoomFactor = 0f;
        if (room.FightRoom.crewHero != null)
        {
            foreach (var trait in room.FightRoom.crewHero.Hero.GetTraits())
            {
                if (trait.type == TraitType.HEALTH_PER_SECOND_ROOM)
                {
                    toughRoomFactor += GameSettingsManager.Instance.GameSettings.nightmareAiSettings.selfHealDurabilityFactor;
                }
            }
        }

        return (currentHpRatio + toughRoomFactor)*-1f;
    }

    /// <summary>
    /// Power for each crewed enemy ability room is skill 0 times (sum of trait levels, raised to a
    /// settings power) times a toughness multiplier. Skill 10 with levels summing to 4 and a power
    /// of 0.5 gives 10 × 2 × 1 = 20. The largest power is tracked for scaling.
    /// </summary>
    private void CalculatePowerCache()
    {
        if (powerFactorCache == null)
        {
            powerFactorCache = new Dictionary<string, float>();
        }
        float traitLevelSum = 0;
        highestPowerFactor = 0;
        var assignedAbilityRoomList = GetAssignedAbilityRoomListFromShip(FightShip.Ship.otherShip);
        if (powerFactorCache.Count > 0)
        {
            powerFactorCache.Clear();
        }
        foreach (var room in assignedAbilityRoomList)
        {
            var toughRoomFactor = 1f;
            traitLevelSum = 0;
            foreach (var trait in room.FightRoom.crewHero.Hero.GetTraits())
            {
                // Traits about room health and EMP avoidance add nothing to the level sum.
                if (trait.type != TraitType.HEALTH_PER_SECOND_ROOM && trait.type != TraitType.BONUS_ROOM_HEALTH
                    && trait.type != TraitType.CHANCE_TO_AVOID_EMP)
                {
                    // The level is looked up by the trait's own index, not by its position in the
                    // trait list.
                    traitLevelSum += room.FightRoom.crewHero.Hero.GetTraitLevels()[trait.GetTraitIndex()];
                }
                else if (trait.type == TraitType.LEADER_HEALTH_PERSECOND_ALL_ROOMS)
                {
                    toughRoomFactor += 4f;
                }
            }
            var powerFactor = (room.FightRoom.crewHero.Hero.GetSkill(0) * (float)Math.Pow(traitLevelSum, GameSettingsManager.Instance.GameSettings.nightmareAiSettings.traitCountPowerOfFactor)) * toughRoomFactor;
            powerFactorCache.Add(room.data.roomId, powerFactor);
            if (powerFactor > highestPowerFactor)
            {
                highestPowerFactor = powerFactor;
            }
        }
    }

    /// <summary>
    /// Averages the radius across this ship's crewed, undestroyed EMP, rocket and plasma rooms,
    /// using each room's upgrade level. Other ability types neither add to the sum nor to the
    /// count.
    /// </summary>
    private float GetAverageRadiusOfWeapons()
    {
        var averageRadius = 0f;
        var controlledWeaponRooms = 0;
        foreach (var room in FightShip.Ship.Rooms)
        {
            if (room.data.roomType.IsAbility() && room.FightRoom.crewHero != null && !room.FightRoom.IsDestroyed)
            {
                if (room.data.roomType == RoomType.EMP)
                {
                    averageRadius +=
                           (float)RoomPropertiesManager.Instance.GetRoomUpgradeValues<UpgradeValue.EmpRoomUpgradeValue>(
                               room.data.roomType, room.data.upgradeLevel).radius;
                    controlledWeaponRooms++;
                }
                else if (room.data.roomType == RoomType.ROCKET)
                {
                    averageRadius +=
                        (float)RoomPropertiesManager.Instance.GetRoomUpgradeValues<UpgradeValue.RocketRoomUpgradeValue>(
                            room.data.roomType, room.data.upgradeLevel).radius;
                    controlledWeaponRooms++;
                }
                else if (room.data.roomType == RoomType.PLASMA)
                {
                    averageRadius +=
                        (float)RoomPropertiesManager.Instance.GetRoomUpgradeValues<UpgradeValue.PlasmaRoomUpgradeValue>(
                            room.data.roomType, room.data.upgradeLevel).radius;
                    controlledWeaponRooms++;
                }
            }
        }
        // With no qualifying weapon the count is 0. Returning early avoids dividing by it.
        if (averageRadius == 0f)
        {
            return 0f;
        }
        return averageRadius/controlledWeaponRooms;
    }

    /// <summary>
    /// Nightmare scoring pass. The three caches must be refreshed first because
    /// CalculateFinalFactorValueForRoom reads all of them. Only undestroyed enemy ability rooms
    /// whose type matches an active enemy hero's room type get a score.
    /// </summary>
    public void CalculatePriorityRoomValues()
    {
        if (roomPriorityFactors == null)
        {
            roomPriorityFactors = new Dictionary<string, RoomWithPriorityValue>();
        }
        if (roomPriorityFactors.Count > 0)
        {
            roomPriorityFactors.Clear();
        }
        CalculateUnassignedRoomsCache();
        CalculateWalkingDistanceCache();
        CalculatePowerCache();
        var roomTypes = new Dictionary<RoomType, int>();
        foreach (var hero in FightShip.Ship.otherShip.GetActiveHeroes())
        {
            if (!roomTypes.ContainsKey(hero.GetRoomType()))
            {
                roomTypes.Add(hero.GetRoomType(), 0);
            }
        }

        var roomsList = new List<Room>();
        foreach (var room in FightShip.Ship.otherShip.Rooms)
        {
            if (roomTypes.ContainsKey(room.data.roomType) && room.data.roomType.IsAbility() && !room.FightRoom.IsDestroyed)
            {
                roomsList.Add(room);
            }
        }

        foreach (var room in roomsList)
        {
            // Add throws if two rooms share a roomId.
            roomPriorityFactors.Add(room.data.roomId, new RoomWithPriorityValue(room, CalculateFinalFactorValueForRoom(room)));
        }
    }

    private int CalculateClosestRoomPathLength(CrewHero crewHero)
    {
        return FightShip.Ship.otherShip.FightShip.CrewManager.GetDistanceAwayFromClosestRoom(crewHero);
    }

    /// <summary>
    /// Combines four factors into one score, each weighted by adjustable settings: EMP rooms use
    /// their own weights and every other type uses the defaults. A factor that is missing from its
    /// cache counts as 0.
    /// </summary>
    private float CalculateFinalFactorValueForRoom(Room room)
    {
        float leastSpareRoomsAdjustableFactor, longestWalkAdjustableFactor, durabilityAdjustableFactor, powerAdjustableFactor;
        if (room.data.roomType == RoomType.EMP)
        {
            leastSpareRoomsAdjustableFactor =
                GameSettingsManager.Instance.GameSettings.nightmareAiSettings.adjustableFactorsEmp.leastSpareRoomsAdjustableFactor;
            longestWalkAdjustableFactor =
                GameSettingsManager.Instance.GameSettings.nightmareAiSettings.adjustableFactorsEmp.longestWalkAdjustableFactor;
            durabilityAdjustableFactor =
                GameSettingsManager.Instance.GameSettings.nightmareAiSettings.adjustableFactorsEmp.durabilityAdjustableFactor;
            powerAdjustableFactor =
                GameSettingsManager.Instance.GameSettings.nightmareAiSettings.adjustableFactorsEmp.powerAdjustableFactor;
        }
        else
        {
            leastSpareRoomsAdjustableFactor =
                GameSettingsManager.Instance.GameSettings.nightmareAiSettings.adjustableFactorsDefault.
                    leastSpareRoomsAdjustableFactor;
            longestWalkAdjustableFactor =
                GameSettingsManager.Instance.GameSettings.nightmareAiSettings.adjustableFactorsDefault.
                    longestWalkAdjustableFactor;
            durabilityAdjustableFactor =
                GameSettingsManager.Instance.GameSettings.nightmareAiSettings.adjustableFactorsDefault.
                    durabilityAdjustableFactor;
            powerAdjustableFactor =
                GameSettingsManager.Instance.GameSettings.nightmareAiSettings.adjustableFactorsDefault.
                    powerAdjustableFactor;
        }
        float leastSpareRoomsFactorValue = 0;
        if (leastSpareRoomsFactorCache.ContainsKey(room.data.roomType))
        {
            leastSpareRoomsFactorValue = leastSpareRoomsFactorCache[room.data.roomType];
        }
        float longestWalkFactorValue = 0;
        if (longestWalkFactorCache.ContainsKey(room.data.roomId))
        {
            longestWalkFactorValue = longestWalkFactorCache[room.data.roomId];
        }
        float durabilityFactorValue = CalculateDurabilityOfRoomFactor(room);
        float powerFactorValue = 0;
        if (powerFactorCache.ContainsKey(room.data.roomId) && highestPowerFactor > 0)
        {
            // Scaled so the strongest room gives 1; with no power anywhere it stays 0.
            powerFactorValue = powerFactorCache[room.data.roomId]/highestPowerFactor;
        }

        // Squaring with the sign kept stresses large values while keeping direction. A durability
        // of -0.5 becomes -0.25 before the weight is applied, and 0.4 becomes 0.16.
        leastSpareRoomsFactorValue = leastSpareRoomsFactorValue*leastSpareRoomsFactorValue*Math.Sign(leastSpareRoomsFactorValue) * leastSpareRoomsAdjustableFactor;
        longestWalkFactorValue = longestWalkFactorValue * longestWalkFactorValue * Math.Sign(longestWalkFactorValue) * longestWalkAdjustableFactor;
        durabilityFactorValue = durabilityFactorValue * durabilityFactorValue * Math.Sign(durabilityFactorValue) * durabilityAdjustableFactor;
        powerFactorValue = powerFactorValue * powerFactorValue * Math.Sign(powerFactorValue) * powerAdjustableFactor;

        return leastSpareRoomsFactorValue + longestWalkFactorValue + durabilityFactorValue + powerFactorValue;
    }

    private List<Room> GetRoomsTouchedByAoe(Vector3 destination, float radius)
    {
        return FightShip.Ship.otherShip.GetRoomsTouchedByAOE(destination, radius);
    }

    /// <summary>
    /// Gets the room which is the centre of the biggest cluster of decently important rooms... or in fact priority rooms.
    /// </summary>
    /// <returns></returns>
    private Room GetTargetClusterFromRoom()
    {
        // Starting at int.MinValue lets any candidate win, even one with a negative total. With no
        // crewed enemy rooms the method returns null.
        var bestRoom = new RoomWithPriorityValue(null, int.MinValue);
        var roomsList = GetAssignedAbilityRoomListFromShip(FightShip.Ship.otherShip);
        // Each crewed enemy ability room is tried as a blast centre. Its total is the sum of the
        // scores of all rooms inside the average weapon radius around it.
        foreach (Room room in roomsList)
        {
            var roomFactorValue = new RoomWithPriorityValue(room, 0);
            var averageRadius = GetAverageRadiusOfWeapons();
            var roomsTouchedByAoE = GetRoomsTouchedByAoe(room.Center, averageRadius);
            if (averageRadius <= 0f)
            {
                // With no radius the centre room is added directly, so it still counts its own
                // score.
                roomsTouchedByAoE.Add(room); // add itself anyway
            }
            foreach (var touchedRoom in roomsTouchedByAoE)
            {
                // Rooms without a score, such as destroyed rooms or types no hero uses, add
                // nothing.
                if (roomPriorityFactors.ContainsKey(touchedRoom.data.roomId))
                {
                    roomFactorValue.FactorValue += roomPriorityFactors[touchedRoom.data.roomId].FactorValue;
                }
            }
            if (roomFactorValue.FactorValue > bestRoom.FactorValue)
            {
                bestRoom = new RoomWithPriorityValue(roomFactorValue.Room, roomFactorValue.FactorValue);
            }
        }
        return bestRoom.Room;
    }

    /// <summary>
    /// Sums a damage estimate over the ship's crewed attack rooms, skipping shield and repair
    /// rooms. The number of shots comes from the hero's trait type, and special abilities read
    /// values[1] at their trait level minus 1.
    /// </summary>
    private float GetDamagePerSecForShip(Ship ship)
    {
        var assignedAbilityRoomList = GetAssignedAbilityRoomListFromShip(ship);

        float damagePerSecForShip = 0;
        foreach (var room in assignedAbilityRoomList)
        {
            var crewHero = room.FightRoom.crewHero;
            if (room.data.roomType != RoomType.SHIELD && room.data.roomType != RoomType.REPAIR_STATION)
            {
                var traitType = crewHero.Hero.GetTraitType();
                var specialAbilityTrait = crewHero.Hero.getSpecialAbilityTrait();
                int numberOfShots;

                switch (traitType)
                {
                    case TraitType.PLASMA:
                        numberOfShots = RoomPropertiesManager.Instance.GetRoomUpgradeValues<UpgradeValue.PlasmaRoomUpgradeValue>(room.data.roomType, room.data.upgradeLevel).numberOfShots;
                        break;
                    case TraitType.PLASMASUPERNOVACANNON:
                    case TraitType.PLASMATACHYONBEAM:
                    case TraitType.PLASMASHURIKEN:
                        var additionalShot = (int)specialAbilityTrait.values[1][crewHero.Hero.GetTraitLevels()[specialAbilityTrait.GetTraitIndex()] - 1];
                        numberOfShots = RoomPropertiesManager.Instance.GetRoomUpgradeValues<UpgradeValue.PlasmaRoomUpgradeValue>(room.data.roomType, room.data.upgradeLevel).numberOfShots + additionalShot;
                        break;
                    case TraitType.ROCKETQUANTUMBARRAGE:
                    case TraitType.ROCKETSTRINGBARRAGE:
                        numberOfShots = (int)specialAbilityTrait.values[1][crewHero.Hero.GetTraitLevels()[specialAbilityTrait.GetTraitIndex()] - 1];
                        break;
                    default:
                        numberOfShots = 1;
                        break; 
                }
                // The crit term gives expected damage per shot: a crit chance of 0.2 with crit
                // damage 2 multiplies by 1.2. Each room's product with its cooldown time is
                // truncated to an int before it is added.
                damagePerSecForShip += (int)(numberOfShots * room.FightRoom.GetFinalDamage(crewHero.Hero) * (room.FightRoom.GetCritChance(crewHero) * (room.FightRoom.GetCritDamage(crewHero) - 1d) + 1d) / 1d * room.FightRoom.GetFinalCooldownTime());
            }
        }
        return damagePerSecForShip;
    }

    /// <summary>
    /// Totals the leader heal trait for active heroes whose assigned room has a crew hero able to
    /// work. Each value is a fraction, taken at the trait level minus 1, of that room's MaxHp.
    /// </summary>
    private float GetHealingPerSecForShip(Ship ship)
    {
        var activeHeroes = ship.GetActiveHeroes();
        float healingPerSecForShip = 0;
        foreach (var hero in activeHeroes)
        {
            if (hero.GetAssignedRoom() == null || hero.GetAssignedRoom().FightRoom.crewHero == null || !hero.GetAssignedRoom().FightRoom.crewHero.IsCurrentlyInRoomAndCanWork())
            {
                continue;
            }
            var traits = hero.GetTraits();
            // Counts position in the trait list so the matching entry of GetTraitLevels is used.
            var traitIndex = 0;
            foreach (var trait in traits)
            {
                if (trait.type == TraitType.LEADER_HEALTH_PERSECOND_ALL_ROOMS)
                {
                    healingPerSecForShip += trait.values[0][hero.GetTraitLevels()[traitIndex] - 1] * hero.GetAssignedRoom().FightRoom.MaxHp;
                }
                traitIndex++;
            }
        }
        return healingPerSecForShip;
    }

    /// <summary>
    /// Crewed, working rooms use max hp with the hero's bonuses, and all others use the base value.
    /// Destroyed and non-ability rooms are left out.
    /// </summary>
    private float GetShipsAbilityRoomsHealth(Ship ship)
    {
        var shipsAbilityRoomsHealth = 0f;
        foreach (var room in ship.Rooms)
        {
            if (!room.data.roomType.IsAbility() || room.FightRoom.IsDestroyed)
            {
                continue;
            }
            if (room.FightRoom.crewHero != null && room.FightRoom.crewHero.IsCurrentlyInRoomAndCanWork())
            {
                shipsAbilityRoomsHealth += room.FightRoom.GetFinalMaxHp(room.FightRoom.crewHero.Hero);
            }
            else
            {
                shipsAbilityRoomsHealth += room.FightRoom.GetFinalMaxHp(null);
            }
        }
        return shipsAbilityRoomsHealth;
    }

    private bool SwitchToBridge()
    {
        var otherShip = FightShip.Ship.otherShip;
        var myShip = FightShip.Ship;
        var otherShipDamagePerSec = GetDamagePerSecForShip(otherShip);
        var otherShipBridgeHp = otherShip.Bridge.FightRoom.CurrentHp;
        var myShipDamagePerSec = GetDamagePerSecForShip(myShip);
        var myShipAbilityRoomsHealth = GetShipsAbilityRoomsHealth(myShip);

        if (((otherShipBridgeHp / (myShipDamagePerSec - GetHealingPerSecForShip(otherShip))) * 2) < (myShipAbilityRoomsHealth / (otherShipDamagePerSec - GetHealingPerSecForShip(myShip))))
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Chooses a room to attack out of the available ones.
    /// </summary>
    /// <returns>A room to be attacked.</returns>
    /// <param name="fightRoom">Owner of the FightAI</param>
    private Room GetTargetRoom(FightRoom fightRoom)
    {
        Room room = null;
        if (aiLevel == AiDifficultyLevel.NIGHTMARE)
        {
            // The scores follow the fight: hp, crew and destroyed rooms change between shots.
            CalculatePriorityRoomValues();
            // Single targeting starts from 0, so only a positive score can be chosen. If every
            // score is 0 or below, room stays null and the bridge is used further down.
            if (singleTargeting)
            {
                var bestRoom = new RoomWithPriorityValue(null, 0f);
                foreach (var roomFactor in roomPriorityFactors)
                {
                    if (roomFactor.Value.FactorValue > bestRoom.FactorValue)
                    {
                        bestRoom = roomFactor.Value;
                    }
                }
                room = bestRoom.Room;
            }
            else
            {
                room = GetTargetClusterFromRoom();
            }
        }
        // Hard aims at the crewed ability room with least hp. If there is none, the medium branch
        // below supplies a random ability room.
        if (aiLevel == AiDifficultyLevel.HARD)
        {
            room = GetActiveAbilityRoomWithLowestHp(fightRoom.Room.ParentShip.otherShip.Rooms);
        }

        if (aiLevel == AiDifficultyLevel.MEDIUM || (aiLevel == AiDifficultyLevel.HARD && room == null))
        {
            room = GetRandomUndestroyedAbilityRoom(fightRoom.Room.ParentShip.otherShip.Rooms);
        }

        // Every level above easy falls back to the enemy bridge. Easy instead picks any
        // undestroyed room and throws if none is left.
        if (room == null)
        {
            if (aiLevel != AiDifficultyLevel.EASY)
            {
                room = fightRoom.Room.ParentShip.otherShip.Bridge;
            }
            else
            {
                room = GetRandomUndestroyedRoom(fightRoom.Room.ParentShip.otherShip.Rooms);
            }
        }
        return room;
    }

    /// <summary>
    /// Performs the actioning by AI user firing at chosen target
    /// </summary>
    /// <param name="fightRoom">The room which is used for performing the action</param>
    private void UseAbility(FightRoom fightRoom)
    {
        // Returns with a warning rather than firing an ability that is not charged.
        if (!fightRoom.IsCharged)
        {
            Debug.LogWarning("AI tried to use uncharged ability " + fightRoom, null);
            return;
        }

        // Add an offset to difficulty so player can always win to even nightmare make it very hard.
        Vector3 diffOffset = new Vector3(
            UnityEngine.Random.Range(-5*(1 - aiDifficultyFactor), 5*(1 - aiDifficultyFactor)),
            0,
            UnityEngine.Random.Range(-5*(1 - aiDifficultyFactor), 5*(1 - aiDifficultyFactor))
            );

        // Attack rooms aim at a target room's centre plus the spread. Shields fire at the origin.
        // Repair stations aim at this ship's most damaged room, which must be an ability room
        // except on easy. Any other type throws.
        switch (fightRoom.Room.data.roomType)
        {
            case RoomType.LASER:
            case RoomType.ROCKET:
            case RoomType.EMP:
            case RoomType.PLASMA:
                var room = GetTargetRoom(fightRoom);
                fightRoom.Shoot(room.Center + diffOffset);
                break;
            case RoomType.SHIELD:
                // Any target position would do here; the shield is fired without a target.
                fightRoom.Shoot(Vector3.zero);
                break;
            case RoomType.REPAIR_STATION:
                var targetRoom = GetMostDamagedRoom(aiLevel != AiDifficultyLevel.EASY);
                if (targetRoom != null)
                {
                    fightRoom.Shoot(targetRoom.Room.Center + diffOffset);
                }

                break;
            default:
                throw new TitanException("No AI behaviour defined for " + fightRoom.Room.data.roomType, TitanErrorCode.UNKNOWN);
        }
    }

    /// <summary>
    /// Searches this ship's own rooms. Rooms that are destroyed, at 99% hp or more, or not an
    /// ability when that is required are skipped. The lowest hp ratio wins, and the bridge is the
    /// fallback when nothing qualifies.
    /// </summary>
    private FightRoom GetMostDamagedRoom(bool needsToBeAbility)
    {
        var rooms = fightShip.Ship.Rooms;

        var percentageHp = 1.0f;
        FightRoom bestRoom = null;
        for (var i = 0; i < rooms.Length; i++)
        {
            var fightRoom = rooms[i].FightRoom;
            if (fightRoom.IsDestroyed || fightRoom.CurrentHp >= fightRoom.MaxHp*0.99f || (needsToBeAbility && !fightRoom.Room.data.roomType.IsAbility()))
            {
                continue;
            }
            var tmpPercentage = fightRoom.CurrentHp/fightRoom.MaxHp;
            if (tmpPercentage < percentageHp)
            {
                percentageHp = tmpPercentage;
                bestRoom = fightRoom;
            }
        }

        if (bestRoom == null)
        {
            bestRoom = fightShip.Ship.Bridge.FightRoom;
        }

        return bestRoom;
    }

    private static Room GetRandomUndestroyedRoom(IList<Room> rooms)
    {
        List<Room> notDestroyedRooms = new List<Room>();

        for (var i = 0; i < rooms.Count; i++)
        {
            if (!rooms[i].FightRoom.IsDestroyed)
            {
                notDestroyedRooms.Add(rooms[i]);
            }
        }

        if (notDestroyedRooms.Count == 0)
        {
            throw new TitanException("Can't find not destroyed room", TitanErrorCode.UNKNOWN);
        }

        return notDestroyedRooms.RandomElement();
    }

    /// <summary>
    /// Unlike GetRandomUndestroyedRoom, this has no empty check of its own, so what happens on an
    /// empty list is left to RandomElement.
    /// </summary>
    private static Room GetRandomUndestroyedAbilityRoom(IList<Room> rooms)
    {
        var notDestroyedRooms = new List<Room>();

        for (var i = 0; i < rooms.Count; i++)
        {
            if (!rooms[i].FightRoom.IsDestroyed && rooms[i].data.roomType.IsAbility())
            {
                notDestroyedRooms.Add(rooms[i]);
            }
        }

        return notDestroyedRooms.RandomElement();
    }

    private static Room GetActiveAbilityRoomWithLowestHp(IList<Room> rooms)
    {
        Room bestRoom = null;
        var minHp = float.MaxValue;
        foreach (var room in rooms)
        {
            // The first eligible room is always taken. After that only strictly lower hp replaces
            // it, so on a tie the earlier room stays.
            if (room.FightRoom.IsDestroyed || !room.data.roomType.IsAbility() || room.FightRoom.crewHero == null || (room.FightRoom.CurrentHp >= minHp && bestRoom != null))
            {
                continue;
            }
            bestRoom = room;
            minHp = bestRoom.FightRoom.CurrentHp;
        }
        return bestRoom;
    }


    public void SetAiLevel(AiDifficultyLevel level, float difficultyFactor)
    {
        aiLevel = level;
        aiDifficultyFactor = difficultyFactor;
        // Higher difficulty shortens the interval: a factor of 0 gives 1.6, 0.3 gives 1.0 and 1
        // gives 0.3.
        interval = (2.6f/(aiDifficultyFactor + 1)) - 1;
    }
}
