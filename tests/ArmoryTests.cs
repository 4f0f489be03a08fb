/*
 * Checks armory research and tech lab modules by scripting the game and comparing the client's
 * in-memory state with the player and ship documents the server keeps. Each test builds a fresh
 * Game. Its Run takes tap, click, wait and show commands and returns what show printed, and its
 * Document reads a server document as JSON. Tap turns a room's centre into a screen point through
 * the scene camera. ResearchButton reaches a research card by its child index, and the tests
 * invoke that card's onClick between two Run calls. Tests that restart create a second Game
 * against the first one's server address, so anything asserted after the restart has to have
 * reached the server.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class ArmoryTests
    {
        /// <summary>A tap on the player's room of this type, at its screen point through the camera.</summary>
        static string Tap(RoomType type)
        {
            // Only the first room of the type is tapped. Invariant formatting keeps a decimal
            // point in the command whatever the current culture is.
            Vector3 p = CameraControl.Instance.Camera.WorldToScreenPoint(SceneController.Instance.PlayerShip.GetAllRoomsOfType(type)[0].Center);
            return FormattableString.Invariant($"tap {p.x} {p.y}");
        }

        /// <summary>
        /// The index is an ArmoryResearchType cast to int, so the grid's children must stay in the
        /// enum's order. Every caller first opens the window with a tap on the armory and a click
        /// on ArmoryButton.
        /// </summary>
        static UnityEngine.UI.Button ResearchButton(int index)
        {
            return EditRoomPanel.Instance.ArmoryWindowInstance.transform.Find("Window/ResearchGrid/Grid").GetChild(index).GetComponent<UnityEngine.UI.Button>();
        }

        /// <summary>
        /// Reads the level from the client's ship data. Tests pair it with the ship document's
        /// researchLevels to check that both sides agree.
        /// </summary>
        static int Level(ArmoryResearchType type)
        {
            return SceneController.Instance.PlayerShip.ShipController.ShipData.ArmoryUpgrades[type];
        }

        /// <summary>A game in which the supercharge research was started with coins, run on for the wait.</summary>
        static Game SuperchargeStarted(string wait)
        {
            Game game = new Game();
            game.Run(Tap(RoomType.ARMORY), "click ArmoryButton");
            // The card is invoked in code between the two Run calls. The wait passed in then lets
            // the start reach the server, or lets the research's time run.
            ResearchButton((int)ArmoryResearchType.SUPERCHARGE).onClick.Invoke();
            game.Run("click UpgradeNormalButton", wait);
            return game;
        }

        /// <summary>
        /// Follows one research from its listing through a coin start to a gem finish, checking the
        /// client and both server documents at each step.
        /// </summary>
        [Fact]
        public void AResearchStartedWithCoinsRunsOnTheArmoryAndRaisesItsLevelWhenFinishedWithGems()
        {
            Game game = new Game();
            string grid = game.Run(Tap(RoomType.ARMORY), "click ArmoryButton", "show ResearchGrid");
            // The listing shows supercharge's coin cost of 500, and the localized max-level text
            // appears for some research already at its top.
            Assert.Contains("Cost \"500\"", grid);
            Assert.Contains("Requirement \"" + LocalizationController.instance.Localize("Armory_MaxLevel") + "\"", grid);

            // The balance is read before the start so the deduction can be checked exactly: 5000
            // coins become 4500.
            int coins = PlayerDataManager.Instance.Coins;
            ResearchButton((int)ArmoryResearchType.SUPERCHARGE).onClick.Invoke();
            Assert.Contains("Text \"500\"", game.Run("show ResearchDetails"));
            game.Run("click UpgradeNormalButton", "wait 1");
            Assert.Equal(coins - 500, PlayerDataManager.Instance.Coins);
            Assert.Equal(ArmoryResearchType.SUPERCHARGE, PlayerDataManager.Instance.CurrentResearchType);
            // The server stores the current research by its enum name.
            Assert.Equal("SUPERCHARGE", (string)game.Document("player")["CurrentResearchType"]);

            int gems = PlayerDataManager.Instance.Premium;
            // Finish asks for confirmation of a gem price. The wait lets the server's answer come
            // back before anything is read.
            game.Run("click EditRoomPanel(Clone)/Buttons/FinishButton", "click confirmPremiumPanel/ConfirmButton", "wait 1");
            Assert.Null(PlayerDataManager.Instance.CurrentResearchType);
            Assert.True(PlayerDataManager.Instance.Premium < gems);
            // Comparing the whole CurrencyBag text checks that every currency agrees with the
            // server, not just the gems that were spent.
            Assert.Equal(PlayerDataManager.Instance.CurrencyBag.ToString(), game.Document("player")["CurrencyBag"].ToObject<CurrencyBag>().ToString());
            Assert.Equal(1, Level(ArmoryResearchType.SUPERCHARGE));
            Assert.Equal(1, (int)game.Document("ship")["researchLevels"]["supercharge"]);
        }

        /// <summary>
        /// Thirty seconds pass before the restart and 31 after it. The research ends only if its
        /// time is counted across the restart.
        /// </summary>
        [Fact]
        public void AResearchThatRanItsTimeIsKeptAfterARestart()
        {
            Game first = SuperchargeStarted("wait 30");

            // A second game on the same server loads the research that is still running.
            Game game = new Game(serverAddress: first.Player.Server.Address);
            Assert.Equal(ArmoryResearchType.SUPERCHARGE, PlayerDataManager.Instance.CurrentResearchType);
            game.Run("wait 31");
            Assert.Equal(1, Level(ArmoryResearchType.SUPERCHARGE));

            // A third load checks that the finish reached the server. The research is gone, the
            // level stays at 1, and no ResearchJustFinished flag is left in the player document.
            new Game(serverAddress: first.Player.Server.Address);
            Assert.Null(PlayerDataManager.Instance.CurrentResearchType);
            Assert.Equal(1, Level(ArmoryResearchType.SUPERCHARGE));
            Assert.Equal(1, (int)first.Document("ship")["researchLevels"]["supercharge"]);
            Assert.Null((string)first.Document("player")["ResearchJustFinished"]);
        }

        [Fact]
        public void AResearchCancelledAfterARestartGivesItsCostBack()
        {
            Game first = SuperchargeStarted("wait 1");

            Game game = new Game(serverAddress: first.Player.Server.Address);
            // Coins are read after the reload, so the refund of 500 is measured from the restarted
            // client's balance. The tuple checks the client and the server in one assertion.
            int coins = PlayerDataManager.Instance.Coins;
            game.Run(Tap(RoomType.ARMORY), "click EditRoomPanel(Clone)/Buttons/CancelButton", "wait 1");
            Assert.Equal((coins + 500, coins + 500), (PlayerDataManager.Instance.Coins, (int)first.Document("player")["CurrencyBag"]["coins"]));
        }

        /// <summary>
        /// The first research ends on its own during wait 62. Starting the next one must not lose
        /// its level on the server.
        /// </summary>
        [Fact]
        public void AResearchFinishedByWaitingIsKeptWhenTheNextStarts()
        {
            Game game = new Game();
            game.Run(Tap(RoomType.ARMORY), "click ArmoryButton");
            ResearchButton((int)ArmoryResearchType.SUPERCHARGE).onClick.Invoke();
            game.Run("click UpgradeNormalButton", "wait 62", Tap(RoomType.ARMORY), "click ArmoryButton");
            ResearchButton((int)ArmoryResearchType.SHIELD_PIERCING).onClick.Invoke();
            game.Run("click UpgradeNormalButton", "wait 1");
            Assert.Equal(1, (int)game.Document("ship")["researchLevels"]["supercharge"]);
            Assert.Equal("SHIELD_PIERCING", (string)game.Document("player")["CurrentResearchType"]);
            // 4000 is the coin balance the server holds once both researches have been paid.
            Assert.Equal(4000, (int)game.Document("player")["CurrencyBag"]["coins"]);
        }

        /// <summary>
        /// The server's player starts with no gems, while the client believes it has 250. The
        /// finish must therefore be refused by the server, not by the client.
        /// </summary>
        [Fact]
        public void AGemFinishThePlayerCannotPayIsRefusedAndTheResearchRunsOn()
        {
            Game game = new Game(player: p => p["CurrencyBag"]["gems"] = 0);
            // The client's copy holds gems that the server's player has not.
            PlayerDataManager.Instance.CurrencyBag.gems = 250;
            game.Run(Tap(RoomType.ARMORY), "click ArmoryButton");
            ResearchButton((int)ArmoryResearchType.SUPERCHARGE).onClick.Invoke();
            game.Run("click UpgradeNormalButton", "wait 1", "click EditRoomPanel(Clone)/Buttons/FinishButton", "click confirmPremiumPanel/ConfirmButton", "wait 2");
            // After the refusal the client's gems are put back to the server's 0.
            Assert.Equal((0, 0), (PlayerDataManager.Instance.Premium, (int)game.Document("player")["CurrencyBag"]["gems"]));
            Assert.Equal(0, Level(ArmoryResearchType.SUPERCHARGE));
            Assert.Equal(ArmoryResearchType.SUPERCHARGE, PlayerDataManager.Instance.CurrentResearchType);
            Assert.Equal("SUPERCHARGE", (string)game.Document("player")["CurrentResearchType"]);
            // A missing property reads as null through the JObject indexer, so this checks that
            // the server never recorded the level.
            Assert.Null(game.Document("ship")["researchLevels"]["supercharge"]);
            // The refusal reloaded the ship: its armory's room still ends the research on time.
            game.Run("wait 60");
            // After the extra 60 seconds, the research has ended on time despite the refused
            // finish.
            Assert.Null(PlayerDataManager.Instance.CurrentResearchType);
            Assert.Equal(1, Level(ArmoryResearchType.SUPERCHARGE));
        }

        /// <summary>
        /// The armory window is left open while the research runs out, and any exception logged
        /// during that time fails the test.
        /// </summary>
        [Fact]
        public void AResearchEndingWhileTheArmoryIsSelectedRaisesNoError()
        {
            Game game = new Game();
            game.Run(Tap(RoomType.ARMORY), "click ArmoryButton");
            ResearchButton((int)ArmoryResearchType.SUPERCHARGE).onClick.Invoke();
            game.Run("click UpgradeNormalButton", "wait 1");
            int errors = 0;
            // Only logs of type Exception are counted. Errors and warnings do not change the
            // count.
            Application.LogCallback count = (text, trace, type) => errors += type == LogType.Exception ? 1 : 0;
            Application.logMessageReceived += count;
            game.Run("wait 61");
            // The handler is removed before the asserts, so it does not outlive this test.
            Application.logMessageReceived -= count;
            Assert.Equal(0, errors);
            Assert.Equal(1, Level(ArmoryResearchType.SUPERCHARGE));
        }

        /// <summary>
        /// With 100 coins and a cost of 500, the missing 400 coins are converted to gems and
        /// confirmed, and all 100 coins are taken.
        /// </summary>
        [Fact]
        public void AResearchStartedShortOfCoinsTakesAllCoinsAndGemsAndItsCancelGivesBothBack()
        {
            Game game = new Game(player: p => p["CurrencyBag"]["coins"] = 100);
            game.Run(Tap(RoomType.ARMORY), "click ArmoryButton");
            int gems = PlayerDataManager.Instance.Premium;
            ResearchButton((int)ArmoryResearchType.SUPERCHARGE).onClick.Invoke();
            game.Run("click UpgradeNormalButton", "click confirmPremiumPanel/ConfirmButton", "wait 1");
            Assert.Equal(0, PlayerDataManager.Instance.Coins);
            // The gem charge is worked out with the same conversion the game uses, so the test
            // needs no fixed rate.
            Assert.Equal(gems - GameSettingsManager.Instance.ConvertResourcesToPremium(400), PlayerDataManager.Instance.Premium);
            Assert.Equal("SUPERCHARGE", (string)game.Document("player")["CurrentResearchType"]);

            // The cancel returns both parts of the payment: the 100 coins and the gems for the
            // other 400.
            game.Run("click EditRoomPanel(Clone)/Buttons/CancelButton", "wait 1");
            Assert.Null(PlayerDataManager.Instance.CurrentResearchType);
            Assert.Equal(100, PlayerDataManager.Instance.Coins);
            Assert.Equal(gems, PlayerDataManager.Instance.Premium);
            Assert.Equal(100, (int)game.Document("player")["CurrencyBag"]["coins"]);
            Assert.Equal(gems, (int)game.Document("player")["CurrencyBag"]["gems"]);
            // The server keeps the property as an explicit JSON null instead of removing it.
            Assert.Equal(JTokenType.Null, game.Document("player")["CurrentResearchType"].Type);
            Assert.Equal(0, Level(ArmoryResearchType.SUPERCHARGE));
        }

        /// <summary>
        /// An instant research is paid in gems only, is never listed as running, and raises the
        /// level at once.
        /// </summary>
        [Fact]
        public void AnInstantResearchIsPaidInGemsOnlyAndRaisesTheLevelAtOnce()
        {
            Game game = new Game();
            game.Run(Tap(RoomType.ARMORY), "click ArmoryButton");
            int coins = PlayerDataManager.Instance.Coins;
            int gems = PlayerDataManager.Instance.Premium;
            ResearchButton((int)ArmoryResearchType.SUPERCHARGE).onClick.Invoke();
            // The gem price is read from the panel before the purchase and then compared with the
            // gems actually spent.
            string price = game.Run("show PremiumCurrencyPanel");
            game.Run("click UpgradeInstantButton", "click confirmPremiumPanel/ConfirmButton", "wait 1");
            Assert.Contains("Text \"" + (gems - PlayerDataManager.Instance.Premium) + "\"", price);
            Assert.Equal(PlayerDataManager.Instance.Premium, (int)game.Document("player")["CurrencyBag"]["gems"]);
            Assert.Equal(coins, PlayerDataManager.Instance.Coins);
            Assert.Null(PlayerDataManager.Instance.CurrentResearchType);
            Assert.Equal(1, Level(ArmoryResearchType.SUPERCHARGE));
            Assert.Equal(1, (int)game.Document("ship")["researchLevels"]["supercharge"]);
        }

        /// <summary>
        /// MEGASHIELDS starts at level 3, its top, so its card cannot be clicked and no coins move.
        /// </summary>
        [Fact]
        public void AResearchAtItsTopLevelCannotBeStarted()
        {
            Game game = new Game();
            game.Run(Tap(RoomType.ARMORY), "click ArmoryButton");
            int coins = PlayerDataManager.Instance.Coins;
            Assert.False(ResearchButton((int)ArmoryResearchType.MEGASHIELDS).IsInteractable());
            Assert.Contains(LocalizationController.instance.Localize("Armory_MaxLevel"), game.Run("show ResearchGrid"));
            Assert.Null(PlayerDataManager.Instance.CurrentResearchType);
            Assert.Equal(coins, PlayerDataManager.Instance.Coins);
            Assert.Equal(3, Level(ArmoryResearchType.MEGASHIELDS));
        }

        /// <summary>
        /// For the tech lab and the armory, the floater must line up with its room's screen centre
        /// and open that room's window when tapped.
        /// </summary>
        [Fact]
        public void TheModulesAndResearchFloatersAboveTheirRoomsOpenTheirWindows()
        {
            Game game = new Game();
            foreach (RoomType type in new[] { RoomType.TECH_LAB, RoomType.ARMORY })
            {
                Room room = SceneController.Instance.PlayerShip.GetAllRoomsOfType(type)[0];
                Vector3 floater = room.UiFloater.transform.Find("Build/TextFloater").position;
                // The precision of 1 compares the x values rounded to one decimal place.
                Assert.Equal(CameraControl.Instance.Camera.WorldToScreenPoint(room.Center).x, floater.x, 1);
                game.Run(FormattableString.Invariant($"tap {floater.x} {floater.y}"));
                MonoBehaviour window = type == RoomType.TECH_LAB ? EditRoomPanel.Instance.TechLabWindowInstance : EditRoomPanel.Instance.ArmoryWindowInstance;
                Assert.True(window.gameObject.activeInHierarchy);
            }
        }

        /// <summary>
        /// FuseClicked is called directly for level-1 alloy and level-1 circuit parts.
        /// </summary>
        [Fact]
        public void PartsAreFusedOnlyFromEnoughOfTheLevelBelow()
        {
            Game game = new Game();
            game.Run(Tap(RoomType.TECH_LAB), "click TechLabButton", "click PartsButton", "show FuseContainer");
            EditRoomPanel.Instance.TechLabWindowInstance.FuseClicked(ModulePartType.ALLOY, 1);
            EditRoomPanel.Instance.TechLabWindowInstance.FuseClicked(ModulePartType.CIRCUIT, 1);
            game.Run("wait 1");
            // The alloy fuse goes through: no level-1 alloy is left, and the server gains one
            // alloy2.
            Assert.Equal(0, PlayerDataManager.Instance.CurrencyBag.GetPartCount(ModulePartType.ALLOY, 1));
            Assert.Equal(1, (int)game.Document("player")["CurrencyBag"]["alloy2"]);
            // The circuit's two level-1 parts are short of the three that the message asks for, so
            // that fuse is refused and nothing is taken.
            Assert.Equal(2, PlayerDataManager.Instance.CurrencyBag.GetPartCount(ModulePartType.CIRCUIT, 1));
            Assert.Contains(string.Format(LocalizationController.instance.Localize("TechLab_NeedPartsToFuse"), 3), game.Run("show MessageSystem"));
        }

        /// <summary>The tech lab's Damage Amplifier card of the level clicked, its price in parts of that level shown, and its build confirmed.</summary>
        static Room BuildDamageAmplifier(Game game, int level = 1)
        {
            string grid = game.Run(Tap(RoomType.TECH_LAB), "click TechLabButton", "show GridContainer");
            // Searching from the card's title keeps the match inside the card for this level. The
            // price must name parts of that level, with the level as the count.
            Assert.Contains($"Icon [image Graphic_Currency_alloy{level}]\n          Text \"{level}\"", grid.Substring(grid.IndexOf("Title \"Damage Amplifier " + level)));
            // The module cards are copies of one name: the device names none of them alone.
            EditRoomPanel.Instance.TechLabWindowInstance.transform.Find("Window/MainContainer/GridContainer/Grid").GetChild(2 + level).GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
            game.Run("wait 1");
            Room module = SceneController.Instance.PlayerShip.GetAllRoomsOfType(RoomType.MODULE_DAMAGE_AMPLIFIER)[0];
            // The confirm button sits under the placed room's build floater. Its world position is
            // tapped through the camera.
            Vector3 p = CameraControl.Instance.Camera.WorldToScreenPoint(module.WorldFloaterBuild.transform.Find("BuildMenu.buildConfirmPrefab(Clone)/BuildRoomConfirm").position);
            game.Run(FormattableString.Invariant($"tap {p.x} {p.y}"), "wait 1");
            return module;
        }

        /// <summary>
        /// Building a level-1 module takes its price in level-1 parts, leaves the coins at 5000,
        /// and stores an unfinished room.
        /// </summary>
        [Fact]
        public void AModuleBuiltFromTheTechLabIsPaidInPartsAndStartsBuilding()
        {
            Game game = new Game();
            Room module = BuildDamageAmplifier(game);
            JToken bag = game.Document("player")["CurrencyBag"];
            // The four currencies are joined into one string so a single assertion shows them all.
            Assert.Equal("1 0 2 5000", $"{bag["circuit1"]} {bag["crystal1"]} {bag["alloy1"]} {bag["coins"]}");
            Assert.Equal(0, PlayerDataManager.Instance.CurrencyBag.crystal1);
            Assert.Contains("MODULE_DAMAGE_AMPLIFIER", game.Document("ship")["rooms"].ToString());
            Assert.False(module.data.buildFinished);
        }

        [Fact]
        public void AModuleOfTheSecondLevelFinishedWithGemsKeepsItsLevelAndShowsItsBoost()
        {
            Game game = new Game();
            Room module = BuildDamageAmplifier(game, 2);
            // The parts of the second level that the player lacks are paid in gems.
            game.Run("click confirmPremiumPanel/ConfirmButton", "wait 1");
            Assert.Equal(247, (int)game.Document("player")["CurrencyBag"]["gems"]);
            Assert.Equal(247, PlayerDataManager.Instance.Premium);
            game.Run(Tap(RoomType.MODULE_DAMAGE_AMPLIFIER), "click EditRoomPanel(Clone)/Buttons/FinishButton", "click confirmPremiumPanel/ConfirmButton", "wait 2");
            // The room is looked up again after the finish, so the asserts read the room the ship
            // holds now.
            module = SceneController.Instance.PlayerShip.GetAllRoomsOfType(RoomType.MODULE_DAMAGE_AMPLIFIER)[0];
            Assert.Equal(2, module.data.upgradeLevel);
            Assert.Equal(2, (int)game.Document("ship")["rooms"].First(r => (string)r["roomId"] == module.data.roomId)["upgradeLevel"]);
            float factor = module.data.moduleData.moduleBonusFactor;
            // A level-2 module's bonus lies between 0.1 and 0.2. Level 1 stays between 0.05 and
            // 0.1.
            Assert.InRange(factor, 0.1f, 0.2f);
            string info = game.Run(Tap(RoomType.MODULE_DAMAGE_AMPLIFIER), "click EditRoomPanel(Clone)/Buttons/InfoButton", "wait 1", "show RoomInfoPanel(Clone)/Window/Info");
            // The percentage is rounded to a whole number, so a factor of 0.15 shows as "+15%".
            Assert.Contains(string.Format("CurrentValue \"+{0:0}%\"", factor * 100), info);
        }

        /// <summary>
        /// The card's info panel shows the level-1 Damage Amplifier's bonus range as percentages.
        /// </summary>
        [Fact]
        public void AModuleCardsInfoShowsItsBoostRange()
        {
            Game game = new Game();
            game.Run(Tap(RoomType.TECH_LAB), "click TechLabButton");
            EditRoomPanel.Instance.TechLabWindowInstance.transform.Find("Window/MainContainer/GridContainer/Grid").GetChild(3).Find("InfoButton").GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
            string details = game.Run("wait 1", "show DetailsContainer");
            Assert.Contains("ModuleName \"" + RoomType.MODULE_DAMAGE_AMPLIFIER.GetLocalizedName() + "\"", details);
            Assert.Contains("CurrentValue \"5% - 10%\"", details);
        }

        [Fact]
        public void AFinishedModuleGivesTheRoomsNearItItsBonusAndStardustRaisesIt()
        {
            Game game = new Game();
            Room module = BuildDamageAmplifier(game);
            // After 35 seconds the build has finished.
            game.Run("wait 35");
            // The neighbour is the first room other than the module inside the module's radius
            // around its centre.
            Room near = ExtensionMethods.Utils.GetRoomsTouchedByAOE(SceneController.Instance.PlayerShip, module.Center, GameSettingsManager.Instance.GameSettings.moduleSettings.moduleRadius).Find(r => r != module);
            float factor = module.data.moduleData.moduleBonusFactor;
            Assert.InRange(factor, 0.05f, 0.1f);
            // The damage multiplier is 1 plus the factor, so 0.08 gives 1.08, compared to four
            // decimal places. The module lasts for about a day.
            Assert.Equal(1 + factor, near.ModuleBonuses.damage, 4);
            Assert.True(module.data.moduleData.moduleExpirationDate > TitanTime.TitanUtcNow().AddHours(23));

            int stardust = PlayerDataManager.Instance.CurrencyBag.stardust;
            // Stardust costs one unit and raises the boost by half. A factor of 0.08 gives 1 +
            // 0.12 = 1.12.
            game.Run(Tap(RoomType.MODULE_DAMAGE_AMPLIFIER), "click StardustButton", "click confirmPremiumPanel/ConfirmButton", "wait 1");
            Assert.Equal(stardust - 1, PlayerDataManager.Instance.CurrencyBag.stardust);
            Assert.Equal(stardust - 1, (int)game.Document("player")["CurrencyBag"]["stardust"]);
            Assert.Equal(1 + factor * 1.5f, near.ModuleBonuses.damage, 4);
            DateTime stardustEnd = (DateTime)game.Document("ship")["rooms"].First(r => (string)r["roomId"] == module.data.roomId)["moduleData"]["stardustExpirationDate"];
            // The stored date is turned into UTC before it is compared with the game's UTC clock.
            // The boost must last close to an hour.
            Assert.True(stardustEnd.ToUniversalTime() > TitanTime.TitanUtcNow().AddMinutes(59));
        }

        /// <summary>
        /// The server's player has no stardust and 5 gems, while the client believes it has 250
        /// gems. Buying stardust with gems must be refused and leave nothing behind.
        /// </summary>
        [Fact]
        public void StardustPaidWithGemsThePlayerLacksIsRefusedAndTheBoostIsNotKept()
        {
            Game game = new Game(player: p => { p["CurrencyBag"]["stardust"] = 0; p["CurrencyBag"]["gems"] = 5; });
            BuildDamageAmplifier(game);
            // The client's copy holds gems that the server's player has not.
            PlayerDataManager.Instance.CurrencyBag.gems = 250;
            game.Run("wait 35", Tap(RoomType.MODULE_DAMAGE_AMPLIFIER), "click StardustButton", "click confirmPremiumPanel/ConfirmButton", "wait 2");
            // The refusal appears as a localized message, and the client's gems go back to the
            // server's 5.
            Assert.Contains(LocalizationController.instance.Localize("MsgSystem_Fail_Apply_Stardust"), game.Run("show MessageSystem"));
            Assert.Equal(5, (int)game.Document("player")["CurrencyBag"]["gems"]);
            Assert.Equal(5, PlayerDataManager.Instance.Premium);
            // The stardust end date stays in the past, so no boost is active.
            Assert.True(SceneController.Instance.PlayerShip.GetAllRoomsOfType(RoomType.MODULE_DAMAGE_AMPLIFIER)[0].data.moduleData.stardustExpirationDate < TitanTime.TitanUtcNow());
        }
    }
}
