/// <summary>
/// On a part of an ability button: reports once the room of the button's hero is charged again
/// after the shot that came before.
/// </summary>
public class TutoChargeListener : TutoListener
{
    private bool seenUncharged;

    private void Update()
    {
        AbilityButton button = GetComponentInParent<AbilityButton>();
        if (button == null || button.CrewHero == null || button.CrewHero.CurrentTask == null)
        {
            return;
        }
        if (!button.CrewHero.CurrentTask.IsCharged)
        {
            seenUncharged = true;
        }
        else if (seenUncharged)
        {
            ReportOnce();
        }
    }
}
