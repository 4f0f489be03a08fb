using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Server;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Host
{
    /// <summary>The engine player: registers the scenes, runs the player loop, and is the device and the screen.</summary>
    public class Player
    {
        public const string BootScene = "Boot";
        public const string LevelEditorScene = "LevelEditor";

        readonly TextWriter screen;

        public Player(TextWriter screen)
        {
            this.screen = screen;
        }

        /// <summary>The game server stand-in that this start runs.</summary>
        public GameServer Server { get; private set; }

        public bool Quit
        {
            get { return Application.quitting; }
        }

        /// <summary>
        /// Registers the scenes and prefabs, starts the game server stand-in on this machine (port from the setting
        /// GAME_SERVER_PORT, else a free one) and points the client's server setting at it (or at the server address
        /// given), loads the first one and runs the loop until
        /// the game has started.
        /// </summary>
        public void Start(string scene, string serverAddress = null)
        {
            Scenes.Register();
            // The server stand-in on this machine keeps the device's time, which the loop advances.
            GameServer.Clock = TitanTime.TitanUtcNow;
            if (serverAddress == null)
            {
                int.TryParse(Environment.GetEnvironmentVariable("GAME_SERVER_PORT"), out int port);
                Server = GameServer.Start(port);
                serverAddress = Server.Address;
            }
            Properties.instance.serverAddress = serverAddress;
            if (scene == LevelEditorScene)
            {
                // The editor works in its project folder: the ships it writes go to Assets/Resources/EditorShips there.
                Directory.SetCurrentDirectory(AppContext.BaseDirectory);
                Directory.CreateDirectory(Path.Combine("Assets", "Resources", "EditorShips"));
            }
            SceneManager.Start(scene);
            PlayerLoop.Run(1f);
        }

        /// <summary>
        /// Carries out one command of the device. An exception that the game throws in its input
        /// handlers is logged and the game goes on, as the engine's event system does.
        /// </summary>
        public void Command(string line)
        {
            try
            {
                Carry(line);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        void Carry(string line)
        {
            string[] words = line.Trim().Split(' ', 2);
            string rest = words.Length > 1 ? words[1].Trim() : "";
            switch (words[0].ToLowerInvariant())
            {
                case "":
                case "#":
                    return;
                case "click":
                    Click(rest);
                    break;
                case "tap":
                    float[] p = Numbers(rest);
                    Pointer(new Vector2(p[0], p[1]), new Vector2(p[0], p[1]));
                    break;
                case "drag":
                    float[] d = Numbers(rest);
                    Pointer(new Vector2(d[0], d[1]), new Vector2(d[2], d[3]));
                    break;
                case "type":
                    string[] nameText = rest.Split(' ', 2);
                    Type(nameText[0], nameText.Length > 1 ? nameText[1] : "");
                    break;
                case "key":
                    // A key of the keyboard: a digit is its key of the top row, else the key's name (R).
                    if (!Enum.TryParse(rest.Length == 1 && char.IsDigit(rest[0]) ? "Alpha" + rest : rest, true, out KeyCode key))
                    {
                        screen.WriteLine("unknown key: " + rest);
                        return;
                    }
                    Input.PressKey(key);
                    PlayerLoop.Step();
                    break;
                case "wait":
                    PlayerLoop.Run(float.Parse(rest, CultureInfo.InvariantCulture));
                    break;
                case "show":
                    Show(rest);
                    break;
                case "quit":
                    Application.Quit();
                    break;
                default:
                    screen.WriteLine("unknown command: " + words[0]);
                    break;
            }
        }

        static float[] Numbers(string text)
        {
            return text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
        }

        /// <summary>
        /// An active object by its path from a root ("Canvas/Panel/Button") or by its unique name; "NAME#N" is the Nth
        /// of several so named, in the order that show prints them.
        /// </summary>
        public static GameObject FindActive(string name)
        {
            int mark = name.LastIndexOf('#');
            int nth = 0;
            if (mark > 0 && int.TryParse(name.Substring(mark + 1), out nth))
            {
                name = name.Substring(0, mark);
            }
            GameObject byPath = nth > 0 ? null : GameObject.Find(name);
            if (byPath != null)
            {
                return byPath;
            }
            List<GameObject> matches = UnityEngine.Object.FindObjectsOfType<Transform>().Select(t => t.gameObject)
                .Where(go => go.activeInHierarchy && ("/" + PathOf(go)).EndsWith("/" + name)).OrderBy(Order).ToList();
            return nth > 0 ? matches.ElementAtOrDefault(nth - 1) : matches.Count == 1 ? matches[0] : null;
        }

        static string Order(GameObject go)
        {
            return go.transform.parent == null ? "" : Order(go.transform.parent.gameObject) + go.transform.GetSiblingIndex().ToString("D6");
        }

        GameObject Target(string name)
        {
            GameObject go = FindActive(name);
            if (go == null)
            {
                screen.WriteLine("no single active object named " + name);
            }
            return go;
        }

        void Click(string name)
        {
            GameObject go = Target(name);
            if (go == null)
            {
                return;
            }
            PointerEventData data = new PointerEventData(EventSystem.current) { position = go.transform.position };
            foreach (IPointerDownHandler h in go.GetComponents<IPointerDownHandler>())
            {
                h.OnPointerDown(data);
            }
            foreach (IPointerUpHandler h in go.GetComponents<IPointerUpHandler>())
            {
                h.OnPointerUp(data);
            }
            foreach (IPointerClickHandler h in go.GetComponents<IPointerClickHandler>())
            {
                h.OnPointerClick(data);
            }
            PlayerLoop.Step();
        }

        /// <summary>A touch on the world: the pointer goes down at one screen point and up at another, over the world's input.</summary>
        void Pointer(Vector2 from, Vector2 to)
        {
            // The world's input takes the pointer down, up and drags; a click handler alone on its object is a button of the
            // interface, which the world touch does not reach.
            List<MonoBehaviour> inputs = UnityEngine.Object.FindObjectsOfType<MonoBehaviour>()
                .Where(b => (b is IPointerDownHandler || b is IPointerClickHandler || b is IDragHandler) && !(b is Selectable)
                    && b.GetComponents<MonoBehaviour>().Any(o => o is IPointerDownHandler || o is IDragHandler)).ToList();
            PointerEventData data = new PointerEventData(EventSystem.current) { position = from, pressPosition = from };
            Input.pointerDown = true;
            inputs.OfType<IPointerDownHandler>().ToList().ForEach(h => h.OnPointerDown(data));
            PlayerLoop.Step();
            bool moved = Vector2.Distance(from, to) > 0f;
            if (moved)
            {
                inputs.OfType<IBeginDragHandler>().ToList().ForEach(h => h.OnBeginDrag(data));
                for (int i = 1; i <= 5; i++)
                {
                    Vector2 next = from + (to - from) * (i / 5f);
                    data.delta = next - data.position;
                    data.position = next;
                    inputs.OfType<IDragHandler>().ToList().ForEach(h => h.OnDrag(data));
                    PlayerLoop.Step();
                }
                inputs.OfType<IEndDragHandler>().ToList().ForEach(h => h.OnEndDrag(data));
            }
            Input.pointerDown = false;
            inputs.OfType<IPointerUpHandler>().ToList().ForEach(h => h.OnPointerUp(data));
            if (!moved)
            {
                inputs.OfType<IPointerClickHandler>().ToList().ForEach(h => h.OnPointerClick(data));
            }
            PlayerLoop.Step();
        }

        void Type(string name, string text)
        {
            GameObject go = Target(name);
            InputField field = go?.GetComponent<InputField>();
            if (field == null)
            {
                if (go != null)
                {
                    screen.WriteLine(name + " is not an input field");
                }
                return;
            }
            field.text = text;
            field.onEndEdit.Invoke(text);
            PlayerLoop.Step();
        }

        /// <summary>Prints the active objects under a name (all of the scene without one) with what they show.</summary>
        public void Show(string name)
        {
            IEnumerable<GameObject> roots;
            if (name.Length == 0)
            {
                roots = UnityEngine.Object.FindObjectsOfType<Transform>().Where(t => t.parent == null).Select(t => t.gameObject);
            }
            else
            {
                GameObject go = Target(name);
                if (go == null)
                {
                    return;
                }
                roots = new[] { go };
            }
            foreach (GameObject root in roots)
            {
                Print(root, 0);
            }
        }

        void Print(GameObject go, int depth)
        {
            if (!go.activeInHierarchy)
            {
                return;
            }
            screen.WriteLine(new string(' ', depth * 2) + go.name + Describe(go));
            foreach (Transform child in go.transform)
            {
                Print(child.gameObject, depth + 1);
            }
        }

        /// <summary>
        /// What an object shows: its texts, sprites, values, and whether it can be used; a model's tint, the clip that an
        /// audio source plays, and the screen point where a tap hits the object. A disabled component shows nothing.
        /// </summary>
        public static string Describe(GameObject go)
        {
            List<string> parts = new List<string>();
            foreach (Component c in go.GetComponents<Component>())
            {
                if (c is Behaviour behaviour && !behaviour.enabled)
                {
                    continue;
                }
                switch (c)
                {
                    case Text t:
                        parts.Add("\"" + t.text + "\"");
                        break;
                    case TMP_Text t:
                        parts.Add("\"" + t.text + "\"");
                        break;
                    case InputField f:
                        parts.Add("[input \"" + f.text + "\"]");
                        break;
                    case Image i when i.sprite != null || i.overrideSprite != null:
                        parts.Add("[image " + (i.overrideSprite ?? i.sprite).name + "]");
                        break;
                    case Slider s:
                        parts.Add("[slider " + s.value.ToString(CultureInfo.InvariantCulture) + "/" + s.maxValue.ToString(CultureInfo.InvariantCulture) + "]");
                        break;
                    case Toggle t:
                        parts.Add(t.isOn ? "[toggle on]" : "[toggle off]");
                        break;
                    case Button _:
                        parts.Add("[button]");
                        break;
                    case Renderer r when r.enabled && r.sharedMaterial != null && r.sharedMaterial.color != Color.white:
                        parts.Add("[tint " + r.sharedMaterial.color + "]");
                        break;
                    case AudioSource a when a.isPlaying:
                        parts.Add("[plays " + a.clip.name + "]");
                        break;
                }
                if (TapPoint(c) is Vector3 p)
                {
                    parts.Add(FormattableString.Invariant($"[tap {Mathf.RoundToInt(p.x)} {Mathf.RoundToInt(p.y)}]"));
                }
                if (c is Selectable sel && !sel.interactable)
                {
                    parts.Add("(not interactable)");
                }
            }
            return parts.Count == 0 ? "" : " " + string.Join(" ", parts);
        }

        /// <summary>
        /// The screen point where a tap hits the object, as the world input finds it: a room by the cell under the point on
        /// the ships' plane (its centre), a graphic of a world-space canvas by its rect seen by the canvas's camera (the event
        /// system's raycast), a room's floater of the screen's canvas by the middle of its rect.
        /// </summary>
        static Vector3? TapPoint(Component c)
        {
            Vector3[] corners = new Vector3[4];
            switch (c)
            {
                case Room room:
                    return CameraControl.Instance.Camera.WorldToScreenPoint(new Vector3(room.Center.x, 0f, room.Center.z));
                case TextFloater floater:
                    ((RectTransform)floater.transform).GetWorldCorners(corners);
                    return (corners[0] + corners[2]) * 0.5f;
                case Graphic g when g.raycastTarget && g.GetComponentInParent<Canvas>() is Canvas canvas && canvas.renderMode == RenderMode.WorldSpace:
                    g.rectTransform.GetWorldCorners(corners);
                    return (canvas.worldCamera ?? Camera.main).WorldToScreenPoint((corners[0] + corners[2]) * 0.5f);
            }
            return null;
        }

        static string PathOf(GameObject go)
        {
            return go.transform.parent == null ? go.name : PathOf(go.transform.parent.gameObject) + "/" + go.name;
        }
    }
}
