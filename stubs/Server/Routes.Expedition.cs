// Stand-in for the game's server: the expedition chests and stages, the event expedition.
using System;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Server
{
    public partial class Routes
    {
        /// <summary>
        /// The chest a victory in the expedition won: one of the expedition's listed chest rewards
        /// (chestLoot, or premiumChestLoot for the premium chest), its currency added to the player's.
        /// The gems of the premium chest are the client's payment.
        /// </summary>
        private JToken OpenExpeditionChest(string expeditionId, bool premium)
        {
            JToken expedition = docs.Get("gamesettings")["expeditions"]?[expeditionId];
            JArray rewards = expedition?[premium ? "premiumChestLoot" : "chestLoot"] as JArray;
            if (rewards == null || rewards.Count == 0)
            {
                throw new ServerError(409, "no chest listed for expedition " + expeditionId);
            }
            JObject loot = (JObject)rewards[random.Next(rewards.Count)].DeepClone();
            JObject bag = (JObject)Player["CurrencyBag"];
            foreach (JProperty currency in ((JObject)loot["currency"] ?? new JObject()).Properties())
            {
                bag[currency.Name] = ((int?)bag[currency.Name] ?? 0) + (int)currency.Value;
            }
            docs.Save("player");
            return loot;
        }

        /// <summary>
        /// The player's state of the expedition whose location this is (its id and state), or null.
        /// </summary>
        private JProperty ExpeditionAt(string locationId)
        {
            JObject expeditions = (JObject)docs.Get("gamesettings")["expeditions"];
            JProperty expedition = expeditions?.Properties().FirstOrDefault(e => (string)e.Value["locationId"] == locationId);
            JProperty state = expedition == null ? null : (Player["MapState"]?["multiExpeditionState"] as JObject)?.Property(expedition.Name);
            return state?.Value is JObject ? state : null;
        }

        /// <summary>
        /// The expedition's current stage is won: the next stage waits with its enemy (the
        /// expedition's listed stageEncounters), or after the last one the chapter is done (stage -1).
        /// </summary>
        private JObject NextExpeditionStage(string expeditionId, JObject state)
        {
            JToken expedition = docs.Get("gamesettings")["expeditions"][expeditionId];
            int stage = (int)state["stage"] + 1;
            bool done = stage >= (int)expedition["maxStage"];
            state["stage"] = done ? -1 : stage;
            state["encounter"] = done ? null : StageEncounter(expedition, stage);
            return state;
        }

        /// <summary>
        /// The event expedition of the game settings that runs or comes next (its end not passed),
        /// or null.
        /// </summary>
        private JProperty EventExpedition()
        {
            DateTime now = GameServer.Clock();
            return ((JObject)docs.Get("gamesettings")["expeditions"])?.Properties()
                .Where(e => e.Value["eventExpeditionSettings"] is JObject settings && Date(settings["availableUntil"]) > now)
                .OrderBy(e => Date(e.Value["eventExpeditionSettings"]["availableAt"]))
                .FirstOrDefault();
        }

        /// <summary>
        /// The star map, where the game settings hold an event expedition with its location in the
        /// first region as the map's eventLocationID.
        /// </summary>
        private JToken Starmap()
        {
            JObject map = (JObject)docs.Get("starmap").DeepClone();
            JProperty expedition = EventExpedition();
            if (expedition != null)
            {
                map["eventLocationID"] = expedition.Value["locationId"];
                ((JArray)map["regions"][0]["locations"]).Add(new JObject { ["locationId"] = expedition.Value["locationId"], ["locationType"] = "EXPEDITION" });
            }
            return map;
        }

        /// <summary>
        /// A player who has expedition states and none yet for the event expedition begins it at
        /// its first chapter's first stage.
        /// </summary>
        private void StartEventExpedition()
        {
            JProperty expedition = EventExpedition();
            JObject states = (Player["MapState"] as JObject)?["multiExpeditionState"] as JObject;
            if (expedition == null || states == null || states[expedition.Name] != null)
            {
                return;
            }
            states[expedition.Name] = new JObject { ["tier"] = 1, ["stage"] = 0, ["encounter"] = StageEncounter(expedition.Value, 0) };
            docs.Save("player");
        }

        private static JToken StageEncounter(JToken expedition, int stage)
        {
            JArray encounters = expedition?["stageEncounters"] as JArray;
            return encounters != null && stage < encounters.Count ? encounters[stage].DeepClone() : null;
        }
    }
}
