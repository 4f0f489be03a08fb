/*
 * Drives the alliance screens with scripted commands to a Game ("click", "type", "wait", "show")
 * and checks each outcome in up to three places: the client state in the PlayerDataManager
 * singleton, the server-side documents from game.Document, and the text dump that "show" returns
 * for a UI path. Some tests first edit a document, such as the treasury or a currency, so that the
 * run starts from a chosen case. Tests about other alliances start from LeftAlliance, which ends
 * on the join window. The rest start inside the starting alliance, which the player leads.
 * Overlays and Occurrences read the UI text and active windows for the assertions.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class AllianceTests
    {
        const string Window = "CommonUi/OverlayContainer/AllianceWindow";

        /// <summary>
        /// Client-side view of the player, compared in the tests with the server's "player" and
        /// "alliances" documents.
        /// </summary>
        static PlayerDataManager Player => PlayerDataManager.Instance;

        /// <summary>The start's player leads an alliance: leaving it (through the confirm window) opens the way to others.</summary>
        static Game LeftAlliance()
        {
            // The steps run in order: the info view opens on the alliance button, so the leave
            // button is only reachable after it and its wait.
            Game game = new Game();
            game.Run("click CommonUi/AllianceButtons/allianceButton", "wait 1", "click InfoContainer/LeaveAllianceButton", "click ConfirmWindow/YesButton", "wait 1");
            Assert.Null(Player.Alliance);
            Assert.Equal(AllianceMemberType.NO_ALLIANCE, Player.AllianceRole);
            Assert.Null((string)game.Document("player")["allianceId"]);
            // The leader who leaves leaves the lead to the officer.
            Assert.Equal("LEADER", (string)game.Document("alliances")[0]["members"].Single()["allianceRole"]);
            // Callers begin on the join window that this opens.
            game.Run("click CommonUi/AllianceButtons/joinAllianceButton", "wait 1");
            return game;
        }

        /// <summary>
        /// An open alliance is joined at once, with no request step.
        /// </summary>
        [Fact]
        public void BrowsingSearchingAndJoiningAnOpenAlliance()
        {
            Game game = LeftAlliance();
            // Each listed alliance has one join button, so counting them counts the results: three
            // before any search.
            Assert.Equal(3, Occurrences(game.Run("show JoinAllianceWindow/ScrollRect"), "JoinAllianceButton ["));
            // The line that showed the first alliance's points shows none for one without them.
            game.Document("alliances")[2]["rankingPoints"] = null;
            // The query is typed in lower case with spaces around it and still matches exactly one
            // alliance, the one named "Quiet Nebula".
            string found = game.Run("type JoinAllianceWindow/SearchBox  quiet ", "click JoinAllianceWindow/SearchButton", "wait 1", "show JoinAllianceWindow/ScrollRect");
            Assert.Contains("AllianceName \"Quiet Nebula\"", found);
            Assert.DoesNotContain("RankingPointsText \"450\"", found);
            Assert.Equal(1, Occurrences(found, "JoinAllianceButton ["));
            game.Run("click JoinAllianceButton", "wait 2");
            Assert.Equal("Quiet Nebula", Player.Alliance.name);
            Assert.Equal(AllianceMemberType.MEMBER, Player.AllianceRole);
            Assert.Contains("Title \"Quiet Nebula\"", game.Run("show " + Window));
        }

        /// <summary>
        /// The "Iron" search finds the alliance that only takes requests, so joining it files a
        /// request and grants no membership.
        /// </summary>
        [Fact]
        public void ApplyingToARequestOnlyAllianceIsRemembered()
        {
            Game game = LeftAlliance();
            game.Run("type JoinAllianceWindow/SearchBox Iron", "click JoinAllianceWindow/SearchButton", "wait 1", "click JoinAllianceButton", "wait 1");
            Assert.Null(Player.Alliance);
            // The same alliance id is stored both in the client's request list and in the player
            // document's "AllianceRequests".
            Assert.Contains("a1000000-0000-4000-8000-000000000002", Player.AllianceRequests);
            Assert.Contains("a1000000-0000-4000-8000-000000000002", game.Document("player")["AllianceRequests"].Select(x => (string)x));
        }

        [Fact]
        public void CreatingAnAllianceMakesThePlayerItsLeader()
        {
            Game game = LeftAlliance();
            // A single click on TypeButton is what leaves the new alliance set to REQUEST_ONLY, as
            // the assertion below checks.
            game.Run("click JoinAllianceWindow/CreateAllianceButton", "type EditAllianceWindow/nameInput Night Owls", "click EditAllianceWindow/TypeButton",
                "click EditAllianceWindow/SaveButton", "wait 1");
            Assert.Equal("Night Owls", Player.Alliance.name);
            Assert.Equal(AllianceType.REQUEST_ONLY, Player.Alliance.inviteType);
            Assert.Equal(AllianceMemberType.LEADER, Player.AllianceRole);
            Assert.Contains("Title \"Night Owls\"", game.Run("show " + Window));

            // Edited at once, the alliance window comes back alone on top.
            game.Run("click MembersContainer/InfoButton", "click InfoContainer/EditAllianceButton", "click EditAllianceWindow/SaveButton", "wait 1");
            // Overlays lists the active windows under the overlay container, so the edit window
            // must have closed and no other window may be left open.
            Assert.Equal(new[] { "AllianceWindow" }, Overlays());
        }

        [Fact]
        public void EditingTheOwnAllianceSendsTheNewDescription()
        {
            // A fresh Game starts with the player leading the first alliance document, so the edit
            // button is shown right away.
            Game game = new Game();
            game.Run("click CommonUi/AllianceButtons/allianceButton", "wait 1", "click InfoContainer/EditAllianceButton",
                "type EditAllianceWindow/descriptionInput Only night flights.", "click EditAllianceWindow/SaveButton", "wait 1");
            Assert.Equal("Only night flights.", Player.Alliance.description);
            Assert.Equal("Only night flights.", (string)game.Document("alliances")[0]["description"]);
            Assert.Contains("\"Only night flights.\"", game.Run("show " + Window + "/InfoContainer/Description"));
        }

        [Fact]
        public void TheOwnAllianceShowsMembersByRankAndTheLeaderSeesRequests()
        {
            Game game = new Game();
            // CancelButton leaves the info view for the members view, which also holds the pending
            // requests.
            string members = game.Run("click CommonUi/AllianceButtons/allianceButton", "wait 1", "click InfoContainer/CancelButton", "show " + Window + "/MembersContainer");
            // Captain's line comes before Vega's, so members are ordered by rank and not by name.
            Assert.True(members.IndexOf("\"Captain\"") < members.IndexOf("\"Vega\""));
            Assert.Contains("PlayerName \"Orion\"", members);
            Assert.Contains("AcceptPlayerButton", members);
        }

        [Fact]
        public void TheLeaderAcceptsARequestAndKicksAMember()
        {
            Game game = new Game();
            // The first member line's edit button opens the panel for Vega, the member the
            // assertions expect to be kicked.
            game.Run("click CommonUi/AllianceButtons/allianceButton", "wait 1", "click InfoContainer/CancelButton", "click AllianceWindow.AllianceMemberLinePrefab(Clone)/EditMemberButton",
                "click EditMemberPanel/Content/Grid/KickButton", "click ConfirmWindow/YesButton", "wait 1");
            Assert.DoesNotContain(Player.Alliance.members, m => m.name == "Vega");
            game.Run("click AcceptPlayerButton", "wait 1");
            Assert.Contains(Player.Alliance.members, m => m.name == "Orion" && m.allianceRole == AllianceMemberType.MEMBER);
            Assert.Empty(Player.Alliance.memberRequests);
            // The server's member list keeps its order: the player first, then the newly accepted
            // Orion.
            Assert.Equal(new[] { "Captain", "Orion" }, game.Document("alliances")[0]["members"].Select(m => (string)m["name"]));
        }

        [Fact]
        public void TheLeaderLevelsUpTheAllianceOnceTheTreasuryCoversIt()
        {
            Game game = new Game();
            // The treasury is raised in the document before the window opens, so the client loads
            // 5000.
            game.Document("alliances")[0]["treasury"] = 5000;
            game.Run("click CommonUi/AllianceButtons/allianceButton", "wait 1", "click InfoContainer/DonationBox/LevelUpSlider/LevelUpButton", "wait 1");
            Assert.Equal(3, Player.Alliance.level);
            // 5000 minus the 1000 left means this level-up cost 4000.
            Assert.Equal(1000, Player.Alliance.treasury);
            Assert.Equal(3, (int)game.Document("alliances")[0]["level"]);
            Assert.Equal(1000, (int)game.Document("alliances")[0]["treasury"]);
            Assert.Contains(LocalizationController.instance.Localize("InfoAlliance_AllianceLevel") + ": 3", game.Run("show " + Window + "/InfoContainer/DonationBox"));
        }

        [Fact]
        public void ACoinDonationFillsTheTreasuryAndASecondOneWaitsForTheCooldown()
        {
            Game game = new Game();
            game.Run("click CommonUi/AllianceButtons/allianceButton", "wait 1", "click InfoContainer/DonationBox/DonateButton",
                "click DonationButtonCoins/CostContainer/CoinButton", "wait 1");
            // A 100-coin donation takes the player from 5000 to 4900 coins and the treasury from
            // 1200 to 1300.
            Assert.Equal(4900, Player.Coins);
            Assert.Equal(1300, Player.Alliance.treasury);
            Assert.False(Player.CoinDonationReady());
            // PlayerDonationsText shows the treasury total of 1300, not the player's own 100.
            Assert.Contains("PlayerDonationsText \"1300\"", game.Run("show " + Window + "/InfoContainer/DonationBox"));

            // A second donation right away hits the cooldown: a message is shown and neither the
            // coins nor the treasury change.
            string refused = game.Run("click InfoContainer/DonationBox/DonateButton", "click DonationButtonCoins/CostContainer/CoinButton", "show MessageSystem");
            Assert.Contains(LocalizationController.instance.Localize("Alliance_WaitForCooldown"), refused);
            Assert.Equal(4900, Player.Coins);
            Assert.Equal(1300, Player.Alliance.treasury);
        }

        /// <summary>The alliance window's info view, as it shows after the window is opened again.</summary>
        static string ReopenedDonationBox(Game game)
        {
            // Closing and reopening rebuilds the view from freshly loaded data, so the text
            // reflects what the server stored.
            return game.Run("click AllianceWindow/CloseButton", "click CommonUi/AllianceButtons/allianceButton", "wait 1", "show " + Window + "/InfoContainer/DonationBox");
        }

        [Fact]
        public void DonationsAreKeptByTheirAmountsAndChargeThePlayer()
        {
            Game game = new Game(player: p => p["CurrencyBag"]["coins"] = 40);
            // 100 coins with 40 held: the other 60 in gems (1), then the gem donation's 5 for 1 gem.
            game.Run("click CommonUi/AllianceButtons/allianceButton", "wait 1", "click InfoContainer/DonationBox/DonateButton",
                "click DonationButtonCoins/CostContainer/CoinButton", "click confirmPremiumPanel/ConfirmButton", "wait 1",
                "click InfoContainer/DonationBox/DonateButton", "click DonationButtonGems/CostContainer/PremiumButton", "click confirmPremiumPanel/ConfirmButton", "wait 1");
            JToken alliance = game.Document("alliances")[0], bag = game.Document("player")["CurrencyBag"];
            // 1200 + 100 coin donation + 5 from the gem donation = 1305.
            Assert.Equal(1305, (int)alliance["treasury"]);
            // The first member's donations add up both gifts: 100 + 5.
            Assert.Equal(105, (int)alliance["members"][0]["donations"]);
            // Gems go from 250 to 248: one covered the 60 missing coins and one paid for the gem
            // donation.
            Assert.Equal(new[] { 0, 248 }, new[] { (int)bag["coins"], (int)bag["gems"] });
            Assert.Contains("PlayerDonationsText \"1305\"", ReopenedDonationBox(game));
        }

        [Fact]
        public void AGemDonationOrBoostWithoutTheGemsIsRefusedAndGrantsNothing()
        {
            Game game = new Game(player: p => p["CurrencyBag"]["gems"] = 0);
            // The client's copy holds gems that the server's player has not: the server refuses.
            Player.CurrencyBag.gems = 250;
            game.Run("click CommonUi/AllianceButtons/allianceButton", "wait 1", "click InfoContainer/DonationBox/DonateButton",
                "click DonationButtonGems/CostContainer/PremiumButton", "click confirmPremiumPanel/ConfirmButton", "wait 1");
            // The treasury stays at its starting 1200 because the server refused the donation.
            Assert.Equal(1200, (int)game.Document("alliances")[0]["treasury"]);
            Assert.Contains("PlayerDonationsText \"1200\"", ReopenedDonationBox(game));
            // Without the gems the premium panel refuses: no boost runs, not even in the client.
            Player.CurrencyBag.gems = 0;
            string refused = game.Run("click InfoContainer/CancelButton", "click MembersContainer/BoostsButton", "wait 1", "click boostLineContainer/LASER/FundButton",
                "click LargeWindowSize/DonationTypes/DonationButtonGems/CostContainer/PremiumButton", "click confirmPremiumPanel/ConfirmButton", "show MessageSystem");
            Assert.Contains(LocalizationController.instance.Localize("MsgSystem_NotEnoughPremium"), refused);
            // ActiveBoosts may be null when no boost was ever set, so both cases count as no LASER
            // boost.
            Assert.False(Player.ActiveBoosts != null && Player.ActiveBoosts.ContainsKey(RoomType.LASER));
            Assert.Empty((JObject)game.Document("player")["ActiveBoosts"]);
        }

        [Fact]
        public void ABoostFundedWithGemsIsKeptAndRaisesTheLasersDamageInAFight()
        {
            Game game = new Game();
            // The boosts window is closed and reopened after funding, so the shown state comes
            // from a fresh load.
            string boosts = game.Run("click CommonUi/AllianceButtons/allianceButton", "wait 1", "click InfoContainer/CancelButton", "click MembersContainer/BoostsButton",
                "click boostLineContainer/LASER/FundButton", "click LargeWindowSize/DonationTypes/DonationButtonGems/CostContainer/PremiumButton",
                "click confirmPremiumPanel/ConfirmButton", "wait 1", "click BoostsWindow/CloseButton", "click MembersContainer/BoostsButton", "wait 1", "show BoostsWindow");
            // Carriage returns are removed so that the newline-and-indent pattern matches under
            // either line ending.
            Assert.Contains("LASER\n      Active", boosts.Replace("\r", ""));
            // One gem paid for the boost: 250 down to 249.
            Assert.Equal(249, (int)game.Document("player")["CurrencyBag"]["gems"]);
            Assert.NotNull(game.Document("player")["ActiveBoosts"]["LASER"]);

            // Going to the starmap and attacking location1 starts a fight, where the player's ship
            // rooms get their FightRoom.
            game.Run("click BoostsWindow/CloseButton", "click AllianceWindow/CloseButton", "click BuildUi/MapButton", "wait 2",
                "click StarmapUi/LocationContainer/location1/Floater", "click StarmapUi/AttackPanel/AttackButton", "wait 2");
            FightRoom laser = SceneController.Instance.PlayerShip.Rooms.First(r => r.data.roomType == RoomType.LASER).FightRoom;
            // The hero may be null when no crew sits in the room, and it is passed on as null.
            int boosted = laser.GetFinalDamage(laser.crewHero?.Hero);
            Player.ActiveBoosts.Clear();
            int plain = laser.GetFinalDamage(laser.crewHero?.Hero);
            // Once the boosts are cleared, the same room's damage serves as the baseline. A 20%
            // boost is allowed to be off by 1 for rounding: with a plain damage of 50, the boosted
            // value must lie between 59 and 61.
            Assert.InRange(boosted, plain * 1.2 - 1, plain * 1.2 + 1);
        }

        [Fact]
        public void ALeaderWhoHandsOverBecomesAnOfficerAndNoLongerLevelsUp()
        {
            Game game = new Game();
            // The treasury is set high enough that the refusal below can only come from the
            // player's role.
            game.Document("alliances")[0]["treasury"] = 5000;
            game.Run("click CommonUi/AllianceButtons/allianceButton", "wait 1", "click InfoContainer/CancelButton", "click AllianceWindow.AllianceMemberLinePrefab(Clone)/EditMemberButton",
                "click EditMemberPanel/Content/Grid/PromoteButton", "click ConfirmWindow/YesButton", "wait 1");
            Assert.Equal(AllianceMemberType.OFFICER, Player.AllianceRole);
            // The server's members keep their order: the player, now an officer, then the promoted
            // member as leader.
            Assert.Equal(new[] { "OFFICER", "LEADER" }, game.Document("alliances")[0]["members"].Select(m => (string)m["allianceRole"]));
            // The level-up URL is called directly, past the UI, and Wait blocks until the answer
            // arrives.
            TitanWWW levelUp = new TitanWWW(Properties.instance.urls.client.alliance.levelUpAlliance);
            levelUp.Wait();
            // The server answers 403 Forbidden and leaves the treasury at 5000.
            Assert.Equal(403, levelUp.answer.statusCode);
            Assert.Equal(5000, (int)game.Document("alliances")[0]["treasury"]);
        }

        [Fact]
        public void TheChatShowsTheAlliance()
        {
            Game game = new Game();
            string chat = game.Run("click CommonUi/AllianceButtons/chatButton", "show ChatOverlay");
            Assert.Contains("titleText \"Star Wanderers\"", chat);
            // The chat lists the member names joined by a comma and a space.
            Assert.Contains("Captain, Vega", chat);
        }

        static string[] Overlays()
        {
            // Gives the names of the direct children of the overlay container that are active
            // themselves, in child order.
            return GameObject.Find("CommonUi/OverlayContainer").transform.Cast<Transform>().Where(w => w.gameObject.activeSelf).Select(w => w.name).ToArray();
        }

        static int Occurrences(string text, string word)
        {
            // Split yields one more piece than the number of matches. For example, "a [ b [" split
            // on " [" gives "a", " b" and "", so 3 - 1 = 2.
            return text.Split(word).Length - 1;
        }
    }
}
