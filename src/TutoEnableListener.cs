/// <summary>
/// Reports each time its object is shown (enabled) after Init.
/// </summary>
public class TutoEnableListener : TutoListener
{
    private void OnEnable()
    {
        Report();
    }
}
