// Stand-in for the game's server: the alliance urls that make or change an alliance.
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Server
{
    public partial class Routes
    {
        private static readonly string[] EditableAllianceFields = { "name", "description", "language", "inviteType", "logoPattern", "logoColor1", "logoColor2", "logoSymbol" };

        /// <summary>
        /// A new alliance from the sent fields, with the player as its leader and only member.
        /// </summary>
        private JToken CreateAlliance(JToken body)
        {
            if ((string)Player["allianceId"] != null)
            {
                throw new ServerError(409, "the player is already in an alliance");
            }
            JObject alliance = new JObject
            {
                ["allianceId"] = NewId(),
                ["level"] = 1,
                ["rank"] = 0,
                ["treasury"] = 0,
                ["rankingPoints"] = 0,
                ["power"] = 0,
                ["members"] = new JArray(SelfAsMember("LEADER")),
                ["memberRequests"] = new JArray()
            };
            CopyAllianceFields(body, alliance);
            docs.Array("alliances").Add(alliance);
            Player["allianceId"] = alliance["allianceId"];
            Player["AllianceRequests"] = new JArray();
            docs.Save("alliances");
            docs.Save("player");
            return alliance;
        }

        /// <summary>
        /// The sent fields replace those of the player's alliance; leader and officers only.
        /// </summary>
        private JToken EditAlliance(JToken body)
        {
            JObject alliance = OwnAlliance();
            string role = (string)Member(Members(alliance, "members"), PlayerId)?["allianceRole"];
            if (role != "LEADER" && role != "OFFICER")
            {
                throw new ServerError(403, "only the leader and officers edit the alliance");
            }
            CopyAllianceFields(body, alliance);
            docs.Save("alliances");
            return alliance;
        }

        private static void CopyAllianceFields(JToken body, JObject alliance)
        {
            if (!(body is JObject) || string.IsNullOrWhiteSpace((string)body["name"]))
            {
                throw new ServerError(400, "an alliance needs a name");
            }
            foreach (string field in EditableAllianceFields.Where(f => body[f] != null))
            {
                alliance[field] = body[field].DeepClone();
            }
        }
    }
}
