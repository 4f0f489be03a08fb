/*
 * Exercises battles reached from the star map or started from the level editor scene, driving the
 * game through the scripted Game's Run commands. ReachBattle loads a game, optionally edits the
 * player document before loading and runs base actions, sets the enemy's AI level in the
 * other-ship document, and attacks location1. Tap turns a world point into a tap command through
 * the current camera, and EnemyRoom picks an enemy room by type. Tests then advance time with wait
 * commands and compare the client's singletons with the server documents, which some tests edit
 * mid-battle so that the server refuses what the client did. Most waits of 12 s cover the
 * preparation phase before anyone fires.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class FightTests
    {
        /// <summary>From the base to the star map, a location's enemy (at its AI level) and its battle.</summary>
        static Game ReachBattle(string aiLevel = "EASY", Action<JObject> player = null, Action<Game> inBase = null)
        {
            Game game = new Game(player: player);
            // Base actions run after the game has loaded into the base and before the star map, so
            // a room built here exists in the battle's ship.
            inBase?.Invoke(game);
            // Only the first other-ship document is changed, and it is the location's enemy, so
            // its AI level applies to this battle.
            game.Document("othership")[0]["aiDifficultyLevel"] = aiLevel;
            game.Run("click BuildUi/MapButton", "wait 2", "click StarmapUi/LocationContainer/location1/Floater",
                "click StarmapUi/AttackPanel/AttackButton", "wait 2");
            return game;
        }

        /// <summary>A tap on the screen where the world point is.</summary>
        static string Tap(Vector3 world)
        {
            // The point is taken from whatever camera is current when Tap is called. Tap arguments
            // are evaluated before Run plays any of its commands, so a tap after "wait 12" still
            // uses the position at the time of the call, which assumes the camera stays put.
            Vector3 p = CameraControl.Instance.Camera.WorldToScreenPoint(world);
            // Invariant formatting writes the coordinates with a dot whatever the machine's
            // culture.
            return FormattableString.Invariant($"tap {p.x} {p.y}");
        }

        static Room EnemyRoom(RoomType type)
        {
            // First throws when the enemy ship has no room of that type.
            return SceneController.Instance.EnemyShip.Rooms.First(r => r.data.roomType == type);
        }

        [Fact]
        public void TheStarmapLeadsToABattleAgainstTheLocationsEnemy()
        {
            Game game = new Game();
            // The star map shows the location's enemy name and level before any click.
            Assert.Contains("Scout Drone (1)", game.Run("click BuildUi/MapButton", "wait 2", "show StarmapUi"));
            game.Run("click StarmapUi/LocationContainer/location1/Floater", "click StarmapUi/AttackPanel/AttackButton", "wait 2");

            Assert.Equal(Scene.FIGHT, SceneController.Instance.CurrentScene);
            Assert.Equal("Scout Drone", SceneController.Instance.EnemyShip.ShipController.ShipData.name);
            // Both active heroes are in the battle's crew.
            Assert.Equal(2, SceneController.Instance.PlayerShip.FightShip.Crew.Length);
            // The fight has not started, because the preparation phase is still running.
            Assert.False(FightController.Instance.FightStarted);
            // The crew walking in the base charged nothing for the battle.
            Assert.All(SceneController.Instance.PlayerShip.Rooms, r => Assert.True(r.FightRoom.Charge < 0.5f));
            string hud = game.Run("show FightUi");
            Assert.Contains("PlayerName \"Scout Drone\"", hud);
            Assert.Contains("PreparationPhaseCounter", hud);
            // The HUD offers the mega bomb premium ability.
            Assert.Contains("PremiumButton - MEGABOMB", hud);

            // The first frame shows every room of both ships, and a drag pans the view.
            Ship player = SceneController.Instance.PlayerShip;
            // Checks that the opening camera frames both ships' rooms.
            AssertOnScreen(player.Rooms.Concat(SceneController.Instance.EnemyShip.Rooms));
            Vector3 bridge = CameraControl.Instance.Camera.WorldToScreenPoint(player.Bridge.Center);
            // A 200-pixel drag to the right, starting on the player's bridge.
            game.Run(FormattableString.Invariant($"drag {bridge.x} {bridge.y} {bridge.x + 200} {bridge.y}"), "wait 1");
            // The bridge must follow the drag to within 10 pixels: 190 to 210 pixels right of
            // where it started.
            Assert.InRange(CameraControl.Instance.Camera.WorldToScreenPoint(player.Bridge.Center).x, bridge.x + 190, bridge.x + 210);
        }

        /// <summary>Each room's centre is within the 1280x720 screen.</summary>
        internal static void AssertOnScreen(System.Collections.Generic.IEnumerable<Room> rooms)
        {
            // Strict inequalities: a centre exactly on an edge of the screen fails.
            foreach (Room room in rooms)
            {
                Vector3 p = CameraControl.Instance.Camera.WorldToScreenPoint(room.Center);
                // The failure message names the room's data and its screen point.
                Assert.True(p.x > 0 && p.x < Screen.width && p.y > 0 && p.y < Screen.height, room.data + " at " + p);
            }
        }
    
        [Fact]
        public void ATapOnTheEnemyFiresTheQueuedRoomsAndTheEnemyRoomTakesDamage()
        {
            Game game = ReachBattle();
            Room laser = EnemyRoom(RoomType.LASER);
            // The battle starts when the preparation is over; the crew charge their rooms.
            game.Run("wait 12", Tap(laser.Center), "wait 0.5", Tap(laser.Center), "wait 2");

            Assert.True(FightController.Instance.FightStarted);
            // The laser room was hit directly.
            Assert.True(laser.FightRoom.CurrentHp < laser.FightRoom.MaxHp);
            // The bridge loses health too, because it takes a share of the damage done to other
            // rooms.
            Assert.True(EnemyRoom(RoomType.BRIDGE).FightRoom.CurrentHp < EnemyRoom(RoomType.BRIDGE).FightRoom.MaxHp);
        }
    
        [Fact]
        public void ThePlayersCannonsSetUpInTheBaseShowInTheBattle()
        {
            ReachBattle();
            // A hidden cannon could not show a shot's flash and hide it again.
            Assert.True(SceneController.Instance.PlayerShip.FightShip.Canons[RoomType.LASER].gameObject.activeInHierarchy);
        }

        [Fact]
        public void ATapOutsideTheEnemyWithAWeaponQueuedFiresNothingAndSaysWhy()
        {
            Game game = ReachBattle();
            // After the preparation the laser is charged and waiting in the queue.
            game.Run("wait 12");
            FightRoom laser = SceneController.Instance.PlayerShip.Rooms.First(r => r.data.roomType == RoomType.LASER).FightRoom;
            Assert.True(laser.IsCharged);

            // The shield, when it is queued first, takes any tap; the laser comes next.
            game.Run(Tap(new Vector3(60, 0, 40)), "wait 0.5", Tap(new Vector3(60, 0, 40)));

            // The point at world (60, 0, 40) lies outside the enemy, so the laser keeps its charge
            // and the message explains why.
            Assert.True(laser.IsCharged);
            Assert.Contains(LocalizationController.instance.Localize("Fight_ShootInsideEnemy"), game.Run("show MessageSystem"));
        }

        [Fact]
        public void TheEnemyAiFiresAtThePlayersShipOnceTheBattleStarts()
        {
            Game game = ReachBattle();
            Ship player = SceneController.Instance.PlayerShip;
            // Every room of the player's ship starts at full health.
            Assert.All(player.Rooms, r => Assert.Equal(r.FightRoom.MaxHp, r.FightRoom.CurrentHp));

            // The preparation ends and the enemy AI starts firing.
            game.Run("wait 12");

            Assert.Contains(player.Rooms, r => r.FightRoom.CurrentHp < r.FightRoom.MaxHp);
            // The bridge is hurt as well, through its share of the damage done to other rooms.
            Assert.True(player.Bridge.FightRoom.CurrentHp < player.Bridge.FightRoom.MaxHp);
        }
    
        [Fact]
        public void DestroyingTheEnemyBridgeWinsTheRewardsAndClearsTheLocation()
        {
            Game game = ReachBattle();
            int coins = PlayerDataManager.Instance.Coins;
            Room bridge = EnemyRoom(RoomType.BRIDGE);
            // Two taps fire the queued rooms at the enemy bridge, and 8 s let it sink.
            game.Run("wait 12", Tap(bridge.Center), "wait 0.5", Tap(bridge.Center), "wait 8");

            Assert.True(FightController.Instance.Gameover);
            // The location's reward of 300 coins is added on both client and server.
            Assert.Equal(coins + 300, PlayerDataManager.Instance.Coins);
            Assert.Equal(coins + 300, (int)game.Document("player")["CurrencyBag"]["coins"]);
            // A null encounter in the server's map state means the location is cleared.
            Assert.Equal(JTokenType.Null, game.Document("player")["MapState"]["discoveredRegions"]["region1"][0]["encounter"].Type);
            Assert.Contains("Text \"" + LocalizationController.instance.Localize("Fight_VICTORY") + "\"", game.Run("show EndgamePanel(Clone)"));

            // Once the rewards are shown, the panel leads back to the star map.
            game.Run("wait 6", "click EndgamePanel(Clone)/Other/GoToStarmapButton", "wait 3");
            Assert.Equal(Scene.STARMAP, SceneController.Instance.CurrentScene);
            // The fight's controller singleton is gone once the fight scene is left.
            Assert.Null(FightController.Instance);
            // Back in the base, the battle's crew are gone: each active hero stands there once.
            game.Run("click StarmapUi/HomeButton", "wait 3");
            // The count of two matches the crew that the first test found in the battle.
            Assert.Equal(2, SceneController.Instance.PlayerShip.GetComponentsInChildren<CrewHero>().Length);
        }

        [Fact]
        public void TheHeroPickedForTheBattleIsStillActiveWhenTheGameStartsAgain()
        {
            Game game = ReachBattle();
            // The first click takes the gunner out and the second puts the sniper in. Retreat
            // needs two clicks, as RetreatButton's test shows.
            game.Run("click HeroGrid/HeroCard NORMAL (Gunner stars:2 level:2)",
                "click HeroSelectionLine/Content/Grid/HeroCard NORMAL (Sniper stars:2 level:1)",
                "click FightHeroSelectionUI(Clone)/AttackButton", "click FightUi/RetreatButton", "click FightUi/RetreatButton", "wait 6");

            // A fresh game on the same server loads the saved player, showing that the swap was
            // stored on the server.
            new Game(serverAddress: game.Player.Server.Address);
            // Names are sorted, so the order in which heroes are kept does not matter.
            Assert.Equal(new[] { "Engineer", "Sniper" }, SceneController.Instance.PlayerShip.GetActiveHeroes().Select(h => h.GetSkinName()).OrderBy(n => n));
        }

        [Fact]
        public void AHeroSwappedInBeforeTheBattleFiresItsRoomsWeaponAtTheEnemy()
        {
            // A rocket room built in the base; its hero takes the gunner's place on the screen before the battle.
            Game game = ReachBattle(inBase: g =>
            {
                // Builds a rocket room in the base. Its build confirm button is found under the
                // room's floater, and the 31 s wait lets the construction finish before the star
                // map.
                g.Run("click BuildUi/BuildButton", "click Build ROCKET Button", "wait 1");
                Room rocket = SceneController.Instance.PlayerShip.Rooms.First(r => r.data.roomType == RoomType.ROCKET);
                g.Run(Tap(rocket.WorldFloaterBuild.transform.Find("BuildMenu.buildConfirmPrefab(Clone)/BuildRoomConfirm").position), "wait 31");
            });
            // The gunner card is taken out and the bombardier put in, giving the rocket room its
            // hero.
            game.Run("click HeroGrid/HeroCard NORMAL (Gunner stars:2 level:2)", "click HeroSelectionLine/Content/Grid/HeroCard NORMAL (Bombardier stars:1 level:1)",
                "click FightHeroSelectionUI(Clone)/AttackButton");
            int errors = 0;
            // Counts exceptions logged while the swapped hero's rocket fires.
            Application.LogCallback count = (text, trace, type) => errors += type == LogType.Exception ? 1 : 0;
            Application.logMessageReceived += count;
            Room laser = EnemyRoom(RoomType.LASER);
            // The shield, queued first, takes the first tap; the rocket the second.
            game.Run("wait 15", Tap(laser.Center), "wait 0.5", Tap(laser.Center), "wait 2");
            // The handler is removed so that it stops counting once this test's firing is over.
            Application.logMessageReceived -= count;

            Assert.Equal(0, errors);
            // A DisruptorMissileEffect on the enemy laser room shows that the rocket reached it.
            Assert.NotNull(laser.GetComponent<DisruptorMissileEffect>());
            Assert.True(laser.FightRoom.CurrentHp < laser.FightRoom.MaxHp);
        }

        [Fact]
        public void RetreatTakesTwoTapsAndEndsTheBattleInDefeat()
        {
            Game game = ReachBattle();
            game.Run("click FightUi/RetreatButton");
            // The first click only arms the retreat: the battle goes on.
            Assert.False(FightController.Instance.Gameover);

            game.Run("click FightUi/RetreatButton", "wait 6");
            Assert.True(FightController.Instance.Gameover);
            string screen = game.Run("show DefeatScreen(Clone)");
            // The defeat screen names the retreat and shows the upgrade tip.
            Assert.Contains(LocalizationController.instance.Localize("Fight_RETREAT"), screen);
            Assert.Contains(LocalizationController.instance.Localize("DefeatTip_Upgrade_Title"), screen);
        }
    
        [Fact]
        public void ARevivePaidInGemsDoublesItsCostAndALostBridgeThenLosesTheBattle()
        {
            Game game = ReachBattle();
            int gems = PlayerDataManager.Instance.Premium;
            // The enemy's fire sinks the bridge about when the battle's time runs out: either ends it.
            string offer = game.Run("wait 195", "show RevivePanel(Clone)");
            // Whichever of the two ended the fight is recorded as the panel's defeat reason.
            bool sunk = SceneController.Instance.PlayerShip.Bridge.FightRoom.IsDestroyed;
            Assert.Equal(sunk ? EndGameReason.DEFEAT : EndGameReason.TIME_OUT, UnityEngine.Object.FindObjectOfType<RevivePanel>().defeatReason);
            // The first revive costs 10 gems.
            Assert.Contains("costLabel \"10\"", offer);
            // No ad is available: the ad revive cannot be taken.
            Assert.Contains("Button [button] (not interactable)", offer);

            game.Run("click RevivePanel(Clone)/ReviveButton", "click BuildUi/confirmPremiumPanel/ConfirmButton", "wait 4");
            // The 10 gems are taken once the premium confirmation is accepted.
            Assert.Equal(gems - 10, PlayerDataManager.Instance.Premium);
            Assert.False(FightController.Instance.WaitingForRevive);
            // The battle is back in its preparation: the enemy holds fire until it ends, 10 s after the revive.
            float[] hp = SceneController.Instance.PlayerShip.Rooms.Select(r => r.FightRoom.CurrentHp).ToArray();
            // Worked numbers: 4 s after the revive plus 5 s more is 9 s into the 10 s preparation,
            // so the counter shows 1.
            Assert.Contains("PreparationPhaseCounter \"1\"", game.Run("wait 5", "show FightUi"));
            Assert.False(FightController.Instance.FightStarted);
            // Unchanged room health through those seconds shows that the enemy held its fire.
            Assert.Equal(hp, SceneController.Instance.PlayerShip.Rooms.Select(r => r.FightRoom.CurrentHp));

            // The revived ship's bridge falls before the new time is out; the next revive costs twice as much.
            Assert.Contains("costLabel \"20\"", game.Run("wait 150", "show RevivePanel(Clone)"));
            // The second revive offer comes from the bridge's fall, not from a time-out.
            Assert.True(SceneController.Instance.PlayerShip.Bridge.FightRoom.IsDestroyed);
            game.Run("click RevivePanel(Clone)/RetreatButton", "wait 6");
            // Retreating from the revive panel ends the battle with the defeat title.
            Assert.True(FightController.Instance.Gameover);
            Assert.Contains("Title \"" + LocalizationController.instance.Localize("Fight_DEFEAT") + "\"", game.Run("show DefeatScreen(Clone)"));
        }

        [Fact]
        public void AnEnemysTurretsHoldFireInTheRevivesCountdownSoTheRevivedBridgeStands()
        {
            // In the level editor: the Scout Drone gets three turrets and sinks the bridge of Vega's Ship.
            Game game = new Game(Host.Player.LevelEditorScene);
            // In the editor the enemy ship is loaded by id, given three turrets and saved back to
            // the server. The fight then pits it against the player ship named in fightPlayerShip,
            // and 60 s let the turrets sink the bridge.
            game.Run("type shipUuidInput 483e08ca-ac87-4ddb-6d68-ee63260ecd5b", "click LoadServerButton", "wait 1", "click Build TURRET Button",
                "click Build TURRET Button", "click Build TURRET Button", "click SaveServerButton", "wait 1",
                "type fightPlayerShip s0000000-0000-4000-8000-000000000002", "click FightButton", "wait 60");
            // The sunk bridge leaves the fight waiting for a revive.
            Assert.True(FightController.Instance.WaitingForRevive);
            int gems = PlayerDataManager.Instance.Premium;

            game.Run("click RevivePanel(Clone)/ReviveButton", "click BuildUi/confirmPremiumPanel/ConfirmButton");
            // Worked numbers: 8 s into the 10 s preparation leaves 2 on the counter.
            Assert.Contains("PreparationPhaseCounter \"2\"", game.Run("wait 8", "show FightUi"));
            Assert.Equal(gems - 10, PlayerDataManager.Instance.Premium);
            Assert.False(FightController.Instance.FightStarted);
            // The revived bridge stands at 1 HP here, so any turret shot during the countdown
            // would have taken it below.
            Assert.Equal(1, SceneController.Instance.PlayerShip.Bridge.FightRoom.CurrentHp);
        }

        [Fact]
        public void AMegaBombOnTheEnemyUsesTheOwnedChargeAndHitsItsRooms()
        {
            Game game = ReachBattle();
            // The player starts with one mega bomb charge.
            Assert.Equal(1, PlayerDataManager.Instance.MegaBombCharges);
            Room bridge = EnemyRoom(RoomType.BRIDGE);

            // The premium button arms the bomb, and the tap aims it at the enemy bridge.
            game.Run("click FightUi/PremiumAbilityPanel/PremiumButton - MEGABOMB", Tap(bridge.Center), "wait 4");

            Assert.Equal(0, PlayerDataManager.Instance.MegaBombCharges);
            // The owned charge is spent and the fight counts one bomb used.
            Assert.Equal(1, FightController.Instance.MegaBombCounter);
            Assert.True(bridge.FightRoom.CurrentHp < bridge.FightRoom.MaxHp);
        }

        [Fact]
        public void AThermalBeamOnTheEnemyUsesTheOwnedChargeAndBurnsItsRooms()
        {
            Game game = ReachBattle();
            Room bridge = EnemyRoom(RoomType.BRIDGE);

            game.Run("click FightUi/PremiumAbilityPanel/PremiumButton - THERMALBEAM", Tap(bridge.Center), "wait 6");

            // The owned charge is spent instead of gems.
            Assert.Equal(0, PlayerDataManager.Instance.ThermalBeamCharges);
            Assert.Equal(1, FightController.Instance.ThermalBeamCounter);
            // Any damaged enemy room is enough, since the beam burns across rooms.
            Assert.Contains(SceneController.Instance.EnemyShip.Rooms, r => r.FightRoom.CurrentHp < r.FightRoom.MaxHp);
        }

        [Fact]
        public void AThermalBeamWithoutAChargeIsPaidInGemsAndTheEncountersTreasureBoxIsOffered()
        {
            Game game = ReachBattle(player: p =>
            {
                // No charge is owned, so the beam must be paid in gems. A treasure box holding 5
                // gems is added to location1's encounter.
                p["ThermalBeamCharges"] = 0;
                p["MapState"]["discoveredRegions"]["region1"][0]["encounter"]["treasureBoxLoot"] = JObject.Parse("{'currency': {'gems': 5}}");
            });
            Room bridge = EnemyRoom(RoomType.BRIDGE);
            // The beam sinks the bridge.
            game.Run("click FightUi/PremiumAbilityPanel/PremiumButton - THERMALBEAM", Tap(bridge.Center), "wait 8");

            // The beam alone sinks the bridge and ends the battle.
            Assert.True(FightController.Instance.Gameover);
            // Worked numbers: 250 starting gems minus the beam's 20 leaves 230 on both sides.
            Assert.Equal(230, PlayerDataManager.Instance.Premium);
            Assert.Equal(230, (int)game.Document("player")["CurrencyBag"]["gems"]);
            // The encounter's treasure box loot is carried into the fight controller.
            Assert.Equal(5, FightController.Instance.treasureBoxLoot.currency.gems);
        }

        [Fact]
        public void ABattleWhoseStrikeTheServerCannotChargeIsRefusedAndWinsNothing()
        {
            Game game = ReachBattle();
            int coins = PlayerDataManager.Instance.Coins;
            Room bridge = EnemyRoom(RoomType.BRIDGE);
            // The server holds neither the charge the client is to use nor the bomb's 30 gems.
            game.Document("player")["MegaBombCharges"] = 0;
            // Only the server's copy changes after loading, so the client still uses its charge
            // and the server cannot charge the strike.
            game.Document("player")["CurrencyBag"]["gems"] = 10;
            // The bomb sinks the bridge.
            string refused = game.Run("click FightUi/PremiumAbilityPanel/PremiumButton - MEGABOMB", Tap(bridge.Center), "wait 3", "show MessageSystem", "wait 6");

            // The battle still ends, but its result is refused with the failure message.
            Assert.True(FightController.Instance.Gameover);
            Assert.Contains(LocalizationController.instance.Localize("MsgSystem_Fail_Battle_Result"), refused);
            // Coins get no reward, and the client's gems match the server's 10.
            Assert.Equal((coins, 10), (PlayerDataManager.Instance.Coins, PlayerDataManager.Instance.Premium));
            Assert.Equal((coins, 10), ((int)game.Document("player")["CurrencyBag"]["coins"], (int)game.Document("player")["CurrencyBag"]["gems"]));
            // The encounter is still present in the map state, so the location is not cleared.
            Assert.Equal(JTokenType.Object, game.Document("player")["MapState"]["discoveredRegions"]["region1"][0]["encounter"].Type);
        }

        [Fact]
        public void ANightmareEnemyFocusesThePlayersWeakestCrewedAbilityRoom()
        {
            Game game = ReachBattle("NIGHTMARE");
            Ship player = SceneController.Instance.PlayerShip;
            FightRoom shield = player.Rooms.First(r => r.data.roomType == RoomType.SHIELD).FightRoom;
            // Up to 40 one-second steps, stopping as soon as the shield is destroyed.
            for (int i = 0; i < 40 && !shield.IsDestroyed; i++)
            {
                game.Run("wait 1");
            }

            Assert.True(shield.IsDestroyed);
            // Only the shield and the bridge's share of its damage: no other room is hit.
            Assert.All(player.Rooms.Where(r => r.data.roomType != RoomType.SHIELD && r.data.roomType != RoomType.BRIDGE),
                r => Assert.Equal(r.FightRoom.MaxHp, r.FightRoom.CurrentHp));
        }
    
        [Fact]
        public void TheBasesPatrollerWaitsWhileTheBattleShowsEachCrewsFloaterAndTheBridgesHealth()
        {
            // With the true argument, inactive objects are counted too, so the patroller is found
            // even while it waits in the base.
            Game game = ReachBattle();
            Ship player = SceneController.Instance.PlayerShip;
            // One patroller for every two bridge levels, kept in the base while the battle runs.
            Assert.Single(player.GetComponentsInChildren<CrewPatroller>(true));

            // After the preparation, the two show outputs are searched as one string.
            string screen = game.Run("wait 12", "show CommonUi/worldFloaterContainer", "show FightUi/PlayerHealthBar");
            Assert.Contains("Portrait [image Gunner_Red]", screen);
            Assert.Contains("Portrait [image Gunner_Blue]", screen);
            Assert.Contains("Portrait [image Engineer_Blue]", screen);
            FightRoom bridge = player.Bridge.FightRoom;
            Assert.True(bridge.CurrentHp < bridge.MaxHp);
            // The expected text rounds the bridge's health fraction the same way, so for example
            // 87.4 percent reads "87%".
            Assert.Contains("Percentage \"" + Mathf.RoundToInt(bridge.CurrentHp / bridge.MaxHp * 100) + "%\"", screen);
        }

        [Fact]
        public void EachCrewedAbilityFiresWithItsEffectAndTheEnemysTurretAndGravitonShieldHitAndHeal()
        {
            // In the level editor: Vega's ship gets a turret and a graviton hero at its shield, a new ship a room and a hero
            // of each other crewed ability; the editor's fight sets them against each other.
            Game game = new Game(Host.Player.LevelEditorScene);
            // Opens a server ship in the editor, adds a turret and a graviton hero, and saves it.
            // A new ship is then started with a rocket, an EMP, a plasma and a repair station
            // room.
            game.Run("click ServerBrowserButton", "wait 1", "click Ship Vega's Ship Button", "click LoadServerButton", "wait 1", "click Build TURRET Button",
                "click AddHeroButton", "click HeroCard NORMAL (Guardian stars:3 level:1)", "click SaveServerButton", "wait 1", "type fileNameInput ", "click NewButton",
                "click Build ROCKET Button", "click Build EMP Button", "click Build PLASMA Button", "click Build REPAIR_STATION Button");
            // One hero for each new room's ability.
            foreach (string hero in new[] { "Bombardier", "Jammer", "Blaster", "Mechanic" })
            {
                game.Run("click AddHeroButton", "click HeroCard NORMAL (" + hero + " stars:3 level:1)");
            }
            // With the id input emptied and a name given, saving stores the ship as a new server
            // ship called Raider.
            game.Run("type shipUuidInput ", "type shipNameInput Raider", "click SaveServerButton", "wait 1");
            // Heroes of equal power line up by their ids, highest first: fixed ids give the same queue at each run.
            int id = 4;
            foreach (JToken hero in game.Document("othership").Single(s => (string)s["name"] == "Raider")["activeHeroes"])
            {
                hero["heroId"] = "hero" + id--;
            }
            // The editor ship fights as the player's ship against the enemy id typed into
            // shipUuidInput, and 25 s let the enemy's turret fire.
            game.Run("type fightPlayerShip " + LevelEditorUi.Instance.editorShip.Ship.ShipController.ShipId, "type shipUuidInput s0000000-0000-4000-8000-000000000002",
                "click FightButton", "wait 25");
            Ship player = SceneController.Instance.PlayerShip;
            // The enemy's turret alone fires at the player's ship; its graviton shield heals every room of its ship.
            Room hit = player.Rooms.OrderBy(r => r.FightRoom.CurrentHp / r.FightRoom.MaxHp).First();
            // The room with the lowest health fraction is the one the enemy's turret hit, and it
            // becomes the repair target.
            Assert.True(hit.FightRoom.CurrentHp < hit.FightRoom.MaxHp);
            Assert.Equal(Shield.ShieldType.GRAVITON, SceneController.Instance.EnemyShip.FightShip.ActiveShield.shieldType);
            Assert.All(SceneController.Instance.EnemyShip.Rooms, r => Assert.NotNull(r.GetComponent<RepairAbilityEffect>()));

            // The queue's first ability each time: the weapons at an enemy room, the repair at a damaged room of the player's.
            for (int shot = 0; shot < 4; shot++)
            {
                // The selected ability button marks the head of the queue, and its hero's current
                // task is the room about to fire. Single throws unless exactly one button is
                // selected.
                FightRoom room = UnityEngine.Object.FindObjectsOfType<AbilityButton>().Single(b => b.Selected).CrewHero.CurrentTask;
                RoomType type = room.Room.data.roomType;
                // Target choice: the repair station aims at the damaged player room, the rocket at
                // the enemy laser room, the EMP at the enemy shield room, and any other room at
                // the enemy turret.
                Room target = type == RoomType.REPAIR_STATION ? hit : EnemyRoom(type == RoomType.ROCKET ? RoomType.LASER : type == RoomType.EMP ? RoomType.SHIELD : RoomType.TURRET);
                if (type == RoomType.REPAIR_STATION)
                {
                    // Before the valid tap, the repair is refused twice: once on an enemy room and
                    // once on a full-health player room, each with its own message.
                    Assert.Contains(Localize("MsgSystem_No_Friendly_Room"), game.Run(Tap(EnemyRoom(RoomType.LASER).Center), "show MessageSystem"));
                    Assert.Contains(Localize("MsgSystem_Target_Room_Full_HP"), game.Run(Tap(player.Rooms.First(r => r.FightRoom.CurrentHp == r.FightRoom.MaxHp).Center), "show MessageSystem"));
                }
                game.Run(Tap(target.Center), "wait 1.5");
                // A charge below 0.5 after the tap means the room fired.
                Assert.True(room.Charge < 0.5f, type + " did not fire");
                // Each of these checks applies only to its own room type and passes for every
                // other type.
                Assert.True(type != RoomType.ROCKET || target.GetComponent<DisruptorMissileEffect>() != null);
                Assert.True(type != RoomType.EMP || target.FightRoom.IsDisabled);
                Assert.True(type != RoomType.REPAIR_STATION || target.GetComponent<RepairAbilityEffect>() != null);
            }
        }

        static string Localize(string key)
        {
            return LocalizationController.instance.Localize(key);
        }
    }
}
