// Engine stand-in: UnityEngine.UI.Graphic and MaskableGraphic, the base of everything the UI shows.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public abstract class Graphic : UIBehaviour
    {
        static Material defaultGraphicMaterial;

        [SerializeField]
        private Material m_Material;

        [SerializeField]
        private Color m_Color = Color.white;

        [SerializeField]
        private bool m_RaycastTarget = true;

        // The material every Graphic without its own uses.
        public static Material defaultMaterial
        {
            get
            {
                // Here the default is a newly made Material; in Unity it is the canvas's built-in
                // default material.
                if (defaultGraphicMaterial == null)
                {
                    defaultGraphicMaterial = new Material();
                    defaultGraphicMaterial.name = "Default UI Material";
                }
                return defaultGraphicMaterial;
            }
        }

        public virtual Color color
        {
            get { return m_Color; }
            // Only stores the color; Unity's setter also marks the vertices dirty.
            set { m_Color = value; }
        }

        // Setting null goes back to the default material.
        public virtual Material material
        {
            get { return m_Material != null ? m_Material : defaultMaterial; }
            set { m_Material = value; }
        }

        public virtual bool raycastTarget
        {
            get { return m_RaycastTarget; }
            set { m_RaycastTarget = value; }
        }

        public RectTransform rectTransform
        {
            get { return transform as RectTransform; }
        }
    }

    public abstract class MaskableGraphic : Graphic
    {
        [SerializeField]
        private bool m_Maskable = true;

        public bool maskable
        {
            get { return m_Maskable; }
            set { m_Maskable = value; }
        }
    }
}
