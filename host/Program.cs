/*
 * Runs the game without a window: chooses the scene and the command source from the arguments,
 * starts the player, then passes it one line at a time until it quits or input ends.
 */
using System;
using System.IO;

namespace Host
{
    /// <summary>Starts the game as the engine player does: `host [LevelEditor] [commands-file]`, commands one a line.</summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            string scene = Player.BootScene;
            TextReader input = Console.In;
            foreach (string arg in args)
            {
                if (arg == Player.LevelEditorScene)
                {
                    scene = arg;
                }
                else
                {
                    // Any other argument is taken as a commands file; given several, the last one
                    // is read.
                    input = new StreamReader(arg);
                }
            }
            Player player = new Player(Console.Out);
            player.Start(scene);
            string line;
            // Quit is checked before each read, so no line is read once the player reports
            // quitting.
            while (!player.Quit && (line = input.ReadLine()) != null)
            {
                player.Command(line);
            }
            return 0;
        }
    }
}
