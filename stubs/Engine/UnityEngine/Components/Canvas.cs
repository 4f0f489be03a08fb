// Engine stand-in: the Canvas component (how its graphics lie: on the screen, or in the world seen by a camera).
namespace UnityEngine
{
    public enum RenderMode
    {
        ScreenSpaceOverlay,
        ScreenSpaceCamera,
        WorldSpace
    }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;

        // The camera that sees a world space canvas; the main camera when none is set.
        public Camera worldCamera { get; set; }
    }
}
