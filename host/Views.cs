using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace Host
{
    /// <summary>
    /// Builds the child objects that the scripts find by path, from data files: Views/&lt;Name&gt;.txt holds one line per
    /// child, "relative/path Component Component ..." (a path with spaces in quotes); the path "." is the object itself. Words after the components:
    /// "-Type" adds a component disabled; "inactive" makes the object start inactive, "tag=NAME" tags it, "name=value" sets a field of its components (JSON for the field's type, a path for an object), "click=Type.Method(arg,...)" adds the call that the
    /// editor would have put on its Button's onClick (on Type.Instance, else the Type above the button or in the scene), "shows=path" the
    /// object of the view that its Toggle shows while on.
    /// A line "# ..." is a comment.
    /// </summary>
    public static class Views
    {
        static readonly string folder = Path.Combine(AppContext.BaseDirectory, "Views");
        static readonly string[] namespaces = { "", "UnityEngine.", "UnityEngine.UI.", "UnityEngine.EventSystems.", "TMPro." };
        static readonly Assembly[] assemblies = { typeof(SceneController).Assembly, typeof(GameObject).Assembly };
        static readonly Dictionary<string, Type> types = new Dictionary<string, Type>();

        public static bool Has(string name)
        {
            return File.Exists(Path.Combine(folder, name + ".txt"));
        }

        /// <summary>Builds the view of that name under an object; each game component that it adds gets its own view too.</summary>
        public static void Build(GameObject root, string name)
        {
            foreach (string raw in File.ReadAllLines(Path.Combine(folder, name + ".txt")))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }
                // A path with spaces is written in quotes.
                int end = line.StartsWith("\"") ? line.IndexOf('"', 1) : -1;
                string[] words = end > 0
                    ? new[] { line.Substring(1, end - 1) }.Concat(line.Substring(end + 1).Split(' ', StringSplitOptions.RemoveEmptyEntries)).ToArray()
                    : line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                GameObject go = Child(root, words[0]);
                foreach (string word in words.Skip(1))
                {
                    if (word == "inactive")
                    {
                        go.SetActive(false);
                    }
                    else if (word.StartsWith("click="))
                    {
                        Click(go, word.Substring(6));
                    }
                    else if (word.StartsWith("shows="))
                    {
                        // The editor's GameObject.SetActive on the toggle's onValueChanged: that object of the view shows while the toggle is on.
                        go.GetComponent<Toggle>().onValueChanged.AddListener(Child(root, word.Substring(6)).SetActive);
                    }
                    else if (word.StartsWith("tag="))
                    {
                        go.tag = word.Substring(4);
                    }
                    else if (word.Contains('='))
                    {
                        Set(root, go, word.Substring(0, word.IndexOf('=')), word.Substring(word.IndexOf('=') + 1));
                    }
                    else
                    {
                        AddWord(go, word);
                    }
                }
            }
        }

        /// <summary>
        /// A value the editor set on a component of the object: the first component with a field or property of that name.
        /// An object is named by its path in the view, an asset by its resources path.
        /// </summary>
        static void Set(GameObject root, GameObject go, string name, string value)
        {
            foreach (Component c in go.GetComponents<Component>())
            {
                FieldInfo f = c.GetType().GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                PropertyInfo p = f == null ? c.GetType().GetProperty(name) : null;
                Type type = f?.FieldType ?? p?.PropertyType;
                if (type != null)
                {
                    object parsed = type == typeof(GameObject) ? Child(root, value)
                        : typeof(Component).IsAssignableFrom(type) ? Add(Child(root, value), type)
                        : typeof(UnityEngine.Object).IsAssignableFrom(type) ? Resources.Load(value, type)
                        : type.IsEnum ? Enum.Parse(type, value) : Newtonsoft.Json.JsonConvert.DeserializeObject(type == typeof(string) ? Newtonsoft.Json.JsonConvert.ToString(value) : value, type);
                    if (f != null)
                    {
                        f.SetValue(c, parsed);
                    }
                    else
                    {
                        p.SetValue(c, parsed);
                    }
                    return;
                }
            }
            throw new ArgumentException("No component of " + go.name + " has " + name);
        }

        /// <summary>A component word: "Type", or "-Type" for a component that the scene or prefab holds disabled.</summary>
        public static Component AddWord(GameObject go, string word)
        {
            Component c = Add(go, Type(word.TrimStart('-')));
            if (word.StartsWith("-") && c is Behaviour b)
            {
                b.enabled = false;
            }
            return c;
        }

        /// <summary>Adds a component unless the object has one of that type; a game component brings its views (its class's and its base classes').</summary>
        public static Component Add(GameObject go, Type type)
        {
            Component c = go.GetComponent(type);
            if (c != null)
            {
                return c;
            }
            c = go.AddComponent(type);
            for (Type t = type; t != null && t.Assembly == assemblies[0]; t = t.BaseType)
            {
                if (Has(t.Name))
                {
                    Build(go, t.Name);
                }
            }
            return c;
        }

        /// <summary>
        /// The editor's call on a button's onClick: "Type.Method(arg,...)", arguments by the method's parameter types. It is
        /// kept on the object (EditorClick), so that a clone of a prefab calls it too, on its own target.
        /// </summary>
        static void Click(GameObject go, string call)
        {
            if (go.GetComponent<Toggle>() == null && go.GetComponent<Button>() == null)
            {
                go.AddComponent<Button>();
            }
            go.AddComponent<EditorClick>().Set(call);
        }

        /// <summary>
        /// An editor-set call of the object's Button (onClick) or Toggle (onValueChanged, the method getting the new value
        /// where it takes a bool), copied with the object as the engine copies it.
        /// </summary>
        public class EditorClick : MonoBehaviour
        {
            public string call;

            // Not copied: a clone listens anew.
            bool listening;

            void Awake()
            {
                if (!string.IsNullOrEmpty(call))
                {
                    Listen();
                }
            }

            public void Set(string editorCall)
            {
                call = editorCall;
                Listen();
            }

            void Listen()
            {
                if (listening)
                {
                    return;
                }
                listening = true;
                int open = call.IndexOf('(');
                string target = open < 0 ? call : call.Substring(0, open);
                string[] args = open < 0 ? new string[0] : call.Substring(open + 1).TrimEnd(')').Split(',', StringSplitOptions.RemoveEmptyEntries);
                Type type = Type(target.Substring(0, target.LastIndexOf('.')));
                string name = target.Substring(target.LastIndexOf('.') + 1);
                Toggle toggle = GetComponent<Toggle>();
                MethodInfo method = type.GetMethods().First(m => m.Name == name && m.GetParameters().Length >= args.Length
                    && m.GetParameters().Skip(args.Length).All(p => p.IsOptional)
                    || m.Name == name && toggle != null && args.Length == 0 && m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType == typeof(bool));
                GameObject go = gameObject;
                if (toggle != null && args.Length == 0 && method.GetParameters().Length == 1 && method.GetParameters()[0].ParameterType == typeof(bool))
                {
                    // A toggle's onValueChanged with the editor's dynamic bool. A toggle under a ToggleGroup belongs to it.
                    toggle.group = toggle.transform.parent?.GetComponent<ToggleGroup>();
                    toggle.onValueChanged.AddListener(on => Call(method, type, go, () => new object[] { on }));
                    return;
                }
                Func<object[]> values = () => method.GetParameters().Select((p, i) => i >= args.Length ? p.DefaultValue
                    : args[i] == "null" ? null
                    : p.ParameterType == typeof(GameObject) ? Named(go, args[i])
                    : p.ParameterType.IsEnum ? Enum.Parse(p.ParameterType, args[i])
                    : Convert.ChangeType(args[i], p.ParameterType, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
                if (toggle != null)
                {
                    toggle.onValueChanged.AddListener(on => Call(method, type, go, values));
                }
                else
                {
                    GetComponent<Button>().onClick.AddListener(() => Call(method, type, go, values));
                }
            }
        }

        static void Call(MethodInfo method, Type type, GameObject go, Func<object[]> values)
        {
            try
            {
                method.Invoke(method.IsStatic ? null : Target(type, go), values());
            }
            catch (TargetException e)
            {
                Debug.LogException(e);
            }
            catch (TargetInvocationException e)
            {
                // As the engine does with a listener that throws: logged, and the click goes on.
                Debug.LogException(e.InnerException);
            }
        }

        /// <summary>An object of the clicked object's scene root, by its path from that root ("Root/a/b"), active or not.</summary>
        static GameObject Named(GameObject go, string path)
        {
            Transform root = go.transform.root;
            return path == root.name ? root.gameObject : path.StartsWith(root.name + "/") ? root.Find(path.Substring(root.name.Length + 1))?.gameObject : null;
        }

        static object Target(Type type, GameObject go)
        {
            object instance = type.GetProperty("Instance", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)?.GetValue(null)
                ?? type.GetField("Instance", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)?.GetValue(null);
            if (instance is UnityEngine.Object o && o != null)
            {
                return instance;
            }
            for (Transform t = go.transform; t != null; t = t.parent)
            {
                Component c = t.GetComponent(type);
                if (c != null)
                {
                    return c;
                }
            }
            return UnityEngine.Object.FindObjectsOfType<Transform>().Where(t => t.parent == null)
                .SelectMany(t => t.GetComponentsInChildren<Component>(true)).FirstOrDefault(type.IsInstanceOfType);
        }

        /// <summary>The object at a path under root; the objects on the way are made as needed.</summary>
        public static GameObject Child(GameObject root, string path)
        {
            Transform current = root.transform;
            if (path == ".")
            {
                return root;
            }
            foreach (string part in path.Split('/'))
            {
                Transform next = current.Find(part);
                if (next == null)
                {
                    next = new GameObject(part).transform;
                    next.SetParent(current, false);
                }
                current = next;
            }
            return current.gameObject;
        }

        /// <summary>A component type by its name, in the engine's namespaces or the game.</summary>
        public static Type Type(string name)
        {
            if (!types.TryGetValue(name, out Type type))
            {
                type = namespaces.SelectMany(ns => assemblies.Select(a => a.GetType(ns + name.Replace('.', '+')))).FirstOrDefault(t => t != null);
                if (type == null || !typeof(Component).IsAssignableFrom(type))
                {
                    throw new ArgumentException("no component type " + name);
                }
                types[name] = type;
            }
            return type;
        }
    }
}
