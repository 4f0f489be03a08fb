// Engine stand-in: TextMeshPro's TMP_Text and TextMeshProUGUI.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public abstract class TMP_Text : MaskableGraphic
    {
        [SerializeField]
        protected string m_text = "";

        [SerializeField]
        protected bool m_enableAutoSizing;

        [SerializeField]
        protected Color32 m_faceColor = Color.white;

        public virtual string text
        {
            get { return m_text; }
            // Only stores the string, unlike TextMeshPro, whose setter also marks the text's mesh
            // and layout for rebuilding.
            set { m_text = value; }
        }

        public bool enableAutoSizing
        {
            get { return m_enableAutoSizing; }
            set { m_enableAutoSizing = value; }
        }

        // The fill colour of the glyphs, multiplied with color when drawn.
        public Color32 faceColor
        {
            get { return m_faceColor; }
            set { m_faceColor = value; }
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
