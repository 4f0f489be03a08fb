// Stand-in for the game's server: the tutorial's urls and the choice of the player who starts new.
using System;
using Newtonsoft.Json.Linq;

namespace Server
{
    public partial class Routes
    {
        /// <summary>
        /// The setting GAME_PLAYER names the seed documents the player starts from, each one that
        /// the seeds hold ("newplayer": a player whose tutorial is not done, with the ship and heroes
        /// "newship" and "newheroes"; "seasonendedplayer": the league "seasonendedleague", whose
        /// season has ended); unset, the documents are kept as they are.
        /// </summary>
        private void SelectPlayer(string seed)
        {
            if (!string.IsNullOrEmpty(seed) && seed != "player")
            {
                foreach (string name in new[] { "player", "ship", "heroes", "league" })
                {
                    string own = seed.Replace("player", name);
                    if (System.IO.File.Exists(System.IO.Path.Combine(docs.Folder, own + ".json")))
                    {
                        docs.Set(name, docs.Get(own).DeepClone());
                    }
                }
            }
        }

        private JToken SetTutorialStage(string stage)
        {
            string[] stages = { "FIRST_FIGHT", "FIRST_BUILD", "SECOND_FIGHT", "SECOND_BUILD", "DONE" };
            if (Array.IndexOf(stages, stage) < 0)
            {
                throw new ServerError(400, "unknown tutorial stage " + stage);
            }
            Player["TutorialState"] = stage;
            docs.Save("player");
            return Ok();
        }

        /// <summary>
        /// The evolution tutorial's supplies: the normal gacha tickets of the multi draw that it walks through.
        /// </summary>
        private JToken EvolutionTutorialAnswer()
        {
            JToken answer = TutorialAnswer("EvolutionTutorialDone", "toEvolveId");
            answer["loot"]["currency"]["normalGachaTicket"] = docs.Get("gamesettings")["gacha"]["multiCount"];
            return answer;
        }

        /// <summary>
        /// The name the player gave: the player's and the ship's.
        /// </summary>
        private JToken SetPlayerName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new ServerError(400, "empty name");
            }
            Player["PlayerName"] = name.Trim();
            Ship["name"] = name.Trim();
            docs.Save("player");
            docs.Save("ship");
            return Ok();
        }
    }
}
