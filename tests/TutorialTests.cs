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

        [Fact]
        public void TheLastStageEndsWithTheNameEnteredAndUnlocksTheBase()
        {
            // The seed ship's bridge is upgraded already: the stage resumes at the name entry.
            Game game = new Game(player: p => p["TutorialState"] = "SECOND_BUILD");
            Assert.False(GameObject.Find("BuildUi/BuildButton") != null);
            game.Run("wait 1", "click DialogController", "wait 2", "type nameInput Nebula", "click okButton", "wait 2", "click DialogController", "wait 2");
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
            Assert.Equal(3, HeroSelectionLine.Instance.HeroInventory.Count);
            Assert.True(HeroInfoPanel.Instance.transform.Find("TabContainer/Sell").GetComponent<Toggle>().interactable);
            Assert.True(GameObject.Find("BuildUi/BuildButton").GetComponent<TitanButton>().interactable);
        }

        [Fact]
        public void TheEvolutionTutorialLeadsFromItsGateThroughAMultiDrawToEvolvingTheNamedHero()
        {
            Game game = new Game(player: p => p["EvolutionTutorialDone"] = false);
            Assert.Contains(LocalizationController.instance.Localize("DIALOG_EVOLUTION_SUPPLIES_0"), game.Run("wait 2", "show DialogController"));
            game.Run("click DialogController", "wait 2", "click BuildUi/GachaButton", "wait 2", "click GachaSelection(Clone)/Grid/Normal", "wait 1");
            game.Run("click GachaPreviewWindow(Clone)/MultiButton", "wait 3", "click GachaUi/RewardRecap/OkButton", "wait 2");
            Assert.Equal(13, ((JArray)game.Document("heroes")["heroes"]).Count);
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
