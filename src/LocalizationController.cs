using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

/// <summary>
/// The game's texts by key, read once from the TextAsset "localization" in Resources: a JSON object
/// of key to text. A key that is not in the table shows as the key itself; without the table every
/// key is missing.
/// </summary>
public class LocalizationController
{
    public const string ResourcePath = "localization";

    private static LocalizationController loaded;

    public static LocalizationController instance
    {
        get
        {
            if (loaded == null)
            {
                loaded = new LocalizationController();
            }
            return loaded;
        }
    }

    private readonly Dictionary<string, string> table;

    private LocalizationController()
    {
        TextAsset file = Resources.Load<TextAsset>(ResourcePath);
        table = file == null
            ? new Dictionary<string, string>()
            : JsonConvert.DeserializeObject<Dictionary<string, string>>(file.text) ?? new Dictionary<string, string>();
    }

    public string Localize(string key)
    {
        string text;
        if (key != null && table.TryGetValue(key, out text))
        {
            return text;
        }
        return key;
    }

    public bool Exists(string key)
    {
        return key != null && table.ContainsKey(key);
    }
}
