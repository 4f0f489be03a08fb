/// <summary>
/// Holds a room's current and maximum hit points, both set by the constructor.
/// </summary>
public class RoomStatus
{
    public float currentHp;
    public float maxHp;

    public RoomStatus(float currentHp, float maxHp)
    {
        this.currentHp = currentHp;
        this.maxHp = maxHp;
    }
}
