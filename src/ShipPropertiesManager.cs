using System;
using UnityEngine;

/// <summary>
/// Which hull a ship has at which bridge level. The levels are set on the component in the scene.
/// </summary>
public class ShipPropertiesManager : MonoBehaviour
{
    [Serializable]
    public class ShipTypeLevel
    {
        public ShipType shipType;
        public int minBridgeLevel;
    }

    /// <summary>
    /// A ship takes the entry with the highest minBridgeLevel its bridge has reached.
    /// </summary>
    public ShipTypeLevel[] shipTypeLevels = new ShipTypeLevel[0];

    public static ShipPropertiesManager Instance { get; private set; }

    internal void Awake()
    {
        Instance = this;
    }

    /// <summary>
    /// With no entry reached, the ship keeps the smallest hull, STAR.
    /// </summary>
    public ShipType GetShipType(int bridgeLevel)
    {
        ShipType shipType = ShipType.STAR;
        int reachedLevel = int.MinValue;
        foreach (ShipTypeLevel entry in shipTypeLevels)
        {
            if (entry.minBridgeLevel <= bridgeLevel && entry.minBridgeLevel > reachedLevel)
            {
                shipType = entry.shipType;
                reachedLevel = entry.minBridgeLevel;
            }
        }
        return shipType;
    }
}
