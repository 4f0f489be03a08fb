// Engine stand-in: Material and MaterialPropertyBlock (values kept; no shader runs).
using System.Collections.Generic;

namespace UnityEngine
{
    public class Material : Object
    {
        // A blank material, as the engine makes for art that isn't there.
        internal Material()
        {
        }

        public Material(Material source)
        {
            name = source.name;
            color = source.color;
            mainTexture = source.mainTexture;
            renderQueue = source.renderQueue;
        }

        public Color color { get; set; } = Color.white;

        public Texture mainTexture { get; set; }

        public int renderQueue { get; set; } = 2000;
    }

    public class MaterialPropertyBlock
    {
        // Colours are kept as vectors, as the engine keeps them.
        internal readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public void SetFloat(string name, float value)
        {
            values[name] = value;
        }

        public void SetColor(string name, Color value)
        {
            values[name] = (Vector4)value;
        }

        public void SetTexture(string name, Texture value)
        {
            values[name] = value;
        }

        public Vector4 GetVector(string name)
        {
            return values.TryGetValue(name, out object value) && value is Vector4 v ? v : new Vector4(0f, 0f, 0f, 0f);
        }
    }
}
