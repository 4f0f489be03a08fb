/// <summary>
/// Reports once the fight is over.
/// </summary>
public class TutoFightEndListener : TutoListener
{
    private void Update()
    {
        if (FightController.Instance != null && FightController.Instance.Gameover)
        {
            ReportOnce();
        }
    }
}
