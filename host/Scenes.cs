using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Host
{
    /// <summary>
    /// The scenes and prefabs the engine would load from the game's assets, built with AddComponent and wired: the objects
    /// and the children that the scripts find by path come from the views (Views/*.txt), the prefabs that scripts load
    /// from the game's resources from Prefabs.txt.
    /// </summary>
    public static class Scenes
    {
        static readonly Assembly game = typeof(SceneController).Assembly;

        /// <summary>Prefab path of a game component type whose field names a prefab of it.</summary>
        const string TypePrefabs = "Host/Prefabs/";

        /// <summary>Resources path of the asset that a field names.</summary>
        const string Assets = "Host/Assets/";

        /// <summary>Types whose objects the game makes itself: a field of such a type is wired only to an object of the scene.</summary>
        static readonly HashSet<Type> madeByTheGame = new HashSet<Type>
        {
            typeof(Ship), typeof(Room), typeof(CrewHero), typeof(CrewMember), typeof(CrewPatroller), typeof(BuildRoom),
            typeof(FightRoom), typeof(LevelEditorShip), typeof(StarmapLocation), typeof(ExpeditionLocation), typeof(ExpeditionTreasure),
            typeof(RevivePanel), typeof(EndgamePanel)
        };

        static readonly HashSet<string> building = new HashSet<string>();

        /// <summary>Fields ("Class.field") that name a prefab although their name does not say so (Prefabs.txt).</summary>
        static readonly HashSet<string> prefabFields = new HashSet<string>();

        public static void Register()
        {
            SceneManager.AddScene(Player.BootScene, Boot);
            SceneManager.AddScene("Common", () => Common("Common"));
            SceneManager.AddScene(Player.LevelEditorScene, () => Common(Player.LevelEditorScene));
            RegisterPrefabs();
        }

        /// <summary>The boot scene: it holds AutoLoad, which loads "Common".</summary>
        static void Boot()
        {
            new GameObject("AutoLoad").AddComponent<AutoLoad>();
        }

        /// <summary>A scene that holds the managers and the user interface (view "Common", or "LevelEditor" for the level editor's).</summary>
        static void Common(string view)
        {
            GameObject scene = new GameObject("~" + view);
            Views.Build(scene, view);
            List<GameObject> roots = scene.transform.Cast<Transform>().Select(t => t.gameObject).ToList();
            foreach (GameObject root in roots)
            {
                root.transform.SetParent(null, false);
            }
            UnityEngine.Object.DestroyImmediate(scene);
            foreach (GameObject root in roots)
            {
                Wire(root, roots);
            }
        }

        /// <summary>
        /// The prefabs that scripts load by path: Prefabs.txt, one a line, "path word ...", a word being a component type
        /// (which brings its view) or "@View" (a view by name); and the hull of each ship type. A line "Class.field" marks a
        /// field that names a prefab.
        /// </summary>
        static void RegisterPrefabs()
        {
            foreach (string raw in File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "Prefabs.txt")))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }
                string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (!words[0].Contains('/'))
                {
                    prefabFields.Add(words[0]);
                    continue;
                }
                Resources.AddPrefab(words[0], () => Prefab(Path.GetFileName(words[0]), words.Skip(1)));
            }
            foreach (ShipType type in Enum.GetValues(typeof(ShipType)))
            {
                string name = "Prefab" + ExtensionMethods.Utils.EnumNameToCamelCase(type.ToString());
                Resources.AddPrefab("Ships/Prefabs/" + name, () => Prefab(name, new[] { "@ShipModel" }));
            }
        }

        static GameObject Prefab(string name, IEnumerable<string> words)
        {
            GameObject go = new GameObject(name);
            foreach (string word in words)
            {
                if (word.StartsWith("@"))
                {
                    Views.Build(go, word.Substring(1));
                }
                else
                {
                    Views.AddWord(go, word);
                }
            }
            Wire(go, null);
            return go;
        }

        /// <summary>
        /// Wires what the editor would have assigned: each empty serialized field that names one of the game's objects
        /// (the scene's object of that type, or a child of that name) or a prefab (a registered prefab object). In a
        /// prefab (scene null) only its own objects and other prefabs are named.
        /// </summary>
        static void Wire(GameObject root, List<GameObject> scene)
        {
            foreach (MonoBehaviour c in root.GetComponentsInChildren<MonoBehaviour>(true).Where(c => c.GetType().Assembly == game))
            {
                foreach (FieldInfo f in Fields(c.GetType()))
                {
                    if (f.GetValue(c) is object value && !(value is UnityEngine.Object o && o == null))
                    {
                        continue;
                    }
                    object wired = Wiring(c, f, scene);
                    if (wired != null)
                    {
                        f.SetValue(c, wired);
                    }
                }
            }
        }

        static object Wiring(MonoBehaviour owner, FieldInfo f, List<GameObject> scene)
        {
            Type type = f.FieldType;
            if (type.IsArray && Listed(type.GetElementType(), owner.GetType().Name + "." + f.Name) is object entry)
            {
                // A list that the editor fills with assets or settings: one entry.
                Array one = Array.CreateInstance(type.GetElementType(), 1);
                one.SetValue(entry, 0);
                return one;
            }
            string field = f.DeclaringType.Name + "." + f.Name;
            bool prefab = f.Name.IndexOf("prefab", StringComparison.OrdinalIgnoreCase) >= 0 || prefabFields.Contains(field);
            if ((type == typeof(GameObject) || typeof(Transform).IsAssignableFrom(type)) && prefab && Named(owner.transform, f.Name) is Transform template)
            {
                // A template that the object holds as its own child (its view names it): its clones go beside it.
                return type == typeof(GameObject) ? template.gameObject : (object)template;
            }
            if ((type == typeof(GameObject) || typeof(Transform).IsAssignableFrom(type)) && prefab)
            {
                string path = TypePrefabs + field;
                Resources.AddPrefab(path, () => Prefab(f.Name, Views.Has(field) ? new[] { "@" + field } : new string[0]));
                GameObject go = Load(path);
                return type == typeof(GameObject) ? go : (object)go?.transform;
            }
            if (typeof(UnityEngine.Object).IsAssignableFrom(type) && !typeof(Component).IsAssignableFrom(type) && type != typeof(GameObject))
            {
                // An asset (clip, sprite, material, ...): the art is not there, a placeholder named after the field.
                return Resources.Load(Assets + owner.GetType().Name + "." + f.Name, type);
            }
            if (!typeof(Component).IsAssignableFrom(type) && type != typeof(GameObject))
            {
                return null;
            }
            if (type.Assembly == game && prefab)
            {
                Resources.AddPrefab(TypePrefabs + type.Name, () => Prefab(type.Name, new[] { type.Name }));
                return Load(TypePrefabs + type.Name)?.GetComponent(type);
            }
            Transform named = Named(owner.transform, f.Name);
            if (named == null && scene != null)
            {
                // A scene's root of that name; below the roots, only for the game's own types (names such as "messageText"
                // stand in many windows).
                named = scene.Select(r => r.name == f.Name ? r.transform : type.Assembly == game ? Named(r.transform, f.Name) : null).FirstOrDefault(t => t != null);
            }
            if (type.Assembly != game)
            {
                // An engine type: the editor's object of that name, if the views made one; else the engine's placeholder.
                if (named == null || typeof(Transform).IsAssignableFrom(type) && !type.IsInstanceOfType(named))
                {
                    return null;
                }
                return type == typeof(GameObject) ? named.gameObject : typeof(Transform).IsAssignableFrom(type) ? named : (object)Views.Add(named.gameObject, type);
            }
            if (scene != null && named == null)
            {
                Component found = scene.SelectMany(r => r.GetComponentsInChildren<Component>(true)).Where(type.IsInstanceOfType).FirstOrDefault(x => x.gameObject != owner.gameObject);
                if (found != null)
                {
                    return found;
                }
            }
            if (named != null)
            {
                return Views.Add(named.gameObject, type);
            }
            if (madeByTheGame.Any(t => t.IsAssignableFrom(type)) || type.IsAbstract)
            {
                return null;
            }
            return Views.Add(Views.Child(owner.gameObject, f.Name), type);
        }

        /// <summary>An entry of an editor-filled list: an asset placeholder, or settings whose assets and lists are filled.</summary>
        static object Listed(Type type, string name)
        {
            if (typeof(UnityEngine.Object).IsAssignableFrom(type) && !typeof(Component).IsAssignableFrom(type) && type != typeof(GameObject))
            {
                return Resources.Load(Assets + name, type);
            }
            if (type.Assembly != game || !type.IsClass || !type.IsSerializable || type.GetConstructor(Type.EmptyTypes) == null)
            {
                return null;
            }
            object settings = Activator.CreateInstance(type);
            foreach (FieldInfo f in type.GetFields().Where(f => f.GetValue(settings) == null))
            {
                Type t = f.FieldType;
                object value = t.IsArray && Listed(t.GetElementType(), name + "." + f.Name) is object entry ? Array.CreateInstance(t.GetElementType(), 1) : Listed(t, name + "." + f.Name);
                if (value is Array one)
                {
                    one.SetValue(Listed(t.GetElementType(), name + "." + f.Name), 0);
                }
                f.SetValue(settings, value);
            }
            return settings;
        }

        /// <summary>A prefab object, built once; null while it is being built (a prefab naming itself).</summary>
        static GameObject Load(string path)
        {
            if (!building.Add(path))
            {
                return null;
            }
            try
            {
                return Resources.Load<GameObject>(path);
            }
            finally
            {
                building.Remove(path);
            }
        }

        /// <summary>The first object of that name under a transform, depth first.</summary>
        static Transform Named(Transform parent, string name)
        {
            foreach (Transform child in parent)
            {
                Transform found = child.name == name ? child : Named(child, name);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        /// <summary>The fields that the engine serializes (public or [SerializeField]) of the game's classes.</summary>
        static IEnumerable<FieldInfo> Fields(Type type)
        {
            for (Type t = type; t != null && t.Assembly == game; t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!f.IsInitOnly && (f.IsPublic || f.IsDefined(typeof(SerializeField), true)) && !f.IsDefined(typeof(NonSerializedAttribute)))
                    {
                        yield return f;
                    }
                }
            }
        }
    }
}
