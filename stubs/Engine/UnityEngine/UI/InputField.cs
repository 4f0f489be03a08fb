// Engine stand-in: UnityEngine.UI.InputField.
using System;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class InputField : Selectable
    {
        [Serializable]
        public class OnChangeEvent : UnityEvent<string>
        {
        }

        [Serializable]
        public class SubmitEvent : UnityEvent<string>
        {
        }

        [SerializeField]
        protected string m_Text = "";

        [SerializeField]
        private OnChangeEvent m_OnValueChanged = new OnChangeEvent();

        [SerializeField]
        private SubmitEvent m_OnEndEdit = new SubmitEvent();

        public OnChangeEvent onValueChanged
        {
            get { return m_OnValueChanged; }
            set { m_OnValueChanged = value; }
        }

        // Raised with the text when the user finishes editing.
        public SubmitEvent onEndEdit
        {
            // Nothing here raises it; Unity raises it when editing ends.
            get { return m_OnEndEdit; }
            set { m_OnEndEdit = value; }
        }

        // A new text raises onValueChanged.
        public string text
        {
            get { return m_Text; }
            set
            {
                // No character limit or content validation is applied here, unlike Unity.
                string newText = value ?? "";
                if (m_Text == newText)
                {
                    return;
                }
                m_Text = newText;
                m_OnValueChanged.Invoke(m_Text);
            }
        }
    }
}
