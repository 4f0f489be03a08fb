/*
 * Data shapes for room properties. AllRoomProperties maps a room type name to a RoomProperties
 * holding a size and one RoomUpgradeValue per level. Each level holds shared stats plus loose
 * roomSpecificValues, and subclasses add typed fields. Load swaps every deserialized base level
 * for the subclass matching its room type.
 */
namespace UpgradeValue {
  public class BridgeUpgradeValue : RoomUpgradeValue {
    public System.Collections.Generic.Dictionary<string, int> availableRooms;

    /// <summary>
    /// Looks up by the enum's name; a type absent from availableRooms gives 0.
    /// </summary>
    public int GetAvailableRoom(RoomType type) {
      string room = type.ToString();
      return !availableRooms.ContainsKey(room) ? 0 : availableRooms[room];
    }
  }
  /// <summary>
  /// This and the other field-less subclasses differ from RoomUpgradeValue only in type, which is
  /// what the as cast in GetRoomUpgradeValues checks.
  /// </summary>
  public class TitaniumFoundryRoomUpgradeValue : RoomUpgradeValue {
  }

  public class UraniumReactorRoomUpgradeValue : RoomUpgradeValue {
  }

  public class TradeCenterRoomUpgradeValue : RoomUpgradeValue {
  }

  public class TitaniumStorageRoomUpgradeValue : RoomUpgradeValue {
  }

  public class UraniumStorageRoomUpgradeValue : RoomUpgradeValue {
  }

  public class VaultRoomUpgradeValue : RoomUpgradeValue {
  }

  public class TechLabRoomUpgradeValue : RoomUpgradeValue {
    public int module1maxHp;
    public int module2maxHp;
    public int module3maxHp;
  }

  public class RadarRoomUpgradeValue : RoomUpgradeValue {
    public int explorationCost;
  }

  public class ShieldRoomUpgradeValue : RoomUpgradeValue {
    public int charge;
    public double commander_charge_factor;
  }

  public class LaserRoomUpgradeValue : RoomUpgradeValue {
    public int damage;
    public double commander_damage_factor;
  }

  public class RocketRoomUpgradeValue : RoomUpgradeValue {
    public int damage;
    public double radius;
    public double commander_damage_factor;
  }

  public class EmpRoomUpgradeValue : RoomUpgradeValue {
    public double damage;
    public double duration;
    public double radius;
    public double commander_damage_factor;
  }

  public class PlasmaRoomUpgradeValue : RoomUpgradeValue {
    public int damage;
    public int numberOfShots;
    public double radius;
    public double commander_damage_factor;
  }

  public class TurretRoomUpgradeValue : RoomUpgradeValue {
    public int damage;
  }

  public class RepairRoomUpgradeValue : RoomUpgradeValue {
    public double repairAmount;
    public double repairDuration;
    public double commander_damage_factor;
  }

  public class ArmoryRoomUpgradeValue : RoomUpgradeValue {
  }

  public class AllianceCenterRoomUpgradeValue : RoomUpgradeValue {
    public int donationAmountCoins;
    public int donationAmountGems;
    public int donationAmountPurchase;
    public string donationTitanId;
  }

  public class ModuleRoomUpgradeValue : RoomUpgradeValue {
    public double minEffectRange;
    public double maxEffectRange;
  }

  [System.Serializable]
  public class RoomUpgradeValue {
    public int capacity;
    public CurrencyBag cost;
    public int maxHp;
    public float power;
    public int requirement;
    /// <summary>
    /// After Load, integers here are int, BRIDGE's nested objects are Dictionary&lt;string,
    /// int&gt;, and other values stay as Json.NET produced them.
    /// </summary>
    public System.Collections.Generic.Dictionary<string, object> roomSpecificValues;
    public float speed;
    public int upgradeTime;
    public int xpReward;
  }

  [System.Serializable]
  public class RoomProperties {
    public IntVector2 roomSize;
    /// <summary>
    /// One entry per upgrade level, indexed directly by the level passed to GetRoomUpgradeValues.
    /// </summary>
    public RoomUpgradeValue[] upgradeValues;
  }

  [System.Serializable]
  public class AllRoomProperties {
    /// <summary>
    /// Keyed by RoomType name; a type with no entry makes GetRoomProperties throw.
    /// </summary>
    public System.Collections.Generic.Dictionary<string, RoomProperties> properties;
  }
}
