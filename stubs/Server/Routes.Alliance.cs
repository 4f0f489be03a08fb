// Stand-in for the game's server: the alliance urls that make or change an alliance, its gem donations and boosts.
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
            string role = OwnRole(alliance);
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

        private string OwnRole(JObject alliance)
        {
            return (string)Member(Members(alliance, "members"), PlayerId)?["allianceRole"];
        }

        private JToken AllianceSettings
        {
            get { return docs.Get("gamesettings")["allianceSettings"]; }
        }

        /// <summary>The donations of the ship's (first) alliance center at its level, as the donation window reads them.</summary>
        private JToken DonationAmounts()
        {
            JObject center = Rooms.OfType<JObject>().FirstOrDefault(r => (string)r["roomType"] == "ALLIANCE_CENTER");
            if (center == null)
            {
                throw new ServerError(409, "the ship has no alliance center");
            }
            return UpgradeValue("ALLIANCE_CENTER", (int?)center["upgradeLevel"] ?? 0)["roomSpecificValues"];
        }

        /// <summary>The player pays the alliance center's gem donation, which goes to the alliance less what it pays for.</summary>
        private void DonateGems(JObject alliance, int spent)
        {
            int amount = (int)DonationAmounts()["donationAmountGems"];
            PayGems(ResourcesToGems(amount));
            Donated(alliance, amount, spent);
        }

        /// <summary>The donation goes to the player's donations and, less what it pays for, to the treasury.</summary>
        private void Donated(JObject alliance, int amount, int spent)
        {
            alliance["treasury"] = ((int?)alliance["treasury"] ?? 0) + amount - spent;
            JObject self = Member(Members(alliance, "members"), PlayerId);
            self["donations"] = ((int?)self["donations"] ?? 0) + amount;
            self["recentlyDonated"] = true;
        }

        /// <summary>The alliance center's gem donation: its amount in gems as the client converts it.</summary>
        private JToken GemDonation()
        {
            DonateGems(OwnAlliance(), 0);
            docs.Save("alliances");
            docs.Save("player");
            return Ok();
        }

        /// <summary>
        /// A boost of the alliance level's boostFactors, funded by a gem donation that also pays the
        /// level's boostCost from the treasury; it runs for the settings' boostDuration (seconds).
        /// </summary>
        private JToken ActivateBoost(string roomType)
        {
            JObject alliance = OwnAlliance();
            JToken progression = AllianceSettings["allianceProgression"][(int?)alliance["level"] ?? 1];
            if (progression["boostFactors"]?[roomType] == null)
            {
                throw new ServerError(400, "no boost for " + roomType);
            }
            DonateGems(alliance, (int)progression["boostCost"]);
            JObject boosts = Player["ActiveBoosts"] as JObject ?? (JObject)(Player["ActiveBoosts"] = new JObject());
            boosts[roomType] = Stamp(GameServer.Clock().AddSeconds((double)AllianceSettings["boostDuration"]));
            docs.Save("alliances");
            docs.Save("player");
            return Ok();
        }

        /// <summary>The player's boosts whose end has not come.</summary>
        private JObject RunningBoosts()
        {
            return new JObject(((Player["ActiveBoosts"] as JObject)?.Properties() ?? Enumerable.Empty<JProperty>())
                .Where(b => Date(b.Value) > GameServer.Clock()).Select(b => new JProperty(b.Name, b.Value)));
        }
    }
}
