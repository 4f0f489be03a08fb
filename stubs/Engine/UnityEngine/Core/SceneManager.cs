// Engine stand-in: UnityEngine.SceneManagement.SceneManager. The host registers a builder for each scene.
using System;
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        static readonly Dictionary<string, Action> builders = new Dictionary<string, Action>();
        static string pending;

        /// <summary>The scene loaded last.</summary>
        public static string activeScene { get; private set; }

        /// <summary>The host registers what a scene holds.</summary>
        public static void AddScene(string sceneName, Action build)
        {
            builders[sceneName] = build;
        }

        /// <summary>Loads the scene at the end of the frame, as the engine does.</summary>
        public static void LoadScene(string sceneName)
        {
            if (!builders.ContainsKey(sceneName))
            {
                Debug.LogError("Scene '" + sceneName + "' couldn't be loaded because it has not been added to the build settings");
                return;
            }
            pending = sceneName;
        }

        internal static void LoadPending()
        {
            if (pending != null)
            {
                string sceneName = pending;
                pending = null;
                Load(sceneName);
            }
        }

        /// <summary>The program's start: no object of an earlier run is left, those kept on load neither; the time starts again.</summary>
        public static void Start(string sceneName)
        {
            GameObject.DestroyScene(kept: true);
            PlayerLoop.Restart();
            Resources.Restart();
            Load(sceneName);
        }

        /// <summary>Unloads the scene's objects (but those kept on load) and builds the scene now.</summary>
        public static void Load(string sceneName)
        {
            GameObject.DestroyScene();
            activeScene = sceneName;
            PlayerLoop.Load(() => { builders[sceneName](); return 0; });
        }
    }
}
