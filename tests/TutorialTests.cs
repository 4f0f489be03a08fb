using UnityEngine;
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
        public void TheFusionTutorialStartsByItsGateAndPointsAtTheGacha()
        {
            Game game = new Game(player: p => p["FusionTutorialDone"] = false);
            Assert.Contains(LocalizationController.instance.Localize("DIALOG_FUSIONTUTO_INTRO_0"), game.Run("wait 2", "show DialogController"));
            Assert.True((bool)game.Document("player")["FusionTutorialDone"]);
            game.Run("click DialogController", "wait 2");
            Assert.NotNull(GameObject.Find("BuildUi/GachaButton").GetComponent<TutoClickListener>());
            Assert.False(GameObject.Find("BuildUi/BuildButton").GetComponent<TitanButton>().interactable);
        }
    }
}
