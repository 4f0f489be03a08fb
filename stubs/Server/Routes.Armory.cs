// Stand-in for the game's server: the armory research, module part and stardust urls.
using System;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Server
{
    public partial class Routes
    {
        /// <summary>The armory data of the research's next level (the name in lower camel case).</summary>
        private JToken NextResearchLevel(string research)
        {
            int level = (int?)Ship["researchLevels"]?[research] ?? 0;
            JArray levels = (JArray)docs.Get("armorydata")[CamelToEnum(research)];
            if (levels == null || level + 1 >= levels.Count)
            {
                throw new ServerError(400, research + " has no level above " + level);
            }
            return levels[level + 1];
        }

        /// <summary>Finishes a research whose time has passed; refused when one still runs.</summary>
        private void NoResearchRunning()
        {
            UpdateResearch();
            if ((string)Player["CurrentResearchType"] != null)
            {
                throw new ServerError(409, "a research is running");
            }
        }

        /// <summary>The research's next level paid in gems for its coins and its whole time, and finished at once.</summary>
        private JToken StartResearchInstant(string research)
        {
            NoResearchRunning();
            JToken next = NextResearchLevel(research);
            PayGems(ResourcesToGems((int)next["coinCost"]) + SecondsToGems((int)Math.Ceiling((double)next["buildTime"])));
            return FinishResearchNow(research);
        }

        /// <summary>
        /// The running research finished now, paid in gems for the time it has left (the elapsed
        /// time in whole seconds, as the client counts it); refused when it is not the one running.
        /// </summary>
        private JToken FinishResearchPremium(string research)
        {
            UpdateResearch();
            if ((string)Player["CurrentResearchType"] != CamelToEnum(research))
            {
                throw new ServerError(409, research + " is not running");
            }
            int elapsed = (int)Math.Round((GameServer.Clock() - Date(Player["CurrentResearchStartDate"])).TotalSeconds);
            PayGems(SecondsToGems((int)Math.Ceiling((double)Player["CurrentResearchTime"] - elapsed)));
            return FinishResearchNow(research);
        }

        /// <summary>
        /// A running research whose time has passed is finished, as the client finishes it by
        /// itself without telling the server.
        /// </summary>
        private void UpdateResearch()
        {
            string type = (string)Player["CurrentResearchType"];
            if (type == null || Date(Player["CurrentResearchStartDate"]).AddSeconds((double?)Player["CurrentResearchTime"] ?? 0) > GameServer.Clock())
            {
                return;
            }
            string research = string.Concat(type.ToLowerInvariant().Split('_').Select((word, i) => i == 0 ? word : char.ToUpperInvariant(word[0]) + word.Substring(1)));
            FinishResearchNow(research);
        }

        /// <summary>The running research stops and what starting it was paid with is given back.</summary>
        private JToken CancelResearch()
        {
            UpdateResearch();
            if ((string)Player["CurrentResearchType"] != null)
            {
                Credit(Player["CurrentResearchCost"] as JObject ?? new JObject());
            }
            Player["CurrentResearchType"] = null;
            Player["CurrentResearchCost"] = null;
            docs.Save("player");
            return Ok();
        }

        /// <summary>
        /// Moves modulePartsFuse parts of the level into one part of the level above; refused when
        /// the player holds fewer.
        /// </summary>
        private JToken FuseModuleParts(string part, string level)
        {
            JObject bag = (JObject)Player["CurrencyBag"];
            int from = int.Parse(level, CultureInfo.InvariantCulture);
            string name = part.ToLowerInvariant();
            int needed = (int)docs.Get("gamesettings")["moduleSettings"]["modulePartsFuse"];
            int held = (int?)bag[name + from] ?? 0;
            if (held < needed)
            {
                throw new ServerError(400, "not enough parts to fuse");
            }
            bag[name + from] = held - needed;
            bag[name + (from + 1)] = ((int?)bag[name + (from + 1)] ?? 0) + 1;
            docs.Save("player");
            return Ok();
        }

        /// <summary>
        /// A module being built draws its bonus factor within the effect range of the level it is
        /// built at.
        /// </summary>
        private void ChooseModuleBonus(JObject room)
        {
            if (!(room["moduleData"] is JObject))
            {
                return;
            }
            JToken range = UpgradeValue((string)room["roomType"], (int)room["upgradeLevel"] + 1)["roomSpecificValues"];
            double min = (double)range["minEffectRange"];
            double max = (double)range["maxEffectRange"];
            room["moduleData"]["moduleBonusFactor"] = min + random.NextDouble() * (max - min);
        }

        /// <summary>A module finished at that moment runs for moduleDuration seconds.</summary>
        private void StartModule(JObject room, DateTime finished)
        {
            if (room["moduleData"] is JObject)
            {
                double duration = (double)docs.Get("gamesettings")["moduleSettings"]["moduleDuration"];
                room["moduleData"]["moduleExpirationDate"] = Stamp(finished.AddSeconds(duration));
            }
        }

        /// <summary>Modules past their end date leave the ship, as the client removes them.</summary>
        private void DropExpiredModules()
        {
            foreach (JObject room in Rooms.OfType<JObject>().Where(r => r["moduleData"] is JObject && (bool?)r["buildFinished"] == true).ToList())
            {
                if (Date(room["moduleData"]["moduleExpirationDate"]) < GameServer.Clock())
                {
                    room.Remove();
                    docs.Save("ship");
                }
            }
        }

        /// <summary>
        /// The module's stardust boost runs for stardustDuration seconds, paid with one stardust or
        /// the settings' stardustGemPrice in gems; refused without the payment.
        /// </summary>
        private JToken ApplyStardust(string roomId, bool withGems)
        {
            JObject room = Room(roomId);
            if (!(room["moduleData"] is JObject))
            {
                throw new ServerError(400, "not a module");
            }
            JToken settings = docs.Get("gamesettings")["moduleSettings"];
            Pay(withGems ? new JObject { ["gems"] = settings["stardustGemPrice"] } : new JObject { ["stardust"] = 1 });
            double duration = (double)settings["stardustDuration"];
            // What was made before the stardust is counted without it.
            UpdateProduction();
            room["moduleData"]["stardustExpirationDate"] = Stamp(GameServer.Clock().AddSeconds(duration));
            docs.Save("ship");
            return Ok();
        }
    }
}
