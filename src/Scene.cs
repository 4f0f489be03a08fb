/// <summary>
/// The views the game switches between inside the Common scene. SceneController.CurrentScene holds
/// the current one.
/// </summary>
public enum Scene
{
    STARTUP,
    BUILD,
    FIGHT,
    SCOUT,
    STARMAP,
    EXPEDITION,
    GACHA,
    ALLIANCEWAR,
    LEVELEDITOR,
    TEST,

    // Other spellings of the build (home base) view that some callers use; they are the same value
    // as BUILD, so comparisons with CurrentScene hold for either name.
    Build = BUILD,
    PLAYER = BUILD,
    BASE = BUILD,
    MAP = BUILD
}
