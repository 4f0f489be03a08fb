/*
 * Orders room types ascending by the requirement of their level-1 upgrade values, so
 * BuildMenu.SortButtons can arrange the build buttons.
 */
using System.Collections.Generic;

public class RoomTypeComparer :
    IComparer<RoomType>
{
    public int Compare(RoomType x, RoomType y)
    {
        UpgradeValue.RoomUpgradeValue xValue = RoomPropertiesManager.Instance.GetRoomProperties(x).upgradeValues[1];
        UpgradeValue.RoomUpgradeValue yValue = RoomPropertiesManager.Instance.GetRoomProperties(y).upgradeValues[1];

        return xValue.requirement.CompareTo(yValue.requirement);
    }
}
