using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    public class AllianceTests
    {
        const string Window = "CommonUi/OverlayContainer/AllianceWindow";

        static PlayerDataManager Player => PlayerDataManager.Instance;

        /// <summary>The start's player leads an alliance: leaving it (through the confirm window) opens the way to others.</summary>
        static Game LeftAlliance()
        {
            Game game = new Game();
            game.Run("click CommonUi/AllianceButtons/allianceButton", "wait 1", "click InfoContainer/LeaveAllianceButton", "click ConfirmWindow/YesButton", "wait 1");
            Assert.Null(Player.Alliance);
            Assert.Equal(AllianceMemberType.NO_ALLIANCE, Player.AllianceRole);
            Assert.Null((string)game.Document("player")["allianceId"]);
            game.Run("click CommonUi/AllianceButtons/joinAllianceButton", "wait 1");
            return game;
        }

        [Fact]
        public void BrowsingSearchingAndJoiningAnOpenAlliance()
        {
            Game game = LeftAlliance();
            Assert.Equal(3, Occurrences(game.Run("show JoinAllianceWindow/ScrollRect"), "JoinAllianceButton ["));
            string found = game.Run("type JoinAllianceWindow/SearchBox  quiet ", "click JoinAllianceWindow/SearchButton", "wait 1", "show JoinAllianceWindow/ScrollRect");
            Assert.Contains("AllianceName \"Quiet Nebula\"", found);
            Assert.Equal(1, Occurrences(found, "JoinAllianceButton ["));
            game.Run("click JoinAllianceButton", "wait 2");
            Assert.Equal("Quiet Nebula", Player.Alliance.name);
            Assert.Equal(AllianceMemberType.MEMBER, Player.AllianceRole);
            Assert.Contains("Title \"Quiet Nebula\"", game.Run("show " + Window));
        }

        [Fact]
        public void ApplyingToARequestOnlyAllianceIsRemembered()
        {
            Game game = LeftAlliance();
            game.Run("type JoinAllianceWindow/SearchBox Iron", "click JoinAllianceWindow/SearchButton", "wait 1", "click JoinAllianceButton", "wait 1");
            Assert.Null(Player.Alliance);
            Assert.Contains("a1000000-0000-4000-8000-000000000002", Player.AllianceRequests);
            Assert.Contains("a1000000-0000-4000-8000-000000000002", game.Document("player")["AllianceRequests"].Select(x => (string)x));
        }

        [Fact]
        public void CreatingAnAllianceMakesThePlayerItsLeader()
        {
            Game game = LeftAlliance();
            game.Run("click JoinAllianceWindow/CreateAllianceButton", "type EditAllianceWindow/nameInput Night Owls", "click EditAllianceWindow/TypeButton",
                "click EditAllianceWindow/SaveButton", "wait 1");
            Assert.Equal("Night Owls", Player.Alliance.name);
            Assert.Equal(AllianceType.REQUEST_ONLY, Player.Alliance.inviteType);
            Assert.Equal(AllianceMemberType.LEADER, Player.AllianceRole);
            Assert.Contains("Title \"Night Owls\"", game.Run("show " + Window));
        }

        [Fact]
        public void EditingTheOwnAllianceSendsTheNewDescription()
        {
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
            string members = game.Run("click CommonUi/AllianceButtons/allianceButton", "wait 1", "click InfoContainer/CancelButton", "show " + Window + "/MembersContainer");
            Assert.True(members.IndexOf("\"Captain\"") < members.IndexOf("\"Vega\""));
            Assert.Contains("PlayerName \"Orion\"", members);
            Assert.Contains("AcceptPlayerButton", members);
        }

        [Fact]
        public void TheLeaderAcceptsARequestAndKicksAMember()
        {
            Game game = new Game();
            game.Run("click CommonUi/AllianceButtons/allianceButton", "wait 1", "click InfoContainer/CancelButton", "click AllianceWindow.AllianceMemberLinePrefab(Clone)/EditMemberButton",
                "click EditMemberPanel/Content/Grid/KickButton", "click ConfirmWindow/YesButton", "wait 1");
            Assert.DoesNotContain(Player.Alliance.members, m => m.name == "Vega");
            game.Run("click AcceptPlayerButton", "wait 1");
            Assert.Contains(Player.Alliance.members, m => m.name == "Orion" && m.allianceRole == AllianceMemberType.MEMBER);
            Assert.Empty(Player.Alliance.memberRequests);
            Assert.Equal(new[] { "Captain", "Orion" }, game.Document("alliances")[0]["members"].Select(m => (string)m["name"]));
        }

        [Fact]
        public void TheLeaderLevelsUpTheAllianceOnceTheTreasuryCoversIt()
        {
            Game game = new Game();
            game.Document("alliances")[0]["treasury"] = 5000;
            game.Run("click CommonUi/AllianceButtons/allianceButton", "wait 1", "click InfoContainer/DonationBox/LevelUpSlider/LevelUpButton", "wait 1");
            Assert.Equal(3, Player.Alliance.level);
            Assert.Equal(1000, Player.Alliance.treasury);
            Assert.Equal(3, (int)game.Document("alliances")[0]["level"]);
            Assert.Contains(LocalizationController.instance.Localize("InfoAlliance_AllianceLevel") + ": 3", game.Run("show " + Window + "/InfoContainer/DonationBox"));
        }

        [Fact]
        public void ACoinDonationFillsTheTreasuryAndASecondOneWaitsForTheCooldown()
        {
            Game game = new Game();
            game.Run("click CommonUi/AllianceButtons/allianceButton", "wait 1", "click InfoContainer/DonationBox/DonateButton",
                "click DonationButtonCoins/CostContainer/CoinButton", "wait 1");
            Assert.Equal(4900, Player.Coins);
            Assert.Equal(1300, Player.Alliance.treasury);
            Assert.False(Player.CoinDonationReady());
            Assert.Contains("PlayerDonationsText \"1300\"", game.Run("show " + Window + "/InfoContainer/DonationBox"));

            string refused = game.Run("click InfoContainer/DonationBox/DonateButton", "click DonationButtonCoins/CostContainer/CoinButton", "show MessageSystem");
            Assert.Contains(LocalizationController.instance.Localize("Alliance_WaitForCooldown"), refused);
            Assert.Equal(4900, Player.Coins);
            Assert.Equal(1300, Player.Alliance.treasury);
        }

        [Fact]
        public void FundingABoostWithGemsStartsIt()
        {
            Game game = new Game();
            int gems = Player.Premium;
            string boosts = game.Run("click CommonUi/AllianceButtons/allianceButton", "wait 1", "click InfoContainer/CancelButton", "click MembersContainer/BoostsButton",
                "click boostLineContainer/TITANIUM_FOUNDRY/FundButton", "click LargeWindowSize/DonationTypes/DonationButtonGems/CostContainer/PremiumButton",
                "click confirmPremiumPanel/ConfirmButton", "wait 1", "show BoostsWindow");
            Assert.True(Player.Premium < gems);
            Assert.Contains("TITANIUM_FOUNDRY\n      Active", boosts.Replace("\r", ""));
        }

        [Fact]
        public void TheChatShowsTheAlliance()
        {
            Game game = new Game();
            string chat = game.Run("click CommonUi/AllianceButtons/chatButton", "show ChatOverlay");
            Assert.Contains("titleText \"Star Wanderers\"", chat);
            Assert.Contains("Captain, Vega", chat);
        }

        static int Occurrences(string text, string word)
        {
            return text.Split(word).Length - 1;
        }
    }
}
