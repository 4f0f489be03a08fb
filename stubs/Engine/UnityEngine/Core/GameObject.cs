// Engine stand-in: UnityEngine.GameObject, a named node of the scene holding components.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        static readonly List<GameObject> all = new List<GameObject>();

        internal readonly List<Component> components = new List<Component>();
        internal bool keptOnLoad;
        bool active = true;

        /// <summary>
        /// Any string is accepted here; Unity throws a UnityException when a tag that is not
        /// defined in the project is assigned.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        /// <summary>
        /// Any int is stored here, whereas Unity accepts only layers 0 to 31 and logs an error for
        /// other values.
        /// </summary>
        public int layer { get; set; }

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            all.Add(this);
            // Every object made here gets a RectTransform as its first component, where Unity
            // gives a new GameObject a plain Transform. This first slot is what the transform
            // property reads.
            AddComponentOfType(typeof(RectTransform));
            foreach (Type type in components)
            {
                AddComponent(type);
            }
        }

        public Transform transform
        {
            get { return (Transform)components[0]; }
        }

        public GameObject gameObject
        {
            get { return this; }
        }

        public bool activeSelf
        {
            get { return active; }
        }

        public bool activeInHierarchy
        {
            get
            {
                if (destroyed)
                {
                    return false;
                }
                Transform parent = transform.parent;
                return active && (parent == null ? !PlayerLoop.IsAssetHolder(this) : parent.gameObject.activeInHierarchy);
            }
        }

        /// <summary>The roots of the scene (the prefabs' holder aside).</summary>
        internal static List<GameObject> SceneRoots()
        {
            return all.Where(go => !go.destroyed && go.transform.parent == null && !PlayerLoop.IsAssetHolder(go)).ToList();
        }

        /// <summary>The objects active in the scene, each root with its children.</summary>
        internal static List<GameObject> ActiveObjects()
        {
            List<GameObject> active = new List<GameObject>();
            foreach (GameObject root in SceneRoots())
            {
                root.CollectActive(active);
            }
            return active;
        }

        void CollectActive(List<GameObject> active)
        {
            if (this.active && !destroyed)
            {
                active.Add(this);
                foreach (Transform child in transform.children.ToArray())
                {
                    child.gameObject.CollectActive(active);
                }
            }
        }

        internal static IEnumerable<GameObject> SceneObjects()
        {
            return all.Where(go => !go.destroyed).ToList();
        }

        public static GameObject Find(string name)
        {
            foreach (GameObject go in SceneObjects())
            {
                if (go.activeInHierarchy && go.transform.parent == null)
                {
                    if (go.name == name)
                    {
                        return go;
                    }
                    // A path starts at a root object.
                    Transform found = name.StartsWith(go.name + "/") ? go.transform.Find(name.Substring(go.name.Length + 1)) : null;
                    if (found != null && found.gameObject.activeInHierarchy)
                    {
                        return found.gameObject;
                    }
                }
            }
            if (name.Contains("/"))
            {
                return null;
            }
            return SceneObjects().FirstOrDefault(go => go.activeInHierarchy && go.name == name);
        }

        /// <summary>
        /// A tag that is not defined simply finds no object and gives null in this stub, unlike
        /// Unity, which throws a UnityException naming the undefined tag.
        /// </summary>
        public static GameObject FindWithTag(string tag)
        {
            return SceneObjects().FirstOrDefault(go => go.activeInHierarchy && go.tag == tag);
        }

        public static GameObject FindGameObjectWithTag(string tag)
        {
            return FindWithTag(tag);
        }

        /// <summary>
        /// As with FindWithTag, an undefined tag gives an empty array here, where Unity throws a
        /// UnityException.
        /// </summary>
        public static GameObject[] FindGameObjectsWithTag(string tag)
        {
            return SceneObjects().Where(go => go.activeInHierarchy && go.tag == tag).ToArray();
        }

        public bool CompareTag(string tag)
        {
            return this.tag == tag;
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type componentType)
        {
            Component c = AddComponentOfType(componentType);
            foreach (RequireComponent require in componentType.GetCustomAttributes(typeof(RequireComponent), true))
            {
                foreach (Type needed in new[] { require.m_Type0, require.m_Type1, require.m_Type2 })
                {
                    if (needed != null && GetComponent(needed) == null)
                    {
                        AddComponentOfType(needed);
                    }
                }
            }
            PlayerLoop.Added(c);
            return c;
        }

        Component AddComponentOfType(Type componentType)
        {
            if (componentType.IsAbstract)
            {
                componentType = Serializer.ConcreteType(componentType);
            }
            Component c = (Component)Activator.CreateInstance(componentType, true);
            c.gameObject = this;
            if (c is Transform)
            {
                components.Insert(0, c);
            }
            else
            {
                components.Add(c);
            }
            return c;
        }

        public T GetComponent<T>()
        {
            return (T)(object)GetComponent(typeof(T));
        }

        public Component GetComponent(Type type)
        {
            if (destroyed)
            {
                return null;
            }
            return components.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c));
        }

        public T[] GetComponents<T>()
        {
            return components.Where(c => !c.destroyed).OfType<T>().ToArray();
        }

        public T GetComponentInChildren<T>()
        {
            return GetComponentInChildren<T>(false);
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            return GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        }

        public T[] GetComponentsInChildren<T>()
        {
            return GetComponentsInChildren<T>(false);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy)
            {
                return;
            }
            found.AddRange(go.GetComponents<T>());
            foreach (Transform child in go.transform.children.ToList())
            {
                Collect(child.gameObject, includeInactive, found);
            }
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null && t.gameObject.activeInHierarchy)
                {
                    return c;
                }
            }
            return default(T);
        }

        public void SetActive(bool value)
        {
            if (value == active || destroyed)
            {
                return;
            }
            if (!value)
            {
                List<GameObject> tree = ActiveTree();
                active = false;
                foreach (GameObject go in tree)
                {
                    go.Deactivated();
                }
            }
            else
            {
                active = true;
                AwakeTree();
            }
        }

        /// <summary>The objects of this tree that are active in the hierarchy, parents first.</summary>
        List<GameObject> ActiveTree()
        {
            List<GameObject> tree = new List<GameObject>();
            if (activeInHierarchy)
            {
                tree.Add(this);
                for (int i = 0; i < tree.Count; i++)
                {
                    tree.AddRange(tree[i].transform.children.Select(t => t.gameObject).Where(g => g.active));
                }
            }
            return tree;
        }

        void Deactivated()
        {
            foreach (MonoBehaviour b in components.OfType<MonoBehaviour>().ToList())
            {
                b.StopAllCoroutines();
                if (b.enabled && b.awoken && !b.destroyed)
                {
                    PlayerLoop.Send(b, "OnDisable");
                }
            }
        }

        /// <summary>Sends Awake and OnEnable to the components of this tree that have become active.</summary>
        internal void AwakeTree()
        {
            if (PlayerLoop.loading)
            {
                return;
            }
            foreach (GameObject go in ActiveTree())
            {
                foreach (Behaviour b in go.components.OfType<Behaviour>().ToList())
                {
                    if (go.activeInHierarchy)
                    {
                        b.Activated();
                    }
                }
            }
        }

        internal GameObject CloneTree(Dictionary<Object, Object> map)
        {
            GameObject copy = new GameObject(name);
            map[this] = copy;
            copy.tag = tag;
            copy.layer = layer;
            copy.active = active;
            map[transform] = copy.transform;
            copy.transform.CopyFrom(transform);
            foreach (Component c in components.Skip(1).Where(c => !c.destroyed))
            {
                map[c] = copy.AddComponentOfType(c.GetType());
            }
            foreach (Transform child in transform.children)
            {
                GameObject childCopy = child.gameObject.CloneTree(map);
                childCopy.transform.SetParent(copy.transform, false);
            }
            return copy;
        }

        internal override void DestroyNow()
        {
            if (destroyed)
            {
                return;
            }
            foreach (GameObject go in ActiveTree())
            {
                go.Deactivated();
            }
            DestroyDeactivated();
        }

        /// <summary>Destroys this object and its children, whose OnDisable has been sent once already.</summary>
        void DestroyDeactivated()
        {
            foreach (Transform child in transform.children.ToList())
            {
                child.gameObject.DestroyDeactivated();
            }
            foreach (Component c in components.ToList())
            {
                if (c is MonoBehaviour b && b.awoken)
                {
                    PlayerLoop.Send(b, "OnDestroy");
                }
                c.destroyed = true;
            }
            transform.SetParent(null, false);
            destroyed = true;
            all.Remove(this);
        }

        internal static void DestroyScene(bool kept = false)
        {
            foreach (GameObject go in all.Where(g => g.transform.parent == null && (kept || !g.keptOnLoad) && !PlayerLoop.IsAssetHolder(g)).ToList())
            {
                go.DestroyNow();
            }
        }
    }
}
