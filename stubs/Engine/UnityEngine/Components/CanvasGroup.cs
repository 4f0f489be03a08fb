// Engine stand-in: the CanvasGroup component (a group's alpha and interactable; a non-interactable group disables the Selectables below it).
namespace UnityEngine
{
    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;

        public bool interactable { get; set; } = true;
    }
}
