/// <summary>
/// Every kind of room a ship can hold. RoomTypeExtensions.GetCategory lists each one, and the
/// names are the keys of the room properties and of the localization ("RoomName_" + camel case).
/// </summary>
public enum RoomType
{
    BRIDGE,
    LASER,
    ROCKET,
    EMP,
    PLASMA,
    SHIELD,
    REPAIR_STATION,
    TURRET,
    ARMORY,
    RADAR,
    TECH_LAB,
    ALLIANCE_CENTER,
    URANIUM_REACTOR,
    URANIUM_STORAGE,
    TITANIUM_FOUNDRY,
    TITANIUM_STORAGE,
    TRADE_CENTER,
    VAULT,
    MODULE_CHANCE_ENFORCER,
    MODULE_DAMAGE_AMPLIFIER,
    MODULE_DEFENCE_REINFORCER,
    MODULE_RESOURCE_MULTIPLIER,
    MODULE_SHIELD_EXTENDER,
    MODULE_TIME_ACCELERATOR
}
