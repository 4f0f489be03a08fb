// Stand-in for the game's server: the base's production and collect urls and the payments of builds and upgrades.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Server
{
    public partial class Routes
    {
        /// <summary>The room type that produces each resource.</summary>
        private static readonly Dictionary<string, string> Producers = new Dictionary<string, string>
        {
            ["titanium"] = "TITANIUM_FOUNDRY", ["uranium"] = "URANIUM_REACTOR", ["coins"] = "TRADE_CENTER"
        };

        /// <summary>
        /// What the rooms producing the resource made moves into the player's, fullest room first,
        /// as much as the storage takes (whole units, as the client collects them); the answer gives
        /// the player's totals and what is left in those rooms.
        /// </summary>
        private JToken Collect(string resource)
        {
            string producer;
            if (!Producers.TryGetValue(resource, out producer))
            {
                throw new ServerError(400, "nothing produces " + resource);
            }
            UpdateProduction();
            JObject bag = (JObject)Player["CurrencyBag"];
            double left = 0;
            foreach (JObject room in Rooms.OfType<JObject>().Where(r => (string)r["roomType"] == producer).OrderByDescending(r => (double)r["resources"]))
            {
                int moved = (int)Math.Max(0, Math.Floor(Math.Min((double)room["resources"], StorageCapacity(resource) - (int)bag[resource])));
                bag[resource] = (int)bag[resource] + moved;
                room["resources"] = (double)room["resources"] - moved;
                left += (double)room["resources"];
            }
            docs.Save("ship");
            docs.Save("player");
            return Totals((int)left);
        }

        /// <summary>
        /// Each production room's resources grow by its level's speed (per hour), raised by the
        /// production bonus of the modules around it (BonusHours), since they were last counted, up
        /// to its level's capacity, as the client's BuildRoom counts them, up to now or to the
        /// moment given (a build's end); a room counted up to a later moment waits for it.
        /// </summary>
        private void UpdateProduction(DateTime? until = null)
        {
            DateTime to = until ?? GameServer.Clock();
            foreach (JObject room in Rooms.OfType<JObject>().Where(r => Producers.ContainsValue((string)r["roomType"])))
            {
                // A room not counted yet starts now.
                DateTime from = room["resourcesDate"] == null ? to : Date(room["resourcesDate"]);
                if (from > to)
                {
                    continue;
                }
                JObject value = UpgradeValue((string)room["roomType"], (int?)room["upgradeLevel"] ?? 0);
                double hours = BonusHours(room, from, to);
                room["resources"] = Math.Min((double)value["capacity"], ((double?)room["resources"] ?? 0) + hours * (double)value["speed"]);
                room["resourcesDate"] = Stamp(to);
            }
            docs.Save("ship");
        }

        /// <summary>
        /// The hours from one moment to the other, each weighed by the room's production bonus then,
        /// as the client's Room.SetModuleBonuses sets it: of the finished resource multipliers
        /// running then whose radius reaches the room, the last in the ship's order gives 1 plus its
        /// bonus factor, times the stardust factor while its stardust runs. A module runs for the
        /// module duration up to its expiration date.
        /// </summary>
        private double BonusHours(JObject room, DateTime from, DateTime to)
        {
            JToken settings = docs.Get("gamesettings")["moduleSettings"];
            double radius = (double)settings["moduleRadius"];
            Func<JObject, DateTime> end = m => Date(m["moduleData"]["moduleExpirationDate"]);
            List<JObject> modules = Rooms.OfType<JObject>().Where(m => (string)m["roomType"] == "MODULE_RESOURCE_MULTIPLIER" && (bool?)m["buildFinished"] == true
                && end(m) > from && Distance(m, room) <= radius).ToList();
            Func<JObject, DateTime> start = m => end(m).AddSeconds(-(double)settings["moduleDuration"]);
            Func<JObject, DateTime> stardustEnd = m => Date(m["moduleData"]["stardustExpirationDate"]);
            List<DateTime> moments = modules.SelectMany(m => new[] { start(m), end(m), stardustEnd(m) }).Where(t => t > from && t < to)
                .Concat(new[] { from, to }).Distinct().OrderBy(t => t).ToList();
            double hours = 0;
            for (int i = 1; i < moments.Count; i++)
            {
                DateTime moment = moments[i - 1];
                JObject module = modules.LastOrDefault(m => start(m) <= moment && moment < end(m));
                double bonus = module == null ? 1
                    : 1 + (double)module["moduleData"]["moduleBonusFactor"] * (stardustEnd(module) > moment ? (double)settings["stardustBonusFactor"] : 1);
                hours += (moments[i] - moment).TotalHours * bonus;
            }
            return hours;
        }

        /// <summary>The room's corner and size on the ship's grid, a unit a cell, as the client places rooms.</summary>
        private double[] Footprint(JObject room)
        {
            JToken size = docs.Get("roomproperties")["properties"][(string)room["roomType"]]["roomSize"];
            return new[] { (double)room["gridX"], (double)room["gridY"], (double)size["x"], (double)size["y"] };
        }

        /// <summary>
        /// How far the module's center is from the room's footprint, as the client's
        /// Utils.GetRoomsTouchedByAOE measures it.
        /// </summary>
        private double Distance(JObject module, JObject room)
        {
            double[] from = Footprint(module);
            double[] to = Footprint(room);
            double dx = Math.Max(Math.Max(to[0] - (from[0] + from[2] / 2), 0), from[0] + from[2] / 2 - (to[0] + to[2]));
            double dy = Math.Max(Math.Max(to[1] - (from[1] + from[3] / 2), 0), from[1] + from[3] / 2 - (to[1] + to[3]));
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// The coins waiting on the map for the cargo grow by its speed (per hour) up to its
        /// capacity, as the client's Cargo counts them (titanium and uranium don't grow); the time
        /// of a coin not yet whole is kept for the next count.
        /// </summary>
        private void GrowMapResources()
        {
            JObject map = Player["MapResources"] as JObject;
            if (map == null)
            {
                return;
            }
            DateTime counted = Date(map["coinsDate"]);
            int speed = (int?)map["speed"] ?? 0;
            int grown = speed <= 0 ? 0 : (int)((GameServer.Clock() - counted).TotalHours * speed);
            int coins = (int?)map["coins"] ?? 0;
            bool full = coins + grown >= ((int?)map["capacity"] ?? 0);
            map["coins"] = full ? Math.Max(coins, (int)map["capacity"]) : coins + grown;
            map["coinsDate"] = full ? Now() : Stamp(counted.AddHours(grown / (double)Math.Max(speed, 1)));
            docs.Save("player");
        }

        /// <summary>The storage of the resource: the base storage plus the ship's storage rooms.</summary>
        private int StorageCapacity(string resource)
        {
            string storageType = resource == "coins" ? "VAULT" : resource.ToUpperInvariant() + "_STORAGE";
            int capacity = (int?)docs.Get("gamesettings")["baseStorage"]?[storageType] ?? 0;
            foreach (JObject room in Rooms.OfType<JObject>().Where(r => (string)r["roomType"] == storageType))
            {
                capacity += (int?)UpgradeValue(storageType, (int?)room["upgradeLevel"] ?? 0)["capacity"] ?? 0;
            }
            return capacity;
        }

        /// <summary>
        /// The cargo's resource waiting on the map moves into the player's, as much as the storage
        /// (base storage plus the ship's storage rooms) takes.
        /// </summary>
        private JToken CollectCargo(string resource)
        {
            GrowMapResources();
            JObject bag = (JObject)Player["CurrencyBag"];
            JObject map = (JObject)Player["MapResources"];
            int held = (int?)bag[resource] ?? 0;
            int moved = Math.Max(0, Math.Min((int?)map?[resource] ?? 0, StorageCapacity(resource) - held));
            bag[resource] = held + moved;
            if (map != null)
            {
                map[resource] = (int)map[resource] - moved;
            }
            docs.Save("player");
            return Totals(null);
        }

        /// <summary>The room type's levels in the room properties (null when it has none).</summary>
        private JArray UpgradeLevels(string roomType)
        {
            return docs.Get("roomproperties")["properties"]?[roomType]?["upgradeValues"] as JArray;
        }

        private JObject UpgradeValue(string roomType, int level)
        {
            JArray levels = UpgradeLevels(roomType);
            if (levels == null || level >= levels.Count)
            {
                throw new ServerError(409, roomType + " has no level " + level);
            }
            return (JObject)levels[level];
        }

        /// <summary>
        /// Takes the cost of the room's next level from the player, with premium the part the
        /// player lacks in gems (as the client converts it), and keeps it on the room for a cancel.
        /// </summary>
        private void PayNextLevel(JObject room, bool premium)
        {
            JObject cost = (JObject)UpgradeValue((string)room["roomType"], ((int?)room["upgradeLevel"] ?? 0) + 1)["cost"];
            room["paid"] = Pay(cost, premium);
        }

        /// <summary>
        /// Takes cost from the player, with missingInGems the part the player lacks in gems
        /// (MissingInGems); the payment taken is returned.
        /// </summary>
        private JObject Pay(JObject cost, bool missingInGems)
        {
            JObject payment = missingInGems ? MissingInGems(cost) : (JObject)cost.DeepClone();
            Pay(payment);
            return payment;
        }

        /// <summary>Takes the bag from the player's; refused, with nothing taken, when the player holds less.</summary>
        private void Pay(JObject payment)
        {
            JObject bag = (JObject)Player["CurrencyBag"];
            if (payment.Properties().Any(c => ((int?)bag[c.Name] ?? 0) < (int)c.Value))
            {
                throw new ServerError(409, "not enough resources");
            }
            foreach (JProperty currency in payment.Properties())
            {
                bag[currency.Name] = (int)bag[currency.Name] - (int)currency.Value;
            }
            docs.Save("player");
        }

        /// <summary>Gives back what the room's running build or upgrade was paid with.</summary>
        private void RefundPaid(JObject room)
        {
            Credit((JObject)room["paid"] ?? new JObject());
            room.Remove("paid");
        }

        /// <summary>
        /// The gems of finishing the room's level now: for a running build or upgrade its time
        /// left beyond the free seconds; for an instant upgrade the next level's gems, its
        /// resources and its whole time.
        /// </summary>
        private int FinishGems(JObject room, bool running)
        {
            int next = ((int?)room["upgradeLevel"] ?? 0) + 1;
            JObject value = UpgradeValue((string)room["roomType"], next);
            int time = (int?)value["upgradeTime"] ?? 0;
            if (running)
            {
                int elapsed = (int)(GameServer.Clock() - Date(room["upgradeDate"])).TotalSeconds + ((int?)room["speedupInSeconds"] ?? 0);
                return time - elapsed <= (int)docs.Get("gamesettings")["freeFinishSeconds"] ? 0 : SecondsToGems(time - elapsed);
            }
            JObject cost = (JObject)value["cost"];
            return ((int?)cost["gems"] ?? 0) + ResourcesToGems((int?)cost["coins"] ?? 0) + ResourcesToGems((int?)cost["titanium"] ?? 0)
                + ResourcesToGems((int?)cost["uranium"] ?? 0) + SecondsToGems(time);
        }

        /// <summary>
        /// The hull that the bridge's level brings, as the client's scene sets its
        /// ShipPropertiesManager: the larger one from level 6.
        /// </summary>
        private void UpdateShipType(JObject room)
        {
            if ((string)room["roomType"] == "BRIDGE")
            {
                Ship["shipType"] = (int)room["upgradeLevel"] >= 6 ? "USS_NINE_TAIL_SHIP" : "STAR";
            }
        }

        /// <summary>
        /// The xp of the level the room has just reached, and the player level it brings, as the
        /// client's PlayerDataManager.WinXp adds them.
        /// </summary>
        private void WinXp(JObject room)
        {
            long xp = ((long?)Player["Xp"] ?? 0) + ((int?)UpgradeValue((string)room["roomType"], (int)room["upgradeLevel"])["xpReward"] ?? 0);
            int level = 1;
            foreach (JToken progression in docs.Get("gamesettings")["playerProgression"])
            {
                if ((long)progression["requiredXpAbs"] > xp)
                {
                    break;
                }
                level = (int)progression["level"];
            }
            Player["Xp"] = xp;
            Player["Level"] = level;
            docs.Save("player");
        }

        private int ResourcesToGems(int amount)
        {
            return amount <= 0 ? 0 : (int)Math.Ceiling(amount / (double)docs.Get("gamesettings")["resourcesPerPremium"]);
        }

        private int SecondsToGems(int seconds)
        {
            return seconds <= 0 ? 0 : (int)Math.Ceiling(seconds / (double)docs.Get("gamesettings")["secondsPerPremium"]);
        }
    }
}
