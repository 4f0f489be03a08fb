/*
 * Drive the premium shop through its entry points and purchases, checking its show text, the live
 * PlayerDataManager and IapController state, and the saved player and ship documents. AtTheCrewTab
 * opens the shop on its crew tab and renames each crew button after its title, which is how the
 * builder and skin tests click them. The player starts with 250 gems, which the unpaid pack leaves
 * untouched. A builder costs all 250 and leaves 0; the crimson skin costs 200 and leaves 50, too
 * few for the gold skin. The loyalty card and offer tests seed the player document through the
 * Game's player callback.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using TMPro;
using Xunit;

namespace Tests
{
    public class ShopTests
    {
        /// <summary>
        /// Path of the premium shop menu; the tests prefix it to the names of its children.
        /// </summary>
        const string Shop = "CommonUi/OverlayContainer/PremiumShopMenu";

        static int Gems(Game game)
        {
            // Reads the gems from the saved player document rather than the live manager, so a
            // purchase is checked as it was stored.
            return (int)game.Document("player")["CurrencyBag"]["gems"];
        }

        static Game AtTheCrewTab()
        {
            Game game = new Game();
            game.Run("click CommonUi/ResourcesPanel/VerticalAlignment/ShopButton", "click " + Shop + "/crewToggle/Inactive", "wait 1");
            // The skin buttons are clones of one prefab: each is named after its title to be clicked.
            foreach (Transform button in GameObject.Find(Shop + "/Content/Crew").transform)
            {
                // The "Shop " prefix yields names such as "Shop Builder" and "Shop Crimson", which
                // the click commands use.
                button.name = "Shop " + button.Find("Title").GetComponent<TextMeshProUGUI>().text;
            }
            return game;
        }

        [Fact]
        public void TheBuildMenusShopTabOpensTheGemsAndACallbackRunsOnceOnClose()
        {
            Game game = new Game();
            string shop = game.Run("click BuildUi/BuildButton", "click BuildMenu/TabLayout/ShopTab", "wait 1", "show " + Shop);
            Assert.Contains("gems_large [button]", shop);
            // The crew tab starts switched off and shows its Inactive button to click.
            Assert.Contains("crewToggle [toggle off]\n    Inactive [button]", shop);
            int calls = 0;
            PremiumShopMenu.Instance.OpenTab(PremiumShopMenu.ShopTab.CREW, "test", () => calls++);
            Assert.Contains("Crew", game.Run("show " + Shop + "/Content"));
            // Close, reopen through the resources panel's shop button, then close again. A count
            // of one shows the callback runs on the first close only and does not carry over to
            // the next opening.
            game.Run("click " + Shop + "/CloseButton", "click CommonUi/ResourcesPanel/VerticalAlignment/ShopButton", "click " + Shop + "/CloseButton");
            Assert.Equal(1, calls);
        }

        [Fact]
        public void TheResourcePanelsGemsAndBuildersOpenTheShopsGemAndCrewTabs()
        {
            Game game = new Game();
            // Clicking the gems panel opens the shop on the gem packs; the builder panel opens the
            // crew tab, recognised by its crew button clones.
            Assert.Contains("gems_large", game.Run("click CommonUi/ResourcesPanel/VerticalAlignment/Premium/PremiumPanel", "show " + Shop + "/Content"));
            game.Run("click " + Shop + "/CloseButton", "click CommonUi/ResourcesPanel/VerticalAlignment/BasicResources/BuilderPanel");
            Assert.Contains("crewButtonPrefab(Clone)", game.Run("show " + Shop + "/Content"));
        }

        [Fact]
        public void AGemPackBoughtThroughBillingIsNotPaidAndGrantsNothing()
        {
            Game game = new Game();
            // The pack is bought through billing and the purchase comes back unpaid, so the
            // message must say so.
            string screen = game.Run("click CommonUi/ResourcesPanel/VerticalAlignment/ShopButton", "click gems_small", "wait 1", "show MessageSystem");
            Assert.Contains("The purchase was not paid. Nothing was bought.", screen);
            Assert.Equal(250, PlayerDataManager.Instance.Premium);
            Assert.Equal(250, Gems(game));
            // No purchase may still be pending after the unpaid result.
            Assert.False(IapController.Instance.PurchaseInProgress);
        }

        [Fact]
        public void ALoyaltyCardOpensItsWindowAndIsLockedWhileACardIsActive()
        {
            Game game = new Game();
            string card = game.Run("click CommonUi/ResourcesPanel/VerticalAlignment/ShopButton", "click PremiumShopMenu.loyaltyCardButtonPrefab(Clone)", "wait 1", "show LoyaltyCardInfoWindow");
            Assert.Contains("\"20 gems a day for 30 days, 100 gems at once\"", card);
            Assert.Contains("priceText \"€4.99\"", card);
            // A card ending in 2.5 days is expected to show 3 days left, and its button cannot be
            // clicked while the card runs.
            game = new Game(player: p => p["CurrentLoyaltyCard"] = new JObject { ["titanId"] = "loyalty_card_month", ["loyaltyCardEnd"] = DateTime.UtcNow.AddDays(2.5) });
            string button = game.Run("click CommonUi/ResourcesPanel/VerticalAlignment/ShopButton", "show PremiumShopMenu.loyaltyCardButtonPrefab(Clone)");
            Assert.Contains("[button] (not interactable)", button);
            Assert.Contains("Price \"3 days left\"", button);
        }

        [Fact]
        public void TheOffersTabListsThePersonalOfferFirstWithTimersAndOpensAnOffer()
        {
            // A personal material offer starting now with its timer shown; for its worth factor of
            // 4.0 the listing is expected to show 75%.
            JObject personal = new JObject
            {
                ["titanId"] = "offer_materials", ["startDate"] = DateTime.UtcNow, ["duration"] = 3000, ["displayTimer"] = true,
                ["offerCategory"] = "MATERIAL", ["originalWorthFactor"] = 4.0, ["discounts"] = new JObject()
            };
            Game game = new Game(player: p => p["SpecialOffer"] = personal);
            string offers = game.Run("click CommonUi/ResourcesPanel/VerticalAlignment/ShopButton", "click " + Shop + "/offersToggle/Inactive", "wait 2", "show " + Shop + "/Content/Offers");
            // In .NET regex a dot does not match a newline, so (.|\n)* spans lines; the order of
            // the parts puts the personal offer before the starter pack.
            Assert.Matches("TitleWithoutBanner \"Material crate\"(.|\n)*Text \"\\d+m \\d+s left\"(.|\n)*Percentage \"75%\"(.|\n)*Title \"Starter pack\"", offers);
            // Exactly two timers are expected in the offers listing.
            Assert.Equal(2, System.Text.RegularExpressions.Regex.Matches(offers, "Timer").Count);
            string window = game.Run("click " + Shop + "/Content/Offers/PremiumShopMenu.offerButtonPrefab(Clone)", "show SpecialOfferWindow");
            Assert.Contains("titleText \"Material crate\"", window);
        }

        [Fact]
        public void ABuilderIsBoughtWithGems()
        {
            Game game = AtTheCrewTab();
            // The builder takes all 250 gems, so 0 remain, and the builder count becomes 3, both
            // live and saved, shown as 3/3.
            game.Run("click Shop Builder", "click BuildUi/confirmPremiumPanel/ConfirmButton", "wait 1");
            Assert.Equal(3, PlayerDataManager.Instance.BuilderCount);
            Assert.Equal(0, PlayerDataManager.Instance.Premium);
            Assert.Equal(3, (int)game.Document("player")["BuilderCount"]);
            Assert.Equal(0, Gems(game));
            Assert.Contains("buildersText \"3/3\"", game.Run("show CommonUi/ResourcesPanel"));
        }

        [Fact]
        public void ASkinIsBoughtAndWornAndOneWithoutTheGemsIsNot()
        {
            Game game = AtTheCrewTab();
            // Crimson costs 200 of the 250 gems, leaving 50; it is worn at once and saved as the
            // ship's skin.
            game.Run("click Shop Crimson", "click BuildUi/confirmPremiumPanel/ConfirmButton", "wait 1");
            Assert.Equal("crimson", SceneController.Instance.PlayerShip.GetCurrentSkinName());
            Assert.Equal("crimson", (string)game.Document("ship")["skinId"]);
            Assert.Equal(50, Gems(game));
            string panel = game.Run("click CommonUi/ResourcesPanel/VerticalAlignment/ShopButton", "click " + Shop + "/crewToggle/Inactive", "click Shop Gold", "show BuildUi/confirmPremiumPanel");
            // The confirmation appears even for a skin the player cannot pay for. Confirming with
            // 50 gems buys nothing, so the owned skins, the gems and the worn skin stay as they
            // were.
            Assert.Contains("Buy the skin Gold?", panel);
            game.Run("click BuildUi/confirmPremiumPanel/ConfirmButton", "wait 1");
            Assert.Equal(new[] { "default", "crimson" }, game.Document("player")["ShipSkins"].Select(s => (string)s));
            Assert.Equal(50, PlayerDataManager.Instance.Premium);
            Assert.Equal("crimson", SceneController.Instance.PlayerShip.GetCurrentSkinName());
        }
    }
}
