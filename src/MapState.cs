using System;
using System.Collections.Generic;

/// <summary>
/// The player's starmap: the discovered locations by region, and the expedition states.
/// </summary>
[Serializable]
public class MapState
{
    public Dictionary<string, List<DiscoveredLocationData>> discoveredRegions;
    /// <summary>
    /// Expedition id to state. PlayerDataManager.ExpeditionState is this dictionary.
    /// </summary>
    public Dictionary<string, ExpeditionState> multiExpeditionState;
    public ExpeditionState eventState;
}
