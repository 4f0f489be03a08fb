// Engine stand-in: UnityEngine.Resources and the assets it loads (TextAsset, Texture2D from PNG, Sprite, placeholders).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public static class Resources
    {
        static readonly Dictionary<string, Func<GameObject>> prefabBuilders = new Dictionary<string, Func<GameObject>>();
        static readonly Dictionary<string, Object> cache = new Dictionary<string, Object>();

        /// <summary>The folder that holds the game's resources.</summary>
        public static string root = Path.Combine(AppContext.BaseDirectory, "Resources");

        /// <summary>The host registers how a prefab is built (a path, or a pattern with one "*": "folder/*", "folder/*/name"); it is built once, out of the scene, and a path registered again keeps it.</summary>
        public static void AddPrefab(string path, Func<GameObject> build)
        {
            if (prefabBuilders.ContainsKey(path))
            {
                return;
            }
            prefabBuilders[path] = build;
            cache.Remove(path + "|" + typeof(GameObject));
        }

        /// <summary>A new start reads the files again (the level editor writes its ships while the game runs); the prefabs built stay.</summary>
        internal static void Restart()
        {
            foreach (string key in cache.Where(c => !(c.Value is GameObject || c.Value is Component)).Select(c => c.Key).ToList())
            {
                cache.Remove(key);
            }
        }

        public static Object Load(string path)
        {
            return Load(path, typeof(Object));
        }

        public static T Load<T>(string path) where T : Object
        {
            return (T)Load(path, typeof(T));
        }

        public static Object Load(string path, Type systemTypeInstance)
        {
            string key = path + "|" + systemTypeInstance;
            if (cache.TryGetValue(key, out Object found) && found != null)
            {
                return found;
            }
            Object asset = Find(path, systemTypeInstance);
            if (asset != null)
            {
                asset.name = Path.GetFileName(path);
                cache[key] = asset;
            }
            return asset;
        }

        static Object Find(string path, Type type)
        {
            string file = File(path);
            if (type == typeof(GameObject) || type == typeof(Object) && file == null && Builder(path) != null)
            {
                return Prefab(path);
            }
            if (file != null && file.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
            {
                Texture2D texture = Png.Read(System.IO.File.ReadAllBytes(file));
                if (typeof(Sprite).IsAssignableFrom(type))
                {
                    return new Sprite { texture = texture };
                }
                return type.IsAssignableFrom(typeof(Texture2D)) ? texture : null;
            }
            if (file != null && type.IsAssignableFrom(typeof(TextAsset)))
            {
                return new TextAsset(System.IO.File.ReadAllText(file));
            }
            if (typeof(Component).IsAssignableFrom(type))
            {
                return Prefab(path).GetComponent(type);
            }
            if (file == null && !type.IsAbstract && type != typeof(Object) && type != typeof(TextAsset) && type != typeof(Texture2D))
            {
                // Art that isn't there: a blank placeholder of the asked type.
                return (Object)Activator.CreateInstance(type, true);
            }
            return null;
        }

        static GameObject Prefab(string path)
        {
            return PlayerLoop.Load(() =>
            {
                GameObject go = Builder(path)?.Invoke() ?? new GameObject(Path.GetFileName(path));
                go.name = Path.GetFileName(path);
                go.transform.SetParent(PlayerLoop.AssetHolder.transform, false);
                return go;
            });
        }

        /// <summary>The builder registered for the path, else for the longest pattern that holds it: "folder/*" for all below it, "folder/*/name" for that name in each folder below it.</summary>
        static Func<GameObject> Builder(string path)
        {
            if (prefabBuilders.TryGetValue(path, out Func<GameObject> build))
            {
                return build;
            }
            return prefabBuilders.Where(p => p.Key.Contains("/*") && path.StartsWith(p.Key.Substring(0, p.Key.IndexOf('*'))) && path.EndsWith(p.Key.Substring(p.Key.IndexOf('*') + 1))
                    && path.Length > p.Key.Length - 1)
                .OrderByDescending(p => p.Key.Length).Select(p => p.Value).FirstOrDefault();
        }

        /// <summary>The game's resources, else the editor's: the project's Assets/Resources folder in the working directory.</summary>
        static string File(string path)
        {
            return File(root, path) ?? File(Path.Combine("Assets", "Resources"), path);
        }

        static string File(string folder, string path)
        {
            string full = Path.Combine(folder, path.Replace('/', Path.DirectorySeparatorChar));
            string dir = Path.GetDirectoryName(full);
            if (!Directory.Exists(dir))
            {
                return null;
            }
            string name = Path.GetFileName(full);
            return Directory.GetFiles(dir).FirstOrDefault(f => Path.GetFileNameWithoutExtension(f) == name);
        }
    }

    public class TextAsset : Object
    {
        public string text { get; private set; }

        public TextAsset() : this("")
        {
        }

        public TextAsset(string text)
        {
            this.text = text;
        }

        public byte[] bytes
        {
            get { return System.Text.Encoding.UTF8.GetBytes(text); }
        }
    }

    public enum TextureFormat
    {
        ARGB32 = 5,
        RGBA32 = 4
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
    }

    public class Texture2D : Texture
    {
        Color[] pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, false)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            base.width = width;
            base.height = height;
            pixels = new Color[width * height];
        }

        Texture2D() : this(1, 1)
        {
        }

        /// <summary>The pixel at x, y, counted from the bottom left as the engine does.</summary>
        public Color GetPixel(int x, int y)
        {
            x = Mathf.Clamp(x, 0, width - 1);
            y = Mathf.Clamp(y, 0, height - 1);
            return pixels[y * width + x];
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < width && y < height)
            {
                pixels[y * width + x] = color;
            }
        }

        /// <summary>Nothing is drawn: what is read from the screen is blank.</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            for (int y = 0; y < (int)source.height; y++)
            {
                for (int x = 0; x < (int)source.width; x++)
                {
                    SetPixel(destX + x, destY + y, new Color(0f, 0f, 0f, 0f));
                }
            }
        }

        public void Apply()
        {
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; internal set; }
    }
}
