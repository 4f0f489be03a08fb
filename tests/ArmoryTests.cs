using System.Reflection;
using Xunit;

namespace Tests
{
    public class ArmoryTests
    {
        /// <summary>
        /// Selects the player's room of this type as a tap on it does (BuildWorldInput.TapRoom and
        /// what OnPointerUp does after it): the build scene's camera maps no screen point onto the ship yet.
        /// </summary>
        static void Select(RoomType type)
        {
            BuildRoom room = SceneController.Instance.PlayerShip.GetAllRoomsOfType(type)[0].BuildRoom;
            typeof(BuildWorldInput).GetMethod("TapRoom", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(BuildUi.Instance.WorldInput, new object[] { room });
            room.Select();
            EditRoomPanel.Instance.UpdateButtons();
            EditRoomPanel.Instance.gameObject.SetActive(true);
        }

        static UnityEngine.UI.Button ResearchButton(int index)
        {
            return EditRoomPanel.Instance.ArmoryWindowInstance.transform.Find("Window/ResearchGrid/Grid").GetChild(index).GetComponent<UnityEngine.UI.Button>();
        }

        static int Level(ArmoryResearchType type)
        {
            return SceneController.Instance.PlayerShip.ShipController.ShipData.ArmoryUpgrades[type];
        }

        [Fact]
        public void AResearchStartedWithCoinsRunsOnTheArmoryAndRaisesItsLevelWhenFinishedWithGems()
        {
            Game game = new Game();
            Select(RoomType.ARMORY);
            // The editor's calls on the buttons of instantiated windows do not survive Instantiate in
            // the engine stand-in: those buttons are pressed by their calls.
            EditRoomPanel.Instance.ArmoryClicked();
            string grid = game.Run("show ResearchGrid");
            Assert.Contains("Cost \"500\"", grid);
            Assert.Contains("Requirement \"" + LocalizationController.instance.Localize("Armory_MaxLevel") + "\"", grid);

            int coins = PlayerDataManager.Instance.Coins;
            ResearchButton((int)ArmoryResearchType.SUPERCHARGE).onClick.Invoke();
            Assert.Contains("Text \"500\"", game.Run("show ResearchDetails"));
            EditRoomPanel.Instance.ArmoryWindowInstance.StartResearchNormalClicked();
            game.Run("wait 1");
            Assert.Equal(coins - 500, PlayerDataManager.Instance.Coins);
            Assert.Equal(ArmoryResearchType.SUPERCHARGE, PlayerDataManager.Instance.CurrentResearchType);
            Assert.Equal("SUPERCHARGE", (string)game.Document("player")["CurrentResearchType"]);

            int gems = PlayerDataManager.Instance.Premium;
            EditRoomPanel.Instance.FinishClicked();
            BuildUi.Instance.confirmPremiumPanel.ConfirmClicked();
            game.Run("wait 1");
            Assert.Null(PlayerDataManager.Instance.CurrentResearchType);
            Assert.True(PlayerDataManager.Instance.Premium < gems);
            Assert.Equal(1, Level(ArmoryResearchType.SUPERCHARGE));
            Assert.Equal(1, (int)game.Document("ship")["researchLevels"]["supercharge"]);
        }

        [Fact]
        public void AResearchAtItsTopLevelCannotBeStarted()
        {
            Game game = new Game();
            Select(RoomType.ARMORY);
            EditRoomPanel.Instance.ArmoryClicked();
            int coins = PlayerDataManager.Instance.Coins;
            Assert.False(ResearchButton((int)ArmoryResearchType.MEGASHIELDS).IsInteractable());
            Assert.Contains(LocalizationController.instance.Localize("Armory_MaxLevel"), game.Run("show ResearchGrid"));
            Assert.Null(PlayerDataManager.Instance.CurrentResearchType);
            Assert.Equal(coins, PlayerDataManager.Instance.Coins);
            Assert.Equal(3, Level(ArmoryResearchType.MEGASHIELDS));
        }

        [Fact]
        public void PartsAreFusedOnlyFromEnoughOfTheLevelBelow()
        {
            Game game = new Game();
            Select(RoomType.TECH_LAB);
            EditRoomPanel.Instance.TechLabClicked();
            EditRoomPanel.Instance.TechLabWindowInstance.PartsButtonClicked();
            EditRoomPanel.Instance.TechLabWindowInstance.FuseClicked(ModulePartType.ALLOY, 1);
            EditRoomPanel.Instance.TechLabWindowInstance.FuseClicked(ModulePartType.CIRCUIT, 1);
            game.Run("wait 1");
            Assert.Equal(0, PlayerDataManager.Instance.CurrencyBag.GetPartCount(ModulePartType.ALLOY, 1));
            Assert.Equal(1, (int)game.Document("player")["CurrencyBag"]["alloy2"]);
            Assert.Equal(2, PlayerDataManager.Instance.CurrencyBag.GetPartCount(ModulePartType.CIRCUIT, 1));
            Assert.Contains(string.Format(LocalizationController.instance.Localize("TechLab_NeedPartsToFuse"), 3), game.Run("show MessageSystem"));
        }
    }
}
