/*
 * Check the start of the game. With the server reached, the Common scene is active and the base is
 * loaded. The ship has one room per room in its saved document, and the resources panel and avatar
 * show the saved values. With the server gone, the start reports the failed settings load and
 * stays in the Common scene.
 */
using Server;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

// The engine's state is global: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class StartTests
    {
        [Fact]
        public void TheStartReachesTheBaseWithThePlayersShipAndCurrencies()
        {
            Game game = new Game();
            Assert.Equal("Common", SceneManager.activeScene);
            Assert.True(SceneController.Instance.Loaded);
            Assert.Equal(Scene.BUILD, SceneController.Instance.CurrentScene);
            // The live ship must have as many rooms as the saved ship document lists.
            Assert.Equal(((Newtonsoft.Json.Linq.JArray)game.Document("ship")["rooms"]).Count, SceneController.Instance.PlayerShip.Rooms.Length);

            string panel = game.Run("show CommonUi/ResourcesPanel");
            Assert.Contains("coinsText \"" + (int)game.Document("player")["CurrencyBag"]["coins"] + "\"", panel);
            Assert.Contains("premiumText \"" + (int)game.Document("player")["CurrencyBag"]["gems"] + "\"", panel);
            // The avatar's show text puts the level right under the name, on a line indented by
            // two spaces.
            Assert.Contains("nameText \"" + game.Document("player")["PlayerName"] + "\"\n  levelText \"" + game.Document("player")["Level"] + "\"", game.Run("show CommonUi/PlayerAvatar"));

            Assert.Contains("BRIDGERoom", game.Run("show PlayerShip"));
            game.Run("click BuildUi/BuildButton");
            Assert.True(BuildMenuOpen());
        }

        [Fact]
        public void WithTheServerNotAnsweringTheStartShowsWhyAndGoesOn()
        {
            GameServer gone = GameServer.Start(0);
            gone.Stop();
            Game game = new Game(serverAddress: gone.Address);
            // Nothing is loaded, yet the Game is built and the message system shows why.
            Assert.False(SceneController.Instance.Loaded);
            Assert.Contains(LocalizationController.instance.Localize("MsgSystem_Fail_Load_Game_Settings"), game.Run("show MessageSystem"));
            game.Run("wait 1");
            Assert.Equal("Common", SceneManager.activeScene);
        }

        static bool BuildMenuOpen()
        {
            // FindObjectOfType gives null when no BuildMenu exists; the menu counts as open only
            // when it is active in the hierarchy.
            BuildMenu menu = Object.FindObjectOfType<BuildMenu>();
            return menu != null && menu.gameObject.activeInHierarchy;
        }
    }
}
