// Engine stand-in: UnityEngine.UI.Selectable and ColorBlock, the base of the UI controls.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public struct ColorBlock
    {
        public Color normalColor;

        public static ColorBlock defaultColorBlock
        {
            get
            {
                ColorBlock block = new ColorBlock();
                block.normalColor = Color.white;
                return block;
            }
        }
    }

    public class Selectable : UIBehaviour
    {
        [SerializeField]
        private bool m_Interactable = true;

        [SerializeField]
        private ColorBlock m_Colors = ColorBlock.defaultColorBlock;

        private Graphic m_TargetGraphic;

        public bool interactable
        {
            get { return m_Interactable; }
            set { m_Interactable = value; }
        }

        public ColorBlock colors
        {
            get { return m_Colors; }
            set { m_Colors = value; }
        }

        // The graphic that shows the control's state; the Graphic on the same object unless set.
        public Graphic targetGraphic
        {
            get { return m_TargetGraphic != null ? m_TargetGraphic : GetComponent<Graphic>(); }
            set { m_TargetGraphic = value; }
        }

        public Image image
        {
            get { return targetGraphic as Image; }
            set { m_TargetGraphic = value; }
        }

        // False when the control or a CanvasGroup above it is not interactable.
        public virtual bool IsInteractable()
        {
            if (!m_Interactable)
            {
                return false;
            }
            for (Transform t = transform; t != null; t = t.parent)
            {
                CanvasGroup group = t.GetComponent<CanvasGroup>();
                if (group != null && group.enabled && !group.interactable)
                {
                    return false;
                }
            }
            return true;
        }
    }
}
