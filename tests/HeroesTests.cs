/*
 * Drives the commander screen and the battle's hero pick through device commands: stats, slot
 * purchases, fusion, evolution, selling, the minimum team, server refusals and xp after a victory.
 * Every fresh game starts with 5000 coins, 250 gems and nine heroes, the Gunner first with 120 xp.
 * Assertions compare client singletons with the server's documents. Tests that edit the server's
 * player before the start, or the client's bag afterwards, make the two sides disagree on purpose
 * to check refusals.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class HeroesTests
    {
        /// <summary>
        /// The card name carries skin, stars and level, so this path breaks if the Miner's start
        /// stars or level change.
        /// </summary>
        const string Miner = "HeroSelectionLine/Content/Grid/HeroCard NORMAL (Miner stars:1 level:1)";

        static Game OpenCommander()
        {
            Game game = new Game();
            game.Run("click BuildUi/CommanderButton", "wait 1");
            return game;
        }

        /// <summary>
        /// Compared with the laser room's heroId, the fight crew and the server's heroes document.
        /// </summary>
        const string Sniper = "h0000000-0000-4000-8000-000000000004";

        /// <summary>From the base to the star map, a location's enemy and its battle.</summary>
        static Game ReachBattle()
        {
            // Tapping location1's floater opens its attack panel, and attacking moves on to the
            // battle's hero pick.
            Game game = new Game();
            game.Run("click BuildUi/MapButton", "wait 2", "click StarmapUi/LocationContainer/location1/Floater",
                "click StarmapUi/AttackPanel/AttackButton", "wait 2");
            return game;
        }

        /// <summary>
        /// Ids in the server's stored order; the length is the server-side hero count.
        /// </summary>
        static string[] HeroIds(Game game)
        {
            return game.Document("heroes")["heroes"].Select(h => (string)h["heroId"]).ToArray();
        }

        [Fact]
        public void TheCommanderButtonShowsTheInventoryAndTheFirstHerosStats()
        {
            Game game = OpenCommander();
            string strip = game.Run("show HeroSelectionLine");
            Assert.Equal(9, HeroSelectionLine.Instance.HeroInventory.Count);
            Assert.Contains("SlotsText \"9/10\"", strip);
            Assert.Contains("HeroCard ACTIVE (Gunner stars:2 level:2)", strip);
            string panel = game.Run("show HeroInfoPanel");
            Assert.Contains("HeroName \"Gunner\"", panel);
            Assert.Contains("Label \"Level 2/10\"", panel);
            Assert.Contains("Text \"20/200 XP\"", panel);
            Assert.Contains("Description \"Never misses twice.\"", panel);
        }

        [Fact]
        public void BuyingSlotsPaysGemsAndRaisesTheLimit()
        {
            Game game = OpenCommander();
            // One purchase takes 250 gems down to 200, raises the limit from 10 to 15 and the
            // server's slot level from 0 to 1.
            game.Run("click AddSlotsButton", "wait 1", "click confirmPremiumPanel/ConfirmButton", "wait 1");
            Assert.Contains("SlotsText \"9/15\"", game.Run("show HeroSelectionLine"));
            Assert.Equal(200, PlayerDataManager.Instance.CurrencyBag.gems);
            Assert.Equal(1, (int)game.Document("player")["HeroInventorySlotLevel"]);
            Assert.Equal(200, (int)game.Document("player")["CurrencyBag"]["gems"]);
        }

        [Fact]
        public void FusingTheMinerIntoTheGunnerPaysCoinsAndRemovesTheMiner()
        {
            Game game = OpenCommander();
            game.Run("click HeroInfoPanel/TabContainer/Fusion", "click StartFusionButton", "click " + Miner, "wait 1");
            Assert.Contains("rare hero", game.Run("show ConfirmFusionPanel"));
            game.Run("click ConfirmFusionPanel/ConfirmButton", "wait 1");
            Assert.Contains("Cost \"220\"", game.Run("show HeroInfoPanel/FusionContainer"));
            game.Run("click ConfirmFusionButton", "wait 1");
            // 5000 coins minus the 220 fusion cost leaves 4780. The Gunner's xp rises from 120 to
            // 340, and the Miner's removal leaves 8 of 10 slots used.
            Assert.Equal(4780, PlayerDataManager.Instance.Coins);
            Assert.Equal(4780, (int)game.Document("player")["CurrencyBag"]["coins"]);
            Assert.Equal(340, HeroSelectionLine.Instance.HeroInventory[0].data.xp);
            Assert.Equal(340, (int)game.Document("heroes")["heroes"][0]["xp"]);
            Assert.DoesNotContain(HeroSelectionLine.Instance.HeroInventory, h => h.GetHeroType().heroTypeId == "miner_1");
            Assert.Equal(8, HeroIds(game).Length);
            Assert.Contains("SlotsText \"8/10\"", game.Run("show HeroSelectionLine"));
        }

        [Fact]
        public void FusingTheTrainerIntoTheSniperRaisesItsTraitAfterReopening()
        {
            Game game = OpenCommander();
            // The Sniper is selected first so the fusion targets it, with the Trainer as material.
            game.Run("click HeroCard NORMAL (Sniper stars:2 level:1)", "click HeroInfoPanel/TabContainer/Fusion", "click StartFusionButton",
                "click HeroCard NORMAL (Trainer stars:1 level:1)", "wait 1", "click ConfirmFusionPanel/ConfirmButton", "wait 1");
            Assert.Contains("PlusValue \"+1 level\"", game.Run("show HeroInfoPanel/StatsContainer/Traits"));
            // Reopening the commander screen rebuilds the Sniper's panel, so the tooltip reflects
            // the stored traitLevels[0] of 2 rather than the preview.
            game.Run("click ConfirmFusionButton", "wait 1", "click BuildUi/CommanderButton", "wait 1", "click HeroCard NORMAL (Sniper stars:2 level:1)",
                "click HeroInfoPanel/StatsContainer/Traits/TraitContainer/Trait1");
            Assert.Contains("Level 2/2", game.Run("show Tooltip"));
            Assert.Equal(2, (int)game.Document("heroes")["heroes"].First(h => (string)h["heroId"] == Sniper)["traitLevels"][0]);
            Assert.Equal(8, HeroIds(game).Length);
        }

        [Fact]
        public void EvolvingTheGunnerPaysItsMaterialAndAddsAStar()
        {
            Game game = OpenCommander();
            // The Gunner goes from 2 to 3 stars and coins from 5000 to 3000, so this evolution
            // costs 2000 on both sides.
            game.Run("click HeroInfoPanel/TabContainer/Evolution", "click EvolutionButton", "wait 2");
            Hero gunner = HeroSelectionLine.Instance.HeroInventory[0];
            Assert.Equal(3, gunner.GetCurrentStarLevel());
            Assert.Equal(3000, PlayerDataManager.Instance.Coins);
            Assert.Equal(3000, (int)game.Document("player")["CurrencyBag"]["coins"]);
            Assert.Equal(3, (int)game.Document("heroes")["heroes"][0]["currentStars"]);
        }

        [Fact]
        public void SellingTheMinerWinsCoinsAndRemovesIt()
        {
            Game game = OpenCommander();
            game.Run("click " + Miner, "click HeroInfoPanel/TabContainer/Sell", "click SellButton", "wait 1");
            Assert.Contains("Do you really want to sell this hero?", game.Run("show ConfirmWindow"));
            game.Run("click ConfirmWindow/YesButton", "wait 1");
            // 5000 coins plus a sale price of 903 gives 5903.
            Assert.Equal(5903, PlayerDataManager.Instance.Coins);
            Assert.Equal(5903, (int)game.Document("player")["CurrencyBag"]["coins"]);
            Assert.Equal(8, HeroSelectionLine.Instance.HeroInventory.Count);
            Assert.DoesNotContain("h0000000-0000-4000-8000-000000000003", HeroIds(game));
        }

        [Fact]
        public void ASoldActiveHeroIsNoLongerActiveWhenTheGameStartsAgain()
        {
            Game first = new Game();
            // Edits the first game's server directly: a copy of the Miner's hero object is added
            // to the ship's activeHeroes and saved, so the next start has the Miner active.
            Server.Documents documents = first.Player.Server.Documents;
            JObject miner = (JObject)documents.Get("heroes")["heroes"].First(h => (string)h["heroType"]["skinName"] == "Miner");
            ((JArray)documents.Object("ship")["activeHeroes"]).Add(miner.DeepClone());
            documents.Save("ship");
            // Uses the same server, so the edited ship is loaded before the active Miner is sold.
            Game game = new Game(serverAddress: first.Player.Server.Address);
            game.Run("click BuildUi/CommanderButton", "wait 1", "click " + Miner, "click HeroInfoPanel/TabContainer/Sell", "click SellButton", "wait 1",
                "click ConfirmWindow/YesButton", "wait 1");

            // A third start reloads the saved documents and takes over SceneController.Instance.
            // The names are sorted so the order of active heroes does not matter.
            new Game(serverAddress: first.Player.Server.Address);
            Assert.Equal(new[] { "Engineer", "Gunner" }, SceneController.Instance.PlayerShip.GetActiveHeroes().Select(h => h.GetSkinName()).OrderBy(n => n));
        }

        [Fact]
        public void SellingAHeroNeededForTheMinimumTeamIsRefused()
        {
            Game game = OpenCommander();
            // The Engineer is kept for the minimum team: its sell button is disabled, so the click
            // opens no ConfirmWindow and changes nothing.
            game.Run("click HeroCard NORMAL (Engineer stars:1 level:1)", "click HeroInfoPanel/TabContainer/Sell");
            Assert.Contains("SellButton [button] (not interactable)", game.Run("show HeroInfoPanel/SellContainer"));
            game.Run("click SellButton", "wait 1");
            Assert.Contains("no single active object named ConfirmWindow", game.Run("show ConfirmWindow"));
            Assert.Equal(5000, PlayerDataManager.Instance.Coins);
            Assert.Equal(9, HeroIds(game).Length);
        }

        [Fact]
        public void FusingWithTooFewCoinsPaysTheRestInGemsAndKeepsTheXp()
        {
            // 100 coins against a 220 cost leaves 120 missing. Confirming pays all 100 coins plus
            // ConvertResourcesToPremium(120) gems out of 250.
            Game game = new Game(player: p => p["CurrencyBag"]["coins"] = 100);
            game.Run("click BuildUi/CommanderButton", "wait 1", "click HeroInfoPanel/TabContainer/Fusion", "click StartFusionButton", "click " + Miner, "wait 1",
                "click ConfirmFusionPanel/ConfirmButton", "wait 1", "click ConfirmFusionButton", "wait 1");
            Assert.Contains("confirmPremiumPanel", game.Run("show BuildUi"));
            game.Run("click confirmPremiumPanel/ConfirmButton", "wait 1");
            Hero gunner = HeroSelectionLine.Instance.HeroInventory[0];
            Assert.Equal(0, PlayerDataManager.Instance.Coins);
            Assert.Equal(250 - GameSettingsManager.Instance.ConvertResourcesToPremium(120), PlayerDataManager.Instance.CurrencyBag.gems);
            Assert.Equal(PlayerDataManager.Instance.CurrencyBag.gems, (int)game.Document("player")["CurrencyBag"]["gems"]);
            Assert.Equal(0, (int)game.Document("player")["CurrencyBag"]["coins"]);
            Assert.True(gunner.data.xp > 120);
            Assert.Equal(gunner.data.xp, (int)game.Document("heroes")["heroes"][0]["xp"]);
            Assert.Equal(8, HeroIds(game).Length);
        }

        [Fact]
        public void SlotsAFusionAndAnEvolutionThePlayerCannotPayAreRefusedAndGrantNothing()
        {
            // With 0 coins and 2 gems, the server's player cannot pay for the slots, the fusion
            // remainder or the evolution.
            Game game = new Game(player: p => { p["CurrencyBag"]["coins"] = 0; p["CurrencyBag"]["gems"] = 2; });
            // The client's copy holds gems, then coins, that the server's player has not.
            PlayerDataManager.Instance.CurrencyBag.gems = 250;
            game.Run("click BuildUi/CommanderButton", "wait 1", "click AddSlotsButton", "wait 1", "click confirmPremiumPanel/ConfirmButton", "wait 1");
            Assert.Contains("The inventory slots could not be bought.", game.Run("show MessageSystem"));
            Assert.Equal(0, PlayerDataManager.Instance.HeroInventorySlotLevel);

            // Gems are set again so the client again takes the gem payment path for the fusion.
            PlayerDataManager.Instance.CurrencyBag.gems = 250;
            game.Run("click HeroInfoPanel/TabContainer/Fusion", "click StartFusionButton", "click " + Miner, "wait 1", "click ConfirmFusionPanel/ConfirmButton", "wait 1",
                "click ConfirmFusionButton", "wait 1", "click confirmPremiumPanel/ConfirmButton", "wait 1");
            Assert.Contains("The heroes could not be fused.", game.Run("show MessageSystem"));
            Assert.Equal(9, HeroIds(game).Length);
            Assert.Equal(120, (int)game.Document("heroes")["heroes"][0]["xp"]);

            // 2000 coins is what evolution cost above, so the client attempts it. After the
            // refusal the client shows the server's 0 coins and 2 gems.
            PlayerDataManager.Instance.CurrencyBag.coins = 2000;
            game.Run("click BuildUi/CommanderButton", "wait 1", "click HeroInfoPanel/TabContainer/Evolution", "click EvolutionButton", "wait 2");
            Assert.Contains(LocalizationController.instance.Localize("MsgSystem_Evolution_Failed"), game.Run("show MessageSystem"));
            Assert.Equal(2, (int)game.Document("heroes")["heroes"][0]["currentStars"]);
            Assert.Equal(0, PlayerDataManager.Instance.Coins);
            Assert.Equal(2, PlayerDataManager.Instance.Premium);
            Assert.Equal(2, (int)game.Document("player")["CurrencyBag"]["gems"]);
        }

        [Fact]
        public void TheSniperPickedForTheGunnersSlotTakesTheLaserRoom()
        {
            Game game = ReachBattle();
            // In battle, clicking the Gunner's card opens the selection line for its slot, and the
            // Trainer is not offered there.
            game.Run("click HeroGrid/HeroCard NORMAL (Gunner stars:2 level:2)");
            Assert.DoesNotContain("Trainer", game.Run("show HeroSelectionLine"));
            game.Run("click HeroSelectionLine/Content/Grid/HeroCard NORMAL (Sniper stars:2 level:1)");
            Ship ship = SceneController.Instance.PlayerShip;
            // The Sniper replaces the Gunner in the laser room's heroId, the fight crew, the
            // active heroes and the grid.
            Assert.Equal(Sniper, ship.Rooms.First(r => r.data.roomType == RoomType.LASER).data.heroId);
            Assert.Contains(ship.FightShip.Crew, c => c.Hero.GetHeroId() == Sniper);
            Assert.DoesNotContain(ship.GetActiveHeroes(), h => h.GetHeroType().heroTypeId == "gunner_1");
            Assert.Contains("HeroCard NORMAL (Sniper stars:2 level:1)", game.Run("show HeroGrid"));
            game.Run("click FightHeroSelectionUI(Clone)/AttackButton");
            Assert.False(FightHeroSelectionUI.Instance.gameObject.activeSelf);
        }

        [Fact]
        public void AVictoryGivesTheActiveHeroesTheEncountersXp()
        {
            Game game = ReachBattle();
            // The invariant culture keeps a dot as the decimal separator in the tap command,
            // whatever the machine's locale.
            Vector3 p = CameraControl.Instance.Camera.WorldToScreenPoint(SceneController.Instance.EnemyShip.Bridge.Center);
            string tap = FormattableString.Invariant($"tap {p.x} {p.y}");
            // The enemy bridge is tapped twice, after wait 12 and half a second apart, then the
            // game waits for the fight to end. The Gunner's xp rises from 120 to 140, so the
            // encounter gives 20 on both sides.
            game.Run("wait 12", tap, "wait 0.5", tap, "wait 8");
            Assert.Equal(140, HeroSelectionLine.Instance.HeroInventory[0].data.xp);
            Assert.Equal(140, (int)game.Document("heroes")["heroes"][0]["xp"]);
        }
    }
}
