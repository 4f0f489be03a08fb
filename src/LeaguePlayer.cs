/*
 * One serializable league entry: player id, honor, encounter and alliance.
 */
using System;

[Serializable]
public class LeaguePlayer
{
    public string playerId;
    public int honorPoints;
    public int honorBadge;
    public EncounterData encounterData;
    public AllianceData alliance;
}
