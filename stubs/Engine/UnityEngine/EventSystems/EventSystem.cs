// Engine stand-in: UnityEngine.EventSystems.EventSystem (the current event system and its UI raycast).
using System.Collections.Generic;
using System.Linq;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; set; }

        protected override void OnEnable()
        {
            if (current == null)
            {
                current = this;
            }
        }

        protected override void OnDisable()
        {
            if (current == this)
            {
                current = null;
            }
        }

        // Nothing is drawn, so a hit is an active raycast target Graphic whose rect holds the
        // pointer (a screen space canvas: world corners are screen pixels; a world space canvas:
        // corners seen by its camera). What is drawn last is on top and comes first.
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            List<GameObject> roots = GameObject.SceneObjects().Where(go => go.transform.parent == null).ToList();
            Vector3[] corners = new Vector3[4];
            List<(List<int>, GameObject)> hits = new List<(List<int>, GameObject)>();
            foreach (Graphic graphic in FindObjectsOfType<Graphic>())
            {
                if (!graphic.raycastTarget)
                {
                    continue;
                }
                graphic.rectTransform.GetWorldCorners(corners);
                Canvas canvas = graphic.GetComponentInParent<Canvas>();
                Camera camera = canvas == null || canvas.renderMode != RenderMode.WorldSpace ? null : canvas.worldCamera ?? Camera.main;
                if (camera != null)
                {
                    for (int i = 0; i < 4; i++)
                    {
                        corners[i] = camera.WorldToScreenPoint(corners[i]);
                    }
                    if (corners.Any(c => c.z <= 0))
                    {
                        continue;
                    }
                }
                Vector2 p = eventData.position;
                if (p.x >= corners.Min(c => c.x) && p.x <= corners.Max(c => c.x) && p.y >= corners.Min(c => c.y) && p.y <= corners.Max(c => c.y))
                {
                    hits.Add((DrawOrder(graphic.transform, roots), graphic.gameObject));
                }
            }
            hits.Sort((a, b) => Compare(b.Item1, a.Item1));
            foreach ((List<int> order, GameObject go) in hits)
            {
                raycastResults.Add(new RaycastResult { gameObject = go });
            }
        }

        // Parents are drawn before their children, siblings in order, roots in the order they were made.
        static List<int> DrawOrder(Transform t, List<GameObject> roots)
        {
            List<int> order = new List<int>();
            for (; t.parent != null; t = t.parent)
            {
                order.Insert(0, t.GetSiblingIndex());
            }
            order.Insert(0, roots.IndexOf(t.gameObject));
            return order;
        }

        static int Compare(List<int> a, List<int> b)
        {
            for (int i = 0; i < a.Count && i < b.Count; i++)
            {
                if (a[i] != b[i])
                {
                    return a[i].CompareTo(b[i]);
                }
            }
            return a.Count.CompareTo(b.Count);
        }
    }
}
