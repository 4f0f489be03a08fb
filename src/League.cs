/*
 * Serializable league state: level, joined flag, end date, previous league results, and its
 * players.
 */
using System;

[Serializable]
public class League
{
    public int level;
    public bool joined;
    public DateTime endDate;
    public int previousLeagueRank;
    public int previousLeagueLevel;
    public bool previousLeagueHighScore;
    public LeaguePlayer topPlayer;
    public LeaguePlayer[] players;
}
