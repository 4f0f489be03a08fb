using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;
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

    /// <summary>
    /// The regions with their locations, in map order; filled by Load.
    /// </summary>
    public List<StarmapRegionData> Regions { get; private set; }

    /// <summary>
    /// True once Load has read the map.
    /// </summary>
    public bool Loaded { get; private set; }

    // The region that holds each location, by location id; filled by Load.
    private readonly Dictionary<string, RegionData> regionOfLocation = new Dictionary<string, RegionData>();

    private void Awake()
    {
        Instance = this;
    }

    /// <summary>
    /// Loads the star map from the server. A failed load shows a message and throws, which ends
    /// the caller's coroutine.
    /// </summary>
    public IEnumerator Load()
    {
        TitanWWW request = new TitanWWW(Properties.instance.urls.client.fight.getStarmap);
        yield return CommunicationUtils.Instance.WaitForRequest(request);
        if (!request.answer.isSuccess)
        {
            MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_Fail_Load_Starmap"));
            throw new TitanException("Failed to load the star map", request.answer.statusCode);
        }

        StarmapData map = JsonConvert.DeserializeObject<StarmapData>(request.answer.text, CommunicationUtils.converters);
        eventLocationID = map.eventLocationID;
        leagueFakeLocationID = map.leagueFakeLocationID;
        Regions = map.regions ?? new List<StarmapRegionData>();
        regionOfLocation.Clear();
        foreach (StarmapRegionData region in Regions)
        {
            foreach (StarmapLocationData location in region.locations)
            {
                regionOfLocation[location.locationId] = region;
            }
        }
        Loaded = true;
    }

    public RegionData GetParentRegionOfLocation(string locationId)
    {
        return regionOfLocation[locationId];
    }

    /// <summary>
    /// The player's state of the location (its encounter), or null while its region is not
    /// discovered.
    /// </summary>
    public DiscoveredLocationData GetDiscoveredLocation(string locationId)
    {
        RegionData region;
        MapState mapState = PlayerDataManager.Instance.MapState;
        List<DiscoveredLocationData> locations;
        if (!regionOfLocation.TryGetValue(locationId, out region) || mapState == null || mapState.discoveredRegions == null
            || !mapState.discoveredRegions.TryGetValue(region.regionId, out locations))
        {
            return null;
        }
        return locations.Find(location => location.locationId == locationId);
    }

    private class StarmapData
    {
        public string eventLocationID;
        public string leagueFakeLocationID;
        public List<StarmapRegionData> regions;
    }
}

/// <summary>
/// A region of the star map with the locations in it.
/// </summary>
public class StarmapRegionData : RegionData
{
    public List<StarmapLocationData> locations = new List<StarmapLocationData>();
}
