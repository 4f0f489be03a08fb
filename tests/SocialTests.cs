/*
 * Drives a running game through UI commands and checks the social, friends, alliance and league
 * screens, along with the server documents they change. Each test builds a Game, feeds it click,
 * wait, tap and show commands through Run, and asserts on the text that show returns or on
 * singleton state. Tests that need special data start a GameServer through Server, which edits its
 * documents before the Game connects. Tests that run against a server stop it at the end.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Server;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class SocialTests
    {
        [Fact]
        public void TheSocialButtonShowsThePlayerAndAllianceLeaderboards()
        {
            // One player more than alliances: the tabs share their lines.
            GameServer server = Server(docs =>
            {
                // Adds a fourth player at level 2, the one the players' tab shows at rank 4 after
                // the alliances tab has been used.
                docs.Array("toplist").Add(new JObject { ["name"] = "Deneb", ["level"] = 2, ["score"] = 50, ["ship"] = "none", ["power"] = 100 });
                docs.Save("toplist");
            });
            Game game = new Game(serverAddress: server.Address);
            // The wait lets the social window finish opening before a tab is clicked.
            game.Run("click CommonUi/MiscButtons/SocialButton", "wait 1");
            string players = game.Run("click SocialWindow/Tabs/PlayerRankingsTab", "show SocialWindow/PlayersContainer");
            Assert.Contains("PlayerName \"Captain\"", players);
            // The \s* gaps let the rank, level and name sit on separate lines of the show output
            // while staying in one entry.
            Assert.Matches("RankNumber \"1.\"\\s*PlayerLevel\\s*PlayerLevelText \"7\"\\s*Name\\s*PlayerName \"Rigel\"", players);
            Assert.Matches("RankNumber \"3.\"\\s*PlayerLevel\\s*PlayerLevelText \"4\"\\s*Name\\s*PlayerName \"Vega\"", players);
            string alliances = game.Run("click SocialWindow/Tabs/AllianceRankingsTab", "show SocialWindow");
            Assert.DoesNotContain("Rigel", alliances);
            // [^(]* stops the match at the first parenthesis, so the "not interactable" mark must
            // belong to the alliance's own entry and be followed by the localized apply text.
            Assert.Matches("PlayerName \"Iron Comets\"[^(]*\\(not interactable\\)\\s*Text \"" + LocalizationController.instance.Localize("AllianceWindow_ApplyAllianceButton") + "\"", alliances);
            // Back on the players' tab, the lines the alliances took come back in rank order.
            players = game.Run("click SocialWindow/Tabs/PlayerRankingsTab", "show SocialWindow/PlayersContainer");
            // [\s\S]* crosses line breaks, so ranks 1 to 4 only need to appear in that order, with
            // the player added by the server setup fourth.
            Assert.Matches("RankNumber \"1.\"[\\s\\S]*RankNumber \"2.\"[\\s\\S]*RankNumber \"3.\"[\\s\\S]*RankNumber \"4.\"\\s*PlayerLevel\\s*PlayerLevelText \"2\"\\s*Name\\s*PlayerName \"Deneb\"", players);
            server.Stop();
        }

        [Fact]
        public void ConnectingToFacebookOnTheFirstScreenWithoutSignInLeavesTheFriendsTabOnItsConnectPanel()
        {
            Game game = new Game();
            string tab = game.Run("click CommonUi/MiscButtons/SocialButton", "wait 1",
                "click SocialWindow/FriendsContainerDisconnected/ConnectPanel/ConnectButton", "wait 1", "show SocialWindow");
            Assert.Contains("FriendRankingsTab [toggle on]", tab);
            Assert.Contains("Connect to Facebook and get 50 gems!", tab);
            // The connect attempt without sign-in leaves the login off, which is why the
            // disconnected connect panel is still shown.
            Assert.False(FacebookManager.Instance.isLoggedIn);
            // The tabs are one group: back from the players' tab, the friends' tab is on again.
            tab = game.Run("click SocialWindow/Tabs/PlayerRankingsTab", "click SocialWindow/Tabs/FriendRankingsTab",
                "click SocialWindow/FriendsContainerDisconnected/ConnectPanel/ConnectButton", "wait 1", "show SocialWindow");
            Assert.Contains("FriendRankingsTab [toggle on]", tab);
            // Switching back to the friends' tab must hide the players' container again, not just
            // toggle the friends' tab on.
            Assert.DoesNotContain("PlayersContainer", tab);
            Assert.Contains("Connect to Facebook and get 50 gems!", tab);
        }

        [Fact]
        public void ASeasonsEndShowsTheLeagueResultAtStartAndJoiningTheNextCreditsTheReward()
        {
            GameServer server = Server(SeasonEnded);
            Game game = new Game(serverAddress: server.Address);
            // The window is expected on load, because SeasonEnded gave the league document an end
            // date the game treats as a finished season.
            string window = game.Run("show LeagueInfoOnLoginWindow");
            // Second of two, within the promotion zone.
            Assert.Contains("You finished the season at rank 2.", window);
            Assert.Contains("You were promoted to the SILVER LEAGUE!", window);
            Assert.Contains("CostLabel \"+50\"", window);
            game.Run("click LeagueInfoOnLoginWindow/LetsGoButton", "wait 1");
            // The gems are checked twice, once in the client's resource panel and once in the
            // saved player document, so the reward has to reach both.
            Assert.Contains("premiumText \"300\"", game.Run("show CommonUi/ResourcesPanel"));
            Assert.Equal(300, (int)server.Documents.Get("player")["CurrencyBag"]["gems"]);
            // A previous rank of 0 after claiming keeps the result window from coming back on the
            // next login.
            Assert.Equal(0, (int)server.Documents.Get("league")["previousLeagueRank"]);
            // The new season starts with zero honor.
            Assert.Contains("HonorPoints\n            Text \"0\"", game.Run("click CommonUi/MiscButtons/leagueButton", "wait 1", "show LeagueRankingWindow"));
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
                SeasonEnded(docs);
                // Drops the first room's upgrade level to 2, which keeps the league button hidden
                // even though the season has ended.
                docs.Object("ship")["rooms"][0]["upgradeLevel"] = 2;
                docs.Save("ship");
            });
            Game game = new Game(serverAddress: server.Address);
            Assert.DoesNotContain("leagueButton", game.Run("show CommonUi/MiscButtons"));
            // "no single active object" is what show returns when the window is not open, so the
            // result is held back instead of shown.
            Assert.Contains("no single active object", game.Run("show LeagueInfoOnLoginWindow"));
            Assert.False(PlayerDataManager.Instance.League.joined);
            server.Stop();
        }

        [Fact]
        public void ScoutingTheLeaguesTopPlayerShowsTheirShipAndBackLeadsToTheBase()
        {
            Game game = new Game();
            string scout = game.Run("click CommonUi/MiscButtons/leagueButton", "wait 1", "click LeagueRankingWindow/HeaderHighscore/ActionButton",
                "click PlayerActionPanel/Content/Grid/ScoutButton", "wait 2", "show " + ScoutView);
            Assert.Equal(Scene.SCOUT, SceneController.Instance.CurrentScene);
            Assert.Equal("Vega's Ship", SceneController.Instance.EnemyShip.ShipController.ShipData.name);
            Assert.Matches("Name \"Vega\"\\s*Level \"4\"\\s*Power \"400\"", scout);
            // A scout opened from the ranking has no attack button. The later test reaches the
            // same view through Attack, and there the button is present.
            Assert.DoesNotContain("AttackButton", scout);

            game.Run("click " + ScoutView + "/StarmapButton", "wait 2");
            Assert.Equal(Scene.BUILD, SceneController.Instance.CurrentScene);
            Assert.Contains("MapButton", game.Run("show BuildUi"));
        }

        [Fact]
        public void AttackingALeaguePlayerFromTheRankingStartsTheFightAgainstTheirShip()
        {
            Game game = new Game();
            game.Run("click CommonUi/MiscButtons/leagueButton", "wait 1", "click Grid/LeagueRankingWindow.leagueRankingLinePrefab(Clone)/ActionButton",
                "click PlayerActionPanel/Content/Grid/AttackButton", "wait 3");
            Assert.Equal(Scene.FIGHT, SceneController.Instance.CurrentScene);
            // League fights do not use a starmap location. They run at the fixed league location
            // id that StarmapManager provides.
            Assert.Equal(StarmapManager.Instance.leagueFakeLocationID, SceneController.Instance.CurrentLocation.locationId);
            Assert.Contains("PlayerName \"Vega\"", game.Run("show FightUi/EnemyHealthBar"));
        }

        [Fact]
        public void ALeagueBattleGivesItsHonorToItsWinnerAndTheRankingFollows()
        {
            GameServer server = Server(docs =>
            {
                // Sets the first league player's battle to give 300 ranking points and 100 coins,
                // the numbers the assertions below trace.
                docs.Object("league")["players"][0]["encounterData"]["rankingPointsReward"] = 300;
                docs.Object("league")["players"][0]["encounterData"]["reward"] = JObject.Parse("{'currency': {'coins': 100}}");
                docs.Save("league");
            });
            string[] attack = { "click CommonUi/MiscButtons/leagueButton", "wait 1", "click Grid/LeagueRankingWindow.leagueRankingLinePrefab(Clone)/ActionButton",
                "click PlayerActionPanel/Content/Grid/AttackButton", "wait 3", "click FightHeroSelectionUI(Clone)/AttackButton" };
            // Reads the server document fresh on each call and returns name:honor per player in
            // stored order, so comparing arrays also checks that the server re-sorts the ranking.
            Func<string[]> ranking = () => server.Documents.Get("league")["players"].Select(x => x["encounterData"]["name"] + ":" + x["honorPoints"]).ToArray();
            // Won: the player's 320 + 300 pass Vega's 610, and the record is theirs.
            Game game = new Game(serverAddress: server.Address);
            game.Run(attack);
            // The bridge position is taken only after the attack commands, once the fight scene
            // exists. Tapping it twice is how these tests fight.
            Vector3 p = CameraControl.Instance.Camera.WorldToScreenPoint(SceneController.Instance.EnemyShip.Bridge.Center);
            // Invariant formatting keeps a decimal point in the coordinates whatever the machine's
            // culture is.
            string tap = FormattableString.Invariant($"tap {p.x} {p.y}");
            game.Run("wait 10", tap, "wait 0.5", tap, "wait 8");
            // With a win, 320 honor plus the battle's 300 gives 620, which passes the opponent's
            // 610. The player moves to first place and becomes topPlayer.
            Assert.Equal(new[] { "Captain:620", "Vega:610" }, ranking());
            Assert.Equal(620, (int)server.Documents.Get("league")["topPlayer"]["honorPoints"]);
            // The opponent's reward and its ranking points are won on both sides.
            Assert.Equal((5100, 5100), (PlayerDataManager.Instance.Coins, (int)server.Documents.Get("player")["CurrencyBag"]["coins"]));
            // Score follows honor: 620 in the client and in the saved player document.
            Assert.Equal((620, 620), (PlayerDataManager.Instance.Score, (int)server.Documents.Get("player")["Score"]));

            // Lost: Vega wins the battle's honor.
            new Game(serverAddress: server.Address).Run(attack.Concat(new[] { "click FightUi/RetreatButton", "click FightUi/RetreatButton", "wait 6" }).ToArray());
            // The loss gives the opponent the battle's 300 honor, so 610 + 300 = 910 puts them
            // back on top, while the player keeps 620.
            Assert.Equal(new[] { "Vega:910", "Captain:620" }, ranking());
            // Losing does not take score away from the player.
            Assert.Equal(620, (int)server.Documents.Get("player")["Score"]);
            server.Stop();
        }

        [Fact]
        public void AShipNotOnTheServerKeepsTheBaseAndAnAllianceMembersScoutShowsAFriend()
        {
            Game game = new Game();
            // Rigel, first on the leaderboard, has no ship on the server: the scout says so and the base stays.
            game.Run("click CommonUi/MiscButtons/SocialButton", "wait 1", "click SocialWindow/Tabs/PlayerRankingsTab",
                "click CommonUi/OverlayContainer/SocialWindow/PlayersContainer/ScrollRect/Content/Grid/SocialWindow.rankingPrefabNormal(Clone)/ActionButton", "wait 2");
            // The failed enemy ship load leaves the player in the build scene and only posts a
            // localized message.
            Assert.Equal(Scene.BUILD, SceneController.Instance.CurrentScene);
            Assert.Contains(LocalizationController.instance.Localize("MsgSystem_Fail_Load_EnemyShip"), game.Run("show MessageSystem"));

            game.Run("click CommonUi/AllianceButtons/allianceButton", "wait 1", "click InfoContainer/CancelButton",
                "click AllianceWindow.AllianceMemberLinePrefab(Clone)/EditMemberButton", "click EditMemberPanel/Content/Grid/ScoutButton", "wait 2");
            Assert.Equal(Scene.SCOUT, SceneController.Instance.CurrentScene);
            // Scouting from the alliance member panel marks the scout as a friend's, unlike scouts
            // from the rankings.
            Assert.True(SceneController.Instance.IsScoutingFriend);
            Assert.Contains("Name \"Vega\"", game.Run("show " + ScoutView));
        }

        [Fact]
        public void AfterAScoutTheAttackScreenOpensTheLeagueFightWhoseWinShowsItsRewardAndLeadsBack()
        {
            Game game = new Game();
            game.Run("click CommonUi/MiscButtons/leagueButton", "wait 1", "click LeagueRankingWindow/HeaderHighscore/ActionButton",
                "click PlayerActionPanel/Content/Grid/ScoutButton", "wait 2", "click " + ScoutView + "/StarmapButton", "wait 2",
                "click CommonUi/MiscButtons/leagueButton", "wait 1", "click Grid/LeagueRankingWindow.leagueRankingLinePrefab(Clone)/ActionButton",
                "click PlayerActionPanel/Content/Grid/AttackButton", "wait 3");
            // Reached through Attack, the scout view now shows an attack button after the
            // opponent's stats.
            Assert.Matches("Name \"Vega\"\\s*Level \"4\"\\s*Power \"400\"\\s*AttackButton \\[button\\]", game.Run("show " + ScoutView));
            game.Run("click " + ScoutView + "/AttackButton");
            // Pressing attack hides the shared view, and the fight begins without a hero choice.
            Assert.False(FightHeroSelectionUI.Instance.gameObject.activeSelf);

            UnityEngine.Vector3 bridge = CameraControl.Instance.Camera.WorldToScreenPoint(SceneController.Instance.EnemyShip.Bridge.Center);
            string tap = FormattableString.Invariant($"tap {bridge.x} {bridge.y}");
            // The long waits cover the fight and the end panel's animation before the 200 reward
            // is read.
            Assert.Contains("bottomText \"200\"", game.Run("wait 12", tap, "wait 0.5", tap, "wait 14", "show EndgamePanel(Clone)/Other/RewardPanel"));
            game.Run("click EndgamePanel(Clone)/Other/GoToStarmapButton", "wait 3");
            // The end panel's button leads to the starmap, not back to the base.
            Assert.Equal(Scene.STARMAP, SceneController.Instance.CurrentScene);
        }

        /// <summary>
        /// The scout screen and the fight's hero selection are the same object. Its path is used
        /// both for show and for clicking its buttons.
        /// </summary>
        const string ScoutView = "FightHeroSelectionUI(Clone)";

        /// <summary>
        /// Runs change on the documents before returning, so any Game built afterwards loads the
        /// edited data. Building the Game first would let it read the defaults.
        /// </summary>
        static GameServer Server(Action<Documents> change)
        {
            GameServer server = GameServer.Start(0);
            change(server.Documents);
            return server;
        }

        static void SeasonEnded(Documents docs)
        {
            // Puts a fixed end date into the league document and saves it, which the game reads as
            // a finished season.
            docs.Object("league")["endDate"] = "2024-01-01T00:00:00Z";
            docs.Save("league");
        }
    }
}
