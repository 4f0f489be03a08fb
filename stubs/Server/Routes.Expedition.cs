// Stand-in for the game's server: the expedition chests.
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
    }
}
