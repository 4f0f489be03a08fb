using System;
using UnityEngine;

/// <summary>
/// A pooled shot from a cannon's effect prefab. The firing room parents it and sets speed and
/// arc height before Init; the enemy shield reports a hit through HitShield.
/// </summary>
public class Projectile : MonoBehaviour
{
    public float speed;

    /// <summary>
    /// Highest point of the flight above the straight line; 0 flies straight.
    /// </summary>
    public float maxHeight;

    /// <summary>
    /// The room that fired this shot.
    /// </summary>
    public FightRoom Owner { get; private set; }

    public void Init(int sendDamage, FightRoom owner, Vector3 destination, FightRoom target, float radius, bool isCriticalHit, bool collideWithShield, bool isDamageOverTime, bool resetGameObjectOnHit, TraitType effectType, CrewHero crewHero, float empDurationFactor, float overchargeFactor)
    {
        throw new NotImplementedException();
    }

    public void HitShield(Shield shield)
    {
        throw new NotImplementedException();
    }
}
