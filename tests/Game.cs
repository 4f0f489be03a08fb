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
        readonly Server.GameServer server;

        public Game(string scene = Player.BootScene, string serverAddress = null, System.Action<JObject> player = null)
        {
            PlayerPrefs.DeleteAll();
            // The same draws at each start, whatever the tests before drew.
            Random.InitState(1);
            Player = new Player(Screen);
            if (player != null)
            {
                // The player document edited before the start, e.g. a tutorial not done yet.
                server = Server.GameServer.Start(0);
                player(server.Documents.Object("player"));
                server.Documents.Save("player");
                serverAddress = server.Address;
            }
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
            return (Player.Server ?? server).Documents.Get(name);
        }
    }
}
