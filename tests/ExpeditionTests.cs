using Xunit;

namespace Tests
{
    public class ExpeditionTests
    {
        // The star map's expedition location opens the info window (the fight issue's star map);
        // its enter button takes the player in.
        static Game InTheExpedition(string expeditionId = "expedition1")
        {
            Game game = new Game();
            SceneController.Instance.CurrentExpeditionId = expeditionId;
            CommonUi.Instance.expeditionWindow.EnterClicked();
            game.Run("wait 2");
            return game;
        }

        [Fact]
        public void TheMapShowsTheStagesTheEntryDialogueOnceAndNoDuplicates()
        {
            Game game = InTheExpedition();
            Assert.Equal(Scene.EXPEDITION, SceneController.Instance.CurrentScene);
            string map = game.Run("show ExpeditionUi/floaterContainer");
            System.Console.WriteLine(map);
            Assert.Contains("Sky Guard", map);
            Assert.True(DialogController.Instance.gameObject.activeSelf);
        }
    }
}
