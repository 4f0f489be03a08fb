/*
 * Turns a generic RoomUpgradeValue into a room-specific subclass by reflection. The subclass is
 * chosen by room type name from the classes in the UpgradeValue namespace of the assembly that
 * holds LaserRoomUpgradeValue. Each public field of the subclass is copied from a same-named field
 * of the base object, or else read from its roomSpecificValues dictionary. The class list,
 * room-to-type matches and per-type field arrays are kept in static fields filled on first use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UpgradeValue
{
    public static class UpgradeValueUtils
    {
        /// <summary>
        /// All classes in the UpgradeValue namespace, gathered once on the first lookup.
        /// </summary>
        private static Type[] upgradeClasses;
        private static Dictionary<RoomType, Type> upgradeValueTypes;
        private static Dictionary<Type, FieldInfo[]> typeFields;

        /// <summary>
        /// Takes the room type's name up to the first '_' and capitalizes only its first letter,
        /// then returns the first class whose name starts with that. Example: a RoomType named
        /// FOO_BAR becomes "Foo" and matches a class named FooSomething. Only successful matches
        /// are cached; an unmatched room type throws every time.
        /// </summary>
        private static Type GetTypeOfUpgradeValue(RoomType roomType)
        {
            if (upgradeClasses == null)
            {
                Type[] types = Assembly.GetAssembly(typeof(LaserRoomUpgradeValue)).GetTypes();

                List<Type> upgradeClassesCache = new List<Type>();
                for (int i = 0; i < types.Length; i++)
                {
                    var currentType = types[i];
                    if (currentType.Namespace != "UpgradeValue" || !currentType.IsClass)
                    {
                        continue;
                    }

                    upgradeClassesCache.Add(currentType);
                }

                upgradeClasses = upgradeClassesCache.ToArray();
                // Created together with the class list so the cache check below always has a
                // dictionary.
                upgradeValueTypes = new Dictionary<RoomType, Type>();
            }

            if (upgradeValueTypes.ContainsKey(roomType))
            {
                return upgradeValueTypes[roomType];
            }

            string searchedClassName = roomType.ToString().Split('_')[0];
            searchedClassName = searchedClassName[0] + searchedClassName.Substring(1).ToLower();

            for (int i = 0; i < upgradeClasses.Length; i++)
            {
                if (!upgradeClasses[i].Name.StartsWith(searchedClassName, StringComparison.Ordinal))
                {
                    continue;
                }

                upgradeValueTypes.Add(roomType, upgradeClasses[i]);

                return upgradeClasses[i];
            }

            throw new TitanException("Can't find upgrade value class for specificType : " + roomType);
        }

        /// <summary>
        /// The instance comes from the specific type's public parameterless constructor. Fields
        /// that also exist on the base object's type, including those it inherits, are copied
        /// directly. Any other field must have a key with its exact name in roomSpecificValues,
        /// otherwise this throws. The stored object is assigned as is, so its runtime type must fit
        /// the field.
        /// </summary>
        private static RoomUpgradeValue GetSpecificRoomUpgradeValue(RoomUpgradeValue baseUpgradeValue, Type specificType)
        {
            Type baseType = baseUpgradeValue.GetType();
            RoomUpgradeValue instance = Activator.CreateInstance(specificType) as RoomUpgradeValue;

            if (typeFields == null)
            {
                typeFields = new Dictionary<Type, FieldInfo[]>();
            }

            if (!typeFields.ContainsKey(specificType))
            {
                typeFields.Add(specificType, specificType.GetFields());
            }

            foreach (FieldInfo targetField in typeFields[specificType])
            {
                FieldInfo baseField = baseType.GetField(targetField.Name);

                if (null != baseField)
                    targetField.SetValue(instance, baseField.GetValue(baseUpgradeValue));
                else
                {
                    if (baseUpgradeValue.roomSpecificValues == null)
                    {
                        throw new TitanException("No room specific values for specificType " + specificType.Name);
                    }

                    if (!baseUpgradeValue.roomSpecificValues.ContainsKey(targetField.Name))
                    {
                        throw new TitanException("Can't find " + targetField.Name + " in " + specificType.Name);
                    }

                    object value = baseUpgradeValue.roomSpecificValues[targetField.Name];
                    targetField.SetValue(instance, value);
                }
            }

            return instance;
        }

        /// <summary>
        /// Looks up the subclass from the room type's name, then copies values into a new instance.
        /// </summary>
        public static RoomUpgradeValue GetSpecificRoomUpgradeValue(this RoomUpgradeValue baseUpgradeValue, RoomType roomType)
        {
            Type specificType = GetTypeOfUpgradeValue(roomType);
            return GetSpecificRoomUpgradeValue(baseUpgradeValue, specificType);
        }

        /// <summary>
        /// The caller names the subclass directly, so no name lookup or room type is involved.
        /// </summary>
        public static T GetSpecificRoomUpgradeValue<T>(this RoomUpgradeValue baseUpgradeValue) where T : RoomUpgradeValue
        {
            return GetSpecificRoomUpgradeValue(baseUpgradeValue, typeof(T)) as T;
        }
    }
}
