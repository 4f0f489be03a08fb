/*
 * A serializable pair: a region id and its required radar level.
 */
using System;

[Serializable]
public class RegionData
{
    public string regionId;
    public int requiredRadarLevel;
}
