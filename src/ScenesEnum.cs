/// <summary>
/// Another holder of the scene names; its values are the global Scene values.
/// </summary>
public static class ScenesEnum
{
    public const Scene BUILD = Scene.BUILD;
}
