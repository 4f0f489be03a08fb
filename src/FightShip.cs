using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// The fight side of a ship, beside Ship on the same object: its crew, shield, weapons and AI.
/// Ship.SetupForScene enables it in FIGHT only.
/// </summary>
public class FightShip : MonoBehaviour
{
    private Ship ship;
    private FightAi fightAi;
    private GameObject crewContainer;

    /// <summary>
    /// Units between the two ships' rooms in a fight.
    /// </summary>
    private const float BattleGap = 6f;

    private const string ShieldPrefabPath = "Prefabs/Shield";

    public Ship Ship
    {
        get { return ship ?? (ship = GetComponent<Ship>()); }
    }

    /// <summary>
    /// One cannon per room type, filled by Ship.SetupCanons. A type may have none.
    /// </summary>
    public Dictionary<RoomType, CanonController> Canons { get; set; }

    public CrewHero[] Crew { get; private set; }

    public CrewManager CrewManager { get; private set; }

    public CrewPathfinder CrewPathfinder { get; private set; }

    public FightAi FightAi
    {
        get { return fightAi ?? (fightAi = GetComponent<FightAi>()); }
    }

    public Shield ActiveShield { get; private set; }

    /// <summary>
    /// Set by FightRoom when a room is destroyed: no ability room with crew is left.
    /// </summary>
    public bool AllUseableAbilitiesDestroyed { get; set; }

    /// <summary>
    /// The shield's charge in whole percent; 0 without an active shield.
    /// </summary>
    public int ShieldPercent
    {
        get
        {
            if (ActiveShield == null || !ActiveShield.gameObject.activeSelf)
            {
                return 0;
            }
            return Mathf.RoundToInt(ActiveShield.CurrentRatio * 100);
        }
    }

    /// <summary>
    /// Readies the ship for a fight: the shield first (a room's crew reads its capacity), then the
    /// crew, one hero per active hero with a room, walking from their room's centre. A second call
    /// replaces the crew and shield of the first.
    /// </summary>
    public void Init()
    {
        Clear();
        AllUseableAbilitiesDestroyed = false;

        GameObject shieldObject = Instantiate(ResourceLoader.Instance.Load<GameObject>(ShieldPrefabPath));
        shieldObject.name = "Shield";
        shieldObject.transform.SetParent(transform, true);
        ActiveShield = shieldObject.GetComponent<Shield>();
        ActiveShield.Init(Ship, Shield.ShieldType.BASIC);

        Ship.AssignHeroesToRooms();
        CrewPathfinder = new CrewPathfinder(Ship);
        crewContainer = new GameObject("Crew Container Fight Scene");
        crewContainer.transform.SetParent(transform, false);
        CrewManager = crewContainer.AddComponent<CrewManager>();
        CrewManager.Init(Ship);
        CrewPathfinder.MustUpdate();
        AddCrew();

        FightAi ai = FightAi;
        if (ai != null && !Ship.isPlayer)
        {
            ShipData data = Ship.ShipController.ShipData;
            ai.SetAiLevel(data.aiDifficultyLevel, data.aiDifficultyFactor);
            // The AI acts once the battle has started.
            ai.enabled = false;
        }
    }

    /// <summary>
    /// The crew again after the active heroes changed before the battle: the heroes are assigned
    /// to rooms anew, each assigned hero gets its crew member and the cannons load the new heroes' effects.
    /// </summary>
    public void ReassignCrew()
    {
        DestroyCrew();
        Ship.AssignHeroesToRooms();
        AddCrew();
        foreach (CanonController canon in Canons.Values)
        {
            canon.InitialiseEffectsForCurrentHeroes();
        }
    }

    private void AddCrew()
    {
        List<CrewHero> crew = new List<CrewHero>();
        foreach (Hero hero in Ship.GetActiveHeroes())
        {
            if (hero == null || hero.GetAssignedRoom() == null)
            {
                continue;
            }
            CrewHero crewHero = Instantiate(Properties.instance.crewHero);
            crewHero.transform.SetParent(crewContainer.transform, true);
            crewHero.Init(Ship, CrewPathfinder, hero);
            crewHero.enabled = true;
            crew.Add(crewHero);
        }
        Crew = crew.ToArray();
    }

    /// <summary>
    /// The enemy's ship stands at the origin, where the tutorial's first fight flies it in; the
    /// player's stands on its left, its rooms BattleGap units short of the enemy's rooms.
    /// </summary>
    public void PositionShipForBattle()
    {
        float x = 0;
        if (Ship.isPlayer && Ship.otherShip != null)
        {
            Ship enemy = Ship.otherShip;
            x = enemy.Rooms.Min(room => RoomLeft(enemy, room)) - BattleGap - Ship.Rooms.Max(room => RoomLeft(Ship, room) + room.data.roomType.Size().x);
        }
        transform.position = new Vector3(x, 0, 0);
        foreach (Room room in Ship.Rooms)
        {
            room.UpdateFloaterPosition();
        }
    }

    /// <summary>
    /// The left edge of a room, in units from its ship's position.
    /// </summary>
    private static float RoomLeft(Ship ship, Room room)
    {
        return ship.GetWorldPosition(new IntVector2(room.data.gridX, room.data.gridY)).x - ship.transform.position.x;
    }

    /// <summary>
    /// Every room starts charging from nothing.
    /// </summary>
    public void SetChargeTime()
    {
        foreach (Room room in Ship.Rooms)
        {
            room.FightRoom.Charge = 0;
        }
    }

    /// <summary>
    /// The shield after a revive: back on, with the capacity of the rooms now intact.
    /// </summary>
    public void ReviveShield()
    {
        if (ActiveShield == null)
        {
            return;
        }
        ActiveShield.gameObject.SetActive(true);
        ActiveShield.UpdateMaxShieldHps();
    }

    private void OnDisable()
    {
        Clear();
    }

    /// <summary>
    /// Removes the crew and the shield of the last fight. The crew stand in their rooms, outside
    /// their container.
    /// </summary>
    private void Clear()
    {
        if (crewContainer != null)
        {
            foreach (Room room in Ship.Rooms)
            {
                room.FightRoom.crewHero = null;
            }
            DestroyCrew();
            Destroy(crewContainer);
            crewContainer = null;
        }
        if (ActiveShield != null)
        {
            Destroy(ActiveShield.gameObject);
            ActiveShield = null;
        }
        Crew = new CrewHero[0];
    }

    private void DestroyCrew()
    {
        foreach (CrewHero crewHero in Crew)
        {
            if (crewHero != null)
            {
                Destroy(crewHero.gameObject);
            }
        }
    }

    public void switchShield(Shield.ShieldType shieldType)
    {
        ActiveShield.setCurrentPropertyBlock(shieldType);
    }

    /// <summary>
    /// A pooled projectile of the trait, from the room type's cannon.
    /// </summary>
    public Projectile GetProjectile(RoomType roomType, TraitType traitType)
    {
        return Canons[roomType].GetProjectile(traitType);
    }

    /// <summary>
    /// Where the next shot of the room type leaves the ship. Call it before ShootEffect, which
    /// moves the cannon on to its next muzzle.
    /// </summary>
    public Vector3 GetWeaponSource(RoomType roomType, TraitType traitType)
    {
        return Canons[roomType].GetWeaponSource(traitType);
    }

    /// <summary>
    /// Aims and fires the room type's cannon; a type without a cannon shows nothing.
    /// </summary>
    public void ShootEffect(RoomType roomType, Vector3 destination, TraitType traitType)
    {
        CanonController canon;
        if (Canons != null && Canons.TryGetValue(roomType, out canon))
        {
            canon.Shoot(destination, traitType);
        }
    }
}
