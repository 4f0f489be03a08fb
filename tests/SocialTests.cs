using System;
using Newtonsoft.Json.Linq;
using Server;
using Xunit;

namespace Tests
{
    public class SocialTests
    {
        [Fact]
        public void TheSocialButtonShowsThePlayerAndAllianceLeaderboards()
        {
            Game game = new Game();
            game.Run("click CommonUi/MiscButtons/SocialButton", "wait 1");
            string players = game.Run("click SocialWindow/Tabs/PlayerRankingsTab", "show SocialWindow/PlayersContainer");
            Assert.Contains("PlayerName \"Captain\"", players);
            Assert.Matches("RankNumber \"1.\"\\s*PlayerLevel\\s*PlayerLevelText \"7\"\\s*Name\\s*PlayerName \"Rigel\"", players);
            Assert.Matches("RankNumber \"3.\"\\s*PlayerLevel\\s*PlayerLevelText \"4\"\\s*Name\\s*PlayerName \"Vega\"", players);
            string alliances = game.Run("click SocialWindow/Tabs/AllianceRankingsTab", "show SocialWindow");
            Assert.DoesNotContain("Rigel", alliances);
            Assert.Matches("PlayerName \"Iron Comets\"[^(]*\\(not interactable\\)\\s*Text \"AllianceWindow_ApplyAllianceButton\"", alliances);
        }

        [Fact]
        public void ConnectingToFacebookWithoutSignInLeavesTheFriendsTabOnItsConnectPanel()
        {
            Game game = new Game();
            string tab = game.Run("click CommonUi/MiscButtons/SocialButton", "wait 1", "click SocialWindow/Tabs/FriendRankingsTab",
                "click SocialWindow/FriendsContainerDisconnected/ConnectPanel/ConnectButton", "wait 1", "show SocialWindow");
            Assert.Contains("Connect to Facebook and get 50 gems!", tab);
            Assert.DoesNotContain("FriendsContainerConnected", tab);
            Assert.False(FacebookManager.Instance.isLoggedIn);
        }

        [Fact]
        public void ANewSeasonShowsTheLeagueResultAtStartAndClosingItCreditsTheReward()
        {
            GameServer server = Server(docs => Season(docs, 1, 2));
            Game game = new Game(serverAddress: server.Address);
            string window = game.Run("show LeagueInfoOnLoginWindow");
            Assert.Contains("You finished the season at rank 2.", window);
            Assert.Contains("CostLabel \"+50\"", window);
            game.Run("click LeagueInfoOnLoginWindow/LetsGoButton", "wait 1");
            Assert.Contains("premiumText \"300\"", game.Run("show CommonUi/ResourcesPanel"));
            Assert.Equal(0, (int)server.Documents.Get("league")["previousLeagueRank"]);
            Assert.True(PlayerDataManager.Instance.League.joined);
            server.Stop();
        }

        [Fact]
        public void TheLeagueButtonShowsTheRankingWithItsRewards()
        {
            Game game = new Game();
            string window = game.Run("click CommonUi/MiscButtons/leagueButton", "wait 1", "show LeagueRankingWindow");
            Assert.Contains("Title \"BRONZE LEAGUE - ", window);
            Assert.Matches("HeaderHighscore\\s*ActionButton \\[button\\][^H]*PlayerName \"Vega\"", window);
            Assert.Matches("RankNumber \"2.\"[^R]*PlayerName \"Captain\"[^R]*Reward\\s*Text \"50\"", window);
        }

        [Fact]
        public void BelowTheBridgeLevelTheLeagueStaysHiddenAndItsResultWaits()
        {
            GameServer server = Server(docs =>
            {
                Season(docs, 1, 2);
                docs.Object("ship")["rooms"][0]["upgradeLevel"] = 2;
                docs.Save("ship");
            });
            Game game = new Game(serverAddress: server.Address);
            Assert.DoesNotContain("leagueButton", game.Run("show CommonUi/MiscButtons"));
            Assert.Contains("no single active object", game.Run("show LeagueInfoOnLoginWindow"));
            Assert.False(PlayerDataManager.Instance.League.joined);
            server.Stop();
        }

        static GameServer Server(Action<Documents> change)
        {
            GameServer server = GameServer.Start(0);
            change(server.Documents);
            return server;
        }

        static void Season(Documents docs, int level, int rank)
        {
            JObject league = docs.Object("league");
            league["joined"] = false;
            league["previousLeagueLevel"] = level;
            league["previousLeagueRank"] = rank;
            docs.Save("league");
        }
    }
}
