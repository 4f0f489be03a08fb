/*
 * Walk the dialogs and the tutorials. Seeded names a prepared player through the GAME_PLAYER
 * variable for one Game construction, and NewPlayer also sets that player's tutorial stage and
 * level. Next reads the live scene and returns the commands that answer what the main tutorial
 * waits for. The main walk therefore only loops: record the stage, run Next's commands plus a
 * one-second wait, and stop at DONE or fail after 150 steps. The fusion and evolution tutorials
 * are driven by fixed command lists, then checked against the saved heroes, player and ship
 * documents and the unlocked buttons.
 */
using System.Collections.Generic;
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
            // One click is expected to finish this dialog: the callback then runs once and the
            // controller is hidden.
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
            // The first dialog has no callback. The second, started while the first runs, must
            // neither show its first line nor call back, even after the first dialog is clicked
            // through.
            DialogController.Instance.PlayDialog("DIALOG_ENTERNAME", null);
            DialogController.Instance.PlayDialog("DIALOG_NAMEENTERED", null, () => second++);
            string screen = game.Run("wait 2", "show DialogController", "click DialogController", "wait 2");
            Assert.DoesNotContain(LocalizationController.instance.Localize("DIALOG_NAMEENTERED_0"), screen);
            Assert.Equal(0, second);
        }

        /// <summary>A new player (the setting GAME_PLAYER=newplayer) at the given stage of the main tutorial.</summary>
        static Game NewPlayer(string stage, int level = 1)
        {
            // Seeds "newplayer" and overrides its tutorial stage and level in the player document.
            return Seeded("newplayer", p => { p["TutorialState"] = stage; p["Level"] = level; });
        }

        /// <summary>The player that the setting GAME_PLAYER names.</summary>
        static Game Seeded(string seed, System.Action<JObject> player = null)
        {
            // The variable is set only around the Game's construction and cleared in finally, so
            // the seed does not reach later tests even when the start throws.
            System.Environment.SetEnvironmentVariable("GAME_PLAYER", seed);
            try
            {
                return new Game(player: player);
            }
            finally
            {
                System.Environment.SetEnvironmentVariable("GAME_PLAYER", null);
            }
        }

        /// <summary>
        /// What the main tutorial asks for now: the dialog's click, the premium confirmation, the ship's name, the end
        /// panel's star map button (it has no arrow), else a click on what the arrow points at, a tap on the room when it
        /// points at a room's floater. Nothing when the tutorial waits.
        /// </summary>
        static string[] Next()
        {
            // The checks run in priority order: an open dialog first, then a premium confirmation,
            // then the name input, and only then an arrow.
            if (DialogController.Instance.gameObject.activeInHierarchy)
            {
                return new[] { "click DialogController" };
            }
            if (Host.Player.FindActive("BuildUi/confirmPremiumPanel/ConfirmButton") != null)
            {
                return new[] { "click BuildUi/confirmPremiumPanel/ConfirmButton" };
            }
            if (Host.Player.FindActive("nameInput") != null)
            {
                // The name typed here is later expected as both the player's name and the ship's
                // name.
                return new[] { "type nameInput Nebula", "click okButton" };
            }
            // An arrow sits under the object it points at, so the target is an active arrow's
            // parent. Arrows parented to a TutorialController are skipped, and the last one found
            // is taken.
            Transform target = Object.FindObjectsOfType<TutoArrowTwean>().Where(a => a.gameObject.activeInHierarchy).Select(a => a.transform.parent)
                .LastOrDefault(t => t != null && t.GetComponent<TutorialController>() == null);
            if (target == null)
            {
                // With no arrow, the only step is at the end of a fight with the end panel shown:
                // the star map button, after a five-second wait. Otherwise an empty list means the
                // tutorial is waiting.
                bool over = FightController.Instance != null && FightController.Instance.Gameover && Host.Player.FindActive("EndgamePanel(Clone)") != null;
                return over ? new[] { "wait 5", "click EndgamePanel(Clone)/Other/GoToStarmapButton" } : new string[0];
            }
            // A room's floater is answered by tapping the room itself, at the screen point of the
            // room's center.
            Room room = Object.FindObjectsOfType<Room>().FirstOrDefault(r => r.UiFloater != null && r.UiFloater.transform == target);
            if (room != null)
            {
                Vector3 p = CameraControl.Instance.Camera.WorldToScreenPoint(room.Center);
                // Invariant formatting writes the coordinates with a dot as the decimal separator
                // in every culture.
                return new[] { System.FormattableString.Invariant($"tap {p.x} {p.y}") };
            }
            string path = target.name;
            // Builds the full path from the root down: a button under Panel under Canvas gives
            // Canvas/Panel/Button.
            for (Transform t = target.parent; t != null; t = t.parent)
            {
                path = t.name + "/" + path;
            }
            int n = 1;
            // Same-named objects are told apart by the #n suffix: n counts up from 1 until the
            // path finds this very target.
            while (Host.Player.FindActive(path + "#" + n) != target.gameObject)
            {
                n++;
            }
            return new[] { "click " + path + "#" + n };
        }

        [Fact]
        public void TheMainTutorialIsWalkedByItsArrowsFromTheFirstFightToDone()
        {
            Game game = NewPlayer("FIRST_FIGHT");
            List<string> stages = new List<string>();
            string map = null;
            int fighters = 0;
            bool framed = false;
            for (int steps = 0; stages.LastOrDefault() != "DONE"; steps++)
            {
                string stage = (string)game.Document("player")["TutorialState"];
                // The check runs once, in the first fight after it has started: both ships' rooms
                // must then be on screen.
                if (stage == "FIRST_FIGHT" && !framed && FightController.Instance.FightStarted)
                {
                    // The enemy has flown in: the view shows both ships.
                    FightTests.AssertOnScreen(SceneController.Instance.PlayerShip.Rooms.Concat(SceneController.Instance.EnemyShip.Rooms));
                    framed = true;
                }
                // A stage is added only when it differs from the last one, so the list holds each
                // stage once, in the order reached.
                if (stages.LastOrDefault() != stage)
                {
                    stages.Add(stage);
                }
                string[] next = Next();
                // The star map is captured just before location1 is clicked, for the checks on the
                // second fight's map.
                if (next.Contains("click StarmapUi/LocationContainer/location1/Floater#1"))
                {
                    map = game.Run("show StarmapUi/LocationContainer");
                }
                // Active heroes are counted just before the attack button is clicked, so the count
                // is the one sent into that fight.
                if (next.Any(c => c.EndsWith("/AttackButton#1")))
                {
                    fighters = SceneController.Instance.PlayerShip.GetActiveHeroes().Count;
                }
                game.Run(next.Append("wait 1").ToArray());
                // 150 steps bound the walk, and the message names the stage where it got stuck.
                Assert.True(steps < 150, "stuck at " + stage);
            }
            Assert.Equal(new[] { "FIRST_FIGHT", "FIRST_BUILD", "SECOND_FIGHT", "SECOND_BUILD", "DONE" }, stages);
            Assert.True(framed);
            // The second fight's star map holds home and the fight's location alone.
            Assert.Contains("location1", map);
            Assert.DoesNotContain("expedition1", map);
            // Two finished LASER rooms must be in the saved ship.
            Assert.Equal(2, game.Document("ship")["rooms"].Count(r => (string)r["roomType"] == "LASER" && (bool)r["buildFinished"]));
            Assert.Equal(2, ((JArray)game.Document("heroes")["heroes"]).Count);
            // The drawn hero joined the first one in the second fight.
            Assert.Equal(2, fighters);
            Assert.Equal(2, (int)game.Document("ship")["rooms"][0]["upgradeLevel"]);
            Assert.Equal("Nebula", (string)game.Document("player")["PlayerName"]);
            Assert.Equal("Nebula", (string)game.Document("ship")["name"]);
            Assert.NotNull(GameObject.Find("BuildUi/BuildButton"));
            Assert.True(CommonUi.Instance.MiscButtons.gameObject.activeSelf);
            Assert.True(CommonUi.Instance.AllianceButtons.gameObject.activeSelf);
            // At DONE the base's build, misc and alliance buttons and the gacha UI are all
            // enabled.
            Assert.True(GachaUi.Instance.enabled);
        }

        [Fact]
        public void TheSecondFightsEnemyLaserDoesItsDamage()
        {
            Game game = NewPlayer("SECOND_FIGHT");
            // Steps through the tutorial with Next until a fight has started, failing after 30
            // steps.
            for (int steps = 0; FightController.Instance == null || !FightController.Instance.FightStarted; steps++)
            {
                game.Run(Next().Append("wait 1").ToArray());
                Assert.True(steps < 30, "no fight");
            }
            // Unanswered, the enemy's laser charges and fires.
            game.Run("wait 15");
            // At least one player room must have lost health.
            Assert.Contains(SceneController.Instance.PlayerShip.Rooms, r => r.FightRoom.CurrentHp < r.FightRoom.MaxHp);
        }

        [Fact]
        public void TheSecondFightsStarMapKeepsItsHomeLocationFromBeingSelected()
        {
            Game game = NewPlayer("SECOND_FIGHT");
            // Clicking home must neither leave the star map nor move the tutorial on.
            game.Run("wait 2", "click StarmapUi/LocationContainer/home/Floater", "wait 2");
            Assert.Equal(Scene.STARMAP, SceneController.Instance.CurrentScene);
            Assert.Equal("SECOND_FIGHT", (string)game.Document("player")["TutorialState"]);
        }

        [Fact]
        public void TheFusionTutorialLeadsFromItsGateThroughAFreeDrawToFusingTheDrawnHero()
        {
            Game game = Seeded("fusionplayer");
            // The hero count before the free draw. After the fusion it must be the same, since one
            // hero is drawn and one consumed: n + 1 − 1 = n.
            int heroes = ((JArray)game.Document("heroes")["heroes"]).Count;
            Assert.Contains(LocalizationController.instance.Localize("DIALOG_FUSIONTUTO_INTRO_0"), game.Run("wait 2", "show DialogController"));
            // The flag is expected to be set already while the intro dialog shows.
            Assert.True((bool)game.Document("player")["FusionTutorialDone"]);
            game.Run("click DialogController", "wait 2");
            // The build button stays locked while the fusion tutorial runs and is unlocked at its
            // end.
            Assert.False(GameObject.Find("BuildUi/BuildButton").GetComponent<TitanButton>().interactable);
            game.Run("click BuildUi/GachaButton", "wait 2", "click GachaSelection(Clone)/Grid/Normal", "wait 1", "click GachaPreviewWindow(Clone)/SingleButton", "wait 3");
            // The last hero in the saved list is the drawn one, which the fusion must consume.
            string drawn = (string)game.Document("heroes")["heroes"].Last["heroId"];
            game.Run("click DialogController", "wait 2", "click GachaUi/HomeButton", "wait 2", "click BuildUi/CommanderButton", "wait 2");
            // The scripted draw is a second Miner: the tutorial arms the new card, the second one.
            game.Run("click HeroInfoPanel/TabContainer/Fusion", "wait 1", "click StartFusionButton", "wait 1", "click HeroCard NORMAL (Miner stars:1 level:1)#2", "wait 1");
            game.Run("click ConfirmFusionPanel/ConfirmButton", "wait 1", "click ConfirmFusionButton", "wait 2");
            Assert.Contains(LocalizationController.instance.Localize("DIALOG_FUSIONTUTO_END_0"), game.Run("show DialogController"));
            game.Run("click DialogController", "wait 2");
            // The tutorial's instance is gone once its end dialog has been clicked.
            Assert.Null(FusionTutorial.Instance);
            Assert.DoesNotContain(game.Document("heroes")["heroes"], h => (string)h["heroId"] == drawn);
            Assert.Equal(heroes, HeroSelectionLine.Instance.HeroInventory.Count);
            Assert.True(HeroInfoPanel.Instance.transform.Find("TabContainer/Sell").GetComponent<Toggle>().interactable);
            Assert.True(GameObject.Find("BuildUi/BuildButton").GetComponent<TitanButton>().interactable);
        }

        [Fact]
        public void TheEvolutionTutorialLeadsFromItsGateThroughAMultiDrawToEvolvingTheNamedHero()
        {
            Game game = Seeded("evolutionplayer");
            int heroes = ((JArray)game.Document("heroes")["heroes"]).Count;
            Assert.Contains(LocalizationController.instance.Localize("DIALOG_EVOLUTION_SUPPLIES_0"), game.Run("wait 2", "show DialogController"));
            game.Run("click DialogController", "wait 2", "click BuildUi/GachaButton", "wait 2", "click GachaSelection(Clone)/Grid/Normal", "wait 1");
            game.Run("click GachaPreviewWindow(Clone)/MultiButton", "wait 3", "click GachaUi/RewardRecap/OkButton", "wait 2");
            // The multi draw adds ten heroes to the saved list.
            Assert.Equal(heroes + 10, ((JArray)game.Document("heroes")["heroes"]).Count);
            game.Run("click DialogController", "wait 2", "click GachaUi/HomeButton", "wait 2", "click BuildUi/CommanderButton", "wait 2");
            game.Run("click HeroInfoPanel/TabContainer/Evolution", "wait 1", "click EvolutionButton", "wait 6");
            // The evolved hero is the first in the saved list and must now have three stars.
            Assert.Equal(3, (int)game.Document("heroes")["heroes"][0]["currentStars"]);
            Assert.Contains(LocalizationController.instance.Localize("DIALOG_EVOLUTION_POSTEVOLVE_0"), game.Run("show DialogController"));
            game.Run("click DialogController", "wait 2");
            // The tutorial's instance is gone once its last dialog has been clicked, and the sell
            // tab and gacha button are unlocked.
            Assert.Null(EvolutionTutorial.Instance);
            Assert.True(HeroInfoPanel.Instance.transform.Find("TabContainer/Sell").GetComponent<Toggle>().interactable);
            Assert.True(GameObject.Find("BuildUi/GachaButton").GetComponent<TitanButton>().interactable);
        }
    }
}
