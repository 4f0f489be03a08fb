using System.Collections.Generic;
using ExtensionMethods;
using UnityEngine;

/// <summary>
/// A pooled shot from a cannon's effect prefab. The firing room parents it and sets speed and
/// arc height before Init. It flies to its destination; a shot that the shield stops meets the
/// enemy shield there (HitShield), and what gets through hits the target room, or every room in
/// the radius when there is no single target: damage, EMP, damage over time.
/// </summary>
public class Projectile : MonoBehaviour
{
    public float speed = 30f;

    /// <summary>
    /// Highest point of the flight above the straight line; 0 flies straight.
    /// </summary>
    public float maxHeight;

    /// <summary>
    /// Seconds a damage-over-time area lasts, and between its ticks.
    /// </summary>
    public float damageOverTimeDuration = 5f;
    public int damageOverTimeInterval = 1;

    /// <summary>
    /// The room that fired this shot.
    /// </summary>
    public FightRoom Owner { get; private set; }

    private float damage;
    private Vector3 start;
    private Vector3 destination;
    private FightRoom target;
    private float radius;
    private bool isCriticalHit;
    private bool collideWithShield;
    private bool isDamageOverTime;
    private bool resetGameObjectOnHit;
    private TraitType effectType;
    private float empDurationFactor;
    private float overchargeFactor;
    private float progress;
    private float flightTime;
    private bool flying;

    public void Init(int sendDamage, FightRoom owner, Vector3 destination, FightRoom target, float radius, bool isCriticalHit, bool collideWithShield, bool isDamageOverTime, bool resetGameObjectOnHit, TraitType effectType, CrewHero crewHero, float empDurationFactor, float overchargeFactor)
    {
        damage = sendDamage;
        Owner = owner;
        this.destination = destination;
        this.target = target;
        this.radius = radius;
        this.isCriticalHit = isCriticalHit;
        this.collideWithShield = collideWithShield;
        this.isDamageOverTime = isDamageOverTime;
        this.resetGameObjectOnHit = resetGameObjectOnHit;
        this.effectType = effectType;
        this.empDurationFactor = empDurationFactor;
        this.overchargeFactor = overchargeFactor;
        start = transform.position;
        progress = 0;
        flightTime = Mathf.Max(Vector3.Distance(start, destination) / Mathf.Max(speed, 0.01f), Time.deltaTime);
        flying = true;
    }

    internal void Update()
    {
        if (!flying)
        {
            return;
        }
        if (FightController.Instance == null || FightController.Instance.Gameover)
        {
            flying = false;
            return;
        }
        progress = Mathf.Min(1f, progress + Time.deltaTime / flightTime);
        transform.position = Vector3.Lerp(start, destination, progress) + Vector3.up * (maxHeight * 4f * progress * (1f - progress));
        if (progress < 1f)
        {
            return;
        }

        flying = false;
        Shield shield = OtherShip.FightShip.ActiveShield;
        if (collideWithShield && shield != null && shield.gameObject.activeInHierarchy && shield.CurrentShieldHps >= 1f)
        {
            HitShield(shield);
        }
        else
        {
            Hit();
        }
    }

    /// <summary>
    /// The shield takes the shot; what it cannot absorb goes on to the target.
    /// </summary>
    public void HitShield(Shield shield)
    {
        flying = false;
        float overflow = shield.TakeDamage(damage);
        PlayImpact(transform.position);
        CombatLog.Instance.Log(CombatLog.EventType.DAMAGE, !Owner.Room.ParentShip.isPlayer, "shield dmg:" + (damage - overflow));
        if (overflow > 0)
        {
            damage = overflow;
            Hit();
        }
        else
        {
            End();
        }
    }

    private Ship OtherShip
    {
        get { return Owner.Room.ParentShip.otherShip; }
    }

    private void Hit()
    {
        PlayImpact(destination);
        CameraControl.Instance.PlayProjectileImpactShake(Owner.Room.data.roomType);

        List<Room> touched;
        if (target != null)
        {
            touched = new List<Room> { target.Room };
        }
        else if (radius > 0)
        {
            touched = OtherShip.GetRoomsTouchedByAOE(destination, radius);
        }
        else
        {
            touched = new List<Room>();
        }

        if (isDamageOverTime)
        {
            StayEffect stay = Owner.Room.ParentShip.FightShip.Canons[Owner.Room.data.roomType].getStay(effectType);
            // The area is sized by the firing room's radius.
            stay.Init(damageOverTimeDuration, damageOverTimeInterval, destination, OtherShip, Owner.Room);
            stay.DoDamageOverTime(touched, damage, overchargeFactor);
        }

        foreach (Room room in touched)
        {
            FightRoom fightRoom = room.FightRoom;
            if (Owner.Room.data.roomType == RoomType.EMP && !AvoidsEmp(fightRoom))
            {
                var emp = RoomPropertiesManager.Instance.GetRoomUpgradeValues<UpgradeValue.EmpRoomUpgradeValue>(RoomType.EMP, Owner.Room.data.upgradeLevel);
                float duration = (float)emp.duration * empDurationFactor;
                fightRoom.DisabledUntil = Time.time + duration;
                (fightRoom.GetComponent<EmpEffect>() ?? fightRoom.gameObject.AddComponent<EmpEffect>()).Init();
            }
            if (effectType == TraitType.ROCKETDISRUPTORTORPEDO)
            {
                (fightRoom.GetComponent<DisruptorMissileEffect>() ?? fightRoom.gameObject.AddComponent<DisruptorMissileEffect>()).Init(damageOverTimeDuration);
            }
            if (!isDamageOverTime)
            {
                fightRoom.Damage(damage, true, isCriticalHit, true, overchargeFactor);
            }
        }
        End();
    }

    /// <summary>
    /// A crew hero with the trait may shrug an EMP off.
    /// </summary>
    private static bool AvoidsEmp(FightRoom room)
    {
        if (room.crewHero == null)
        {
            return false;
        }
        Hero hero = room.crewHero.Hero;
        foreach (Trait trait in hero.GetTraits())
        {
            if (trait.type == TraitType.CHANCE_TO_AVOID_EMP)
            {
                return Random.value < trait.values[0][hero.GetTraitLevels()[trait.GetTraitIndex()] - 1];
            }
        }
        return false;
    }

    private void PlayImpact(Vector3 position)
    {
        CanonController canon;
        Dictionary<RoomType, CanonController> canons = Owner.Room.ParentShip.FightShip.Canons;
        if (canons != null && canons.TryGetValue(Owner.Room.data.roomType, out canon))
        {
            Impact impact = canon.GetImpact(effectType);
            if (impact != null)
            {
                impact.transform.position = position;
                impact.Play(true);
            }
        }
    }

    private void End()
    {
        if (resetGameObjectOnHit)
        {
            ObjectPoolManager.Instance.Reset(gameObject);
        }
        else
        {
            ObjectPoolManager.Instance.ResetDelayed(gameObject, 0.5f);
        }
    }
}
