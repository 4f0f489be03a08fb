// Engine stand-in: UnityEngine.Transform and RectTransform, the scene's hierarchy with positions local and world.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parentTransform;
        internal Vector3 local = Vector3.zero;
        Quaternion localRot = Quaternion.identity;
        Vector3 scale = Vector3.one;

        public Transform parent
        {
            get { return parentTransform; }
            set { SetParent(value, true); }
        }

        public Transform root
        {
            get { return parentTransform == null ? this : parentTransform.root; }
        }

        public int childCount
        {
            get { return children.Count; }
        }

        public virtual Vector3 localPosition
        {
            get { return local; }
            set { local = value; }
        }

        public Quaternion localRotation
        {
            get { return localRot; }
            set { localRot = value; }
        }

        public Vector3 localScale
        {
            get { return scale; }
            set { scale = value; }
        }

        public Vector3 lossyScale
        {
            get { return parentTransform == null ? scale : Vector3.Scale(parentTransform.lossyScale, scale); }
        }

        public Vector3 position
        {
            get { return parentTransform == null ? localPosition : parentTransform.TransformPoint(localPosition); }
            set { localPosition = parentTransform == null ? value : parentTransform.InverseTransformPoint(value); }
        }

        public Quaternion rotation
        {
            get { return parentTransform == null ? localRot : parentTransform.rotation * localRot; }
            set { localRot = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value; }
        }

        public Vector3 eulerAngles
        {
            get { return rotation.eulerAngles; }
            set { rotation = Quaternion.Euler(value); }
        }

        public Vector3 localEulerAngles
        {
            get { return localRot.eulerAngles; }
            set { localRot = Quaternion.Euler(value); }
        }

        public Vector3 forward
        {
            get { return rotation * Vector3.forward; }
        }

        public Vector3 up
        {
            get { return rotation * Vector3.up; }
        }

        public Vector3 right
        {
            get { return rotation * Vector3.right; }
        }

        /// <summary>
        /// The point is scaled by lossyScale and then rotated, so a non-uniform scale under a
        /// rotated parent gives no shear here, unlike Unity, which multiplies by the full
        /// local-to-world matrix.
        /// </summary>
        public Vector3 TransformPoint(Vector3 point)
        {
            return position + rotation * Vector3.Scale(lossyScale, point);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 s = lossyScale;
            Vector3 p = Quaternion.Inverse(rotation) * (point - position);
            return new Vector3(s.x == 0 ? 0 : p.x / s.x, s.y == 0 ? 0 : p.y / s.y, s.z == 0 ? 0 : p.z / s.z);
        }

        public void SetParent(Transform parent)
        {
            SetParent(parent, true);
        }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            // By reference: a destroyed transform, which leaves its parent, compares equal to null.
            if (ReferenceEquals(parent, this))
            {
                return;
            }
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            bool wasActive = gameObject.activeInHierarchy;
            if (parentTransform != null)
            {
                parentTransform.children.Remove(this);
            }
            parentTransform = parent;
            if (parent != null)
            {
                parent.children.Add(this);
            }
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
            }
            if (!wasActive && gameObject.activeInHierarchy)
            {
                gameObject.AwakeTree();
            }
            else if (wasActive && !gameObject.activeInHierarchy)
            {
                gameObject.SetActive(false);
                gameObject.SetActive(true);
            }
        }

        public Transform GetChild(int index)
        {
            return children[index];
        }

        public int GetSiblingIndex()
        {
            // A root gives 0 here, unlike Unity, which gives its index among the scene's root
            // objects.
            return parentTransform == null ? 0 : parentTransform.children.IndexOf(this);
        }

        public void SetSiblingIndex(int index)
        {
            // A root keeps its place here, unlike Unity, which reorders the scene's root objects.
            if (parentTransform != null)
            {
                List<Transform> siblings = parentTransform.children;
                siblings.Remove(this);
                siblings.Insert(Mathf.Clamp(index, 0, siblings.Count), this);
            }
        }

        public void SetAsFirstSibling()
        {
            SetSiblingIndex(0);
        }

        public void SetAsLastSibling()
        {
            SetSiblingIndex(int.MaxValue);
        }

        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t != null; t = t.parentTransform)
            {
                if (t == parent)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Finds a child by name, or a descendant by a path of names such as "a/b".</summary>
        public Transform Find(string n)
        {
            Transform current = this;
            foreach (string part in n.Split('/'))
            {
                current = current.children.Find(c => c.name == part);
                if (current == null)
                {
                    return null;
                }
            }
            return current;
        }

        public Transform FindChild(string n)
        {
            return Find(n);
        }

        public void LookAt(Vector3 worldPosition)
        {
            Vector3 direction = worldPosition - position;
            if (direction != Vector3.zero)
            {
                rotation = Quaternion.LookRotation(direction);
            }
        }

        public void Rotate(Vector3 eulers)
        {
            localRot = localRot * Quaternion.Euler(eulers);
        }

        public void Rotate(float x, float y, float z)
        {
            Rotate(new Vector3(x, y, z));
        }

        public void Translate(Vector3 translation)
        {
            position += rotation * translation;
        }

        public void DetachChildren()
        {
            foreach (Transform child in children.ToArray())
            {
                child.SetParent(null);
            }
        }

        public IEnumerator GetEnumerator()
        {
            return children.ToArray().GetEnumerator();
        }

        internal virtual void CopyFrom(Transform other)
        {
            local = other.local;
            localRot = other.localRot;
            scale = other.scale;
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        // The anchors' point in the parent's rect (by the pivot) plus anchoredPosition.
        public override Vector3 localPosition
        {
            get { return local + AnchorPoint(); }
            set { local = value - AnchorPoint(); }
        }

        public Vector2 anchoredPosition
        {
            get { return local; }
            set { local = new Vector3(value.x, value.y, local.z); }
        }

        public Vector3 anchoredPosition3D
        {
            get { return local; }
            set { local = value; }
        }

        Vector3 AnchorPoint()
        {
            if (!(parent is RectTransform p))
            {
                return Vector3.zero;
            }
            Rect r = p.rect;
            return new Vector3(r.x + (anchorMin.x + (anchorMax.x - anchorMin.x) * pivot.x) * r.width, r.y + (anchorMin.y + (anchorMax.y - anchorMin.y) * pivot.y) * r.height, 0f);
        }

        public Rect rect
        {
            // The size is sizeDelta alone here, unlike Unity, where stretched anchors add
            // (anchorMax - anchorMin) times the parent's size to it.
            get { return new Rect(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y); }
        }

        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            Rect r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.x, r.y, 0));
            fourCornersArray[1] = TransformPoint(new Vector3(r.x, r.y + r.height, 0));
            fourCornersArray[2] = TransformPoint(new Vector3(r.x + r.width, r.y + r.height, 0));
            fourCornersArray[3] = TransformPoint(new Vector3(r.x + r.width, r.y, 0));
        }

        internal override void CopyFrom(Transform other)
        {
            base.CopyFrom(other);
            if (other is RectTransform rt)
            {
                anchorMin = rt.anchorMin;
                anchorMax = rt.anchorMax;
                pivot = rt.pivot;
                sizeDelta = rt.sizeDelta;
            }
        }
    }
}
