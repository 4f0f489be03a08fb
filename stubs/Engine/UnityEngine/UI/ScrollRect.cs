// Engine stand-in: UnityEngine.UI.ScrollRect (scroll positions are kept, nothing moves on screen).
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class ScrollRect : UIBehaviour, IInitializePotentialDragHandler, IBeginDragHandler, IDragHandler, IEndDragHandler, IScrollHandler
    {
        [SerializeField]
        private RectTransform m_Content;

        [SerializeField]
        private float m_HorizontalNormalizedPosition;

        [SerializeField]
        private float m_VerticalNormalizedPosition = 1f;

        // Unset, it is the view's "Content" child, as the editor sets it.
        public RectTransform content
        {
            get { return m_Content != null ? m_Content : m_Content = transform.Find("Content") as RectTransform; }
            set { m_Content = value; }
        }

        // 0 is the left end, 1 the right end.
        public float horizontalNormalizedPosition
        {
            get { return m_HorizontalNormalizedPosition; }
            set { m_HorizontalNormalizedPosition = value; }
        }

        // 0 is the bottom, 1 the top.
        public float verticalNormalizedPosition
        {
            get { return m_VerticalNormalizedPosition; }
            set { m_VerticalNormalizedPosition = value; }
        }

        public virtual void OnInitializePotentialDrag(PointerEventData eventData)
        {
        }

        public virtual void OnBeginDrag(PointerEventData eventData)
        {
        }

        public virtual void OnDrag(PointerEventData eventData)
        {
        }

        public virtual void OnEndDrag(PointerEventData eventData)
        {
        }

        public virtual void OnScroll(PointerEventData eventData)
        {
        }
    }
}
