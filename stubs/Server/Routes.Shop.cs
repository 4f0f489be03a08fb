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
        /// The payment of cost by a player who may lack some of it, as the client's
        /// ConvertMissingToPremium makes it: each currency as far as the player holds it, and the
        /// cost's gems plus the gems worth of each part missing.
        /// </summary>
        private JObject MissingInGems(JObject cost)
        {
            JObject bag = (JObject)Player["CurrencyBag"];
            JObject payment = new JObject { ["gems"] = (int?)cost["gems"] ?? 0 };
            foreach (JProperty currency in cost.Properties().Where(c => c.Name != "gems"))
            {
                int covered = Math.Min((int)currency.Value, (int?)bag[currency.Name] ?? 0);
                payment[currency.Name] = covered;
                payment["gems"] = (int)payment["gems"] + ResourcesToGems((int)currency.Value - covered);
            }
            return payment;
        }

        /// <summary>Adds the amounts to the player's currencies.</summary>
        private void Credit(JObject amounts)
        {
            JObject bag = (JObject)Player["CurrencyBag"];
            foreach (JProperty currency in amounts.Properties())
            {
                bag[currency.Name] = ((int?)bag[currency.Name] ?? 0) + (int)currency.Value;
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
            Credit(won["currency"] as JObject ?? new JObject());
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
