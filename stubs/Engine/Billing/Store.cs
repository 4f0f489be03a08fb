// Stand-in for the app store's billing service: it lists the products of its catalogue and answers every purchase unpaid.
using System;
using System.Collections.Generic;

namespace Billing
{
    public class Product
    {
        public string id;
        /// <summary>Localized, with the currency sign.</summary>
        public string price;
        public int priceInMinorUnits;
    }

    public static class Store
    {
        // The products registered with the store and their prices in euro cents.
        static readonly Dictionary<string, int> catalogue = new Dictionary<string, int>
        {
            { "gems_small", 99 },
            { "gems_large", 499 },
            { "loyalty_card_month", 499 },
            { "offer_starter", 299 },
            { "offer_materials", 199 },
        };

        /// <summary>The product of that id, or null when the store does not sell it.</summary>
        public static Product Find(string id)
        {
            int cents;
            if (id == null || !catalogue.TryGetValue(id, out cents))
            {
                return null;
            }
            return new Product { id = id, priceInMinorUnits = cents, price = string.Format(System.Globalization.CultureInfo.InvariantCulture, "€{0:0.00}", cents / 100.0) };
        }

        /// <summary>Buys the product; answered is told whether it was paid, which it never is here.</summary>
        public static void Purchase(string id, Action<bool> answered)
        {
            answered(false);
        }
    }
}
