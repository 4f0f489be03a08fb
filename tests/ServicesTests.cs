/*
 * Each test builds a fresh Game and drives it through Run with text commands: click on an object
 * path, wait some seconds, and show, whose returned text lists an object's children, states and
 * texts. The assertions read that text, live singletons such as MusicManager.Instance, or the
 * saved documents that game.Document returns. A failed start comes from pointing the Game at a
 * server that was started and then stopped. The two debug tests switch the global
 * Properties.instance.debugEnabled on before building the Game and turn it off in finally.
 */
using System.Linq;
using Server;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>Music, the error popup, the messages and the debug menu, from the program's start.</summary>
    public class ServicesTests
    {
        [Fact]
        public void TheBaseStartsTheTransitionSoundThenItsMusic()
        {
            // A Game built with no arguments reaches the base, where the transition clip and the
            // first clip of the first non-battle sequence are expected among the manager's audio
            // sources, but no battle clip.
            Game game = new Game();
            AudioSource[] sources = MusicManager.Instance.GetComponents<AudioSource>();
            Assert.Contains(sources, s => s.clip == MusicManager.Instance.transitionClip);
            Assert.Contains(sources, s => s.clip == MusicManager.Instance.otherSequences[0].sequence[0]);
            Assert.DoesNotContain(sources, s => s.clip == MusicManager.Instance.battleSequences[0].sequence[0]);

            // Between the songs, after a gap of 20 to 40 s, an ambient sound plays.
            Assert.DoesNotContain(sources, s => s.clip == MusicManager.Instance.ambientSounds[0]);
            // 45 s lies past the longest 20 to 40 s gap, so the ambient sound must be playing
            // whatever gap was chosen.
            game.Run("wait 45");
            Assert.Contains(sources, s => s.clip == MusicManager.Instance.ambientSounds[0]);
        }

        [Fact]
        public void ABattlePlaysThePreparationThenTheBattleMusic()
        {
            Game game = new Game();
            MusicManager music = MusicManager.Instance;
            game.Run("click BuildUi/MapButton", "wait 2", "click StarmapUi/LocationContainer/location1/Floater",
                "click StarmapUi/AttackPanel/AttackButton", "wait 2");
            AudioSource[] sources = music.GetComponents<AudioSource>();
            Assert.Contains(sources, s => s.clip == music.preparationLoop);
            Assert.DoesNotContain(sources, s => s.clip == music.battleSequences[0].sequence[0]);
            // The extra second past the preparation phase leaves time for the switch from the
            // preparation loop to the first battle clip.
            game.Run("wait " + (Properties.instance.preparationPhaseLength + 1));
            Assert.Contains(sources, s => s.clip == music.battleSequences[0].sequence[0]);
        }

        [Fact]
        public void AFailedStartPopsTheErrorAndItsMessageFadesOut()
        {
            // A server started and stopped at once leaves an address where nothing answers, so the
            // Game's loading fails.
            GameServer gone = GameServer.Start(0);
            gone.Stop();
            Game game = new Game(serverAddress: gone.Address);
            Assert.Contains("messageText \"Failed to load", game.Run("show ErrorCanvas/ErrorWindow"));
            game.Run("click ErrorCanvas/ErrorWindow/closeButton");
            // Once closed, the window is no longer found as a single active object, and show
            // reports this text.
            Assert.Contains("no single active object", game.Run("show ErrorCanvas/ErrorWindow"));

            MessageSystem messages = MessageSystem.Instance;
            Assert.Contains("Could not load", game.Run("show MessageSystem"));
            // The wait covers the time before the fade, the fade itself and one extra second, so
            // the message has gone by the next show.
            game.Run("wait " + (messages.durationBeforeFadeOut + messages.durationFadeOut + 1));
            Assert.DoesNotContain("Could not load", game.Run("show MessageSystem"));
        }

        [Fact]
        public void TheHeroPanelsHelpShowsTheFusionRulesAndClosingReturnsToThePanel()
        {
            Game game = new Game();
            game.Run("click BuildUi/CommanderButton", "wait 1", "click HeroInfoPanel/TabContainer/Fusion", "click FusionContainer/HelpButton");
            string rules = game.Run("show RulesWindow(Clone)");
            Assert.Contains("Title \"" + LocalizationController.instance.Localize("HeroInfo_FusionRulesTitle") + "\"", rules);
            Assert.Contains(LocalizationController.instance.Localize("HeroInfo_FusionRules3"), rules);
            // Splitting on the rule clone's name gives one more piece than there are matches:
            // three rules give four pieces, hence the minus one.
            Assert.Equal(3, rules.Split("Rule(Clone)").Length - 1);
            game.Run("click RulesWindow(Clone)/CloseButton");
            Assert.Contains("no single active object", game.Run("show RulesWindow(Clone)"));
            // Closing the rules must leave the hero panel open beneath it.
            Assert.True(HeroInfoPanel.Instance.gameObject.activeInHierarchy);
        }

        [Fact]
        public void TheDebugMenuGivesResourcesWhereDebugIsEnabled()
        {
            Properties.instance.debugEnabled = true;
            try
            {
                Game game = new Game();
                int coins = PlayerDataManager.Instance.Coins;
                game.Run("click DebugCanvas/DebugMenuToggleButton", "click ButtonContainer/GiveResourcesClicked", "wait 1");
                // The give-resources button adds 10000 coins, which the test checks in the saved
                // player document and in the panel's coins text.
                Assert.Equal(coins + 10000, (int)game.Document("player")["CurrencyBag"]["coins"]);
                Assert.Contains("coinsText \"" + (coins + 10000) + "\"", game.Run("show CommonUi/ResourcesPanel"));
            }
            finally
            {
                // Properties.instance outlives the test, so the flag is reset even when an
                // assertion fails and later tests see debug off.
                Properties.instance.debugEnabled = false;
            }
        }

        [Fact]
        public void TheDebugMenusTogglesHideAndShowPartsOfTheScene()
        {
            Properties.instance.debugEnabled = true;
            try
            {
                Game game = new Game();
                // The FPS panel only exists with debug on, and a fresh game has counted no
                // touches.
                Assert.Contains("TouchCounter \"Touches :\n0\"", game.Run("show DebugCanvas/FpsPanel"));
                // The floater and renderer toggles hide the UI floater container and the bridge
                // hull's renderer; the next Run clicks the renderer toggle again to turn it back
                // on.
                game.Run("click DebugCanvas/DebugMenuToggleButton", "click ButtonContainer/SetUiFloaters", "click ButtonContainer/SetRenderers");
                Renderer hull = SceneController.Instance.PlayerShip.Bridge.RoomModel.GetComponent<Renderer>();
                Assert.False(CommonUi.Instance.uiFloaterContainer.gameObject.activeSelf);
                Assert.False(hull.enabled);
                game.Run("click ButtonContainer/SetRenderers", "click ButtonContainer/SortChildrenClicked");
                Assert.True(hull.enabled);
                // After the sort button, AddRandomHero is expected as the container's first child.
                Assert.Equal("AddRandomHero", GameObject.Find("DebugCanvas/DebugMenu/ButtonContainer").transform.GetChild(0).name);
            }
            finally
            {
                Properties.instance.debugEnabled = false;
            }
        }

        [Fact]
        public void WithoutDebugTheMenuStaysHiddenAndCantBeOpened()
        {
            Game game = new Game();
            // Without debug, the toggle button cannot be found, so the click reports no single
            // active object, and no DebugMenu exists at all.
            Assert.Contains("no single active object", game.Run("click DebugCanvas/DebugMenuToggleButton"));
            Assert.Contains("no single active object", game.Run("show DebugCanvas/FpsPanel"));
            Assert.False(Object.FindObjectsOfType<DebugMenu>().Any());
        }
    }
}
