// Engine stand-in: UnityEngine.Component and Behaviour, the parts a GameObject holds.
using System;

namespace UnityEngine
{
    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform
        {
            get { return gameObject.transform; }
        }

        public override string name
        {
            get { return gameObject != null ? gameObject.name : base.name; }
            set { gameObject.name = value; }
        }

        public string tag
        {
            get { return gameObject.tag; }
            set { gameObject.tag = value; }
        }

        public bool CompareTag(string tag)
        {
            // Plain string comparison in this stub: a tag that is not defined simply gives false,
            // whereas Unity reports an error that the tag is not defined.
            return gameObject.tag == tag;
        }

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }

        public Component GetComponent(Type type)
        {
            return gameObject.GetComponent(type);
        }

        public T[] GetComponents<T>()
        {
            return gameObject.GetComponents<T>();
        }

        public T GetComponentInChildren<T>()
        {
            return gameObject.GetComponentInChildren<T>();
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            return gameObject.GetComponentInChildren<T>(includeInactive);
        }

        public T[] GetComponentsInChildren<T>()
        {
            return gameObject.GetComponentsInChildren<T>();
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return gameObject.GetComponentsInChildren<T>(includeInactive);
        }

        public T GetComponentInParent<T>()
        {
            return gameObject.GetComponentInParent<T>();
        }

        internal override void DestroyNow()
        {
            if (destroyed)
            {
                return;
            }
            if (this is Transform)
            {
                Debug.LogError("Destroying the transform component is not permitted.");
                return;
            }
            if (this is MonoBehaviour b)
            {
                b.StopAllCoroutines();
                if (b.awoken)
                {
                    if (b.enabled && gameObject.activeInHierarchy)
                    {
                        PlayerLoop.Send(b, "OnDisable");
                    }
                    PlayerLoop.Send(b, "OnDestroy");
                }
            }
            destroyed = true;
            gameObject.components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        bool isEnabled = true;
        internal bool awoken;

        public bool enabled
        {
            get { return isEnabled; }
            set
            {
                if (value == isEnabled)
                {
                    return;
                }
                isEnabled = value;
                if (awoken && gameObject.activeInHierarchy && !destroyed)
                {
                    PlayerLoop.Send(this, value ? "OnEnable" : "OnDisable");
                }
            }
        }

        public bool isActiveAndEnabled
        {
            get { return isEnabled && gameObject.activeInHierarchy; }
        }

        /// <summary>The object has become active in the hierarchy: Awake once, then OnEnable.</summary>
        internal void Activated()
        {
            if (destroyed)
            {
                return;
            }
            if (!awoken)
            {
                awoken = true;
                PlayerLoop.Send(this, "Awake");
            }
            if (isEnabled && !destroyed && gameObject.activeInHierarchy)
            {
                PlayerLoop.Send(this, "OnEnable");
            }
        }
    }
}
