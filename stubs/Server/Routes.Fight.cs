// Stand-in for the game's server: the end of a battle.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Server
{
    public partial class Routes
    {
        /// <summary>
        /// The result of a battle: the strikes and revives it used are paid first (refused, with
        /// nothing changed, without the gems); a victory clears the encounter at the location in
        /// the player's map state, or at an expedition's location moves on to its next stage (the
        /// league location is not on the map: a league battle changes the league's scores), and
        /// the encounter's (or the league opponent's) reward, its ranking points (the player's
        /// Score) and its heroes' XP are won and answered; the heroes who fought are the ship's active heroes from then on. The battle
        /// itself is not checked: the client's word is taken.
        /// </summary>
        private JToken BattleFinished(JToken body)
        {
            string locationId = (string)body?["locationId"];
            bool victory = (bool?)body?["victory"] ?? false;
            PayBattleStrikes(body);
            JObject answer = Ok();
            JObject location = DiscoveredLocation(locationId);
            JProperty expedition = location == null ? ExpeditionAt(locationId) : null;
            JToken encounter = (location ?? expedition?.Value)?["encounter"] ?? LeagueOpponent(locationId, (string)body?["enemyShipId"])?["encounterData"];
            if (victory && encounter != null && encounter.Type == JTokenType.Object)
            {
                answer["reward"] = GainLoot(encounter["reward"]);
                answer["heroXp"] = (int?)encounter["heroXp"] ?? 0;
                answer["rankingPointsReward"] = (int?)encounter["rankingPointsReward"] ?? 0;
                Player["Score"] = (int)Player["Score"] + (int)answer["rankingPointsReward"];
                if (expedition != null)
                {
                    answer["expeditionState"] = NextExpeditionStage(expedition.Name, (JObject)expedition.Value).DeepClone();
                }
                else if (location != null)
                {
                    location["encounter"] = null;
                }
                docs.Save("player");
            }
            // A victory's XP goes to each hero who fought.
            int heroXp = victory && encounter is JObject ? (int?)encounter["heroXp"] ?? 0 : 0;
            List<JObject> fought = new List<JObject>();
            foreach (JToken sent in body?["heroes"] ?? new JArray())
            {
                JObject hero = HeroList.OfType<JObject>().FirstOrDefault(h => (string)h["heroId"] == (string)sent["heroId"]);
                if (hero != null)
                {
                    GainXp(hero, heroXp);
                    fought.Add(hero);
                }
            }
            // The heroes who fought are the ship's active heroes, as picked for the battle (an
            // expedition's heroes are its own, kept by the client).
            if (expedition == null && body?["heroes"] != null)
            {
                foreach (JObject hero in HeroList.OfType<JObject>())
                {
                    hero["active"] = fought.Contains(hero);
                }
                Ship["activeHeroes"] = new JArray(fought.Select(h => h.DeepClone()));
                docs.Save("ship");
            }
            ChangeLeagueScores(locationId, (string)body?["enemyShipId"], victory);
            docs.Save("heroes");
            answer["treasureBoxLoot"] = victory && encounter is JObject ? encounter["treasureBoxLoot"]?.DeepClone() : null;
            return answer;
        }

        /// <summary>
        /// Takes what the battle's strikes and revives cost, as the client paid them: each thermal
        /// beam or mega bomb an owned charge while there is one, else its gems at the bridge's level
        /// (premiumAbilities); each revive the revive's base cost, doubled at each one. Refused,
        /// with nothing taken, without the gems.
        /// </summary>
        private void PayBattleStrikes(JToken body)
        {
            JToken settings = docs.Get("gamesettings");
            int bridgeLevel = (int?)Rooms.FirstOrDefault(r => (string)r["roomType"] == "BRIDGE")?["upgradeLevel"] ?? 0;
            JObject chargesLeft = new JObject();
            int gems = 0;
            foreach (string strike in new[] { "ThermalBeam", "MegaBomb" })
            {
                int used = Math.Max(0, (int?)body?[char.ToLowerInvariant(strike[0]) + strike.Substring(1) + "Counter"] ?? 0);
                int owned = (int?)Player[strike + "Charges"] ?? 0;
                chargesLeft[strike + "Charges"] = owned - Math.Min(used, owned);
                gems += Math.Max(0, used - owned) * (int)settings["premiumAbilities"][strike.ToUpperInvariant()][bridgeLevel]["cost"];
            }
            for (int revive = 0; revive < ((int?)body?["reviveCounter"] ?? 0); revive++)
            {
                gems += (int)((double)settings["reviveBaseCost"] * Math.Pow(2, revive));
            }
            PayGems(gems);
            Player.Merge(chargesLeft);
            docs.Save("player");
        }

        private JObject DiscoveredLocation(string locationId)
        {
            JObject regions = Player["MapState"]?["discoveredRegions"] as JObject;
            if (regions == null || locationId == null)
            {
                return null;
            }
            return regions.Properties().SelectMany(r => r.Value.Children<JObject>()).FirstOrDefault(l => (string)l["locationId"] == locationId);
        }
    }
}
