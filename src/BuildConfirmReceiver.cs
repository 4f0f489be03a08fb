/// <summary>
/// Receives the confirm and cancel taps on the build confirmation floater of a room being placed.
/// </summary>
public interface BuildConfirmReceiver
{
    void BuildConfirmed();

    void BuildCanceled();
}
