/// <summary>
/// Reports once the preparation phase has ended with the first shot, that is once the fight has
/// started.
/// </summary>
public class TutoFightPrepListener : TutoListener
{
    private void Update()
    {
        if (FightController.Instance != null && FightController.Instance.FightStarted)
        {
            ReportOnce();
        }
    }
}
