// Stand-in for the game's server: the star map and the end of a battle.
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Server
{
    public partial class Routes
    {
        /// <summary>
        /// The result of a battle: a victory clears the encounter at the location in the player's
        /// map state, or at an expedition's location moves on to its next stage (the league
        /// location is not on the map: a league battle changes the league's scores), and the answer
        /// carries what the encounter gives; the heroes who fought are the ship's active heroes from
        /// then on. The battle itself is not checked: the client's word is taken.
        /// </summary>
        private JToken BattleFinished(JToken body)
        {
            string locationId = (string)body?["locationId"];
            bool victory = (bool?)body?["victory"] ?? false;
            JObject answer = Ok();
            JObject location = DiscoveredLocation(locationId);
            JProperty expedition = location == null ? ExpeditionAt(locationId) : null;
            JToken encounter = (location ?? expedition?.Value)?["encounter"];
            if (victory && encounter != null && encounter.Type == JTokenType.Object)
            {
                answer["reward"] = encounter["reward"]?.DeepClone();
                answer["heroXp"] = encounter["heroXp"]?.DeepClone();
                answer["rankingPointsReward"] = encounter["rankingPointsReward"]?.DeepClone();
                if (expedition != null)
                {
                    answer["expeditionState"] = NextExpeditionStage(expedition.Name, (JObject)expedition.Value).DeepClone();
                }
                else
                {
                    location["encounter"] = null;
                }
                docs.Save("player");
            }
            // The heroes' XP after the battle, as the client computed it.
            List<JObject> fought = new List<JObject>();
            foreach (JToken sent in body?["heroes"] ?? new JArray())
            {
                JObject hero = HeroList.OfType<JObject>().FirstOrDefault(h => (string)h["heroId"] == (string)sent["heroId"]);
                if (hero != null)
                {
                    hero["xp"] = sent["xp"];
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
            answer["treasureBoxLoot"] = null;
            return answer;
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
