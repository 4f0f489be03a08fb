// Stand-in for the game's server: a hero's level, fusion XP and price and sell reward from the hero settings, as the client's Hero and HeroInfoPanel compute them.
using System;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Server
{
    public partial class Routes
    {
        private JToken HeroSettings
        {
            get { return docs.Get("gamesettings")["heroSettings"]; }
        }

        private bool PlayerMaxLevelForHeroes
        {
            get { return (bool?)docs.Get("gamesettings")["featureToggles"]?["usePlayerMaxLevelInsteadOfStarMaxLevelForHeroes"] ?? false; }
        }

        /// <summary>The last level of the hero settings whose absolute XP the hero has (1 below them all).</summary>
        private int HeroLevel(JToken hero)
        {
            int level = 1;
            foreach (JToken progression in HeroSettings["levelProgression"])
            {
                if ((int)progression["requiredXpAbs"] > (int)hero["xp"])
                {
                    break;
                }
                level = (int)progression["level"];
            }
            return level;
        }

        /// <summary>The level cap at the stars the hero has, or at its type's most stars; the player's levels where the feature toggle says so.</summary>
        private int HeroMaxLevel(JToken hero, bool atMostStars)
        {
            if (PlayerMaxLevelForHeroes)
            {
                return atMostStars ? docs.Get("gamesettings")["playerProgression"].Count() - 1 : (int)Player["Level"];
            }
            int stars = atMostStars ? (int)hero["heroType"]["maxStars"] : (int)hero["currentStars"];
            return (int)HeroSettings["starProgression"][stars]["maxLevel"];
        }

        /// <summary>The XP that fusing source into target grants: none for a trait hero.</summary>
        private int FusionXp(JToken target, JToken source)
        {
            JToken settings = HeroSettings;
            JToken sourceType = source["heroType"];
            JToken targetType = target["heroType"];
            switch ((string)sourceType["category"])
            {
                case "NORMAL_HERO":
                    float factor = (float)settings["fusionBaseXpFactor"]
                        + (((string)sourceType["heroTypeId"]).StartsWith(((string)targetType["heroTypeId"]).Split('_')[0]) ? (int)settings["sameHeroTypeFactor"] : 0)
                        + ((string)sourceType["roomType"] == (string)targetType["roomType"] ? (int)settings["sameRoomTypeFactor"] : 0)
                        + (HeroLevel(source) >= HeroMaxLevel(source, true) ? (int)settings["maxedOutFusionBonus"] : 0);
                    int baseXp = (int)settings["starProgression"][(int)sourceType["maxStars"]]["fusionXPBase"];
                    float starBonus = (float)settings["starProgression"][(int)source["currentStars"]]["fusionStarBonusFactor"];
                    return (int)MathF.Round((baseXp + (int)source["xp"]) * starBonus * factor);
                case "XP_HERO":
                    return (int)MathF.Round((float)sourceType["traits"][0]["values"][0][(int)source["currentStars"] - 1]);
                default:
                    return 0;
            }
        }

        /// <summary>
        /// The hero's trait levels with one more per trait hero fused, each on the first trait below
        /// its maximum at the hero's stars, as the client's CanUpgradeTrait counts the room; refused
        /// when the traits lack the room.
        /// </summary>
        private JArray RaisedTraitLevels(JToken hero, int levels)
        {
            JArray traitLevels = (JArray)hero["traitLevels"].DeepClone();
            JToken maxLevels = HeroSettings["starProgression"][(int)hero["currentStars"]]["traitMaxLevels"];
            for (; levels > 0; levels--)
            {
                int below = Enumerable.Range(0, traitLevels.Count).FirstOrDefault(i => (int)traitLevels[i] < (int)maxLevels[i], -1);
                if (below < 0)
                {
                    throw new ServerError(409, "the hero's traits are at their maximum");
                }
                traitLevels[below] = (int)traitLevels[below] + 1;
            }
            return traitLevels;
        }

        /// <summary>The coins of a fusion granting xp, by the target's level's cost factor.</summary>
        private int FusionCost(JToken target, int xp)
        {
            float levelFactor = (float)HeroSettings["levelProgression"][HeroLevel(target)]["fusionLevelCostFactor"];
            return (int)MathF.Round(xp * (float)HeroSettings["fusionCostFactor"] * levelFactor);
        }

        /// <summary>The hero gains the XP up to its level cap's absolute XP.</summary>
        private void GainXp(JToken hero, int xp)
        {
            int room = (int)HeroSettings["levelProgression"][HeroMaxLevel(hero, false)]["requiredXpAbs"] - (int)hero["xp"];
            if (room > 0)
            {
                hero["xp"] = (int)hero["xp"] + Math.Min(xp, room);
            }
        }

        /// <summary>
        /// What selling the hero wins: for a normal hero coins by its type's most stars and its level,
        /// and with more than two stars badges of the evolution materials of its stars and the stars
        /// below; a fixed price for XP and trait heroes.
        /// </summary>
        private JObject SellReward(JToken hero)
        {
            JToken settings = HeroSettings;
            JToken type = hero["heroType"];
            JToken starSettings = settings["starProgression"][(int)type["maxStars"]];
            switch ((string)type["category"])
            {
                case "NORMAL_HERO":
                    int level = HeroLevel(hero);
                    JObject reward = new JObject
                    {
                        ["coins"] = (int)((double)starSettings["baseHeroSellPrice"] + Math.Pow((double)settings["starSellFactor"], (level - 1) / 10)
                            + (level - 1) * (int)settings["heroSellLevelMultiplicative"])
                    };
                    if ((int)type["maxStars"] > 2)
                    {
                        JArray materials = (JArray)type["evolutionMaterial"];
                        int stars = (int)hero["currentStars"];
                        int badges = (int)settings["heroSellBadgeBaseAmount"];
                        foreach (JProperty material in ((JObject)materials[Math.Min(stars, materials.Count - 1)]).Properties().Where(m => (int)m.Value != 0))
                        {
                            reward[material.Name] = ((int?)reward[material.Name] ?? 0) + badges;
                        }
                        foreach (JProperty material in ((JObject)materials[stars - 1]).Properties().Where(m => (int)m.Value != 0))
                        {
                            reward[material.Name] = ((int?)reward[material.Name] ?? 0) + badges + (int)((int)material.Value * (float)starSettings["heroSellBadgeFactor"]);
                        }
                    }
                    return reward;
                case "XP_HERO":
                    return new JObject { ["coins"] = (int)starSettings["xpHeroSellPrice"] };
                default:
                    return new JObject { ["coins"] = (int)settings["traitHeroSellPrice"] };
            }
        }
    }
}
