using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    public class HeroesTests
    {
        const string Miner = "HeroSelectionLine/Content/Grid/HeroCard NORMAL (Miner stars:1 level:1)";

        static Game OpenCommander()
        {
            Game game = new Game();
            game.Run("click BuildUi/CommanderButton", "wait 1");
            return game;
        }

        static string[] HeroIds(Game game)
        {
            return game.Document("heroes")["heroes"].Select(h => (string)h["heroId"]).ToArray();
        }

        [Fact]
        public void TheCommanderButtonShowsTheInventoryAndTheFirstHerosStats()
        {
            Game game = OpenCommander();
            string strip = game.Run("show HeroSelectionLine");
            Assert.Equal(3, HeroSelectionLine.Instance.HeroInventory.Count);
            Assert.Contains("SlotsText \"3/10\"", strip);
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
            game.Run("click AddSlotsButton", "wait 1", "click confirmPremiumPanel/ConfirmButton", "wait 1");
            Assert.Contains("SlotsText \"3/15\"", game.Run("show HeroSelectionLine"));
            Assert.Equal(200, PlayerDataManager.Instance.CurrencyBag.gems);
            Assert.Equal(1, (int)game.Document("player")["HeroInventorySlotLevel"]);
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
            Assert.Equal(4780, PlayerDataManager.Instance.Coins);
            Assert.DoesNotContain(HeroSelectionLine.Instance.HeroInventory, h => h.GetHeroType().heroTypeId == "miner_1");
            Assert.Equal(2, HeroIds(game).Length);
            Assert.Contains("SlotsText \"2/10\"", game.Run("show HeroSelectionLine"));
        }

        [Fact]
        public void EvolvingTheGunnerPaysItsMaterialAndAddsAStar()
        {
            Game game = OpenCommander();
            game.Run("click HeroInfoPanel/TabContainer/Evolution", "click EvolutionButton", "wait 2");
            Hero gunner = HeroSelectionLine.Instance.HeroInventory[0];
            Assert.Equal(3, gunner.GetCurrentStarLevel());
            Assert.Equal(3000, PlayerDataManager.Instance.Coins);
            Assert.Equal(3, (int)game.Document("heroes")["heroes"][0]["currentStars"]);
        }

        [Fact]
        public void SellingTheMinerWinsCoinsAndRemovesIt()
        {
            Game game = OpenCommander();
            game.Run("click " + Miner, "click HeroInfoPanel/TabContainer/Sell", "click SellButton", "wait 1");
            Assert.Contains("Do you really want to sell this hero?", game.Run("show ConfirmWindow"));
            game.Run("click ConfirmWindow/YesButton", "wait 1");
            Assert.Equal(5903, PlayerDataManager.Instance.Coins);
            Assert.Equal(2, HeroSelectionLine.Instance.HeroInventory.Count);
            Assert.DoesNotContain("h0000000-0000-4000-8000-000000000003", HeroIds(game));
        }

        [Fact]
        public void SellingAHeroNeededForTheMinimumTeamIsRefused()
        {
            Game game = OpenCommander();
            game.Run("click HeroInfoPanel/TabContainer/Sell");
            Assert.Contains("SellButton [button] (not interactable)", game.Run("show HeroInfoPanel/SellContainer"));
            game.Run("click SellButton", "wait 1");
            Assert.Contains("no single active object named ConfirmWindow", game.Run("show ConfirmWindow"));
            Assert.Equal(5000, PlayerDataManager.Instance.Coins);
            Assert.Equal(3, HeroIds(game).Length);
        }
    }
}
