/// <summary>
/// The world input of the scout view: drags move the camera over the scouted ship.
/// </summary>
public class ScoutWorldInput : CameraOnlyWorldInput
{
}
