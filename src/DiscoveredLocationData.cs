using System;
using System.Linq;

[Serializable]
public class DiscoveredLocationData
{
    public string locationId;
    public EncounterData encounter;

    /// <summary>
    /// True for the location of an expedition (GameSettings.expeditions).
    /// </summary>
    public bool IsExpedition()
    {
        return GameSettingsManager.Instance.GameSettings.expeditions.Values.Any(expedition => expedition.locationId == locationId);
    }
}
