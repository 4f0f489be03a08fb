/*
 * Checks building, upgrading, collecting, moving and rotating rooms on the player's ship. It
 * scripts the game and compares the client's state with the ship and player documents on the
 * server. The game property starts a default Game on first read. Start, or an assignment to
 * started, replaces it with a game whose player document was edited first or which talks to a
 * prepared server. Screen, Tap and Drag turn world positions into screen commands through the
 * scene camera, ServerRoom finds a room in the ship document by id, and PlaceLaser is the opening
 * step shared by the build tests.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class BaseTests
    {
        /// <summary>
        /// Stays null until the test first reads game or assigns a game of its own.
        /// </summary>
        Game started;

        /// <summary>The game as it starts, unless the test started it with a player of its own.</summary>
        Game game
        {
            // The default game is created lazily, once per test instance.
            get { return started ?? (started = new Game()); }
        }

        /// <summary>
        /// Each test that uses Start calls it before anything reads game, since the first read
        /// would otherwise have started the default game.
        /// </summary>
        void Start(Action<JObject> player)
        {
            started = new Game(player: player);
        }

        Room Room(RoomType type)
        {
            // Reading game starts a game if none is running yet. Last is taken: with the seed's
            // laser and a placed one, the placed one comes last, as the level-0 check in
            // AConfirmedRoomIsPaidAndStartsBuilding shows.
            return game == null ? null : SceneController.Instance.PlayerShip.Rooms.Last(r => r.data.roomType == type);
        }

        static Vector3 Screen(Vector3 world)
        {
            return CameraControl.Instance.Camera.WorldToScreenPoint(world);
        }

        static string Tap(Vector3 world)
        {
            Vector3 p = Screen(world);
            // Invariant formatting keeps a decimal point in the command whatever the current
            // culture is.
            return FormattableString.Invariant($"tap {p.x} {p.y}");
        }

        static string Drag(Vector3 from, Vector3 to)
        {
            Vector3 a = Screen(from), b = Screen(to);
            return FormattableString.Invariant($"drag {a.x} {a.y} {b.x} {b.y}");
        }

        JObject ServerRoom(string roomId)
        {
            // Returns null when the ship document holds no room with this id.
            return game.Document("ship")["rooms"].OfType<JObject>().FirstOrDefault(r => (string)r["roomId"] == roomId);
        }

        string PlaceLaser()
        {
            // Opens the build menu and picks the laser. The wait lets the placement appear before
            // its confirm button is searched for.
            game.Run("click BuildUi/BuildButton", "click Build LASER Button", "wait 1");
            // The confirm button under the new room's build floater is tapped at its screen point.
            // The wait lets the server record the build.
            return game.Run(Tap(Room(RoomType.LASER).WorldFloaterBuild.transform.Find("BuildMenu.buildConfirmPrefab(Clone)/BuildRoomConfirm").position), "wait 1");
        }

        [Fact]
        public void ARoomStoredDestroyedBehindTheBridgeIsRepairedWhenTheShipLoads()
        {
            // A server is started and its stored laser is marked destroyed with no health. The
            // game is only started once this change has been saved.
            Server.GameServer server = Server.GameServer.Start(0);
            JToken laser = server.Documents.Object("ship")["rooms"].First(r => (string)r["roomType"] == "LASER");
            laser["destroyed"] = true;
            laser["health"] = 0;
            server.Documents.Save("ship");
            started = new Game(serverAddress: server.Address);
            // The loaded laser is repaired: not destroyed, with 100 health.
            Assert.Equal((false, 100f), (Room(RoomType.LASER).data.destroyed, Room(RoomType.LASER).data.health));
            // The server started here is stopped here, because this test and not a Game owns it.
            server.Stop();
        }

        [Fact]
        public void AShipClearedByTheDebugMenuKeepsItsBridgeInsideAndTakesANewRoom()
        {
            // The debug flag lives on a shared instance, so the finally block switches it off
            // again whatever the asserts do.
            Properties.instance.debugEnabled = true;
            try
            {
                // The debug menu is opened, the ship is cleared, and the menu is closed again so
                // later clicks reach the build UI.
                game.Run("click DebugCanvas/DebugMenuToggleButton", "click ButtonContainer/ClearShipClicked", "wait 1", "click DebugCanvas/DebugMenuToggleButton");
                PlaceLaser();
                // After the clear, the ship document lists only the bridge and then the new laser,
                // in that order.
                Assert.Equal(new[] { "BRIDGE", "LASER" }, game.Document("ship")["rooms"].Select(r => (string)r["roomType"]));
            }
            finally
            {
                Properties.instance.debugEnabled = false;
            }
        }

        [Fact]
        public void TheBuildMenuHasAButtonPerBuildableRoomWithItsCount()
        {
            // On the resources tab the trade centre has a button, the laser, bridge and repair
            // station have none, and the trade centre's notification reads 2.
            string menu = game.Run("click BuildUi/BuildButton", "click TabLayout/ResourcesTab", "show BuildMenu");
            Assert.Contains("Build TRADE_CENTER Button [button]", menu);
            Assert.DoesNotContain("Build LASER", menu);
            Assert.DoesNotContain("Build BRIDGE", menu);
            Assert.DoesNotContain("Build REPAIR_STATION", menu);
            Assert.Contains("Notification\n          Text \"2\"", menu.Substring(menu.IndexOf("Build TRADE_CENTER")));
        }

        [Fact]
        public void ARoomsConstructionPutsItsModelInPlaceAsTheBuildEnds()
        {
            // While the room is building, its construction animation stands still and no finished
            // model is in place.
            PlaceLaser();
            Construction construction = Room(RoomType.LASER).RoomModel.GetComponent<Construction>();
            Assert.Equal(0f, construction.anim[construction.animClip.name].speed);
            Assert.Null(construction.RoomModel);
            // By 29.5 seconds the level-1 laser model is parented under the construction. Two
            // seconds later the room itself holds it.
            game.Run("wait 29.5");
            Assert.StartsWith("Laser_2x2_lvl01", construction.RoomModel.name);
            Assert.Equal(construction.newRoomParent, construction.RoomModel.transform.parent);
            game.Run("wait 2");
            Assert.StartsWith("Laser_2x2_lvl01", Room(RoomType.LASER).RoomModel.name);
        }

        [Fact]
        public void AConfirmedRoomIsPaidAndStartsBuilding()
        {
            PlaceLaser();
            Room laser = Room(RoomType.LASER);
            Assert.Equal(4800, PlayerDataManager.Instance.Coins);
            Assert.Equal(2900, PlayerDataManager.Instance.Titanium);
            Assert.Equal(0, (int)ServerRoom(laser.data.roomId)["upgradeLevel"]);
            Assert.Equal(4800, (int)game.Document("player")["CurrencyBag"]["coins"]);
            Assert.Contains("coinsText \"4800\"", game.Run("show ResourcesPanel"));
        }

        [Fact]
        public void ARoomShortOfResourcesAsksForGemsAndPaysNothing()
        {
            Start(p => p["CurrencyBag"]["coins"] = 100);
            game.Run("click BuildUi/BuildButton", "click Build LASER Button", "wait 1");
            string panel = game.Run(Tap(Room(RoomType.LASER).WorldFloaterBuild.transform.Find("BuildMenu.buildConfirmPrefab(Clone)/BuildRoomConfirm").position), "wait 1", "show confirmPremiumPanel");
            Assert.Contains("titleText \"" + LocalizationController.instance.Localize("ConfirmPremium_InsufficientResourcesTitle") + "\"", panel);
            Assert.Equal(100, PlayerDataManager.Instance.Coins);
            Assert.Equal(250, PlayerDataManager.Instance.CurrencyBag.gems);
            Assert.Equal(1, game.Document("ship")["rooms"].Count(r => (string)r["roomType"] == "LASER"));
        }

        [Fact]
        public void ABuildFinishesAfterItsTimeAndWinsXp()
        {
            PlaceLaser();
            // While the laser builds, one of the two builders is busy. Both are free again after
            // 31 seconds.
            Assert.Contains("buildersText \"1/2\"", game.Run("show ResourcesPanel"));
            Assert.Contains("buildersText \"2/2\"", game.Run("wait 31", "show ResourcesPanel"));
            Room laser = Room(RoomType.LASER);
            Assert.True(laser.data.buildFinished);
            // The finished room is level 1 on the server, and XP reaches 2460 on both sides.
            Assert.Equal(1, (int)ServerRoom(laser.data.roomId)["upgradeLevel"]);
            Assert.Equal(2460, PlayerDataManager.Instance.Xp);
            Assert.Equal(2460, (int)game.Document("player")["Xp"]);
            // The seed's level is the one its XP reaches, and its coins lie within the vaults.
            Assert.Equal(5, (int)game.Document("player")["Level"]);
            Assert.True(PlayerDataManager.Instance.Coins <= SceneController.Instance.PlayerShip.BuildShip.GetTotalStorageCapacity(RoomType.VAULT));
        }

        [Fact]
        public void AnUpgradeShowsTheNewStatsAndIsPaid()
        {
            Room shield = Room(RoomType.SHIELD);
            string info = game.Run(Tap(shield.Center), "wait 1", "click UpgradeButton", "show RoomInfoPanel(Clone)");
            Assert.Contains("UpgradeValue \"+100\"", info);
            game.Run("click UpgradeNormalButton", "wait 1");
            Assert.Equal(4200, PlayerDataManager.Instance.Coins);
            Assert.False((bool)ServerRoom(shield.data.roomId)["buildFinished"]);
        }

        [Fact]
        public void TheRoomInfoArrowsGoThroughTheRoomsOfOneType()
        {
            PlaceLaser();
            Room first = SceneController.Instance.PlayerShip.Rooms.First(r => r.data.roomType == RoomType.LASER);
            // Only the text before the first placeholder is compared, so the check does not depend
            // on the number filled in.
            Assert.Contains("RoomLevel \"" + LocalizationController.instance.Localize("RoomInfo_Level").Split('{')[0], game.Run(Tap(first.Center), "wait 1", "click InfoButton", "show RoomInfoPanel(Clone)/Window/Common"));
            Assert.Contains("RoomLevel \"" + LocalizationController.instance.Localize("RoomInfo_InConstruction").Split('{')[0], game.Run("click ArrowLeft", "show RoomInfoPanel(Clone)/Window/Common"));
        }

        [Fact]
        public void AnUpgradeFinishedWithGems()
        {
            Room shield = Room(RoomType.SHIELD);
            game.Run(Tap(shield.Center), "wait 1", "click UpgradeButton", "click UpgradeNormalButton", "wait 1");
            Assert.Contains("amountText \"2 Gems\"", game.Run("click EditRoomPanel(Clone)/Buttons/FinishButton", "show confirmPremiumPanel"));
            game.Run("click confirmPremiumPanel/ConfirmButton", "wait 1");
            Assert.Equal(248, PlayerDataManager.Instance.CurrencyBag.gems);
            Assert.Equal(248, (int)game.Document("player")["CurrencyBag"]["gems"]);
            Assert.Equal(2, (int)ServerRoom(shield.data.roomId)["upgradeLevel"]);
            Assert.Equal(2470, PlayerDataManager.Instance.Xp);
            Assert.Equal(2470, (int)game.Document("player")["Xp"]);
        }

        [Fact]
        public void ACancelledBuildPaidWithGemsIsRefundedInFull()
        {
            Start(p => p["CurrencyBag"]["coins"] = 100);
            game.Run("click BuildUi/BuildButton", "click Build LASER Button", "wait 1");
            Room laser = Room(RoomType.LASER);
            game.Run(Tap(laser.WorldFloaterBuild.transform.Find("BuildMenu.buildConfirmPrefab(Clone)/BuildRoomConfirm").position), "wait 1", "click confirmPremiumPanel/ConfirmButton", "wait 1");
            Assert.Equal(249, PlayerDataManager.Instance.CurrencyBag.gems);
            game.Run(Tap(laser.Center), "wait 1", "click EditRoomPanel(Clone)/Buttons/CancelButton", "wait 1");
            Assert.Equal(new[] { 100, 3000, 250 }, new[] { PlayerDataManager.Instance.Coins, PlayerDataManager.Instance.Titanium, PlayerDataManager.Instance.CurrencyBag.gems });
            Assert.Equal(new[] { 100, 3000, 250 }, new[] { "coins", "titanium", "gems" }.Select(c => (int)game.Document("player")["CurrencyBag"][c]));
            Assert.Null(game.Document("ship")["rooms"].FirstOrDefault(r => (string)r["roomId"] == laser.data.roomId));
        }

        [Fact]
        public void CollectingAFoundryFillsTheTitaniumThatTheServerKeeps()
        {
            Start(p => p["CurrencyBag"]["titanium"] = 2000);
            Room foundry = Room(RoomType.TITANIUM_FOUNDRY);
            string panel = game.Run("wait 20", Tap(foundry.Center), "wait 1", "click CollectResourceButton", "wait 1", "show ResourcesPanel");
            int titanium = PlayerDataManager.Instance.Titanium;
            Assert.InRange(titanium, 2004, 2010);
            Assert.Contains("titaniumText \"" + titanium + "\"", panel);
            Assert.Equal(titanium, (int)game.Document("player")["CurrencyBag"]["titanium"]);
            // The server stores resources as a floating number, read through double before the
            // cast to int.
            Assert.Equal((int)foundry.data.resources, (int)(double)ServerRoom(foundry.data.roomId)["resources"]);
        }

        [Fact]
        public void ACollectBesideAResourceMultiplierKeepsTheCountWithItsBonusAfterAResync()
        {
            // The first game's server gets 2000 titanium directly in its player document. The save
            // makes the second game load that value.
            Game first = new Game();
            first.Player.Server.Documents.Object("player")["CurrencyBag"]["titanium"] = 2000;
            first.Player.Server.Documents.Save("player");
            started = new Game(serverAddress: first.Player.Server.Address);
            // The tech lab's Resource Multiplier 1, built where the build menu places it: beside the foundry.
            game.Run(Tap(Room(RoomType.TECH_LAB).Center), "click TechLabButton", "click TechLabWindow.moduleButtonPrefab(Clone)#10", "wait 1");
            Room module = Room(RoomType.MODULE_RESOURCE_MULTIPLIER);
            game.Run(Tap(module.WorldFloaterBuild.transform.Find("BuildMenu.buildConfirmPrefab(Clone)/BuildRoomConfirm").position), "wait 35");
            Room foundry = Room(RoomType.TITANIUM_FOUNDRY);
            // The foundry's production multiplier is 1 plus the module's factor, compared to four
            // decimal places.
            float bonus = 1 + module.data.moduleData.moduleBonusFactor;
            Assert.Equal(bonus, foundry.ModuleBonuses.production, 4);
            game.Run("wait 600", Tap(foundry.WorldFloaterBuild.transform.Find("TitaniumFloater").position));
            // 720 titanium an hour: 120 in the 600 s with the bonus, 7 to 8 before it.
            int counted = PlayerDataManager.Instance.Titanium;
            // With a factor of 0.25, the bonus adds 30, so the range is 2157 to 2159.
            Assert.InRange(counted, 2127 + (int)(120 * (bonus - 1)), 2129 + (int)(120 * (bonus - 1)));
            // The server counts the frames that pass while the request is on its way: at most a unit more.
            game.Run("wait 1");
            Assert.InRange(PlayerDataManager.Instance.Titanium, counted, counted + 1);
            counted = PlayerDataManager.Instance.Titanium;

            // A fresh load from the server must give the same count as the client, so both kept
            // the bonus.
            new Game(serverAddress: first.Player.Server.Address);
            Assert.Equal(counted, PlayerDataManager.Instance.Titanium);
        }

        [Fact]
        public void ACancelledUpgradeIsRefundedAndTheRoomKeepsItsLevel()
        {
            Room shield = Room(RoomType.SHIELD);
            game.Run(Tap(shield.Center), "wait 1", "click UpgradeButton", "click UpgradeNormalButton", "wait 1");
            Assert.Contains("coinsText \"5000\"", game.Run("click EditRoomPanel(Clone)/Buttons/CancelButton", "wait 1", "show ResourcesPanel"));
            Assert.Equal(5000, PlayerDataManager.Instance.Coins);
            Assert.Equal(5000, (int)game.Document("player")["CurrencyBag"]["coins"]);
            Assert.True((bool)ServerRoom(shield.data.roomId)["buildFinished"]);
            Assert.Equal(1, (int)ServerRoom(shield.data.roomId)["upgradeLevel"]);
        }

        [Fact]
        public void AnUpgradeShortOfCoinsPaysTheRestInGems()
        {
            Start(p => p["CurrencyBag"]["coins"] = 100);
            Room shield = Room(RoomType.SHIELD);
            game.Run(Tap(shield.Center), "wait 1", "click UpgradeButton", "click UpgradeNormalButton", "wait 1", "click confirmPremiumPanel/ConfirmButton", "wait 1");
            Assert.Equal(new[] { 0, 2600, 243 }, new[] { PlayerDataManager.Instance.Coins, PlayerDataManager.Instance.Titanium, PlayerDataManager.Instance.CurrencyBag.gems });
            Assert.Equal(new[] { 0, 2600, 243 }, new[] { "coins", "titanium", "gems" }.Select(c => (int)game.Document("player")["CurrencyBag"][c]));
            Assert.False((bool)ServerRoom(shield.data.roomId)["buildFinished"]);
        }

        [Fact]
        public void AnInstantUpgradePaysItsResourcesAndTimeInGems()
        {
            Room shield = Room(RoomType.SHIELD);
            game.Run(Tap(shield.Center), "wait 1", "click UpgradeButton", "click UpgradeInstantButton", "wait 1", "click confirmPremiumPanel/ConfirmButton", "wait 1");
            // 8 gems for 800 coins, 4 for 400 titanium, 2 for 200 uranium, 2 for two minutes.
            Assert.Equal(234, PlayerDataManager.Instance.CurrencyBag.gems);
            Assert.Equal(234, (int)game.Document("player")["CurrencyBag"]["gems"]);
            // An instant upgrade takes no coins.
            Assert.Equal(5000, PlayerDataManager.Instance.Coins);
            Assert.Equal(2, (int)ServerRoom(shield.data.roomId)["upgradeLevel"]);
        }

        [Fact]
        public void TheBridgeAtLevel6ChangesTheHull()
        {
            // Plenty of gems, XP and level are seeded so that three instant bridge upgrades, from
            // level 3 to level 6, are allowed and can be paid.
            Start(p => { p["CurrencyBag"]["gems"] = 5000; p["Xp"] = 100000; p["Level"] = 20; });
            Room bridge = Room(RoomType.BRIDGE);
            for (int level = 4; level <= 6; level++)
            {
                game.Run(Tap(bridge.Center), "wait 1", "click UpgradeButton", "click UpgradeInstantButton", "wait 1", "click confirmPremiumPanel/ConfirmButton", "wait 1");
            }
            Assert.Equal(6, (int)ServerRoom(bridge.data.roomId)["upgradeLevel"]);
            // At level 6 the hull changes on both sides, and its prefab is added under the ship.
            Assert.Equal(ShipType.USS_NINE_TAIL_SHIP, SceneController.Instance.PlayerShip.ShipController.ShipType);
            Assert.Equal("USS_NINE_TAIL_SHIP", (string)game.Document("ship")["shipType"]);
            Assert.Equal(30, SceneController.Instance.PlayerShip.GridWidth);
            // Both hulls share the grid's width, so the rooms keep their cells.
            Assert.All(SceneController.Instance.PlayerShip.Rooms, r => Assert.True(SceneController.Instance.PlayerShip.ValidateSingleRoom(r), r.name));
            Assert.NotNull(SceneController.Instance.PlayerShip.transform.Find("PrefabUssNineTailShip(Clone)"));
        }

        [Fact]
        public void TheCargoFloaterCollectsTheCoinsWaitingOnTheMap()
        {
            // The coins grow on the map by the cargo's speed: one a second.
            Start(p => { p["MapResources"]["speed"] = 3600; p["CurrencyBag"]["coins"] = 1000; });
            // The coin cargo's floater collects what has built up on the map: about 30 coins after
            // 30 seconds, leaving almost nothing on the map.
            Cargo cargo = GameObject.Find("CargoContainerCoins").GetComponent<Cargo>();
            game.Run("wait 30", Tap(cargo.ResourceFloater.transform.position), "wait 1");
            Assert.InRange(PlayerDataManager.Instance.Coins, 1030, 1034);
            Assert.Equal(PlayerDataManager.Instance.Coins, (int)game.Document("player")["CurrencyBag"]["coins"]);
            Assert.InRange((int)game.Document("player")["MapResources"]["coins"], 0, 2);
        }

        [Fact]
        public void CollectingIntoFullStorageShowsTheStorageDialogAndCollectsNothing()
        {
            // The vaults hold 7000 coins.
            Start(p => { p["MapResources"]["coins"] = 50; p["CurrencyBag"]["coins"] = 7000; });
            // The stored coins already fill the vaults, so tapping the floater opens the
            // storage-full dialog. The coins and the map's 50 stay as they were.
            Cargo cargo = GameObject.Find("CargoContainerCoins").GetComponent<Cargo>();
            string dialog = game.Run(Tap(cargo.ResourceFloater.transform.position), "wait 1", "show DialogController");
            Assert.Contains(LocalizationController.instance.Localize("DIALOG_STORAGE_FULL_WARNING_0"), dialog);
            Assert.Equal(7000, PlayerDataManager.Instance.Coins);
            Assert.Equal(50, (int)game.Document("player")["MapResources"]["coins"]);
        }

        [Fact]
        public void ARoomDraggedToAFreeSpotMoves()
        {
            Room shield = Room(RoomType.SHIELD);
            // The first tap selects the shield. The drag then moves it 4 world units along z, and
            // the server stores the new gridY of 11.
            game.Run(Tap(shield.Center), Drag(shield.Center, shield.Center + new Vector3(0, 0, 4)), "wait 1");
            Assert.Equal(11, (int)ServerRoom(shield.data.roomId)["gridY"]);
        }

        [Fact]
        public void TheScreenPointThatShowPrintsForARoomSelectsIt()
        {
            // show prints a tap hint for the room. The regex keeps its two integer coordinates for
            // the next tap.
            string point = Regex.Match(game.Run("show SHIELDRoom"), @"\[tap (\d+ \d+)\]").Groups[1].Value;
            game.Run("tap " + point);
            // The tap at those coordinates selects the shield's BuildRoom.
            Assert.Same(Room(RoomType.SHIELD).BuildRoom, BuildUi.Instance.WorldInput.Selected);
        }

        [Fact]
        public void RotatingARoomMovesItsDoor()
        {
            Room shield = Room(RoomType.SHIELD);
            // One rotation moves the door, and the server stores a doorPlacement of 5.
            game.Run(Tap(shield.Center), "wait 1", "click RotateButton", "wait 1");
            Assert.Equal(5, (int)ServerRoom(shield.data.roomId)["doorPlacement"]);
        }
    }
}
