using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Tests
{
    public class TutorialTests
    {
        [Fact]
        public void ADialogPlaysItsLinesOnClicksAndThenCallsBack()
        {
            Game game = new Game();
            int ended = 0;
            DialogController.Instance.PlayDialog("DIALOG_ENTERNAME", null, () => ended++);
            Assert.Contains(LocalizationController.instance.Localize("DIALOG_ENTERNAME_0"), game.Run("wait 2", "show DialogController"));
            game.Run("click DialogController", "wait 2");
            Assert.Equal(1, ended);
            Assert.False(DialogController.Instance.gameObject.activeSelf);
        }

        [Fact]
        public void ASecondDialogWhileOneRunsIsRefused()
        {
            Game game = new Game();
            int second = 0;
            DialogController.Instance.PlayDialog("DIALOG_ENTERNAME", null);
            DialogController.Instance.PlayDialog("DIALOG_NAMEENTERED", null, () => second++);
            string screen = game.Run("wait 2", "show DialogController", "click DialogController", "wait 2");
            Assert.DoesNotContain(LocalizationController.instance.Localize("DIALOG_NAMEENTERED_0"), screen);
            Assert.Equal(0, second);
        }

        /// <summary>A new player (the setting GAME_PLAYER=newplayer) at the given stage of the main tutorial.</summary>
        static Game NewPlayer(string stage, int level = 1)
        {
            System.Environment.SetEnvironmentVariable("GAME_PLAYER", "newplayer");
            try
            {
                return new Game(player: p => { p["TutorialState"] = stage; p["Level"] = level; });
            }
            finally
            {
                System.Environment.SetEnvironmentVariable("GAME_PLAYER", null);
            }
        }

        [Fact]
        public void TheFirstFightStageIsWonByShootingTheEnemyBridgeAndLeadsHomeToTheFirstBuild()
        {
            Game game = NewPlayer("FIRST_FIGHT");
            game.Run("wait 3", "click DialogController", "wait 3", "click DialogController", "wait 3", "click DialogController", "wait 3", "click DialogController", "wait 3", "click DialogController", "wait 3");
            for (int i = 0; i < 40 && !FightController.Instance.Gameover; i++)
            {
                Vector3 p = CameraControl.Instance.Camera.WorldToScreenPoint(SceneController.Instance.EnemyShip.Bridge.Center);
                game.Run(System.FormattableString.Invariant($"tap {p.x} {p.y}"), "wait 1");
            }
            Assert.Contains(LocalizationController.instance.Localize("DIALOG_FIRSTFIGHT_END_0"), game.Run("wait 3", "click DialogController", "wait 2", "show DialogController"));
            game.Run("click DialogController", "wait 2");
            Assert.Contains("Fight_VICTORY", game.Run("show EndgamePanel(Clone)"));
            game.Run("wait 6", "click EndgamePanel(Clone)/Other/GoToStarmapButton", "wait 3");
            Assert.Contains("home\n      Floater \"Starmap_Home\" [button]\n        Arrow", game.Run("show StarmapUi"));
            game.Run("click StarmapUi/LocationContainer/home/Floater", "wait 3");
            Assert.Equal("FIRST_BUILD", (string)game.Document("player")["TutorialState"]);
        }

        [Fact]
        public void TheFirstBuildStageBuildsASecondLaserAndDrawsAHeroThenPointsAtTheMap()
        {
            Game game = NewPlayer("FIRST_BUILD");
            game.Run("wait 2", "click DialogController", "wait 2", "click BuildUi/BuildButton", "wait 1", "click Build LASER Button", "wait 1");
            game.Run("click BuildRoomConfirm", "wait 2", "click FinishButton", "wait 2");
            Assert.Equal(2, game.Document("ship")["rooms"].Count(r => (string)r["roomType"] == "LASER" && (bool)r["buildFinished"]));
            Assert.Contains(LocalizationController.instance.Localize("DIALOG_PREGACHA_0"), game.Run("show DialogController"));
            game.Run("click DialogController", "wait 2", "click BuildUi/GachaButton", "wait 2", "click GachaSelection(Clone)/Grid/Normal", "wait 1", "click GachaPreviewWindow(Clone)/SingleButton", "wait 3");
            Assert.Equal(2, ((JArray)game.Document("heroes")["heroes"]).Count);
            game.Run("click DialogController", "wait 2", "click GachaUi/HomeButton", "wait 2", "click DialogController", "wait 2");
            // The map button leads to SECOND_FIGHT, whose star map is the fight's (issue 7).
            Assert.Contains("MapButton [button]\n    Arrow", game.Run("show BuildUi"));
            Assert.Equal("FIRST_BUILD", (string)game.Document("player")["TutorialState"]);
        }

        [Fact]
        public void TheLastStageUpgradesTheBridgeTakesTheNameAndUnlocksTheBase()
        {
            Game game = NewPlayer("SECOND_BUILD", 2);
            game.Run("wait 1", "click DialogController", "wait 2");
            Assert.False(GameObject.Find("BuildUi/BuildButton") != null);
            Vector3 bridge = CameraControl.Instance.Camera.WorldToScreenPoint(SceneController.Instance.PlayerShip.Bridge.Center);
            game.Run(System.FormattableString.Invariant($"tap {bridge.x} {bridge.y}"), "wait 1", "click UpgradeButton", "wait 1", "click UpgradeNormalButton", "wait 2");
            game.Run("click FinishButton", "wait 1", "click BuildUi/confirmPremiumPanel/ConfirmButton", "wait 2");
            Assert.Equal(2, (int)game.Document("ship")["rooms"][0]["upgradeLevel"]);
            game.Run("click DialogController", "wait 2", "type nameInput Nebula", "click okButton", "wait 2", "click DialogController", "wait 2");
            Assert.Equal("DONE", (string)game.Document("player")["TutorialState"]);
            Assert.Equal("Nebula", (string)game.Document("player")["PlayerName"]);
            Assert.NotNull(GameObject.Find("BuildUi/BuildButton"));
            Assert.True(CommonUi.Instance.MiscButtons.gameObject.activeSelf);
            Assert.True(CommonUi.Instance.AllianceButtons.gameObject.activeSelf);
        }

        [Fact]
        public void TheFusionTutorialLeadsFromItsGateThroughAFreeDrawToFusingTheDrawnHero()
        {
            Game game = new Game(player: p => p["FusionTutorialDone"] = false);
            int heroes = ((JArray)game.Document("heroes")["heroes"]).Count;
            Assert.Contains(LocalizationController.instance.Localize("DIALOG_FUSIONTUTO_INTRO_0"), game.Run("wait 2", "show DialogController"));
            Assert.True((bool)game.Document("player")["FusionTutorialDone"]);
            game.Run("click DialogController", "wait 2");
            Assert.False(GameObject.Find("BuildUi/BuildButton").GetComponent<TitanButton>().interactable);
            game.Run("click BuildUi/GachaButton", "wait 2", "click GachaSelection(Clone)/Grid/Normal", "wait 1", "click GachaPreviewWindow(Clone)/SingleButton", "wait 3");
            string drawn = (string)game.Document("heroes")["heroes"].Last["heroId"];
            game.Run("click DialogController", "wait 2", "click GachaUi/HomeButton", "wait 2", "click BuildUi/CommanderButton", "wait 2");
            // The scripted draw is a second Miner: the tutorial arms the new card, the second one.
            game.Run("click HeroInfoPanel/TabContainer/Fusion", "wait 1", "click StartFusionButton", "wait 1", "click HeroCard NORMAL (Miner stars:1 level:1)#2", "wait 1");
            game.Run("click ConfirmFusionPanel/ConfirmButton", "wait 1", "click ConfirmFusionButton", "wait 2");
            Assert.Contains(LocalizationController.instance.Localize("DIALOG_FUSIONTUTO_END_0"), game.Run("show DialogController"));
            game.Run("click DialogController", "wait 2");
            Assert.Null(FusionTutorial.Instance);
            Assert.DoesNotContain(game.Document("heroes")["heroes"], h => (string)h["heroId"] == drawn);
            Assert.Equal(heroes, HeroSelectionLine.Instance.HeroInventory.Count);
            Assert.True(HeroInfoPanel.Instance.transform.Find("TabContainer/Sell").GetComponent<Toggle>().interactable);
            Assert.True(GameObject.Find("BuildUi/BuildButton").GetComponent<TitanButton>().interactable);
        }

        [Fact]
        public void TheEvolutionTutorialLeadsFromItsGateThroughAMultiDrawToEvolvingTheNamedHero()
        {
            Game game = new Game(player: p => p["EvolutionTutorialDone"] = false);
            int heroes = ((JArray)game.Document("heroes")["heroes"]).Count;
            Assert.Contains(LocalizationController.instance.Localize("DIALOG_EVOLUTION_SUPPLIES_0"), game.Run("wait 2", "show DialogController"));
            game.Run("click DialogController", "wait 2", "click BuildUi/GachaButton", "wait 2", "click GachaSelection(Clone)/Grid/Normal", "wait 1");
            game.Run("click GachaPreviewWindow(Clone)/MultiButton", "wait 3", "click GachaUi/RewardRecap/OkButton", "wait 2");
            Assert.Equal(heroes + 10, ((JArray)game.Document("heroes")["heroes"]).Count);
            game.Run("click DialogController", "wait 2", "click GachaUi/HomeButton", "wait 2", "click BuildUi/CommanderButton", "wait 2");
            game.Run("click HeroInfoPanel/TabContainer/Evolution", "wait 1", "click EvolutionButton", "wait 6");
            Assert.Equal(3, (int)game.Document("heroes")["heroes"][0]["currentStars"]);
            Assert.Contains(LocalizationController.instance.Localize("DIALOG_EVOLUTION_POSTEVOLVE_0"), game.Run("show DialogController"));
            game.Run("click DialogController", "wait 2");
            Assert.Null(EvolutionTutorial.Instance);
            Assert.True(HeroInfoPanel.Instance.transform.Find("TabContainer/Sell").GetComponent<Toggle>().interactable);
            Assert.True(GameObject.Find("BuildUi/GachaButton").GetComponent<TitanButton>().interactable);
        }
    }
}
