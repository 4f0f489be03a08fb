// Stand-in for the game's server: one player's documents, kept as JSON files in a live folder.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Server
{
    /// <summary>
    /// The server's documents by name (player, ship, heroes, ...): read from the live folder's
    /// "NAME.json", written back there after each change. The live folder starts as a copy of the
    /// seeds shipped beside the server (ServerData/*.json in the output).
    /// </summary>
    public class Documents
    {
        public static string SeedFolder
        {
            get { return Path.Combine(Path.GetDirectoryName(typeof(Documents).Assembly.Location), "ServerData"); }
        }

        private readonly Dictionary<string, JToken> documents = new Dictionary<string, JToken>();

        public string Folder { get; private set; }

        /// <summary>
        /// Held while a request reads or changes documents, so requests on other threads see each
        /// change whole.
        /// </summary>
        public object Lock { get; } = new object();

        private Documents(string folder)
        {
            Folder = folder;
        }

        public static Documents Open(string folder, bool keep)
        {
            Directory.CreateDirectory(folder);
            foreach (string seed in Directory.GetFiles(SeedFolder, "*.json"))
            {
                string live = Path.Combine(folder, Path.GetFileName(seed));
                if (!keep || !File.Exists(live))
                {
                    File.Copy(seed, live, true);
                }
            }
            return new Documents(folder);
        }

        /// <summary>
        /// The document, read once from its file; changes to it are kept by Save.
        /// </summary>
        public JToken Get(string name)
        {
            JToken document;
            if (!documents.TryGetValue(name, out document))
            {
                string path = Path.Combine(Folder, name + ".json");
                if (!File.Exists(path))
                {
                    throw new ServerError(500, "no document " + name);
                }
                using (JsonTextReader reader = new JsonTextReader(new StringReader(File.ReadAllText(path))) { DateParseHandling = DateParseHandling.None })
                {
                    document = JToken.ReadFrom(reader);
                }
                documents[name] = document;
            }
            return document;
        }

        public JObject Object(string name)
        {
            return (JObject)Get(name);
        }

        public JArray Array(string name)
        {
            return (JArray)Get(name);
        }

        public void Set(string name, JToken document)
        {
            documents[name] = document;
            Save(name);
        }

        public void Save(string name)
        {
            File.WriteAllText(Path.Combine(Folder, name + ".json"), Get(name).ToString(Formatting.Indented) + "\n");
        }
    }
}
