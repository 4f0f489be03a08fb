// AllianceWindow.cs uses Utils without importing ExtensionMethods.
global using Utils = ExtensionMethods.Utils;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace ExtensionMethods
{
    /// <summary>
    /// The game's helpers for names, durations and numbers, most of them extension methods.
    /// </summary>
    public static class Utils
    {
        private static readonly DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// "TITANIUM_FOUNDRY" gives "TitaniumFoundry".
        /// </summary>
        public static string EnumNameToCamelCase(this string enumName)
        {
            var result = new StringBuilder(enumName.Length);
            foreach (string word in enumName.Split(new[] { '_' }, StringSplitOptions.RemoveEmptyEntries))
            {
                result.Append(char.ToUpperInvariant(word[0]));
                result.Append(word.Substring(1).ToLowerInvariant());
            }
            return result.ToString();
        }

        /// <summary>
        /// "TITANIUM_FOUNDRY" gives "titaniumFoundry".
        /// </summary>
        public static string EnumNameToCamelCaseStartingLower(this string enumName)
        {
            string camelCase = EnumNameToCamelCase(enumName);
            return camelCase.Length == 0 ? camelCase : char.ToLowerInvariant(camelCase[0]) + camelCase.Substring(1);
        }

        /// <summary>
        /// The inverse of both: "titaniumFoundry" and "TitaniumFoundry" give "TITANIUM_FOUNDRY".
        /// </summary>
        public static string CamelCaseToEnum(string camelCase)
        {
            var result = new StringBuilder(camelCase.Length + 8);
            for (int i = 0; i < camelCase.Length; i++)
            {
                char c = camelCase[i];
                if (i > 0 && char.IsUpper(c))
                {
                    result.Append('_');
                }
                result.Append(char.ToUpperInvariant(c));
            }
            return result.ToString();
        }

        /// <summary>
        /// A duration in days, hours, minutes and seconds from its largest unit, e.g. "1h 5m 30s".
        /// maxUnits above 0 shows at most that many units; zero units are left out unless
        /// includeZeroUnits. Nothing left shows "0s".
        /// </summary>
        public static string FormatAsDurationStatic(this int seconds, int maxUnits = 0, bool includeZeroUnits = false)
        {
            if (seconds <= 0)
            {
                return "0s";
            }
            int[] values = { seconds / 86400, seconds % 86400 / 3600, seconds % 3600 / 60, seconds % 60 };
            string[] units = { "d", "h", "m", "s" };
            var parts = new List<string>();
            int first = Array.FindIndex(values, v => v > 0);
            for (int i = first; i < values.Length && (maxUnits <= 0 || parts.Count < maxUnits); i++)
            {
                if (values[i] > 0 || includeZeroUnits)
                {
                    parts.Add(values[i] + units[i]);
                }
            }
            return string.Join(" ", parts);
        }

        /// <summary>
        /// Whole seconds, rounded up.
        /// </summary>
        public static string FormatAsDurationStatic(this double seconds)
        {
            return FormatAsDurationStatic((int)Math.Ceiling(seconds));
        }

        /// <summary>
        /// A running countdown: its two largest units, e.g. "2h 0m" or "4m 59s".
        /// </summary>
        public static string FormatAsDurationDynamic(this int seconds)
        {
            return FormatAsDurationStatic(seconds, 2, true);
        }

        /// <summary>
        /// 950 stays "950", 12500 gives "12.5K", 3400000 gives "3.4M".
        /// </summary>
        public static string FormatBigNumber(this int number)
        {
            double abs = Math.Abs((double)number);
            if (abs < 1000)
            {
                return number.ToString(CultureInfo.InvariantCulture);
            }
            if (abs < 1000000)
            {
                return (number / 1000d).ToString("0.#", CultureInfo.InvariantCulture) + "K";
            }
            if (abs < 1000000000)
            {
                return (number / 1000000d).ToString("0.#", CultureInfo.InvariantCulture) + "M";
            }
            return (number / 1000000000d).ToString("0.#", CultureInfo.InvariantCulture) + "B";
        }

        public static string ToRoman(this int number)
        {
            int[] values = { 1000, 900, 500, 400, 100, 90, 50, 40, 10, 9, 5, 4, 1 };
            string[] numerals = { "M", "CM", "D", "CD", "C", "XC", "L", "XL", "X", "IX", "V", "IV", "I" };
            var result = new StringBuilder();
            for (int i = 0; i < values.Length; i++)
            {
                while (number >= values[i])
                {
                    result.Append(numerals[i]);
                    number -= values[i];
                }
            }
            return result.ToString();
        }

        /// <summary>
        /// Seconds since 1970-01-01 UTC.
        /// </summary>
        public static double TotalSeconds(this DateTime dateTime)
        {
            return (dateTime.ToUniversalTime() - epoch).TotalSeconds;
        }

        /// <summary>
        /// A random element; the default value for an empty array.
        /// </summary>
        public static T RandomElement<T>(this T[] array)
        {
            if (array == null || array.Length == 0)
            {
                return default(T);
            }
            return array[UnityEngine.Random.Range(0, array.Length)];
        }

        /// <summary>
        /// Puts the object on whole grid units in x and z.
        /// </summary>
        public static void SnapToGrid(this GameObject gameObject)
        {
            Vector3 position = gameObject.transform.position;
            gameObject.transform.position = new Vector3(Mathf.Round(position.x), position.y, Mathf.Round(position.z));
        }

        /// <summary>
        /// Marks the object and its children static for the renderer's batching. Nothing is drawn
        /// by the engine stand-in, so there is no flag to set.
        /// </summary>
        public static void SetStaticRecursive(this Transform transform, bool isStatic)
        {
        }

        /// <summary>
        /// The rooms of ship whose floor area (in x and z) lies within radius of center.
        /// </summary>
        public static List<Room> GetRoomsTouchedByAOE(Ship parentShip, Vector3 center, float radius)
        {
            var touched = new List<Room>();
            foreach (Room room in parentShip.Rooms)
            {
                Vector3 corner = room.transform.position;
                IntVector2 size = room.data.roomType.Size();
                float dx = Math.Max(Math.Max(corner.x - center.x, 0f), center.x - (corner.x + size.x));
                float dz = Math.Max(Math.Max(corner.z - center.z, 0f), center.z - (corner.z + size.y));
                if (dx * dx + dz * dz <= radius * radius)
                {
                    touched.Add(room);
                }
            }
            return touched;
        }

        /// <summary>
        /// One line per value of the research: its name, the value at researchLevel, the value at
        /// the next level (empty at the last) and its stat icon name. Factors show as the percent
        /// they add, other values as they are.
        /// </summary>
        public static void FormatUpgradeValues(this ArmoryResearchType type, int researchLevel, out List<string> linesNames,
            out List<string> currentValues, out List<string> upgradeValues, out List<string> stats)
        {
            linesNames = new List<string>();
            currentValues = new List<string>();
            upgradeValues = new List<string>();
            stats = new List<string>();

            ArmoryResearchUpgrade[] levels = ArmoryManager.GetResearchArmoryData()[type];
            ArmoryResearchUpgrade current = levels[Math.Min(researchLevel, levels.Length - 1)];
            ArmoryResearchUpgrade next = researchLevel + 1 < levels.Length ? levels[researchLevel + 1] : null;
            IEnumerable<string> keys = (next ?? current).values.Keys;
            foreach (string key in keys)
            {
                linesNames.Add(LocalizationController.instance.Localize("ArmoryValue_" + key));
                currentValues.Add(FormatResearchValue(key, current.values));
                upgradeValues.Add(next == null ? string.Empty : FormatResearchValue(key, next.values));
                stats.Add(key.ToUpperInvariant().EnumNameToCamelCase());
            }
        }

        private static string FormatResearchValue(string key, Dictionary<string, float> values)
        {
            float value;
            if (values == null || !values.TryGetValue(key, out value))
            {
                return "-";
            }
            if (key.EndsWith("_factor", StringComparison.Ordinal))
            {
                return ((value - 1f) * 100f).ToString("+0.#;-0.#;0", CultureInfo.InvariantCulture) + "%";
            }
            return value.ToString("+0.##;-0.##;0", CultureInfo.InvariantCulture);
        }
    }
}
