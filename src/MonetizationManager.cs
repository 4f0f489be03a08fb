// The game's wrapper of the monetization service. None is available here, so nothing is ever in
// progress.
public class MonetizationManager
{
    public static MonetizationManager Instance { get; } = new MonetizationManager();

    public bool InProgress { get; private set; }
}
