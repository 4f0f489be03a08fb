// Stand-in for the game's server: the gacha draws.
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Server
{
    public partial class Routes
    {
        /// <summary>
        /// A draw of one hero or multiCount: each pick is an entry of the type's listed content
        /// (gachaPreview), or for the shard draws a listed hero type of 4 or 5 stars. A hero picked
        /// joins the inventory; a currency picked is one of it. A free draw stores the next free roll.
        /// A player in the main tutorial's first build draws the pool's first hero for a laser.
        /// The draw is paid as the client's GetGachaCost prices it; refused without the payment.
        /// </summary>
        private JToken Gacha(string type, string payment, string multi)
        {
            JObject settings = (JObject)docs.Get("gamesettings")["gacha"];
            int count = bool.Parse(multi) ? (int)settings["multiCount"] : 1;
            List<string> pool = GachaPool(type, settings);
            Pay(GachaCost(type, payment, count, settings));
            if ((string)Player["TutorialState"] == "FIRST_BUILD")
            {
                // The main tutorial's draw is the hero for the laser it has just had built, so that
                // the second fight can give that hero a slot.
                string laserHero = pool.FirstOrDefault(p => Heroes["heroTypes"].Any(t => (string)t["heroTypeId"] == p && (string)t["roomType"] == "LASER"));
                pool = laserHero == null ? pool : new List<string> { laserHero };
            }
            JToken answer = GachaLoot(Enumerable.Range(0, count).Select(i => pool[random.Next(pool.Count)]));
            if (payment == "FREE")
            {
                string which = type == "NORMAL" ? "Normal" : "Premium";
                double seconds = (double?)settings["secondsBetweenFree" + which + "Rolls"] ?? 0;
                Player["NextFree" + which + "GachaRoll"] = Stamp(GameServer.Clock().AddSeconds(seconds));
                docs.Save("player");
            }
            answer["NextFreeNormalGachaRoll"] = Player["NextFreeNormalGachaRoll"];
            answer["NextFreePremiumGachaRoll"] = Player["NextFreePremiumGachaRoll"];
            return answer;
        }

        /// <summary>
        /// The tutorials' scripted draw: the type's listed content in order, at no cost.
        /// </summary>
        private JToken SpecialGacha(string type, string multi)
        {
            JObject settings = (JObject)docs.Get("gamesettings")["gacha"];
            int count = bool.Parse(multi) ? (int)settings["multiCount"] : 1;
            List<string> pool = GachaPool(type, settings);
            JToken answer = GachaLoot(Enumerable.Range(0, count).Select(i => pool[i % pool.Count]));
            answer["NextFreeNormalGachaRoll"] = Player["NextFreeNormalGachaRoll"];
            answer["NextFreePremiumGachaRoll"] = Player["NextFreePremiumGachaRoll"];
            return answer;
        }

        /// <summary>
        /// The price of a draw: a ticket of the draw's kind per hero, the single gem price per hero
        /// of a premium or event draw, the 4- or 5-star shard cost, or nothing for a free normal or
        /// premium draw whose time has come; refused for any other payment.
        /// </summary>
        private JObject GachaCost(string type, string payment, int count, JObject settings)
        {
            string kind = type.ToLowerInvariant();
            bool ticketed = type == "NORMAL" || type == "PREMIUM" || type == "EVENT";
            if (payment == "TICKET" && ticketed)
            {
                return new JObject { [kind + "GachaTicket"] = count };
            }
            if (payment == "GEMS" && (type == "PREMIUM" || type == "EVENT"))
            {
                return new JObject { ["gems"] = (int)settings[kind + "SingleGemPrice"] * count };
            }
            if (payment == "SHARDS" && (type == "GACHA4STAR" || type == "GACHA5STAR"))
            {
                return new JObject { ["gachaShard" + type[5]] = settings["gacha" + type[5] + "StarCost"] };
            }
            if (payment == "FREE" && (type == "NORMAL" || type == "PREMIUM") && Date(Player["NextFree" + type[0] + kind.Substring(1) + "GachaRoll"]) <= GameServer.Clock())
            {
                return new JObject();
            }
            throw new ServerError(400, "no " + payment + " draw of " + type + " now");
        }

        private List<string> GachaPool(string type, JObject settings)
        {
            List<string> pool;
            if (type == "GACHA4STAR" || type == "GACHA5STAR")
            {
                int stars = type == "GACHA4STAR" ? 4 : 5;
                pool = ((JArray)Heroes["heroTypes"]).Where(t => (int?)t["maxStars"] == stars).Select(t => (string)t["heroTypeId"]).ToList();
            }
            else
            {
                pool = settings["gachaPreview"]?[type]?["content"]?.Select(x => (string)x).ToList() ?? new List<string>();
            }
            if (pool.Count == 0)
            {
                throw new ServerError(409, "nothing listed for gacha " + type);
            }
            return pool;
        }

        private JObject GachaLoot(IEnumerable<string> picks)
        {
            JArray types = (JArray)Heroes["heroTypes"];
            JObject currency = new JObject();
            JArray heroes = new JArray();
            foreach (string pick in picks)
            {
                JToken type = types.FirstOrDefault(t => (string)t["heroTypeId"] == pick);
                if (type == null)
                {
                    currency[pick] = ((int?)currency[pick] ?? 0) + 1;
                    continue;
                }
                JObject hero = new JObject
                {
                    ["heroId"] = NewId(),
                    ["playerid"] = PlayerId,
                    ["xp"] = 0,
                    ["heroType"] = type.DeepClone(),
                    ["currentStars"] = 1,
                    ["traitLevels"] = new JArray(),
                    ["active"] = false
                };
                HeroList.Add(hero);
                heroes.Add(hero.DeepClone());
            }
            Credit(currency);
            docs.Save("heroes");
            return new JObject { ["loot"] = new JObject { ["currency"] = currency, ["heroes"] = heroes } };
        }
    }
}
