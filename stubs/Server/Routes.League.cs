// Stand-in for the game's server: the league's seasons and scores.
using System;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Server
{
    public partial class Routes
    {
        // The next season ends this long after the one before.
        private static readonly TimeSpan SeasonLength = TimeSpan.FromDays(7);

        /// <summary>
        /// The league, its season ended first where the end has passed: the player's place in the
        /// ranking becomes previousLeagueRank at the level played (previousLeagueHighScore where the
        /// league's record is the player's score of that season), the level goes up or down by the
        /// ranking's promotion and demotion zones, the scores start again from zero and the player
        /// is not joined until they join the next season (claimLeagueRewards).
        /// </summary>
        private JObject League()
        {
            JObject league = docs.Object("league");
            DateTime end = Date(league["endDate"]);
            if (end > GameServer.Clock())
            {
                return league;
            }
            JArray players = (JArray)league["players"];
            JObject self = LeagueSelf(league);
            int rank = self == null ? 0 : players.IndexOf(self) + 1;
            int level = (int)league["level"];
            JArray levels = (JArray)docs.Get("gamesettings")["leagueSettings"]["leagueLevels"];
            league["previousLeagueRank"] = rank;
            league["previousLeagueLevel"] = level;
            JObject record = league["topPlayer"] as JObject;
            league["previousLeagueHighScore"] = self != null && record != null && (string)record["playerId"] == PlayerId
                && (int)record["honorPoints"] == (int)self["honorPoints"];
            if (rank > 0 && rank <= (int)levels[level - 1]["nbPromotion"])
            {
                league["level"] = Math.Min(level + 1, levels.Count);
            }
            else if (rank > 0 && players.Count - rank < (int)levels[level - 1]["nbDemotion"])
            {
                league["level"] = Math.Max(level - 1, 1);
            }
            foreach (JObject player in players.OfType<JObject>())
            {
                player["honorPoints"] = 0;
            }
            league["joined"] = false;
            while (end <= GameServer.Clock())
            {
                end += SeasonLength;
            }
            league["endDate"] = Stamp(end);
            docs.Save("league");
            return league;
        }

        private JObject LeagueSelf(JObject league)
        {
            return ((JArray)league["players"]).OfType<JObject>().FirstOrDefault(p => (string)p["playerId"] == PlayerId);
        }

        /// <summary>
        /// Joining the next season pays the finished season's reward as the client shows it: the
        /// gems of the rank at the level played, and the record's bonus.
        /// </summary>
        private void PayLeagueReward(JObject league)
        {
            int rank = (int)league["previousLeagueRank"];
            if (rank == 0)
            {
                return;
            }
            JToken level = docs.Get("gamesettings")["leagueSettings"]["leagueLevels"][(int)league["previousLeagueLevel"] - 1];
            int gems = (int)level["rankingRewards"][rank - 1] + ((bool)league["previousLeagueHighScore"] ? (int)level["recordBreakRewards"] : 0);
            Credit(new JObject { ["gems"] = gems });
        }

        /// <summary>The league player whose ship was fought at the star map's league location (null at another location).</summary>
        private JObject LeagueOpponent(string locationId, string enemyShipId)
        {
            if (locationId == null || locationId != (string)docs.Get("starmap")["leagueFakeLocationID"])
            {
                return null;
            }
            return ((JArray)League()["players"]).OfType<JObject>().FirstOrDefault(p => (string)p["encounterData"]?["shipId"] == enemyShipId);
        }

        /// <summary>
        /// A league battle (at the star map's league location) gives its winner the honor that the
        /// client's end panel shows for it, the opponent's encounter's rankingPointsReward: the
        /// player on a victory, the opponent whose ship was fought on a defeat. The ranking is
        /// ordered by honor again, and a score above the record is the league's new record
        /// (topPlayer).
        /// </summary>
        private void ChangeLeagueScores(string locationId, string enemyShipId, bool victory)
        {
            JObject opponent = LeagueOpponent(locationId, enemyShipId);
            JObject league = League();
            JObject winner = victory ? LeagueSelf(league) : opponent;
            if (opponent == null || winner == null)
            {
                return;
            }
            winner["honorPoints"] = (int)winner["honorPoints"] + ((int?)opponent["encounterData"]["rankingPointsReward"] ?? 0);
            league["players"] = new JArray(league["players"].OrderByDescending(p => (int)p["honorPoints"]));
            JObject record = league["topPlayer"] as JObject;
            if (record == null || (int)winner["honorPoints"] > (int)record["honorPoints"])
            {
                league["topPlayer"] = winner.DeepClone();
            }
            docs.Save("league");
        }
    }
}
