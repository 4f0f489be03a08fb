// Stand-in for the game's server: the premium shop's urls (builders and ship skins bought with gems, the skin worn), and the payments and winnings other urls share.
using System;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Server
{
    public partial class Routes
    {
        /// <summary>Takes the gems of the next builder from the settings' builderCost and adds the builder; refused at the most builders or without the gems.</summary>
        private JToken BuyBuilder()
        {
            JArray costs = (JArray)docs.Get("gamesettings")["builderCost"];
            int builders = (int?)Player["BuilderCount"] ?? 0;
            if (builders >= costs.Count)
            {
                throw new ServerError(400, "no more builders to buy");
            }
            PayGems((int)costs[builders]);
            Player["BuilderCount"] = builders + 1;
            docs.Save("player");
            return Ok();
        }

        /// <summary>Takes the skin's gems from the settings' offeredShipSkins and adds the skin; refused for a skin not offered or owned, or without the gems.</summary>
        private JToken BuySkin(string skinId)
        {
            JToken skin = docs.Get("gamesettings")["offeredShipSkins"].FirstOrDefault(s => (string)s["shipSkinID"] == skinId);
            JArray owned = (JArray)(Player["ShipSkins"] as JArray ?? (Player["ShipSkins"] = new JArray()));
            if (skin == null || owned.Any(s => (string)s == skinId))
            {
                throw new ServerError(400, "skin " + skinId + " not for sale");
            }
            PayGems((int)skin["cost"]);
            owned.Add(skinId);
            docs.Save("player");
            return Ok();
        }

        /// <summary>The ship wears the skin: the default one or an owned one.</summary>
        private JToken SetShipSkin(string skinId)
        {
            if (skinId != "default" && !(Player["ShipSkins"] as JArray ?? new JArray()).Any(s => (string)s == skinId))
            {
                throw new ServerError(400, "skin " + skinId + " not owned");
            }
            Ship["skinId"] = skinId;
            docs.Save("ship");
            return Ok();
        }

        private void PayGems(int gems)
        {
            JObject bag = (JObject)Player["CurrencyBag"];
            int held = (int?)bag["gems"] ?? 0;
            if (held < gems)
            {
                throw new ServerError(400, "not enough gems");
            }
            bag["gems"] = held - gems;
        }

        /// <summary>
        /// Takes the cost from the player, with premium the part the player lacks in gems (as the
        /// client's CurrencyBag.ConvertMissingToPremium converts it), and returns what was taken;
        /// refused, with nothing taken, when the player holds less.
        /// </summary>
        private JObject PayMissingInGems(JObject cost, bool premium)
        {
            JObject bag = (JObject)Player["CurrencyBag"];
            JObject payment = new JObject { ["gems"] = (int?)cost["gems"] ?? 0 };
            foreach (JProperty currency in cost.Properties().Where(c => c.Name != "gems"))
            {
                int covered = premium ? Math.Min((int)currency.Value, (int?)bag[currency.Name] ?? 0) : (int)currency.Value;
                payment[currency.Name] = covered;
                payment["gems"] = (int)payment["gems"] + ResourcesToGems((int)currency.Value - covered);
            }
            Pay(payment);
            return payment;
        }

        /// <summary>Adds each currency of the bag to the player's.</summary>
        private void GainCurrency(JToken currency)
        {
            JObject bag = (JObject)Player["CurrencyBag"];
            foreach (JProperty won in (currency as JObject ?? new JObject()).Properties())
            {
                bag[won.Name] = ((int?)bag[won.Name] ?? 0) + (int)won.Value;
            }
            docs.Save("player");
        }

        /// <summary>
        /// A loot won (a reward or a chest): its currency joins the player's and each hero it lists
        /// the inventory, as a new hero of the player's. The loot as won is returned for the answer.
        /// </summary>
        private JToken GainLoot(JToken loot)
        {
            if (!(loot is JObject))
            {
                return loot?.DeepClone();
            }
            JObject won = (JObject)loot.DeepClone();
            GainCurrency(won["currency"]);
            foreach (JObject hero in (won["heroes"] as JArray ?? new JArray()).OfType<JObject>())
            {
                hero["heroId"] = NewId();
                hero["playerid"] = PlayerId;
                HeroList.Add(hero.DeepClone());
                docs.Save("heroes");
            }
            return won;
        }
    }
}
