using System.Collections;

/// <summary>
/// Starts the tutorials once the start-up has reached the base: the main tutorial where the player
/// left it (a finished one unlocks the base), and with the main one done, the fusion or else the
/// evolution mini-tutorial when its gate holds.
/// </summary>
public static class Tutorials
{
    public static IEnumerator StartAfterLoad()
    {
        while (SceneController.Instance.LoadingScene)
        {
            yield return null;
        }
        // The tutorial locks and unlocks parts of the gacha windows, made once by GachaUi.Init.
        if (GachaUi.Instance.GachaSelectionInstance == null)
        {
            GachaUi.Instance.Init();
        }
        // The main tutorial starts on its own, so that a fault in it ends only its own start.
        SceneController.Instance.StartCoroutine(StartMainTutorial());
        if (PlayerDataManager.Instance.TutorialState < TutorialController.TutorialState.DONE)
        {
            yield break;
        }
        yield return SceneController.Instance.StartCoroutine(HeroSelectionLine.Instance.SyncHeroInventoryInternal());
        StartMiniTutorial();
    }

    private static IEnumerator StartMainTutorial()
    {
        if (TutorialController.Instance != null)
        {
            TutorialController.Instance.Init();
        }
        yield break;
    }

    /// <summary>
    /// The mini-tutorials live on SceneController, which outlives every view.
    /// </summary>
    public static void StartMiniTutorial()
    {
        if (FusionTutorial.Instance != null || EvolutionTutorial.Instance != null)
        {
            return;
        }
        if (FusionTutorial.MustDoFusionTutorial())
        {
            SceneController.Instance.gameObject.AddComponent<FusionTutorial>().Init();
        }
        else if (EvolutionTutorial.MustDoEvolutionTutorial())
        {
            SceneController.Instance.gameObject.AddComponent<EvolutionTutorial>().Init();
        }
    }
}
