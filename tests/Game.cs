using System.IO;
using System.Linq;
using Host;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Tests
{
    /// <summary>The game started as the host starts it, with the screen kept for the assertions.</summary>
    public class Game
    {
        public readonly StringWriter Screen = new StringWriter();
        public readonly Player Player;

        public Game(string scene = Player.BootScene, string serverAddress = null)
        {
            PlayerPrefs.DeleteAll();
            Player = new Player(Screen);
            Player.Start(scene, serverAddress);
            Run("wait 2");
        }

        /// <summary>Carries out device commands and returns what they printed.</summary>
        public string Run(params string[] commands)
        {
            int start = Screen.GetStringBuilder().Length;
            foreach (string command in commands)
            {
                Player.Command(command);
            }
            return Screen.ToString().Substring(start);
        }

        /// <summary>A document of the server stand-in as it stands now.</summary>
        public JToken Document(string name)
        {
            return Player.Server.Documents.Get(name);
        }
    }
}
