using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class LevelEditorTests
    {
        /// <summary>
        /// Started once per test, so the state a test edits never carries into the next one.
        /// </summary>
        readonly Game game = new Game(Host.Player.LevelEditorScene);

        static Ship Ship
        {
            // Read at every use, so after New or Load it is the ship the editor shows then, not
            // the one shown when the test began.
            get { return LevelEditorUi.Instance.editorShip.Ship; }
        }

        static ShipData Data
        {
            get { return Ship.ShipController.ShipData; }
        }

        static Room Room(RoomType type)
        {
            // Last of the rooms of that type, which after a build is the room the test just added;
            // Last throws if the ship has none of the type.
            return Ship.Rooms.Last(r => r.data.roomType == type);
        }

        static Vector3 Screen(Room room)
        {
            // World centre of the room projected through the editor camera into the screen
            // coordinates that tap and drag commands expect.
            return CameraControl.Instance.Camera.WorldToScreenPoint(room.Center);
        }

        static string Tap(Room room)
        {
            Vector3 p = Screen(room);
            // Invariant formatting keeps a dot as the decimal mark on any machine culture, e.g.
            // "tap 512.5 300", which the command parser reads back.
            return FormattableString.Invariant($"tap {p.x} {p.y}");
        }

        static string Drag(Room room, Room onto)
        {
            Vector3 a = Screen(room), b = Screen(onto);
            return FormattableString.Invariant($"drag {a.x} {a.y} {b.x} {b.y}");
        }

        /// <summary>Builds a shield generator and moves it onto the bridge.</summary>
        void MoveShieldOntoBridge()
        {
            game.Run("click Build SHIELD Button");
            game.Run(Tap(Room(RoomType.SHIELD)));
            // The drag ends at the bridge's centre, so the shield overlaps the bridge, the layout
            // the validation and convert tests start from.
            game.Run(Drag(Room(RoomType.SHIELD), Room(RoomType.BRIDGE)));
        }

        [Fact]
        public void ARoomIsBuiltUpgradedAndTheShipAndItsHeroesEdited()
        {
            game.Run("click Build SHIELD Button");
            // All the commands run in one call so the returned text holds everything they printed,
            // including the final show of the editor panel.
            string screen = game.Run(Tap(Room(RoomType.SHIELD)), "click UpgradeButton", "click Category STARMAP Button", "click AI Level HARD Button",
                "click AddHeroButton", "click HeroCard NORMAL (Gunner stars:5 level:1)", "click LevelEditorUi.heroLinePrefab(Clone)/PlusButton",
                "click LevelEditorUi.heroLinePrefab(Clone)/StarContainer", "show LevelEditorUi");
            // The wait lets a frame pass so the removed room's object is destroyed before
            // GameObject.Find looks for it.
            game.Run(Tap(Room(RoomType.LASER)), "click RemoveButton", "wait 0.1");
            Assert.Equal(2, Room(RoomType.SHIELD).data.upgradeLevel);
            Assert.Contains("roomText \"Shield Generator - Level 2\"", screen);
            Assert.Equal(ShipCategory.STARMAP, Data.category);
            Assert.Equal(FightAi.AiDifficultyLevel.HARD, Data.aiDifficultyLevel);
            Hero gunner = Ship.GetActiveHeroes().Single();
            // Level and stars compared as one tuple, so a failure shows both values at once.
            Assert.Equal((4, 2), (gunner.GetLevel(), gunner.data.currentStars));
            Assert.DoesNotContain(Data.rooms, r => r.roomType == RoomType.LASER);
            Assert.Null(GameObject.Find("LASERRoom"));
            // The editor's rooms keep no build state, which would need the player's research.
            game.Run("click Build ARMORY Button");
            Assert.False(Room(RoomType.ARMORY).BuildRoom.enabled);
        }

        [Fact]
        public void ARoomMovedOntoTheBridgeFailsTheValidationAndIsTintedRed()
        {
            MoveShieldOntoBridge();
            game.Run("click ValidateButton");
            // Both overlapping rooms turn red while the laser, untouched, stays white.
            Assert.Equal(Color.red, Room(RoomType.SHIELD).GetComponentInChildren<Renderer>().material.color);
            Assert.Equal(Color.red, Room(RoomType.BRIDGE).GetComponentInChildren<Renderer>().material.color);
            Assert.Equal(Color.white, Room(RoomType.LASER).GetComponentInChildren<Renderer>().material.color);
        }

        [Fact]
        public void AShipSavedLocallyIsLoadedAndListedByItsName()
        {
            // Deleting any file from an earlier run means the load can only pass if this test's
            // save wrote it.
            File.Delete("Assets/Resources/EditorShips/raider.json");
            // An empty file name and New clear the ship, so the shield seen after loading comes
            // from the file.
            game.Run("type fileNameInput raider", "click NewButton", "click Build SHIELD Button", "type shipNameInput Raider", "click SaveLocalButton",
                "type fileNameInput ", "click NewButton");
            Assert.DoesNotContain(Data.rooms, r => r.roomType == RoomType.SHIELD);
            string browser = game.Run("type fileNameInput raider", "click LoadLocalButton", "click LocalBrowserButton", "show browser");
            Assert.Equal("Raider", Data.name);
            Assert.Contains(Data.rooms, r => r.roomType == RoomType.SHIELD);
            Assert.Contains("Ship Raider Button", browser);
        }

        [Fact]
        public void TheArmoryResearchSavedLocallyComesBackWithTheShip()
        {
            File.Delete("Assets/Resources/EditorShips/raider.json");
            // Two clicks on the first plus button and one on the fourth are expected back as
            // levels 2 and 1 after the save, clear and load.
            game.Run("type fileNameInput raider", "click NewButton", "click PlusButton#1", "click PlusButton#1", "click PlusButton#4", "click SaveLocalButton",
                "type fileNameInput ", "click NewButton", "type fileNameInput raider", "click LoadLocalButton");
            Assert.Equal((2, 1), (Data.ArmoryUpgrades[ArmoryResearchType.EXPLOSIVE_SHELLS], Data.ArmoryUpgrades[ArmoryResearchType.HULLBREAKER]));
            Assert.Contains("powerText \"28\"", game.Run("show powerText"));
        }

        [Fact]
        public void AServerShipPickedInTheBrowserIsSavedWithItsNewRoomAndANewShipCreated()
        {
            game.Run("click ServerBrowserButton", "wait 1", "click Ship Scout Drone Button", "click LoadServerButton", "wait 1", "click Build SHIELD Button",
                "click SaveServerButton", "wait 1");
            // Single fails if the save made a second document with that name instead of updating
            // the loaded one.
            JToken saved = game.Document("othership").Single(s => (string)s["name"] == "Scout Drone");
            Assert.Contains(saved["rooms"], r => (string)r["roomType"] == "SHIELD" && !string.IsNullOrEmpty((string)r["roomId"]));
            // With the uuid cleared the save creates a new server ship; it takes the editor's
            // shipId and keeps the loaded rooms plus the shield, four in all.
            game.Run("type shipUuidInput ", "type shipNameInput Raider", "click SaveServerButton", "wait 1");
            JToken created = game.Document("othership").Single(s => (string)s["name"] == "Raider");
            Assert.Equal((string)created["shipId"], Data.shipId);
            Assert.Equal(4, created["rooms"].Count());
        }

        [Fact]
        public void HeroesSavedTwiceKeepTheirOwnIdsSoTheOneDeletedIsTheOneThatGoes()
        {
            game.Run("click AddHeroButton", "click HeroCard NORMAL (Gunner stars:5 level:1)", "click AddHeroButton", "click HeroCard NORMAL (Engineer stars:5 level:1)",
                "type shipNameInput Twins", "click SaveServerButton", "wait 1", "click SaveServerButton", "wait 1");
            Transform grid = LevelEditorUi.Instance.transform.Find("HeroPanel/Content/Grid");
            // DeleteButton numbers are 1-based, so the engineer's index in the grid is shifted by
            // one.
            int engineer = 1 + Enumerable.Range(0, grid.childCount).First(i => grid.GetChild(i).GetComponentInChildren<TMPro.TextMeshProUGUI>().text == "Engineer");
            game.Run("click DeleteButton#" + engineer, "click SaveServerButton", "wait 1");
            // After two saves and a delete exactly one hero remains, and its id must match the one
            // the editor holds for it.
            JToken saved = game.Document("othership").Single(s => (string)s["name"] == "Twins")["activeHeroes"].Single();
            Assert.Equal("gunner_1", (string)saved["heroType"]["heroTypeId"]);
            Assert.Equal((string)saved["heroId"], Ship.GetActiveHeroes().Single().GetHeroId());
            Assert.NotEmpty((string)saved["heroId"]);
        }

        [Fact]
        public void ARoomDraggedOffTheGridIsKeptInsideTheShipAndTintedWhereItOverlaps()
        {
            game.Run("click Build SHIELD Button");
            Room shield = Room(RoomType.SHIELD);
            // Beside the laser, ten cells left of the ship's first column.
            Vector3 from = Screen(shield), to = CameraControl.Instance.Camera.WorldToScreenPoint(Ship.GetWorldPosition(new IntVector2(-10, Room(RoomType.LASER).data.gridY)));
            game.Run(Tap(shield), FormattableString.Invariant($"drag {from.x} {from.y} {to.x} {to.y}"), "click ValidateButton");
            // Every cell of the shield is inside the ship after the drag, while the validation
            // still tints it red for the overlap.
            Assert.All(shield.GetWorldPositions(), p => Assert.True(Ship.IsWithinShip(p)));
            Assert.Equal(Color.red, shield.GetComponentInChildren<Renderer>().material.color);
        }

        [Fact]
        public void ConvertingABrokenShipFitsItsRoomsAgain()
        {
            MoveShieldOntoBridge();
            // Converting refits the overlapping rooms, so after validation every room is white and
            // the count is unchanged at 3.
            game.Run("click ConvertButton", "click ValidateButton");
            Assert.All(Ship.Rooms, r => Assert.Equal(Color.white, r.GetComponentInChildren<Renderer>().material.color));
            Assert.Equal(3, Data.rooms.Count);
            // More radars than the ship holds: the rebuild fails and keeps every room.
            game.Run(Enumerable.Repeat("click Build RADAR Button", 34).ToArray());
            game.Run("click ConvertButton");
            // 3 rooms before plus 34 radars gives 37 in both the data and the scene.
            Assert.Equal(37, Data.rooms.Count);
            Assert.Equal(37, Ship.Rooms.Length);
        }

        [Fact]
        public void TheDoorTurnsByButtonAndKeyAndTheRoomIsDowngradedByKey()
        {
            game.Run("click Build SHIELD Button");
            Room shield = Room(RoomType.SHIELD);
            game.Run(Tap(shield));
            // Door placement and upgrade level are read between the steps so each change is
            // checked against the value before it.
            int door = shield.data.doorPlacement;
            game.Run("click DoorButton");
            int turned = shield.data.doorPlacement;
            // R turns the door again and two presses of key 1 take the shield up to level 3.
            game.Run("key R", "key 1", "key 1");
            Assert.NotEqual(door, turned);
            Assert.NotEqual(turned, shield.data.doorPlacement);
            Assert.Equal(3, shield.data.upgradeLevel);
            // Key 2 takes one level down, and the panel text follows the data.
            string screen = game.Run("key 2", "show LevelEditorUi");
            Assert.Equal(2, shield.data.upgradeLevel);
            Assert.Contains("roomText \"Shield Generator - Level 2\"", screen);
        }

        [Fact]
        public void TheBatchConvertsTheListedServerShipsAndSavesThemFitted()
        {
            const string scout = "type shipUuidInput 483e08ca-ac87-4ddb-6d68-ee63260ecd5b";
            game.Run(scout, "click LoadServerButton", "wait 1");
            MoveShieldOntoBridge();
            // After the batch the ship is loaded from the server again, so the fitted layout
            // checked is the one the batch saved.
            game.Run("click SaveServerButton", "wait 1", "click BatchButton", "wait 3", scout, "click LoadServerButton", "wait 1", "click ValidateButton");
            Assert.Contains(Data.rooms, r => r.roomType == RoomType.SHIELD);
            Assert.All(Ship.Rooms, r => Assert.Equal(Color.white, r.GetComponentInChildren<Renderer>().material.color));
        }

        [Fact]
        public void TheTestFightWritesBothShipsAndTheGameStartsWithTheirFight()
        {
            // Both fight files are deleted so the ships seen in the fight must be the ones this
            // test writes.
            File.Delete("Assets/Resources/EditorShips/EditorEnemyShip.json");
            File.Delete("Assets/Resources/EditorShips/EditorPlayerShip.json");
            game.Run("type fightPlayerShip 483e08ca-ac87-4ddb-6d68-ee63260ecd5b", "type shipUuidInput s0000000-0000-4000-8000-000000000002",
                "click FightButton", "wait 3");
            // The fight scene loads with the first id as the player's ship and the uuid field's
            // ship as the enemy.
            Assert.Equal(Scene.FIGHT, SceneController.Instance.CurrentScene);
            Assert.Equal("Scout Drone", SceneController.Instance.PlayerShip.ShipController.ShipData.name);
            Assert.Equal("Vega's Ship", SceneController.Instance.EnemyShip.ShipController.ShipData.name);
            string hud = game.Run("show FightUi");
            // The preparation counter on the HUD shows the fight started at its first phase.
            Assert.Contains("PreparationPhaseCounter", hud);
            Assert.Contains("PlayerName \"Vega's Ship\"", hud);
        }

        [Fact]
        public void TheTestFightWithAShipNotOnTheServerStaysInTheEditorAndTheNextStartReachesTheBase()
        {
            File.Delete("Assets/Resources/EditorShips/EditorEnemyShip.json");
            File.Delete("Assets/Resources/EditorShips/EditorPlayerShip.json");
            game.Run("type fightPlayerShip nosuchship", "type shipUuidInput s0000000-0000-4000-8000-000000000002", "click FightButton", "wait 3");
            // With a player ship id the server does not hold, the fight does not start and the
            // editor stays open.
            Assert.Equal(Scene.LEVELEDITOR, SceneController.Instance.CurrentScene);
            Assert.NotNull(LevelEditorUi.Instance);

            // The editor's fight flag is still set when the game starts next, without the ships.
            game.Player.Start(Host.Player.BootScene, game.Player.Server.Address);
            game.Run("wait 2");
            Assert.Equal(Scene.BUILD, SceneController.Instance.CurrentScene);
            // The base's resource panel shows the player's coins, confirming the start reached the
            // normal base.
            Assert.Contains("coinsText \"5000\"", game.Run("show CommonUi/ResourcesPanel"));
        }
    }
}
