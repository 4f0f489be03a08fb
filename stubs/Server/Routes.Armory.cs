// Stand-in for the game's server: the armory research, module part and stardust urls.
using System;
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace Server
{
    public partial class Routes
    {
        private JToken CancelResearch()
        {
            Player["CurrentResearchType"] = null;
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

        private JToken ApplyStardust(string roomId)
        {
            JObject room = Room(roomId);
            if (!(room["moduleData"] is JObject))
            {
                throw new ServerError(400, "not a module");
            }
            double duration = (double)docs.Get("gamesettings")["moduleSettings"]["stardustDuration"];
            room["moduleData"]["stardustExpirationDate"] = DateTime.UtcNow.AddSeconds(duration).ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
            docs.Save("ship");
            return Ok();
        }
    }
}
