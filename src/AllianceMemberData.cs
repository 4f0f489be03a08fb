using System;

[Serializable]
public class AllianceMemberData
{
    public string playerId;
    public string name;
    public string shipId;
    public int level;
    public int score;
    public int power;
    public int donations;
    public bool recentlyDonated;
    /// <summary>
    /// An unset role reads as NO_ALLIANCE, the enum's first value.
    /// </summary>
    public AllianceMemberType allianceRole;
}
