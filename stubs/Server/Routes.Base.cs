// Stand-in for the game's server: the base's collect url.
using Newtonsoft.Json.Linq;

namespace Server
{
    public partial class Routes
    {
        /// <summary>
        /// The client's totals after a collect are stored; the answer gives them back with what is
        /// left in the room.
        /// </summary>
        private JToken Collect(JToken body)
        {
            if (!(body is JObject))
            {
                throw new ServerError(400, "no collected amounts");
            }
            JObject bag = (JObject)Player["CurrencyBag"];
            foreach (string name in new[] { "titanium", "uranium", "coins" })
            {
                bag[name] = (int)body[name];
            }
            docs.Save("player");
            return Totals((int?)body["leftInRoom"] ?? 0);
        }
    }
}
