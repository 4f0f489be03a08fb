using System.Collections.Generic;
using Newtonsoft.Json;

/// <summary>
/// The rules of one ship's data: what may be built and upgraded, what the rooms add up to, and
/// the ship's identity. Ship creates it in Start and hands it the loaded ShipData.
/// </summary>
public class ShipController
{
    private ShipPropertiesManager shipProperties;
    private IRoomPropertiesManager roomProperties;

    public ShipData ShipData { get; set; }

    /// <summary>
    /// The ship data's own room list, so adding or removing here changes ShipData.rooms.
    /// </summary>
    public List<RoomData> RoomDatas
    {
        get
        {
            if (ShipData.rooms == null)
            {
                ShipData.rooms = new List<RoomData>();
            }
            return ShipData.rooms;
        }
    }

    public string ShipId
    {
        get { return ShipData.shipId; }
        set { ShipData.shipId = value; }
    }

    public string ShipName
    {
        get { return ShipData.name; }
        set { ShipData.name = value; }
    }

    public int ShipDifficulty
    {
        get { return ShipData.difficulty; }
        set { ShipData.difficulty = value; }
    }

    public ShipCategory ShipCategory
    {
        get { return ShipData.category; }
        set { ShipData.category = value; }
    }

    public ShipType ShipType
    {
        get { return ShipData.shipType; }
    }

    /// <summary>
    /// The first bridge in the room list, or null for a ship without one.
    /// </summary>
    public RoomData BridgeData
    {
        get { return RoomDatas.Find(data => data.roomType == RoomType.BRIDGE); }
    }

    public void Init(ShipPropertiesManager shipPropertiesManager, IRoomPropertiesManager roomPropertiesManager)
    {
        shipProperties = shipPropertiesManager;
        roomProperties = roomPropertiesManager;
    }

    /// <summary>
    /// Sets the hull that the bridge's level has reached.
    /// </summary>
    public void UpdateShipType()
    {
        ShipData.shipType = shipProperties.GetShipType(BridgeData.upgradeLevel);
    }

    /// <summary>
    /// Makes a new, unbuilt room of this ship and adds it to the room list. Modules get an empty
    /// module data that finishing the build fills.
    /// </summary>
    public RoomData NewRoomData(RoomType type)
    {
        RoomData data = new RoomData();
        data.roomType = type;
        data.shipId = ShipId;
        data.health = 100;
        // 1 is a valid door for every room size: the middle of the north wall of a 3x3 room.
        data.doorPlacement = 1;
        if (type.GetCategory() == RoomCategory.MODULE)
        {
            data.moduleData = new RoomData.ModuleData();
        }
        RoomDatas.Add(data);
        return data;
    }

    public void RemoveRoom(RoomData data)
    {
        RoomDatas.Remove(data);
    }

    /// <summary>
    /// How many more rooms of the type the bridge allows. Below 0 when more are built than the
    /// bridge allows.
    /// </summary>
    public int CountAvailable(RoomType type)
    {
        return GetAvailableRooms(BridgeData.upgradeLevel, type) - CountBuilt(type);
    }

    public bool CanBuild(RoomType type)
    {
        return CountAvailable(type) > 0;
    }

    /// <summary>
    /// The lowest bridge level above the current one that allows one more room of the type, or
    /// -1 when no level does.
    /// </summary>
    public int GetBridgeLevelForAdditionalRoom(RoomType type)
    {
        int built = CountBuilt(type);
        int levels = roomProperties.GetRoomProperties(RoomType.BRIDGE).upgradeValues.Length;
        for (int level = BridgeData.upgradeLevel + 1; level < levels; level++)
        {
            if (GetAvailableRooms(level, type) > built)
            {
                return level;
            }
        }
        return -1;
    }

    /// <summary>
    /// A level exists for the target, and its requirement is met: the bridge's by the player's
    /// level, every other room's by the bridge's level.
    /// </summary>
    public bool CanUpgrade(RoomType type, int upgradedLevel, int level)
    {
        UpgradeValue.RoomUpgradeValue[] upgradeValues = roomProperties.GetRoomProperties(type).upgradeValues;
        if (upgradedLevel <= 0 || upgradedLevel >= upgradeValues.Length)
        {
            return false;
        }

        int requirement = upgradeValues[upgradedLevel].requirement;
        if (type == RoomType.BRIDGE)
        {
            return requirement <= level;
        }
        return requirement <= BridgeData.upgradeLevel;
    }

    /// <summary>
    /// The capacity that the ship's rooms of a storage type add, each at its current level.
    /// </summary>
    public int GetShipStorageCapacity(RoomType type)
    {
        UpgradeValue.RoomUpgradeValue[] upgradeValues = roomProperties.GetRoomProperties(type).upgradeValues;
        int capacity = 0;
        foreach (RoomData data in RoomDatas)
        {
            if (data.roomType == type)
            {
                capacity += upgradeValues[data.upgradeLevel].capacity;
            }
        }
        return capacity;
    }

    /// <summary>
    /// The armory's level, 0 for a ship without one.
    /// </summary>
    public int GetArmoryUpgradeLevel()
    {
        RoomData armory = RoomDatas.Find(data => data.roomType == RoomType.ARMORY);
        return armory == null ? 0 : armory.upgradeLevel;
    }

    public string SerializeData()
    {
        return JsonConvert.SerializeObject(ShipData);
    }

    private int CountBuilt(RoomType type)
    {
        return RoomDatas.FindAll(data => data.roomType == type).Count;
    }

    private int GetAvailableRooms(int bridgeLevel, RoomType type)
    {
        var bridgeValues = roomProperties.GetRoomProperties(RoomType.BRIDGE).upgradeValues[bridgeLevel] as UpgradeValue.BridgeUpgradeValue;
        if (bridgeValues == null || bridgeValues.availableRooms == null)
        {
            return 0;
        }
        return bridgeValues.GetAvailableRoom(type);
    }
}
