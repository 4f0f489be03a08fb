using System;

/// <summary>
/// A location of the star map as the map data describes it.
/// </summary>
[Serializable]
public class StarmapLocationData
{
    public string locationId;

    public StarmapLocationType locationType;
}
