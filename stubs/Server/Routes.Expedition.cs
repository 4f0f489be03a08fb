// Stand-in for the game's server: the expedition chests and stages, the event expedition.
using System;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Server
{
    public partial class Routes
    {
        /// <summary>
        /// The chest that a victory in the expedition won: one of the expedition's listed chest
        /// rewards (chestLoot, or premiumChestLoot for the premium chest, paid with its
        /// premiumChestCost in gems), won by the player. Refused, with nothing taken, without a
        /// chest won or without the gems.
        /// </summary>
        private JToken OpenExpeditionChest(string expeditionId, bool premium)
        {
            JToken expedition = docs.Get("gamesettings")["expeditions"]?[expeditionId];
            JArray rewards = expedition?[premium ? "premiumChestLoot" : "chestLoot"] as JArray;
            if (rewards == null || rewards.Count == 0)
            {
                throw new ServerError(409, "no chest listed for expedition " + expeditionId);
            }
            JObject state = ExpeditionState(expeditionId);
            if (!((bool?)state["chestWon"] ?? false))
            {
                throw new ServerError(409, "no chest won in expedition " + expeditionId);
            }
            if (premium)
            {
                PayGems((int)expedition["premiumChestCost"]);
            }
            state.Remove("chestWon");
            return GainLoot(rewards[random.Next(rewards.Count)]);
        }

        /// <summary>The player's state of the expedition; refused when the player has none.</summary>
        private JObject ExpeditionState(string expeditionId)
        {
            JObject state = Player["MapState"]?["multiExpeditionState"]?[expeditionId] as JObject;
            if (state == null)
            {
                throw new ServerError(409, "no state of expedition " + expeditionId);
            }
            return state;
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
        /// The expedition's current stage is won, and with it a chest: the next stage waits with its
        /// enemy (the expedition's listed stageEncounters), or after the last one the chapter is
        /// done (stage -1).
        /// </summary>
        private JObject NextExpeditionStage(string expeditionId, JObject state)
        {
            state["chestWon"] = true;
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
