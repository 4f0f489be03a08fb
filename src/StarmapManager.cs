using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Holds the star map: its regions and locations, and the ids of the special locations.
/// </summary>
public class StarmapManager : MonoBehaviour
{
    public static StarmapManager Instance { get; private set; }

    /// <summary>
    /// The location of the running event; null when there is none.
    /// </summary>
    public string eventLocationID;

    /// <summary>
    /// The location id that league fights and scouts carry.
    /// </summary>
    public string leagueFakeLocationID;

    // The region that holds each location, by location id; filled by Load.
    private readonly Dictionary<string, RegionData> regionOfLocation = new Dictionary<string, RegionData>();

    private void Awake()
    {
        Instance = this;
    }

    /// <summary>
    /// Loads the star map from the server.
    /// </summary>
    public IEnumerator Load()
    {
        throw new NotImplementedException();
    }

    public RegionData GetParentRegionOfLocation(string locationId)
    {
        return regionOfLocation[locationId];
    }
}
