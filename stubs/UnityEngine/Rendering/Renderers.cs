// Stand-in for Unity's renderers, materials, shaders, lights, particle systems, terrain and gizmos (state only, nothing drawn).
using System;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public class Shader : Object
    {
        private static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        private static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();
        static Shader() { Engine.Resetting += shaders.Clear; }
        // Ids stay stable for the process (game code keeps them in static readonly fields).
        public static int PropertyToID(string name)
        {
            lock (ids)
            {
                if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1;
                return id;
            }
        }
        /// <summary>
        /// Any name gives a shader here, created on first request and cached until the engine
        /// resets. Unity returns null for a shader name it cannot find.
        /// </summary>
        public static Shader Find(string name)
        {
            if (!shaders.TryGetValue(name, out Shader s)) shaders[name] = s = new Shader { name = name };
            return s;
        }
    }

    // Property values by id; shared by Material and MaterialPropertyBlock.
    internal sealed class PropertyStore
    {
        internal readonly Dictionary<int, object> values = new Dictionary<int, object>();
        internal T Get<T>(int id) => values.TryGetValue(id, out object v) && v is T t ? t : default;
    }

    public class Material : Object
    {
        private readonly PropertyStore store = new PropertyStore();
        public Shader shader { get; set; }
        /// <summary>
        /// Unlike Unity, a new material here starts with no property values, so every get returns
        /// zero or a default color until set. Unity starts it with the shader's default values.
        /// </summary>
        public Material(Shader shader) { this.shader = shader; name = shader?.name; }
        public Material(Material source)
        {
            name = source.name;
            CopyPropertiesFromMaterial(source);
        }
        public void CopyPropertiesFromMaterial(Material mat)
        {
            shader = mat.shader;
            foreach (var kv in mat.store.values) store.values[kv.Key] = kv.Value;
        }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        /// <summary>
        /// True here only once a value has been set or copied for the id. Unity checks whether the
        /// shader declares the property.
        /// </summary>
        public bool HasProperty(int nameID) => store.values.ContainsKey(nameID);
        public bool HasFloat(int nameID) => store.values.TryGetValue(nameID, out object v) && v is float;
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => store.values[nameID] = value;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => store.Get<float>(nameID);
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => store.values[nameID] = value;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => store.Get<Color>(nameID);

        // Floats and colors present in both materials are interpolated, like Unity's Material.Lerp.
        public void Lerp(Material start, Material end, float t)
        {
            foreach (var kv in start.store.values)
            {
                if (!end.store.values.TryGetValue(kv.Key, out object e)) continue;
                if (kv.Value is float fa && e is float fb) store.values[kv.Key] = Mathf.Lerp(fa, fb, t);
                else if (kv.Value is Color ca && e is Color cb) store.values[kv.Key] = Color.Lerp(ca, cb, t);
            }
        }
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly PropertyStore store = new PropertyStore();
        public void SetFloat(int nameID, float value) => store.values[nameID] = value;
        public float GetFloat(int nameID) => store.Get<float>(nameID);
        public void SetColor(int nameID, Color value) => store.values[nameID] = value;
        public Color GetColor(int nameID) => store.Get<Color>(nameID);
        public void SetVector(int nameID, Vector4 value) => store.values[nameID] = value;
        public Vector4 GetVector(int nameID) => store.Get<Vector4>(nameID);
        public void Clear() => store.values.Clear();
    }

    public class Renderer : Component
    {
        [SerializeField] private Material[] m_Materials = new Material[0];
        private readonly MaterialPropertyBlock block = new MaterialPropertyBlock();
        private Renderer instancedFor;
        [field: SerializeField] public bool enabled { get; set; } = true;
        [field: SerializeField] public uint renderingLayerMask { get; set; } = 1;
        /// <summary>Bounds of the mesh in local space (set by the host); world bounds follow the transform.</summary>
        [field: SerializeField] public Bounds localBounds { get; set; } = new Bounds(Vector3.zero, Vector3.one);
        public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;

        public Material sharedMaterial { get => m_Materials.Length > 0 ? m_Materials[0] : null; set => sharedMaterials = new[] { value }; }
        public Material[] sharedMaterials { get => (Material[])m_Materials.Clone(); set { m_Materials = (Material[])(value ?? new Material[0]).Clone(); instancedFor = null; } }
        // Like Unity, reading material(s) gives this renderer its own copies once.
        public Material[] materials
        {
            get
            {
                if (instancedFor != this)
                {
                    // The copies keep the source's name here. Unity names each instance with an "
                    // (Instance)" suffix.
                    for (int i = 0; i < m_Materials.Length; i++) if (m_Materials[i] != null) m_Materials[i] = new Material(m_Materials[i]);
                    instancedFor = this;
                }
                return (Material[])m_Materials.Clone();
            }
            set { m_Materials = (Material[])(value ?? new Material[0]).Clone(); instancedFor = this; }
        }
        public Material material { get { Material[] m = materials; return m.Length > 0 ? m[0] : null; } set => materials = new[] { value }; }

        public Bounds bounds
        {
            get
            {
                Bounds lb = localBounds;
                Vector3 e = lb.extents;
                var b = new Bounds(transform.TransformPoint(lb.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(transform.TransformPoint(lb.center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
                return b;
            }
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            block.Clear();
            if (properties != null) foreach (var kv in properties.store.values) block.store.values[kv.Key] = kv.Value;
        }
        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            dest.Clear();
            foreach (var kv in block.store.values) dest.store.values[kv.Key] = kv.Value;
        }
    }

    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }

    public static class RenderSettings
    {
        public static Material skybox { get; set; }
        static RenderSettings() { Engine.Resetting += () => skybox = null; }
    }

    public class Light : Behaviour
    {
        [field: SerializeField] public Color color { get; set; } = Color.white;
        [field: SerializeField] public float intensity { get; set; } = 1f;
        [field: SerializeField] public float colorTemperature { get; set; } = 6570f;
    }

    public class ParticleSystem : Component
    {
        [Serializable]
        public struct MinMaxCurve
        {
            public float constantMax;
            public MinMaxCurve(float constant) { constantMax = constant; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MainModule
        {
            private readonly ParticleSystem system;
            internal MainModule(ParticleSystem system) { this.system = system; }
            public bool loop { get => system.m_Loop; set => system.m_Loop = value; }
            public float duration { get => system.m_Duration; set => system.m_Duration = value; }
            public MinMaxCurve startLifetime { get => system.m_StartLifetime; set => system.m_StartLifetime = value; }
        }

        [SerializeField] private bool m_Loop = true;
        [SerializeField] private float m_Duration = 5f;
        [SerializeField] private MinMaxCurve m_StartLifetime = 5f;
        public MainModule main => new MainModule(this);
    }

    public class TerrainData : Object
    {
        public Vector3 size { get; set; }
    }

    public class Terrain : Behaviour
    {
        [field: SerializeField] public TerrainData terrainData { get; set; }
        public static Terrain activeTerrain => FindFirstObjectByType<Terrain>();
    }

    // Gizmos draw nothing outside the editor; the color is kept.
    public static class Gizmos
    {
        public static Color color { get; set; } = Color.white;
        public static void DrawLine(Vector3 from, Vector3 to) { }
        public static void DrawSphere(Vector3 center, float radius) { }
        public static void DrawWireSphere(Vector3 center, float radius) { }
    }
}
