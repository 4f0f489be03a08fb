// Stand-in for the game's server: what each client url reads from and stores in the documents.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Server
{
    /// <summary>
    /// Each url is "/group/.../name" followed by one path segment per argument, as the client's
    /// properties name them. Reads answer from the documents; actions store what they change and
    /// answer success with the body the client reads. Beyond the payments, the production and the
    /// rewards no game rules are computed here: nothing is fought out.
    /// </summary>
    public partial class Routes
    {
        private delegate JToken Handler(string[] args, JToken body);

        private readonly Documents docs;
        private readonly Dictionary<string, Handler> handlers = new Dictionary<string, Handler>();
        private readonly Random random = new Random();

        public Routes(Documents docs)
        {
            this.docs = docs;
            SelectPlayer(Environment.GetEnvironmentVariable("GAME_PLAYER"));

            // Start-up reads, the urls the managers are given in the scene.
            handlers["client/getPlayerData"] = (a, b) => PlayerAnswer();
            handlers["client/getGameSettings"] = (a, b) => docs.Get("gamesettings");
            handlers["client/getRoomProperties"] = (a, b) => docs.Get("roomproperties");

            handlers["client/getShip"] = (a, b) => ShipAnswer();
            handlers["client/getOtherShip"] = (a, b) => OtherShip(Arg(a, 0));
            handlers["client/collectCargo"] = (a, b) => CollectCargo(Arg(a, 0));
            handlers["client/fuseModuleParts"] = (a, b) => FuseModuleParts(Arg(a, 0), Arg(a, 1));
            handlers["client/getSpecialOffersForShop"] = (a, b) => docs.Get("offers");
            handlers["client/shop/buyBuilder"] = (a, b) => BuyBuilder();
            handlers["client/shop/buySkin"] = (a, b) => BuySkin(Arg(a, 0));
            handlers["client/shop/setShipSkin"] = (a, b) => SetShipSkin(Arg(a, 0));
            handlers["client/toplistGlobal"] = (a, b) => TopList();
            handlers["client/toplistAlliances"] = (a, b) => new JArray(docs.Array("alliances").OrderByDescending(x => (int?)x["rankingPoints"] ?? 0));
            handlers["client/videoAdCallback"] = (a, b) => Ok();
            handlers["client/setTutorialStage"] = (a, b) => SetTutorialStage(Arg(a, 0));
            handlers["client/setPlayerName"] = (a, b) => SetPlayerName(Arg(a, 0));

            handlers["client/rooms/getRoom"] = (a, b) => RoomAnswer(Room(Arg(a, 0)));
            handlers["client/rooms/createRoom"] = (a, b) => CreateRoom(b, false);
            handlers["client/rooms/createRoomRestWithPremium"] = (a, b) => CreateRoom(b, true);
            handlers["client/rooms/moveRoom"] = (a, b) => MoveRoom(a);
            handlers["client/rooms/upgradeRoom"] = (a, b) => StartUpgrade(Arg(a, 0), false);
            handlers["client/rooms/upgradeRoomRestWithPremium"] = (a, b) => StartUpgrade(Arg(a, 0), true);
            handlers["client/rooms/upgradeRoomInstantPremium"] = (a, b) => FinishNow(Arg(a, 0), true);
            handlers["client/rooms/finishUpgradePremium"] = (a, b) => FinishNow(Arg(a, 0), false);
            handlers["client/rooms/cancelBuild"] = (a, b) => CancelBuild(Arg(a, 0));
            handlers["client/rooms/cancelUpgrade"] = (a, b) => CancelUpgrade(Arg(a, 0));
            handlers["client/rooms/collectResources"] = (a, b) => Collect(Arg(a, 0));
            handlers["client/rooms/applyStardust"] = (a, b) => ApplyStardust(Arg(a, 0), false);
            handlers["client/rooms/applyStardustWithGems"] = (a, b) => ApplyStardust(Arg(a, 0), true);

            handlers["client/research/startResearch"] = (a, b) => StartResearch(Arg(a, 0), false);
            handlers["client/research/startResearchRestWithPremium"] = (a, b) => StartResearch(Arg(a, 0), true);
            handlers["client/research/startResearchInstantPremium"] = (a, b) => StartResearchInstant(Arg(a, 0));
            handlers["client/research/finishResearchPremium"] = (a, b) => FinishResearchPremium(Arg(a, 0));
            handlers["client/research/cancelResearch"] = (a, b) => CancelResearch();

            handlers["client/heroes/getHeroInventory"] = (a, b) => docs.Get("heroes");
            handlers["client/heroes/addInventorySlots"] = (a, b) => AddInventorySlots();
            handlers["client/heroes/evolution"] = (a, b) => Evolve(Arg(a, 0));
            handlers["client/heroes/evolutionTutorial"] = (a, b) => EvolutionTutorialAnswer();
            handlers["client/heroes/fusion"] = (a, b) => Fuse(b, false);
            handlers["client/heroes/fusionWithPremium"] = (a, b) => Fuse(b, true);
            handlers["client/heroes/fusionTutorial"] = (a, b) => TutorialAnswer("FusionTutorialDone", "fusionDestinationId");
            handlers["client/heroes/sell"] = (a, b) => SellHero(Arg(a, 0));
            handlers["client/gacha/gacha"] = (a, b) => Gacha(Arg(a, 0), Arg(a, 1), Arg(a, 2));
            handlers["client/gacha/specialGacha"] = (a, b) => SpecialGacha(Arg(a, 0), Arg(a, 1));

            handlers["client/alliance/getAllianceInfo"] = (a, b) => Alliance(Arg(a, 0));
            handlers["client/alliance/getPendingAllianeRequests"] = (a, b) => Alliance(Arg(a, 0))["memberRequests"] ?? new JArray();
            handlers["client/alliance/getSuggestedAlliances"] = (a, b) => SuggestedAlliances(null);
            handlers["client/alliance/getSearchSuggestedAlliances"] = (a, b) => SuggestedAlliances(SearchText(b));
            handlers["client/alliance/tryJoinAlliance"] = (a, b) => JoinAlliance(Arg(a, 0));
            handlers["client/alliance/tryToApplyForAlliance"] = (a, b) => ApplyForAlliance(Arg(a, 0));
            handlers["client/alliance/acceptAllianceMember"] = (a, b) => AcceptMember(Arg(a, 0));
            handlers["client/alliance/declineAllianceMember"] = (a, b) => DeclineMember(Arg(a, 0));
            handlers["client/alliance/premoteAllianceMember"] = (a, b) => ChangeRole(Arg(a, 0), +1);
            handlers["client/alliance/demoteAllianceMember"] = (a, b) => ChangeRole(Arg(a, 0), -1);
            handlers["client/alliance/kickAllianceMember"] = (a, b) => KickMember(Arg(a, 0));
            handlers["client/alliance/leaveAlliance"] = (a, b) => LeaveAlliance();
            handlers["client/alliance/levelUpAlliance"] = (a, b) => LevelUpAlliance();
            handlers["client/alliance/activateBoostWithGems"] = (a, b) => ActivateBoost(Arg(a, 0));
            handlers["client/alliance/coinDonationToAlliance"] = (a, b) => Donate(false);
            handlers["client/alliance/coinDonationToAllianceRestWithPremium"] = (a, b) => Donate(true);
            handlers["client/alliance/gemDonationToAlliance"] = (a, b) => GemDonation();
            handlers["client/alliance/skipDonationCooldownWithGems"] = (a, b) => SkipDonationCooldown();
            handlers["client/alliance/createAlliance"] = (a, b) => CreateAlliance(b);
            handlers["client/alliance/editAlliance"] = (a, b) => EditAlliance(b);

            handlers["client/league/getLeagueData"] = (a, b) => League();
            handlers["client/league/claimLeagueRewards"] = (a, b) => ClaimLeagueRewards();

            handlers["client/expeditions/expeditionReset"] = (a, b) => ResetExpedition(Arg(a, 0), Arg(a, 1), false);
            handlers["client/expeditions/expeditionResetWithPremium"] = (a, b) => ResetExpedition(Arg(a, 0), Arg(a, 1), true);
            handlers["client/expeditions/openChest"] = (a, b) => OpenExpeditionChest(Arg(a, 0), false);
            handlers["client/expeditions/openPremiumChest"] = (a, b) => OpenExpeditionChest(Arg(a, 0), true);
            handlers["client/fight/getStarmap"] = (a, b) => Starmap();
            handlers["client/fight/battleFinished"] = (a, b) => BattleFinished(b);

            handlers["admin/createShip"] = (a, b) => CreateShip(b);
            handlers["admin/updateShip"] = (a, b) => UpdateShip(b);
            handlers["admin/getAiShips"] = (a, b) => docs.Get("othership");
            handlers["admin/addRandomHero"] = (a, b) => AddHeroes(true);
            handlers["admin/addAllHeroes"] = (a, b) => AddHeroes(false);
            handlers["admin/resetFusionTuto"] = (a, b) => SetPlayerFlag("FusionTutorialDone", false);
            handlers["admin/resetEvolutionTuto"] = (a, b) => SetPlayerFlag("EvolutionTutorialDone", false);
            handlers["admin/triggerReconquering"] = (a, b) => Ok();
            handlers["admin/setPlayerData"] = (a, b) => SetPlayerData(b);
        }

        /// <summary>
        /// The answer to the path: the longest registered url that starts it, with the segments
        /// after it as arguments. An unknown url is a 404.
        /// </summary>
        public JToken Handle(string method, string path, JToken body)
        {
            string[] segments = path.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
            for (int length = segments.Length; length > 0; length--)
            {
                Handler handler;
                if (handlers.TryGetValue(string.Join("/", segments, 0, length), out handler))
                {
                    if (method != "GET" && method != "POST")
                    {
                        throw new ServerError(405, "method " + method + " not allowed");
                    }
                    string[] args = segments.Skip(length).ToArray();
                    lock (docs.Lock)
                    {
                        return handler(args, body);
                    }
                }
            }
            throw new ServerError(404, "unknown url " + path);
        }

        private static string Arg(string[] args, int index)
        {
            if (index >= args.Length)
            {
                throw new ServerError(400, "missing argument " + index);
            }
            return args[index];
        }

        private static JObject Ok()
        {
            return new JObject { ["success"] = true };
        }

        private static string Now()
        {
            return Stamp(GameServer.Clock());
        }

        private static string Stamp(DateTime time)
        {
            return time.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
        }

        private static DateTime Date(JToken value)
        {
            if (value == null || value.Type == JTokenType.Null)
            {
                return GameServer.Clock();
            }
            if (value.Type == JTokenType.Date)
            {
                return ((DateTime)value).ToUniversalTime();
            }
            return DateTime.Parse((string)value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
        }

        private static string NewId()
        {
            return Guid.NewGuid().ToString();
        }

        // Player

        private JObject Player
        {
            get { return docs.Object("player"); }
        }

        private string PlayerId
        {
            get { return (string)Player["playerUUID"]; }
        }

        /// <summary>
        /// The player document with the player's alliance and league filled in from theirs.
        /// </summary>
        private JToken PlayerAnswer()
        {
            UpdateResearch();
            GrowMapResources();
            StartEventExpedition();
            JObject answer = (JObject)Player.DeepClone();
            string allianceId = (string)Player["allianceId"];
            answer["Alliance"] = allianceId == null ? null : FindAlliance(allianceId)?.DeepClone();
            answer["ActiveBoosts"] = RunningBoosts();
            answer["League"] = League().DeepClone();
            return answer;
        }

        private JObject Totals(int? leftInRoom)
        {
            JObject bag = (JObject)Player["CurrencyBag"];
            JObject answer = new JObject { ["titanium"] = bag["titanium"], ["uranium"] = bag["uranium"], ["coins"] = bag["coins"] };
            if (leftInRoom.HasValue)
            {
                answer["leftInRoom"] = leftInRoom.Value;
            }
            return answer;
        }

        /// <summary>The debug menu's edit: the posted fields replace the player's.</summary>
        private JToken SetPlayerData(JToken body)
        {
            Player.Merge(body, new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Replace });
            docs.Save("player");
            return PlayerAnswer();
        }

        private JToken SetPlayerFlag(string name, bool value)
        {
            Player[name] = value;
            docs.Save("player");
            return Ok();
        }

        /// <summary>
        /// Pays the research's next level in coins (with premium the coins the player lacks in
        /// gems) and starts it, once a research whose time has passed is finished; refused while
        /// another runs or without the payment.
        /// </summary>
        private JToken StartResearch(string research, bool premium)
        {
            NoResearchRunning();
            JToken next = NextResearchLevel(research);
            Player["CurrentResearchCost"] = Pay(new JObject { ["coins"] = next["coinCost"] }, premium);
            Player["CurrentResearchType"] = CamelToEnum(research);
            Player["CurrentResearchStartDate"] = Now();
            Player["CurrentResearchTime"] = next["buildTime"];
            docs.Save("player");
            return Ok();
        }

        private JToken FinishResearchNow(string research)
        {
            JObject researchLevels = (JObject)(Ship["researchLevels"] ?? (Ship["researchLevels"] = new JObject()));
            researchLevels[research] = ((int?)researchLevels[research] ?? 0) + 1;
            docs.Save("ship");
            Player["CurrentResearchType"] = null;
            Player["CurrentResearchCost"] = null;
            Player["ResearchJustFinished"] = research;
            docs.Save("player");
            return Ok();
        }

        private static string CamelToEnum(string camelCase)
        {
            System.Text.StringBuilder result = new System.Text.StringBuilder();
            for (int i = 0; i < camelCase.Length; i++)
            {
                if (i > 0 && char.IsUpper(camelCase[i]))
                {
                    result.Append('_');
                }
                result.Append(char.ToUpperInvariant(camelCase[i]));
            }
            return result.ToString();
        }

        private JToken TopList()
        {
            JArray list = new JArray(docs.Array("toplist").Select(x => x.DeepClone()));
            JObject self = new JObject
            {
                ["name"] = Player["PlayerName"],
                ["level"] = Player["Level"],
                ["xp"] = Player["Xp"],
                ["score"] = Player["Score"],
                ["ship"] = Ship["shipId"],
                ["power"] = 0,
                ["alliance"] = (string)Player["allianceId"] == null ? null : FindAlliance((string)Player["allianceId"])?.DeepClone()
            };
            list.Add(self);
            return new JArray(list.OrderByDescending(x => (int?)x["score"] ?? 0));
        }

        // Ship and rooms

        private JObject Ship
        {
            get { return docs.Object("ship"); }
        }

        private JArray Rooms
        {
            get { return (JArray)Ship["rooms"]; }
        }

        private JObject FindRoom(string roomId)
        {
            return Rooms.OfType<JObject>().FirstOrDefault(r => (string)r["roomId"] == roomId);
        }

        private JObject Room(string roomId)
        {
            JObject room = FindRoom(roomId);
            if (room == null)
            {
                throw new ServerError(404, "no room " + roomId);
            }
            return room;
        }

        /// <summary>
        /// The ship with each running build or upgrade that has run its time marked finished (one
        /// level up, justFinished in this answer only) and the seconds since each build and upgrade.
        /// </summary>
        private JToken ShipAnswer()
        {
            // The client sends the research's end event of the flag the player's answer brought
            // when the ship comes, and clears it: so does this, before a research ends here.
            if ((string)Player["ResearchJustFinished"] != null)
            {
                Player["ResearchJustFinished"] = null;
                docs.Save("player");
            }
            UpdateResearch();
            List<string> justFinished = UpdateBuilds();
            UpdateProduction();
            DropExpiredModules();
            JObject answer = (JObject)Ship.DeepClone();
            foreach (JObject room in ((JArray)answer["rooms"]).OfType<JObject>())
            {
                room["justFinished"] = justFinished.Contains((string)room["roomId"]);
                AddSeconds(room);
            }
            return answer;
        }

        private JToken RoomAnswer(JObject room)
        {
            UpdateBuilds();
            UpdateProduction();
            JObject answer = (JObject)room.DeepClone();
            AddSeconds(answer);
            return answer;
        }

        private static void AddSeconds(JObject room)
        {
            room["secondsSinceBuild"] = (long)(GameServer.Clock() - Date(room["buildDate"])).TotalSeconds;
            room["secondsSinceUpgrade"] = (long)(GameServer.Clock() - Date(room["upgradeDate"])).TotalSeconds;
        }

        private List<string> UpdateBuilds()
        {
            List<string> finished = new List<string>();
            Func<JObject, double> elapsed = room => (GameServer.Clock() - Date(((int?)room["upgradeLevel"] ?? 0) == 0 ? room["buildDate"] : room["upgradeDate"])).TotalSeconds
                + ((int?)room["speedupInSeconds"] ?? 0);
            Func<JObject, double> left = room => UpgradeTime((string)room["roomType"], ((int?)room["upgradeLevel"] ?? 0) + 1) - elapsed(room);
            // In the order they end, each after the production up to its end, which it may change.
            foreach (JObject room in Rooms.OfType<JObject>().Where(r => !((bool?)r["buildFinished"] ?? true)).OrderBy(left).ToList())
            {
                int next = ((int?)room["upgradeLevel"] ?? 0) + 1;
                double remaining = left(room);
                if (remaining <= 0)
                {
                    UpdateProduction(GameServer.Clock().AddSeconds(remaining));
                    room["upgradeLevel"] = next;
                    UpdateShipType(room);
                    WinXp(room);
                    room["buildFinished"] = true;
                    room["speedupInSeconds"] = 0;
                    StartModule(room, GameServer.Clock().AddSeconds(remaining));
                    finished.Add((string)room["roomId"]);
                }
            }
            if (finished.Count > 0)
            {
                docs.Save("ship");
            }
            return finished;
        }

        private int UpgradeTime(string roomType, int level)
        {
            JArray levels = UpgradeLevels(roomType);
            if (levels == null || level >= levels.Count)
            {
                return 0;
            }
            return (int?)levels[level]["upgradeTime"] ?? 0;
        }

        private JToken CreateRoom(JToken body, bool premium)
        {
            if (!(body is JObject))
            {
                throw new ServerError(400, "no room data");
            }
            JObject room = (JObject)body.DeepClone();
            room["roomId"] = NewId();
            room["shipId"] = Ship["shipId"];
            room["buildDate"] = Now();
            room["upgradeDate"] = Now();
            room["upgradeLevel"] = (int?)body["upgradeLevel"] ?? 0;
            room["buildFinished"] = false;
            room["justFinished"] = false;
            room["speedupInSeconds"] = 0;
            room.Remove("secondsSinceBuild");
            room.Remove("secondsSinceUpgrade");
            ChooseModuleBonus(room);
            PayNextLevel(room, premium);
            Rooms.Add(room);
            docs.Save("ship");
            return new JObject { ["room"] = new JObject { ["roomId"] = room["roomId"], ["secondsSinceBuild"] = 0 } };
        }

        private JToken MoveRoom(string[] args)
        {
            JObject room = Room(Arg(args, 0));
            // What was made where the modules' bonus reached is counted before the room moves.
            UpdateProduction();
            room["gridX"] = int.Parse(Arg(args, 1), CultureInfo.InvariantCulture);
            room["gridY"] = int.Parse(Arg(args, 2), CultureInfo.InvariantCulture);
            room["doorPlacement"] = int.Parse(Arg(args, 3), CultureInfo.InvariantCulture);
            docs.Save("ship");
            return Ok();
        }

        private JToken StartUpgrade(string roomId, bool premium)
        {
            JObject room = Room(roomId);
            if (!((bool?)room["buildFinished"] ?? true))
            {
                throw new ServerError(409, "room " + roomId + " is already being built");
            }
            PayNextLevel(room, premium);
            room["upgradeDate"] = Now();
            room["buildFinished"] = false;
            room["speedupInSeconds"] = 0;
            docs.Save("ship");
            return new JObject { ["secondsSinceUpgrade"] = 0 };
        }

        /// <summary>
        /// Finishes the running build or upgrade, or with instant an upgrade not yet started: one
        /// level up.
        /// </summary>
        private JToken FinishNow(string roomId, bool instant)
        {
            JObject room = Room(roomId);
            bool running = !((bool?)room["buildFinished"] ?? true);
            if (!running && !instant)
            {
                throw new ServerError(409, "room " + roomId + " is not being built");
            }
            Pay(new JObject { ["gems"] = FinishGems(room, running) });
            room.Remove("paid");
            room["upgradeLevel"] = ((int?)room["upgradeLevel"] ?? 0) + 1;
            UpdateShipType(room);
            WinXp(room);
            room["buildFinished"] = true;
            room["speedupInSeconds"] = 0;
            room["upgradeDate"] = Now();
            StartModule(room, GameServer.Clock());
            docs.Save("ship");
            return Ok();
        }

        private JToken CancelBuild(string roomId)
        {
            JObject room = Room(roomId);
            RefundPaid(room);
            room.Remove();
            docs.Save("ship");
            return Ok();
        }

        private JToken CancelUpgrade(string roomId)
        {
            JObject room = Room(roomId);
            RefundPaid(room);
            room["buildFinished"] = true;
            room["speedupInSeconds"] = 0;
            docs.Save("ship");
            return Ok();
        }

        private JToken OtherShip(string shipId)
        {
            if (shipId == (string)Ship["shipId"])
            {
                return Ship;
            }
            JToken ship = docs.Array("othership").FirstOrDefault(s => (string)s["shipId"] == shipId);
            if (ship == null)
            {
                throw new ServerError(404, "no ship " + shipId);
            }
            return ship;
        }

        private JToken CreateShip(JToken body)
        {
            if (!(body is JObject))
            {
                throw new ServerError(400, "no ship data");
            }
            JObject ship = (JObject)body.DeepClone();
            ship["shipId"] = NewId();
            foreach (JObject room in ((JArray)ship["rooms"] ?? new JArray()).OfType<JObject>())
            {
                room["roomId"] = NewId();
                room["shipId"] = ship["shipId"];
            }
            NameNewHeroes(ship);
            docs.Array("othership").Add(ship);
            docs.Save("othership");
            return ship;
        }

        /// <summary>
        /// Replaces the ship of the same id (the player's or another); rooms and active heroes
        /// without an id get one.
        /// </summary>
        private JToken UpdateShip(JToken body)
        {
            if (!(body is JObject))
            {
                throw new ServerError(400, "no ship data");
            }
            JObject ship = (JObject)body.DeepClone();
            string shipId = (string)ship["shipId"];
            foreach (JObject room in ((JArray)ship["rooms"] ?? new JArray()).OfType<JObject>())
            {
                if (string.IsNullOrEmpty((string)room["roomId"]))
                {
                    room["roomId"] = NewId();
                }
                room["shipId"] = shipId;
            }
            NameNewHeroes(ship);
            if (shipId == (string)Ship["shipId"])
            {
                docs.Set("ship", ship);
                return ship;
            }
            JArray others = docs.Array("othership");
            JToken old = others.FirstOrDefault(s => (string)s["shipId"] == shipId);
            if (old == null)
            {
                throw new ServerError(404, "no ship " + shipId);
            }
            old.Replace(ship);
            docs.Save("othership");
            return ship;
        }

        /// <summary>The ship's active heroes without an id (new ones, as the editor sends them) get one.</summary>
        private static void NameNewHeroes(JObject ship)
        {
            foreach (JObject hero in (ship["activeHeroes"] as JArray ?? new JArray()).OfType<JObject>().Where(h => string.IsNullOrEmpty((string)h["heroId"])))
            {
                hero["heroId"] = NewId();
            }
        }

        // Heroes

        private JObject Heroes
        {
            get { return docs.Object("heroes"); }
        }

        private JArray HeroList
        {
            get { return (JArray)Heroes["heroes"]; }
        }

        private JObject Hero(string heroId)
        {
            JObject hero = HeroList.OfType<JObject>().FirstOrDefault(h => (string)h["heroId"] == heroId);
            if (hero == null)
            {
                throw new ServerError(404, "no hero " + heroId);
            }
            return hero;
        }

        /// <summary>
        /// Pays the next slot level's cost from the hero settings, the part the player lacks in
        /// gems, and raises the level; refused at the last level or without the payment.
        /// </summary>
        private JToken AddInventorySlots()
        {
            JArray levels = (JArray)HeroSettings["inventorySlotProgression"];
            int next = ((int?)Player["HeroInventorySlotLevel"] ?? 0) + 1;
            if (next >= levels.Count)
            {
                throw new ServerError(400, "no more hero slots to buy");
            }
            if (levels[next]["cost"] is JObject cost)
            {
                Pay(cost, true);
            }
            Player["HeroInventorySlotLevel"] = next;
            docs.Save("player");
            return Heroes;
        }

        /// <summary>Pays the hero type's evolution material of the stars held and adds a star; refused at the most stars or without the material.</summary>
        private JToken Evolve(string heroId)
        {
            JObject hero = Hero(heroId);
            int stars = (int?)hero["currentStars"] ?? 1;
            if (stars >= (int)hero["heroType"]["maxStars"])
            {
                throw new ServerError(400, "the hero has its most stars");
            }
            Pay((JObject)hero["heroType"]["evolutionMaterial"][stars]);
            hero["currentStars"] = stars + 1;
            docs.Save("heroes");
            return hero;
        }

        /// <summary>
        /// Pays the coins of fusing each source hero into the destination (with premium the coins
        /// the player lacks in gems); the sources leave the inventory and the destination gains
        /// their XP and the trait levels of the trait heroes, and is answered. Refused without the
        /// payment or the room for those trait levels.
        /// </summary>
        private JToken Fuse(JToken body, bool premium)
        {
            string destination = (string)body?["destinationHeroID"];
            JObject target = Hero(destination);
            List<JObject> sources = (body?["sourceHeroIDs"] as JArray ?? new JArray()).Select(id => (string)id).Where(id => id != destination).Select(Hero).ToList();
            List<int> xps = sources.Select(source => FusionXp(target, source)).ToList();
            JArray traitLevels = RaisedTraitLevels(target, sources.Count(source => (string)source["heroType"]["category"] == "TRAIT_HERO"));
            Pay(new JObject { ["coins"] = xps.Sum(xp => FusionCost(target, xp)) }, premium);
            foreach (JObject source in sources)
            {
                RemoveHero((string)source["heroId"]);
            }
            GainXp(target, xps.Sum());
            target["traitLevels"] = traitLevels;
            docs.Save("heroes");
            return target;
        }

        /// <summary>The hero leaves the inventory and the player wins its sell reward.</summary>
        private JToken SellHero(string heroId)
        {
            Credit(SellReward(Hero(heroId)));
            RemoveHero(heroId);
            docs.Save("heroes");
            return Ok();
        }

        /// <summary>The hero leaves the inventory and, as the client removes it there too, the ship's active heroes.</summary>
        private void RemoveHero(string heroId)
        {
            Hero(heroId).Remove();
            if (Ship["activeHeroes"] is JArray active)
            {
                foreach (JToken gone in active.Where(h => (string)h["heroId"] == heroId).ToList())
                {
                    gone.Remove();
                }
                docs.Save("ship");
            }
        }

        /// <summary>
        /// The tutorial's answer: an empty loot and the first hero of the inventory as the one to
        /// work on; the tutorial is marked done.
        /// </summary>
        private JToken TutorialAnswer(string doneFlag, string heroField)
        {
            Player[doneFlag] = true;
            docs.Save("player");
            JToken first = HeroList.FirstOrDefault();
            return new JObject
            {
                ["loot"] = new JObject { ["currency"] = new JObject(), ["heroes"] = new JArray() },
                [heroField] = first == null ? null : first["heroId"]
            };
        }

        private JToken AddHeroes(bool oneRandom)
        {
            JArray types = (JArray)Heroes["heroTypes"];
            if (types == null || types.Count == 0)
            {
                throw new ServerError(409, "no hero types");
            }
            IEnumerable<JToken> picked = oneRandom ? new[] { types[random.Next(types.Count)] } : types.ToArray();
            JObject last = null;
            foreach (JToken type in picked)
            {
                last = new JObject
                {
                    ["heroId"] = NewId(),
                    ["playerid"] = PlayerId,
                    ["xp"] = 0,
                    ["heroType"] = type.DeepClone(),
                    ["currentStars"] = 1,
                    ["traitLevels"] = new JArray(),
                    ["active"] = false
                };
                HeroList.Add(last);
            }
            docs.Save("heroes");
            return oneRandom ? last : Ok();
        }

        // Alliance

        private JObject FindAlliance(string allianceId)
        {
            return docs.Array("alliances").OfType<JObject>().FirstOrDefault(x => (string)x["allianceId"] == allianceId);
        }

        private JObject Alliance(string allianceId)
        {
            JObject alliance = FindAlliance(allianceId);
            if (alliance == null)
            {
                throw new ServerError(404, "no alliance " + allianceId);
            }
            return alliance;
        }

        private JObject OwnAlliance()
        {
            string allianceId = (string)Player["allianceId"];
            if (allianceId == null)
            {
                throw new ServerError(409, "the player is in no alliance");
            }
            return Alliance(allianceId);
        }

        private static JArray Members(JObject alliance, string field)
        {
            JArray members = alliance[field] as JArray;
            if (members == null)
            {
                members = new JArray();
                alliance[field] = members;
            }
            return members;
        }

        private static JObject Member(JArray members, string playerId)
        {
            return members.OfType<JObject>().FirstOrDefault(m => (string)m["playerId"] == playerId);
        }

        private static string SearchText(JToken body)
        {
            if (body is JObject)
            {
                JProperty first = ((JObject)body).Properties().FirstOrDefault(p => p.Value.Type == JTokenType.String);
                return first == null ? string.Empty : (string)first.Value;
            }
            return body == null ? string.Empty : body.ToString();
        }

        private JToken SuggestedAlliances(string search)
        {
            string own = (string)Player["allianceId"];
            return new JArray(docs.Array("alliances").OfType<JObject>()
                .Where(x => (string)x["allianceId"] != own)
                .Where(x => string.IsNullOrEmpty(search) || ((string)x["name"] ?? string.Empty).IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0));
        }

        private JObject SelfAsMember(string role)
        {
            return new JObject
            {
                ["playerId"] = PlayerId,
                ["name"] = Player["PlayerName"],
                ["shipId"] = Ship["shipId"],
                ["level"] = Player["Level"],
                ["score"] = Player["Score"],
                ["power"] = 0,
                ["donations"] = 0,
                ["recentlyDonated"] = false,
                ["allianceRole"] = role
            };
        }

        private JToken JoinAlliance(string allianceId)
        {
            if ((string)Player["allianceId"] != null)
            {
                throw new ServerError(409, "the player is already in an alliance");
            }
            JObject alliance = Alliance(allianceId);
            Members(alliance, "members").Add(SelfAsMember("MEMBER"));
            Player["allianceId"] = allianceId;
            Player["AllianceRequests"] = new JArray();
            docs.Save("alliances");
            docs.Save("player");
            return alliance;
        }

        private JToken ApplyForAlliance(string allianceId)
        {
            JObject alliance = Alliance(allianceId);
            JArray requests = Members(alliance, "memberRequests");
            if (Member(requests, PlayerId) == null)
            {
                requests.Add(SelfAsMember("NO_ALLIANCE"));
            }
            JArray applied = (JArray)(Player["AllianceRequests"] ?? (Player["AllianceRequests"] = new JArray()));
            if (!applied.Any(x => (string)x == allianceId))
            {
                applied.Add(allianceId);
            }
            docs.Save("alliances");
            docs.Save("player");
            return Ok();
        }

        private JToken AcceptMember(string playerId)
        {
            JObject alliance = OwnAlliance();
            JObject request = Member(Members(alliance, "memberRequests"), playerId);
            if (request == null)
            {
                throw new ServerError(404, "no request from " + playerId);
            }
            request.Remove();
            request["allianceRole"] = "MEMBER";
            Members(alliance, "members").Add(request);
            docs.Save("alliances");
            return Ok();
        }

        private JToken DeclineMember(string playerId)
        {
            JObject request = Member(Members(OwnAlliance(), "memberRequests"), playerId);
            if (request == null)
            {
                throw new ServerError(404, "no request from " + playerId);
            }
            request.Remove();
            docs.Save("alliances");
            return Ok();
        }

        private static readonly string[] Roles = { "MEMBER", "OFFICER", "LEADER" };

        /// <summary>The leader promotes or demotes another member; a new leader makes the old one an officer.</summary>
        private JToken ChangeRole(string playerId, int step)
        {
            JObject alliance = OwnAlliance();
            JObject self = Member(Members(alliance, "members"), PlayerId);
            if ((string)self?["allianceRole"] != "LEADER")
            {
                throw new ServerError(403, "only the leader changes roles");
            }
            JObject member = Member(Members(alliance, "members"), playerId);
            if (member == null)
            {
                throw new ServerError(404, "no member " + playerId);
            }
            int index = Array.IndexOf(Roles, (string)member["allianceRole"]) + step;
            if (index < 0 || index >= Roles.Length || member == self)
            {
                throw new ServerError(409, "no role beyond " + member["allianceRole"]);
            }
            member["allianceRole"] = Roles[index];
            if (Roles[index] == "LEADER")
            {
                self["allianceRole"] = "OFFICER";
            }
            docs.Save("alliances");
            return Ok();
        }

        private JToken KickMember(string playerId)
        {
            JObject member = Member(Members(OwnAlliance(), "members"), playerId);
            if (member == null)
            {
                throw new ServerError(404, "no member " + playerId);
            }
            member.Remove();
            docs.Save("alliances");
            return Ok();
        }

        /// <summary>
        /// The player leaves, with the boosts the client clears; a leader leaves the lead to the
        /// first remaining member in the client's order (officers, then by donations), and the
        /// last member leaves no alliance behind.
        /// </summary>
        private JToken LeaveAlliance()
        {
            JObject alliance = OwnAlliance();
            JArray members = Members(alliance, "members");
            Member(members, PlayerId)?.Remove();
            if (members.Count == 0)
            {
                alliance.Remove();
            }
            else if (!members.Any(m => (string)m["allianceRole"] == "LEADER"))
            {
                members.OfType<JObject>().OrderByDescending(m => (string)m["allianceRole"] == "OFFICER").ThenByDescending(m => (int?)m["donations"] ?? 0).First()["allianceRole"] = "LEADER";
            }
            Player["allianceId"] = null;
            Player["ActiveBoosts"] = new JObject();
            docs.Save("alliances");
            docs.Save("player");
            return Ok();
        }

        /// <summary>The leader pays the next level's levelUpCost (allianceProgression) from the treasury.</summary>
        private JToken LevelUpAlliance()
        {
            JObject alliance = OwnAlliance();
            JArray progression = (JArray)AllianceSettings["allianceProgression"];
            int level = (int?)alliance["level"] ?? 1;
            if (OwnRole(alliance) != "LEADER")
            {
                throw new ServerError(403, "only the leader levels up the alliance");
            }
            if (level + 1 >= progression.Count || (int)alliance["treasury"] < (int)progression[level + 1]["levelUpCost"])
            {
                throw new ServerError(409, "the treasury does not pay the next level");
            }
            alliance["treasury"] = (int)alliance["treasury"] - (int)progression[level + 1]["levelUpCost"];
            alliance["level"] = level + 1;
            docs.Save("alliances");
            return Ok();
        }

        /// <summary>
        /// The alliance center's coin donation, once the cooldown is over; with premium the coins
        /// the player lacks are paid in gems.
        /// </summary>
        private JToken Donate(bool premium)
        {
            JObject alliance = OwnAlliance();
            if (DonationCooldownEnd() > GameServer.Clock())
            {
                throw new ServerError(409, "the donation cooldown is not over");
            }
            int coins = (int)DonationAmounts()["donationAmountCoins"];
            Pay(new JObject { ["coins"] = coins }, premium);
            Donated(alliance, coins, 0);
            Player["LatestAllianceDonation"] = Now();
            docs.Save("alliances");
            docs.Save("player");
            return Ok();
        }

        /// <summary>When the coin donation's cooldown after the player's last donation ends.</summary>
        private DateTime DonationCooldownEnd()
        {
            return Date(Player["LatestAllianceDonation"]).AddSeconds((double)AllianceSettings["donationCooldown"]);
        }

        /// <summary>
        /// The coin donation's cooldown skipped for the gems of its time left, as the client prices
        /// a time skipped (GameSettingsManager.ConvertSecondsToPremium); refused without the gems.
        /// </summary>
        private JToken SkipDonationCooldown()
        {
            PayGems(SecondsToGems((int)Math.Ceiling((DonationCooldownEnd() - GameServer.Clock()).TotalSeconds)));
            Player["LatestAllianceDonation"] = "2000-01-01T00:00:00Z";
            docs.Save("player");
            return Ok();
        }

        // League and expeditions

        private JToken ClaimLeagueRewards()
        {
            JObject league = League();
            PayLeagueReward(league);
            league["previousLeagueRank"] = 0;
            league["previousLeagueLevel"] = 0;
            league["previousLeagueHighScore"] = false;
            league["joined"] = true;
            docs.Save("league");
            return league;
        }

        /// <summary>
        /// The expedition starts again at the chapter (tier) for the chrono spheres of the fights
        /// undone (resetCostPerFight each, rounded up, as the client's reset window counts them),
        /// with premium the spheres the player lacks in gems. Refused, with nothing taken, for a
        /// chapter beyond the current one or without the payment.
        /// </summary>
        private JToken ResetExpedition(string expeditionId, string tier, bool premium)
        {
            JToken expedition = docs.Get("gamesettings")["expeditions"]?[expeditionId];
            JObject current = ExpeditionState(expeditionId);
            int target = int.Parse(tier, CultureInfo.InvariantCulture);
            int maxStage = (int)expedition["maxStage"];
            int stage = (int)current["stage"] == -1 ? maxStage : (int)current["stage"];
            if (target < 1 || target > (int)current["tier"])
            {
                throw new ServerError(400, "no chapter " + tier + " to go back to");
            }
            int spheres = (int)Math.Ceiling((double)expedition["resetCostPerFight"] * (((int)current["tier"] - target) * maxStage + stage));
            Pay(new JObject { ["chronoSphere"] = spheres }, premium);
            JObject state = new JObject
            {
                ["tier"] = target,
                ["stage"] = 0,
                ["encounter"] = StageEncounter(expedition, 0)
            };
            current.Replace(state);
            docs.Save("player");
            return state;
        }
    }
}
