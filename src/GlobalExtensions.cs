using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Extension methods for files that do not import ExtensionMethods (FightAi, Ship); they use the
/// helpers of ExtensionMethods.Utils.
/// </summary>
public static class GlobalExtensions
{
    public static List<Room> GetRoomsTouchedByAOE(this Ship ship, Vector3 center, float radius)
    {
        return ExtensionMethods.Utils.GetRoomsTouchedByAOE(ship, center, radius);
    }

    /// <summary>
    /// A random element; the default value for an empty list.
    /// </summary>
    public static T RandomElement<T>(this List<T> list)
    {
        if (list == null || list.Count == 0)
        {
            return default(T);
        }
        return list[Random.Range(0, list.Count)];
    }

    public static string CamelCaseToEnum(this string camelCase)
    {
        return ExtensionMethods.Utils.CamelCaseToEnum(camelCase);
    }
}
