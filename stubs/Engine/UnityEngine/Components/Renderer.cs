// Engine stand-in: Renderer, MeshRenderer, SkinnedMeshRenderer and LineRenderer (what they would draw is kept, nothing is drawn).
using System.Collections.Generic;

namespace UnityEngine
{
    public class Renderer : Component
    {
        private Material m_SharedMaterial;

        // The materials this renderer made or was given as its own (a clone makes its own again).
        private readonly List<Material> m_OwnMaterials = new List<Material>();
        private readonly Dictionary<string, object> m_PropertyBlock = new Dictionary<string, object>();

        public bool enabled { get; set; } = true;

        // The bounds of the drawn mesh around the object's origin, in its own space: a unit cube unless set.
        public Bounds localBounds { get; set; } = new Bounds(Vector3.zero, Vector3.one);

        // The box in world space that holds localBounds as the object is placed, turned and scaled.
        public Bounds bounds
        {
            get
            {
                Bounds local = localBounds;
                Vector3 min = Vector3.zero;
                Vector3 max = Vector3.zero;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = local.center + new Vector3(
                        (i & 1) == 0 ? -local.extents.x : local.extents.x,
                        (i & 2) == 0 ? -local.extents.y : local.extents.y,
                        (i & 4) == 0 ? -local.extents.z : local.extents.z);
                    Vector3 world = transform.TransformPoint(corner);
                    min = i == 0 ? world : new Vector3(Mathf.Min(min.x, world.x), Mathf.Min(min.y, world.y), Mathf.Min(min.z, world.z));
                    max = i == 0 ? world : new Vector3(Mathf.Max(max.x, world.x), Mathf.Max(max.y, world.y), Mathf.Max(max.z, world.z));
                }
                return new Bounds((min + max) * 0.5f, max - min);
            }
        }

        public Material sharedMaterial
        {
            get { return m_SharedMaterial; }
            set { m_SharedMaterial = value; }
        }

        // This renderer's own copy of its material, made on first use.
        public Material material
        {
            get
            {
                if (m_SharedMaterial == null || !m_OwnMaterials.Contains(m_SharedMaterial))
                {
                    Material instance = m_SharedMaterial != null ? new Material(m_SharedMaterial) : new Material();
                    instance.name = (m_SharedMaterial != null ? m_SharedMaterial.name : "Default-Material") + " (Instance)";
                    m_SharedMaterial = instance;
                    m_OwnMaterials.Add(instance);
                }
                return m_SharedMaterial;
            }
            set
            {
                m_SharedMaterial = value;
                m_OwnMaterials.Add(value);
            }
        }

        // Fills the block with this renderer's values.
        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            properties.values.Clear();
            foreach (KeyValuePair<string, object> pair in m_PropertyBlock)
            {
                properties.values[pair.Key] = pair.Value;
            }
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            m_PropertyBlock.Clear();
            foreach (KeyValuePair<string, object> pair in properties.values)
            {
                m_PropertyBlock[pair.Key] = pair.Value;
            }
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] m_Positions = new Vector3[2];

        public float startWidth { get; set; } = 1f;

        public float endWidth { get; set; } = 1f;

        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= m_Positions.Length)
            {
                Debug.LogError("LineRenderer.SetPosition index out of bounds!");
                return;
            }
            m_Positions[index] = position;
        }

        public void SetWidth(float start, float end)
        {
            startWidth = start;
            endWidth = end;
        }
    }
}
