// Engine stand-in: the engine player's loop. It sends the messages of each frame, resumes coroutines, destroys, loads scenes.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.SceneManagement;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class PlayerLoop
    {
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        static readonly List<(Object, float)> toDestroy = new List<(Object, float)>();
        static readonly List<Component> loaded = new List<Component>();
        static GameObject assetHolder;
        internal static bool loading;

        /// <summary>Runs one frame (the web requests that coroutines wait for answer first): Start, Update, coroutines, LateUpdate, end-of-frame coroutines, destroys, a pending scene load.</summary>
        public static void Step()
        {
            List<MonoBehaviour> running = Running();
            foreach (Coroutine c in running.SelectMany(b => b.coroutines).Where(c => c.pendingTask != null).ToList())
            {
                try
                {
                    c.pendingTask.Wait(TimeSpan.FromSeconds(30));
                }
                catch (AggregateException)
                {
                }
            }
            Time.Advance();
            foreach (MonoBehaviour b in running)
            {
                if (!b.started && Runs(b))
                {
                    b.started = true;
                    object result = Send(b, "Start");
                    if (result is IEnumerator routine)
                    {
                        b.StartCoroutine(routine);
                    }
                }
            }
            foreach (MonoBehaviour b in running)
            {
                if (b.started && Runs(b))
                {
                    Send(b, "Update");
                }
            }
            running = Running();
            ResumeCoroutines(running, false);
            foreach (MonoBehaviour b in running)
            {
                if (b.started && Runs(b))
                {
                    Send(b, "LateUpdate");
                }
            }
            Camera.PostRenderAll();
            ResumeCoroutines(running, true);
            foreach ((Object obj, float at) in toDestroy.Where(d => d.Item2 <= Time.time).ToList())
            {
                toDestroy.Remove((obj, at));
                Object.DestroyImmediate(obj);
            }
            SceneManager.LoadPending();
        }

        /// <summary>Runs the loop for the given time of the device: unscaled, so that it passes while the game is paused too.</summary>
        public static void Run(float seconds)
        {
            float end = Time.unscaledTime + seconds;
            while (Time.unscaledTime < end - 0.0001f)
            {
                Step();
            }
        }

        static bool Runs(MonoBehaviour b)
        {
            return !b.destroyed && b.awoken && b.enabled && b.gameObject.activeInHierarchy;
        }

        /// <summary>The behaviours of the objects active in the scene: the roots in the order they were made, each with its children.</summary>
        static List<MonoBehaviour> Running()
        {
            return GameObject.ActiveObjects().SelectMany(go => go.components).OfType<MonoBehaviour>().ToList();
        }

        static void ResumeCoroutines(List<MonoBehaviour> running, bool endOfFrame)
        {
            List<Coroutine> ready = running.Where(b => !b.destroyed).SelectMany(b => b.coroutines).Where(c => endOfFrame ? c.atEndOfFrame && !c.done : c.Ready).ToList();
            foreach (Coroutine c in ready)
            {
                if (!c.done)
                {
                    c.Step();
                }
            }
        }

        /// <summary>The game's start: no destroy of an earlier run is pending, and the time starts again.</summary>
        internal static void Restart()
        {
            toDestroy.Clear();
            Time.Restart();
        }

        internal static void ScheduleDestroy(Object obj, float at)
        {
            toDestroy.Add((obj, at));
        }

        /// <summary>A component was added: outside a load it gets its placeholders and, if active, Awake and OnEnable.</summary>
        internal static void Added(Component c)
        {
            if (loading)
            {
                loaded.Add(c);
                return;
            }
            Serializer.FillPlaceholders(c);
            if (c is Behaviour b && c.gameObject.activeInHierarchy)
            {
                b.Activated();
            }
        }

        /// <summary>
        /// Builds objects as a scene or prefab is loaded: the fields are wired before any Awake, and each serialized field
        /// still empty then gets its placeholder.
        /// </summary>
        public static T Load<T>(Func<T> build)
        {
            bool outer = !loading;
            loading = true;
            T result;
            try
            {
                result = build();
            }
            finally
            {
                if (outer)
                {
                    loading = false;
                }
            }
            if (outer)
            {
                List<Component> added = loaded.ToList();
                loaded.Clear();
                foreach (Component c in added)
                {
                    Serializer.FillPlaceholders(c);
                }
                foreach (Behaviour b in added.OfType<Behaviour>())
                {
                    if (!b.destroyed && b.gameObject.activeInHierarchy)
                    {
                        b.Activated();
                    }
                }
            }
            return result;
        }

        /// <summary>Keeps a prefab out of the scene: its objects live under an inactive holder and get no messages.</summary>
        internal static GameObject AssetHolder
        {
            get
            {
                if (assetHolder == null)
                {
                    assetHolder = new GameObject("~Assets");
                    assetHolder.keptOnLoad = true;
                }
                return assetHolder;
            }
        }

        internal static bool IsAssetHolder(GameObject go)
        {
            return ReferenceEquals(go, assetHolder);
        }

        internal static MethodInfo FindMethod(Type type, string name)
        {
            if (!methods.TryGetValue((type, name), out MethodInfo method))
            {
                for (Type t = type; t != null && method == null; t = t.BaseType)
                {
                    method = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(m => m.Name == name && m.GetParameters().Length == 0);
                }
                methods[(type, name)] = method;
            }
            return method;
        }

        /// <summary>Sends a message by name, as the engine does: any method of that name without parameters, private ones included.</summary>
        public static object Send(Component target, string message)
        {
            MethodInfo method = FindMethod(target.GetType(), message);
            if (method == null)
            {
                return null;
            }
            try
            {
                return method.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
                return null;
            }
        }
    }
}
