using System.Collections;
using UpgradeValue;

/// <summary>
/// The room properties a ship reads: size and upgrade values per room type, loaded from the server.
/// </summary>
public interface IRoomPropertiesManager
{
    RoomProperties GetRoomProperties(RoomType type);

    T GetRoomUpgradeValues<T>(RoomType type, int level) where T : RoomUpgradeValue;

    IEnumerator Load();
}
