using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The fight side of a ship, beside Ship on the same object: its crew, shield, weapons and AI.
/// Ship.SetupForScene enables it in FIGHT only.
/// </summary>
public class FightShip : MonoBehaviour
{
    private Ship ship;
    private FightAi fightAi;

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

    public void Init()
    {
        throw new NotImplementedException();
    }

    public void PositionShipForBattle()
    {
        throw new NotImplementedException();
    }

    public void SetChargeTime()
    {
        throw new NotImplementedException();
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
