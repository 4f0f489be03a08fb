/*
 * Drives the expedition feature end to end through the scripted Game, whose Run method plays text
 * commands (click, wait, show, tap) and returns the text of any UI trees shown. The helpers build
 * on one another: InTheExpedition enters the expedition map, InTheStageFight goes on into the
 * current stage's hero selection, and AStageWon plays that fight through to the victory panel. The
 * tests check the client's singletons (SceneController, PlayerDataManager) against the player
 * document that game.Document("player") returns, which the comments treat as the server's copy.
 * Some tests edit that document so that the server and the client disagree on gems or charges.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class ExpeditionTests
    {
        // The star map's expedition location opens the info window;
        // its enter button takes the player in.
        static Game InTheExpedition(bool victory = false, Action<JObject> player = null)
        {
            // With victory set, the helper does not play the fight. It switches scene with the
            // victory flag while still in hero selection, so the chest window opens although no
            // battle was won; AChestThatNoBattleWonIsRefusedAndItsGemsStay depends on this.
            if (victory)
            {
                // Where the fight's end panel leads after a victory in the expedition.
                Game fight = InTheStageFight();
                SceneController.Instance.SwitchToExpeditionScene(true);
                fight.Run("wait 2");
                return fight;
            }
            // The player callback edits the player document before the game loads;
            // AResetWithoutEnoughGemsIsRefused uses it to zero the gems.
            Game game = new Game(player: player);
            // The id is set and the window's enter handler is called directly, skipping the star
            // map clicks that the first test makes.
            SceneController.Instance.CurrentExpeditionId = "expedition1";
            CommonUi.Instance.expeditionWindow.EnterClicked();
            // The wait gives the scene switch time to finish before callers inspect the map.
            game.Run("wait 2");
            return game;
        }

        [Fact]
        public void TheStarmapsExpeditionLocationOpensTheInfoWindowAndEnterLeadsIn()
        {
            Game game = new Game();
            // The show command returns the window's object tree as text, and the asserts below
            // search that text for button names.
            string window = game.Run("click BuildUi/MapButton", "wait 2", "click StarmapUi/LocationContainer/expedition1/Floater",
                "wait 1", "show ExpeditionWindow");
            Assert.True(CommonUi.Instance.expeditionWindow.gameObject.activeSelf);
            Assert.Equal("expedition1", SceneController.Instance.CurrentExpeditionId);
            Assert.Contains("EnterButton", window);
            Assert.DoesNotContain("Info [button]", window);
            // The map string holds ExpeditionUi's tree after the scene switch, and is checked for
            // the event rewards button that only event expeditions have.
            string map = game.Run("click ExpeditionWindow/Window/DefaultPanel/Sidebar/EnterButton", "wait 2", "show ExpeditionUi");
            Assert.Equal(Scene.EXPEDITION, SceneController.Instance.CurrentScene);
            // A non-zero child count means the stage floaters were built on entry.
            Assert.True(ExpeditionUi.Instance.floaterContainer.childCount > 0);
            // Entering wins no chest, and a normal expedition has no event rewards.
            Assert.False(ChestUIWindow.Instance.gameObject.activeSelf);
            Assert.DoesNotContain("EventRewardsButton", map);
        }

        [Fact]
        public void TheMapShowsTheStagesTheEntryDialogueOnceAndNoDuplicates()
        {
            Game game = InTheExpedition();
            Assert.Equal(Scene.EXPEDITION, SceneController.Instance.CurrentScene);
            string map = game.Run("show ExpeditionUi/floaterContainer");
            // The first stage's enemy name and the basic chest image appear among the floaters.
            Assert.Contains("Name \"Sky Guard\"", map);
            Assert.Contains("[image ExpeditionUi.basicChestOpen]", map);
            // The entry dialogue opens on the first entry into the expedition.
            Assert.True(DialogController.Instance.gameObject.activeSelf);
            // The map button is absent from BuildUi while the expedition is shown, and the
            // HomeButton brings it back.
            Assert.DoesNotContain("MapButton", game.Run("show BuildUi"));

            game.Run("click ExpeditionUi/HomeButton", "wait 2");
            Assert.Contains("MapButton", game.Run("show BuildUi"));
            // The dialogue is closed by hand so that the check at the end shows that a second
            // entry does not open it again.
            DialogController.Instance.gameObject.SetActive(false);
            game.Run("click BuildUi/MapButton", "wait 2", "click StarmapUi/LocationContainer/expedition1/Floater", "wait 1",
                "click ExpeditionWindow/Window/DefaultPanel/Sidebar/EnterButton", "wait 2");
            Assert.Equal(Scene.EXPEDITION, SceneController.Instance.CurrentScene);
            // Exactly six floaters after re-entering shows that the second entry did not add
            // floaters to those built the first time.
            Assert.Equal(6, ExpeditionUi.Instance.floaterContainer.childCount);
            Assert.False(DialogController.Instance.gameObject.activeSelf);
        }

        static Game InTheStageFight()
        {
            Game game = InTheExpedition();
            // Two clicks page through the entry dialogue. The Stage2 floater's encounter image
            // then opens the current stage's fight, and the last click presses the hero card shown
            // as empty.
            game.Run("click DialogController", "click DialogController", "wait 1",
                "click ExpeditionUi/floaterContainer/Stage2/Encounter/Image", "wait 2", "click HeroCard NORMAL (empty)#1");
            return game;
        }

        /// <summary>
        /// The gunner card's full object path. It is clicked to field the gunner in the stage-fight
        /// test and in AStageWon.
        /// </summary>
        const string Gunner = "HeroSelectionLine/Content/Grid/HeroCard NORMAL (Gunner stars:2 level:2)";

        [Fact]
        public void TheCurrentStageStartsItsFightUnderTheExpeditionsRules()
        {
            Game game = InTheStageFight();
            Assert.Equal(Scene.FIGHT, SceneController.Instance.CurrentScene);
            Assert.False(ExpeditionUi.Instance.gameObject.activeSelf);
            // The location being fought is the expedition's current stage, whose enemy the map
            // test found on the floaters.
            Assert.Equal("Sky Guard", SceneController.Instance.CurrentLocation.encounter.name);
            Assert.True(SceneController.Instance.CurrentLocation.IsExpedition());

            // The expedition restricts the shield's heroes and halves the laser's damage.
            game.Run("click HeroSelectionLine/Content/Grid/HeroCard NORMAL (Engineer stars:1 level:1)");
            // The engineer's card is refused with the expedition's forbidden-hero message rather
            // than being added to the crew.
            Assert.Contains(LocalizationController.instance.Localize("HeroSelection_HeroUnusableExpeditionForbidden"), game.Run("show MessageSystem"));
            game.Run("click " + Gunner);
            Ship ship = SceneController.Instance.PlayerShip;
            // Single throws unless exactly one hero is in the crew, so this also shows that the
            // refused engineer was not added.
            Assert.Equal("gunner_1", ship.FightShip.Crew.Single().Hero.GetHeroType().heroTypeId);
            Assert.Equal(0.5f, ship.Rooms.First(r => r.data.roomType == RoomType.LASER).FightRoom.GetExpeditionFactor());

            // Leaving before the battle goes back to the expedition's map.
            game.Run("click FightHeroSelectionUI(Clone)/StarmapButton", "wait 3");
            // The fight's StarmapButton returns to the expedition scene, not to the star map.
            Assert.Equal(Scene.EXPEDITION, SceneController.Instance.CurrentScene);
        }

        static Game AStageWon()
        {
            Game game = InTheStageFight();
            // The gunner is fielded and the attack button ends hero selection.
            game.Run("click " + Gunner, "click FightHeroSelectionUI(Clone)/AttackButton");
            // The bridge's screen point is taken once the fight scene is up, so the fight's camera
            // is the one used for the taps.
            Vector3 p = CameraControl.Instance.Camera.WorldToScreenPoint(SceneController.Instance.EnemyShip.Bridge.Center);
            // Invariant formatting writes the coordinates with a dot whatever the machine's
            // culture.
            string tap = FormattableString.Invariant($"tap {p.x} {p.y}");
            // The first 12 s cover the preparation phase. Each tap then fires a queued room at the
            // bridge, and the end panel's button leads back to the expedition.
            game.Run("wait 12", tap, "wait 10", tap, "wait 14", "click EndgamePanel(Clone)/Other/GoToStarmapButton", "wait 3");
            return game;
        }

        [Fact]
        public void AStageVictoryLeadsBackToTheMapWithTheNextStageCurrent()
        {
            Game game = AStageWon();

            Assert.Equal(Scene.EXPEDITION, SceneController.Instance.CurrentScene);
            Assert.False(FightUi.Instance.gameObject.activeSelf);
            // Client and server both record stage 2 after the win. The floater marked current is
            // Stage3, so floater names run one ahead of the stored stage.
            Assert.Equal(2, PlayerDataManager.Instance.ExpeditionState["expedition1"].stage);
            Assert.Equal(2, (int)game.Document("player")["MapState"]["multiExpeditionState"]["expedition1"]["stage"]);
            string map = game.Run("show ExpeditionUi/floaterContainer");
            // The show output indents a child by four spaces under its parent, so this matches a
            // conquered Marker inside Stage2.
            Assert.Contains("Stage2\n    Marker [image ExpeditionUi.locationSpriteConquered]", map);
            Assert.Contains("Stage3\n    CurrentStage", map);
            Assert.Contains("Name \"Sky Warden\"", map);
            // A stage victory opens the chest window.
            Assert.True(ChestUIWindow.Instance.gameObject.activeSelf);

            // The premium chest is refused without its 20 gems on the server; the chest won stays to open.
            JObject bag = (JObject)game.Document("player")["CurrencyBag"];
            // Only the server's gems drop to 10, so the client lets the purchase through and the
            // server refuses it.
            bag["gems"] = 10;
            string refused = game.Run("click ChestUIWindow/OpenPremiumChestButton", "click ConfirmButton", "wait 1", "show MessageSystem");
            Assert.Contains(LocalizationController.instance.Localize("Expedition_ErrorOpeningChest"), refused);
            // After the refusal the client's Premium reads 10, matching the server's count.
            Assert.Equal(10, PlayerDataManager.Instance.Premium);
            Assert.True(ChestUIWindow.Instance.gameObject.activeSelf);
            bag["gems"] = 250;
            // Both copies are reset to 250 so that the second attempt succeeds.
            PlayerDataManager.Instance.Premium = 250;
            game.Run("click ChestUIWindow/OpenPremiumChestButton", "click ConfirmButton", "wait 2");
            // Worked numbers: 250 gems, minus the 20-gem price, plus 40 gems from the opened
            // chest, gives 270 on both client and server.
            Assert.Equal(250 - 20 + 40, PlayerDataManager.Instance.Premium);
            Assert.Equal(250 - 20 + 40, (int)bag["gems"]);
            Assert.True(ChestsRewardWindow.Instance.premiumChest.activeSelf);
        }

        [Fact]
        public void APremiumChestCancelledOrUnpaidBringsTheChestWindowBackAndTheChestWonOpens()
        {
            Game game = AStageWon();
            // Cancelling the confirmation returns to the chest window.
            game.Run("click ChestUIWindow/OpenPremiumChestButton", "click CancelButton");
            Assert.True(ChestUIWindow.Instance.gameObject.activeSelf);
            // Here the client itself holds too few gems, so the refusal is the client's
            // not-enough-premium message, not the server's chest error.
            PlayerDataManager.Instance.Premium = 10;
            string refused = game.Run("click ChestUIWindow/OpenPremiumChestButton", "click ConfirmButton", "wait 1", "show MessageSystem");
            Assert.Contains(LocalizationController.instance.Localize("MsgSystem_NotEnoughPremium"), refused);
            Assert.True(ChestUIWindow.Instance.gameObject.activeSelf);

            // The free treasure still opens after both failed premium attempts, showing the reward
            // window without the premium chest.
            game.Run("click ChestUIWindow/OpenTreasureButton", "wait 3");
            Assert.True(ChestsRewardWindow.Instance.gameObject.activeSelf);
            Assert.False(ChestsRewardWindow.Instance.premiumChest.activeSelf);
            // The gems stay at 10 because no premium chest was paid for.
            Assert.Equal(10, PlayerDataManager.Instance.Premium);
        }

        [Fact]
        public void AChestThatNoBattleWonIsRefusedAndItsGemsStay()
        {
            Game game = InTheExpedition(victory: true);
            // The chest window came from the scene switch alone, so the server refuses the premium
            // chest.
            string refused = game.Run("click ChestUIWindow/OpenPremiumChestButton", "click ConfirmButton", "wait 1", "show MessageSystem");
            Assert.Contains(LocalizationController.instance.Localize("Expedition_ErrorOpeningChest"), refused);
            // Gems remain at the starting 250 on both client and server.
            Assert.Equal(250, PlayerDataManager.Instance.Premium);
            Assert.Equal(250, (int)game.Document("player")["CurrencyBag"]["gems"]);
        }

        [Fact]
        public void AResetGoesBackToAnEarlierChapterForChronoSpheresAndGems()
        {
            Game game = InTheExpedition();
            string rows = game.Run("click ExpeditionUi/resetButton", "wait 1", "show ExpeditionResetWindow");
            // From tier 2 the reset window offers Chapter I, and the quoted "2" matches the two
            // spheres spent below.
            Assert.Contains("Chapter I", rows);
            Assert.Contains("\"2\"", rows);
            game.Run("click Chapter1/ActionButton", "wait 1", "click ConfirmButton", "wait 2");
            // Client and server both drop from tier 2 to tier 1.
            Assert.Equal(1, PlayerDataManager.Instance.ExpeditionState["expedition1"].tier);
            Assert.Equal(1, (int)game.Document("player")["MapState"]["multiExpeditionState"]["expedition1"]["tier"]);
            // Two spheres: the one held and a gem for the other.
            Assert.Equal((0, 249), (PlayerDataManager.Instance.CurrencyBag.chronoSphere, PlayerDataManager.Instance.Premium));
            // Worked numbers: the single held sphere goes from 1 to 0, and one gem pays for the
            // second sphere, taking 250 to 249.
            Assert.Equal((0, 249), ((int)game.Document("player")["CurrencyBag"]["chronoSphere"], (int)game.Document("player")["CurrencyBag"]["gems"]));
        }

        [Fact]
        public void AResetWithoutEnoughGemsIsRefused()
        {
            // The server holds no gems while the client is given 250, so the client allows the
            // reset and the server refuses it.
            Game game = InTheExpedition(player: p => p["CurrencyBag"]["gems"] = 0);
            PlayerDataManager.Instance.CurrencyBag.gems = 250;
            string refused = game.Run("click ExpeditionUi/resetButton", "wait 1", "click Chapter1/ActionButton", "wait 1", "click ConfirmButton", "wait 1", "show MessageSystem");
            Assert.Contains(LocalizationController.instance.Localize("Expedition_ErrorResetting"), refused);
            // Tier and spheres keep their pre-reset values, 2 and 1, on both sides.
            Assert.Equal(2, PlayerDataManager.Instance.ExpeditionState["expedition1"].tier);
            Assert.Equal(2, (int)game.Document("player")["MapState"]["multiExpeditionState"]["expedition1"]["tier"]);
            Assert.Equal(1, PlayerDataManager.Instance.CurrencyBag.chronoSphere);
            Assert.Equal(1, (int)game.Document("player")["CurrencyBag"]["chronoSphere"]);
        }

        [Fact]
        public void TheStarmapsEventLeadsIntoTheEventExpeditionWhoseRewardsShowTheTiersTheTokensUnlock()
        {
            Game game = new Game();
            string map = game.Run("click BuildUi/MapButton", "wait 2", "click StarmapUi/LocationContainer/event1/Floater", "wait 1",
                "click ExpeditionWindow/Window/DefaultPanel/Sidebar/EnterButton", "wait 2", "show ExpeditionUi/floaterContainer");
            // The event location sets its own expedition id, so the event floater leads into
            // event1 rather than expedition1.
            Assert.Equal("event1", SceneController.Instance.CurrentExpeditionId);
            Assert.Contains("Name \"Rift Drone\"", map);
            string window = game.Run("click ExpeditionUi/EventRewardsButton", "wait 2", "show EventExpeditionRewardWindow");
            // The rewards window shows token progress as 3/5, an unlocked tier and a 5-token tier.
            Assert.Contains("3/5", window);
            Assert.Contains("Unlocked", window);
            Assert.Contains("5 tokens", window);
            // The timer text must not be empty.
            Assert.NotEqual("", game.Run("show EventExpeditionRewardWindow/Window/InfoPanel/Timer/TimerPanel/Text"));
        }
    }
}
