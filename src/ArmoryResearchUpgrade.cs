using System;
using System.Collections.Generic;

/// <summary>
/// One level of an armory research.
/// </summary>
[Serializable]
public class ArmoryResearchUpgrade
{
    public int coinCost;
    /// <summary>
    /// Seconds.
    /// </summary>
    public int buildTime;
    public int requiredArmoryLevel;
    /// <summary>
    /// Factors by name, e.g. "bridge_hp_factor".
    /// </summary>
    public Dictionary<string, float> values;
}
