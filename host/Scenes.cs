using UnityEngine;
using UnityEngine.SceneManagement;

namespace Host
{
    /// <summary>The scenes and prefabs the engine would load from the game's assets, built with AddComponent and wired.</summary>
    public static class Scenes
    {
        public static void Register()
        {
            SceneManager.AddScene(Player.BootScene, Boot);
            SceneManager.AddScene("Common", Common);
        }

        /// <summary>The boot scene: it holds AutoLoad, which loads "Common".</summary>
        static void Boot()
        {
            new GameObject("AutoLoad").AddComponent<AutoLoad>();
        }

        /// <summary>The scene that holds the managers and the user interface.</summary>
        static void Common()
        {
            new GameObject("Common");
        }
    }
}
