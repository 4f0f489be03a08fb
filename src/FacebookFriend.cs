using System;

/// <summary>
/// One row of the friends ranking: a Facebook friend who plays, or the player.
/// </summary>
public class FacebookFriend
{
    public string friendName;
    public string facebookId;
    public string pictureUrl;
    public string name;
    public string shipID;
    public int xp;
    public int score;
    public int power;
    public AllianceData allianceData;
    /// <summary>
    /// Minutes this friend can take off the player's current upgrade.
    /// </summary>
    public double buildTimeReduction;
    public DateTime buildTimeReductionAvailableAt;

    public FacebookFriend(string friendName, string facebookId, string pictureUrl)
    {
        this.friendName = friendName;
        this.facebookId = facebookId;
        this.pictureUrl = pictureUrl;
    }

    public override string ToString()
    {
        return "FacebookFriend " + friendName + " (" + facebookId + ")";
    }
}
