/// <summary>
/// What a hero trait does. The plain weapon types are the default abilities of their rooms, the
/// longer weapon names are special abilities, BONUS_ traits act on the hero's own room and
/// LEADER_ traits on the whole ship.
/// </summary>
public enum TraitType
{
    LASER,
    LASERPROTON,
    LASERGAMMARAY,
    LASERDELTARAY,
    ROCKET,
    ROCKETSTRINGBARRAGE,
    ROCKETDISRUPTORTORPEDO,
    ROCKETQUANTUMBARRAGE,
    EMP,
    EMPBLACKHOLE,
    PLASMA,
    PLASMASUPERNOVACANNON,
    PLASMASHURIKEN,
    PLASMATACHYONBEAM,
    SHIELD,
    SHIELDGRAVITON,
    TURRET,
    BONUS_DAMAGE,
    BONUS_CRIT_CHANCE,
    BONUS_CRIT_DAMAGE,
    BONUS_COOLDOWN_REDUCTION,
    BONUS_ROOM_HEALTH,
    HEALTH_PER_SECOND_ROOM,
    CHANCE_TO_AVOID_EMP,
    LEADER_DAMAGE_FOR_ALL,
    LEADER_DAMAGE_FOR_ALL_ROOMTYPE,
    LEADER_CRIT_CHANCE_ALL,
    LEADER_COOLDOWN_REDUCTION_ALL,
    LEADER_ROOM_HEALTH_ALL,
    LEADER_HEALTH_PERSECOND_ALL_ROOMS
}
