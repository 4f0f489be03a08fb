/// <summary>
/// On a room: reports once the room's building or upgrade that is running when it is added has
/// finished.
/// </summary>
public class TutoBuildListener : TutoListener
{
    private Room room;

    // The report waits until the room was seen under construction, so that an upgrade whose
    // start has not reached the room yet does not count as finished.
    private bool seenUnfinished;

    private void Update()
    {
        if (room == null)
        {
            room = GetComponent<Room>();
            if (room == null)
            {
                BuildRoom buildRoom = GetComponent<BuildRoom>();
                room = buildRoom != null ? buildRoom.Room : null;
            }
            if (room == null)
            {
                return;
            }
        }
        if (!room.data.buildFinished)
        {
            seenUnfinished = true;
        }
        else if (seenUnfinished)
        {
            ReportOnce();
        }
    }
}
