/*
 * Drives the hero gacha through device commands: the hub, the preview window, free and ticket
 * draws, shard claims, the build screen's badge and refused gem payments. Each test starts a fresh
 * Game, so earlier tests' saved prefs and random draws do not carry over. Assertions read the
 * printed screen, the client singletons and the server's documents, so a change must hold on both
 * sides.
 */
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    public class GachaTests
    {
        /// <summary>
        /// Counts the server's stored heroes. Tests read it before acting, so a draw or claim shows
        /// as one more and a refusal as no change.
        /// </summary>
        static int Heroes(Game game)
        {
            return ((JArray)game.Document("heroes")["heroes"]).Count;
        }

        /// <summary>
        /// Waits after the click so the gacha scene is loaded before any test reads it.
        /// </summary>
        static Game AtTheGacha()
        {
            Game game = new Game();
            game.Run("click BuildUi/GachaButton", "wait 2");
            return game;
        }

        [Fact]
        public void TheHubShowsFreeRollsShardsAndTheTiles()
        {
            Game game = AtTheGacha();
            Assert.Equal(Scene.GACHA, SceneController.Instance.CurrentScene);
            string hub = game.Run("show GachaSelection(Clone)");
            Assert.Contains("FreeGachaText \"Free summon available!\"", hub);
            Assert.Contains("Hero [image Gunner]", hub);
            Assert.Contains("Percentage \"0/20\"", hub);
            Assert.DoesNotContain("Percentage \"12/10\"", hub);
            Assert.DoesNotContain("MapButton", game.Run("show BuildUi"));
        }

        [Fact]
        public void ThePreviewShowsThePaymentCostsAndFeaturedHero()
        {
            Game game = AtTheGacha();
            string preview = game.Run("click GachaSelection(Clone)/Grid/Premium", "wait 1", "show GachaPreviewWindow(Clone)");
            Assert.Contains("Text \"Free\"", preview);
            Assert.Contains("Text \"300\"", preview);
            Assert.Contains("Hero [image Gunner]", preview);
            // The expected text is built from the localized name of the 4-star shard currency, so
            // it follows the current language.
            Assert.Contains("topLine \"" + LocalizationController.instance.Localize("Currency_gachaShard4"), preview);
        }

        [Fact]
        public void ASingleDrawAndADrawAgainAddHeroesAndPayFreeThenTicket()
        {
            Game game = AtTheGacha();
            int before = Heroes(game);
            // A free normal roll is ready at start, so this first single draw costs nothing, adds
            // one hero and opens the reward recap.
            string recap = game.Run("click GachaSelection(Clone)/Grid/Normal", "wait 1", "click GachaPreviewWindow(Clone)/SingleButton", "wait 2", "show GachaUi/RewardRecap");
            Assert.Contains("GachaRewardPreviewCard(Clone)", recap);
            Assert.Equal(before + 1, Heroes(game));
            // Spending the free roll starts its cooldown, so the next single draw is priced at 1
            // ticket instead.
            Assert.True(PlayerDataManager.Instance.SecondsToNextFreeNormalGachaRoll() > 0);
            Assert.Contains("Text \"1\"", game.Run("show GachaPreviewWindow(Clone)/SingleCostPanel"));

            // Drawing again from the recap spends that ticket, leaving 0 on client and server. The
            // server's newest hero must also be in the client's inventory.
            game.Run("click GachaUi/RewardRecap/MultiButton", "wait 2");
            Assert.Equal(before + 2, Heroes(game));
            Assert.Contains(HeroSelectionLine.Instance.HeroInventory, h => h.GetHeroId() == (string)game.Document("heroes")["heroes"].Last["heroId"]);
            Assert.Equal(0, PlayerDataManager.Instance.CurrencyBag.normalGachaTicket);
            Assert.Equal(0, (int)game.Document("player")["CurrencyBag"]["normalGachaTicket"]);
            game.Run("click GachaUi/RewardRecap/OkButton", "wait 1");
            Assert.DoesNotContain("RewardRecap", game.Run("show GachaUi"));
        }

        [Fact]
        public void ShardsClaimAHeroOrTellWhatIsMissing()
        {
            Game game = AtTheGacha();
            int before = Heroes(game);
            // With too few 5-star shards the tile only shows a tooltip naming what is missing.
            Assert.Contains("5-star shards", game.Run("click GachaSelection(Clone)/Grid/GachaShards/Gacha5", "show Tooltip"));
            Assert.Equal(before, Heroes(game));

            // The 4-star tile has enough shards: it adds a hero whose type has maxStars 4 and
            // leaves 2 shards on both sides.
            game.Run("click GachaSelection(Clone)/Grid/GachaShards/Gacha4", "wait 2");
            Assert.Equal(before + 1, Heroes(game));
            Assert.Equal(4, (int)game.Document("heroes")["heroes"].Last["heroType"]["maxStars"]);
            Assert.Equal(2, PlayerDataManager.Instance.CurrencyBag.gachaShard4);
            Assert.Equal(2, (int)game.Document("player")["CurrencyBag"]["gachaShard4"]);
        }

        [Fact]
        public void TheBadgeShowsWhileAFreeDrawIsReady()
        {
            // A plain game rather than AtTheGacha, so the badge can be checked before entering.
            Game game = new Game();
            Assert.Contains("Notification", game.Run("show BuildUi/GachaButton"));
            // Spends the free normal draw, then the premium preview's free single draw, and goes
            // home. With both free draws used, the badge is gone.
            game.Run("click BuildUi/GachaButton", "wait 2", "click GachaSelection(Clone)/Grid/Normal", "wait 1", "click GachaPreviewWindow(Clone)/SingleButton", "wait 2",
                "click GachaUi/RewardRecap/OkButton", "click GachaPreviewWindow(Clone)/CloseButton", "click GachaSelection(Clone)/Grid/Premium", "wait 1",
                "click GachaPreviewWindow(Clone)/SingleButton", "wait 2", "click GachaUi/HomeButton", "wait 2");
            Assert.Equal(Scene.BUILD, SceneController.Instance.CurrentScene);
            Assert.DoesNotContain("Notification", game.Run("show BuildUi/GachaButton"));
        }

        [Fact]
        public void AMultiDrawWithoutEnoughGemsOpensThePremiumPanelAndDrawsNothing()
        {
            Game game = AtTheGacha();
            int before = Heroes(game);
            // The confirm panel opens even though 250 gems cannot pay the premium multi draw. Only
            // confirming reports the shortfall, and nothing is spent or drawn.
            string panel = game.Run("click GachaSelection(Clone)/Grid/Premium", "wait 1", "click GachaPreviewWindow(Clone)/MultiButton", "show BuildUi/confirmPremiumPanel");
            Assert.Contains("Summon heroes", panel);
            string after = game.Run("click BuildUi/confirmPremiumPanel/ConfirmButton", "wait 1", "show MessageSystem");
            Assert.Contains("not have enough gems", after);
            Assert.Equal(250, PlayerDataManager.Instance.Premium);
            Assert.Equal(before, Heroes(game));
            Assert.Contains("MultiButton", game.Run("show GachaPreviewWindow(Clone)"));
        }

        [Fact]
        public void ADrawTheServersPlayerCannotPayIsRefusedAndTheClientGivesThePaymentBack()
        {
            // Its own server starts with a player holding only 20 gems, so it refuses a draw the
            // client believes it can pay.
            Game game = new Game(player: p => p["CurrencyBag"]["gems"] = 20);
            // The client's copy holds gems that the server's player has not.
            PlayerDataManager.Instance.CurrencyBag.gems = 300;
            int before = Heroes(game);
            game.Run("click BuildUi/GachaButton", "wait 2", "click GachaSelection(Clone)/Grid/Premium", "wait 1", "click GachaPreviewWindow(Clone)/MultiButton",
                "click BuildUi/confirmPremiumPanel/ConfirmButton", "wait 2");
            Assert.Contains(LocalizationController.instance.Localize("MsgSystem_Gacha_Failed"), game.Run("show MessageSystem"));
            // The client is back at 300 gems after the refusal, while the server keeps 20.
            Assert.Equal(300, PlayerDataManager.Instance.Premium);
            Assert.Equal(20, (int)game.Document("player")["CurrencyBag"]["gems"]);
            Assert.Equal(before, Heroes(game));
        }
    }
}
