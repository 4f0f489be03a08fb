/// <summary>
/// On a room: reports once the room is destroyed in the fight.
/// </summary>
public class TutoDestroyedListener : TutoListener
{
    private void Update()
    {
        Room room = GetComponent<Room>();
        if (room != null && (room.data.destroyed || room.FightRoom.IsDestroyed))
        {
            ReportOnce();
        }
    }
}
