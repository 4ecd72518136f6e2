// Stand-in for Unity's rendering-side types (Renderer, Material, Shader, textures, Light, Camera, RenderSettings); they hold what is set and draw nothing. Not Unity's code.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }

    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }

    public enum TextureFormat
    {
        Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12,
        RGBA4444 = 13, BGRA32 = 14, RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20,
        BC7 = 25, R8 = 63
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0, Depth = 1, ARGBHalf = 2, Shadowmap = 3, RGB565 = 4, ARGB4444 = 5, ARGB1555 = 6, Default = 7,
        ARGB2101010 = 8, DefaultHDR = 9, ARGBFloat = 11, RGFloat = 12, RGHalf = 13, RFloat = 14, RHalf = 15, R8 = 16
    }

    [Flags]
    public enum MaterialGlobalIlluminationFlags
    {
        None = 0,
        RealtimeEmissive = 1,
        BakedEmissive = 2,
        EmissiveIsBlack = 4,
        AnyEmissive = 3
    }

    public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3 }

    public struct Rect
    {
        public float x;
        public float y;
        public float width;
        public float height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> s_ByName = new Dictionary<string, Shader>();
        private static readonly Dictionary<string, int> s_PropertyIds = new Dictionary<string, int>();
        private static readonly List<string> s_PropertyNames = new List<string>();
        private static readonly Dictionary<int, object> s_Globals = new Dictionary<int, object>();

        private readonly List<KeyValuePair<string, ShaderPropertyType>> m_Properties = new List<KeyValuePair<string, ShaderPropertyType>>();
        internal readonly Dictionary<string, object> m_Defaults = new Dictionary<string, object>();

        static Shader()
        {
            // Unity's built-in shaders that the mod may look up by name.
            new Shader("Standard")
                .AddProperty("_Color", ShaderPropertyType.Color, Color.white).AddProperty("_MainTex", ShaderPropertyType.Texture)
                .AddProperty("_Cutoff", ShaderPropertyType.Range, 0.5f).AddProperty("_Glossiness", ShaderPropertyType.Range, 0.5f)
                .AddProperty("_Metallic", ShaderPropertyType.Range, 0f).AddProperty("_BumpMap", ShaderPropertyType.Texture)
                .AddProperty("_EmissionColor", ShaderPropertyType.Color, Color.black);
            new Shader("Sprites/Default") { renderQueue = 3000 }
                .AddProperty("_MainTex", ShaderPropertyType.Texture).AddProperty("_Color", ShaderPropertyType.Color, Color.white);
            new Shader("UI/Default") { renderQueue = 3000 }
                .AddProperty("_MainTex", ShaderPropertyType.Texture).AddProperty("_Color", ShaderPropertyType.Color, Color.white);
        }

        // A shader of the given name that Shader.Find returns from now on (the game stand-in makes its own this way).
        public Shader(string name)
        {
            this.name = name;
            lock (s_ByName) s_ByName[name] = this;
        }

        public bool isSupported => true;
        public int renderQueue { get; set; } = 2000;

        public Shader AddProperty(string propertyName, ShaderPropertyType type, object defaultValue = null)
        {
            m_Properties.Add(new KeyValuePair<string, ShaderPropertyType>(propertyName, type));
            if (defaultValue != null) m_Defaults[propertyName] = defaultValue;
            return this;
        }

        public int GetPropertyCount() => m_Properties.Count;
        public string GetPropertyName(int propertyIndex) => m_Properties[propertyIndex].Key;
        public ShaderPropertyType GetPropertyType(int propertyIndex) => m_Properties[propertyIndex].Value;
        public int FindPropertyIndex(string propertyName) => m_Properties.FindIndex(p => p.Key == propertyName);

        public static Shader Find(string name)
        {
            lock (s_ByName) return s_ByName.TryGetValue(name, out Shader s) && s != null ? s : null;
        }

        public static int PropertyToID(string name)
        {
            lock (s_PropertyIds)
            {
                if (!s_PropertyIds.TryGetValue(name, out int id))
                {
                    id = s_PropertyNames.Count + 1;
                    s_PropertyIds[name] = id;
                    s_PropertyNames.Add(name);
                }
                return id;
            }
        }

        internal static string IdToName(int id)
        {
            lock (s_PropertyIds) return id >= 1 && id <= s_PropertyNames.Count ? s_PropertyNames[id - 1] : "#" + id;
        }

        public static void SetGlobalColor(int nameID, Color value) => s_Globals[nameID] = value;
        public static void SetGlobalColor(string name, Color value) => s_Globals[PropertyToID(name)] = value;
        public static void SetGlobalFloat(int nameID, float value) => s_Globals[nameID] = value;
        public static void SetGlobalFloat(string name, float value) => s_Globals[PropertyToID(name)] = value;
        public static void SetGlobalVector(int nameID, Vector4 value) => s_Globals[nameID] = value;
        public static void SetGlobalVector(string name, Vector4 value) => s_Globals[PropertyToID(name)] = value;
        public static Color GetGlobalColor(int nameID) => s_Globals.TryGetValue(nameID, out object v) && v is Color c ? c : default;
        public static Color GetGlobalColor(string name) => GetGlobalColor(PropertyToID(name));
        public static float GetGlobalFloat(int nameID) => s_Globals.TryGetValue(nameID, out object v) && v is float f ? f : 0f;
        public static float GetGlobalFloat(string name) => GetGlobalFloat(PropertyToID(name));
        public static Vector4 GetGlobalVector(int nameID) => s_Globals.TryGetValue(nameID, out object v) && v is Vector4 f ? f : default;
        public static Vector4 GetGlobalVector(string name) => GetGlobalVector(PropertyToID(name));
    }

    public class Material : Object
    {
        private Dictionary<string, object> m_Values = new Dictionary<string, object>();
        private HashSet<string> m_Keywords = new HashSet<string>();
        private int m_RenderQueue = -1;

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        // A copy of the source: shader, values, keywords and settings.
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            m_Values = new Dictionary<string, object>(source.m_Values);
            m_Keywords = new HashSet<string>(source.m_Keywords);
            m_RenderQueue = source.m_RenderQueue;
            enableInstancing = source.enableInstancing;
            doubleSidedGI = source.doubleSidedGI;
            globalIlluminationFlags = source.globalIlluminationFlags;
        }

        public Shader shader { get; set; }
        public bool enableInstancing { get; set; }
        public bool doubleSidedGI { get; set; }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; } = MaterialGlobalIlluminationFlags.EmissiveIsBlack;

        // -1 means "the shader's queue", as in Unity.
        public int renderQueue
        {
            get => m_RenderQueue >= 0 ? m_RenderQueue : shader != null ? shader.renderQueue : 2000;
            set => m_RenderQueue = value;
        }

        public string[] shaderKeywords
        {
            get => new List<string>(m_Keywords).ToArray();
            set => m_Keywords = new HashSet<string>(value ?? Array.Empty<string>());
        }

        public void EnableKeyword(string keyword) => m_Keywords.Add(keyword);
        public void DisableKeyword(string keyword) => m_Keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => m_Keywords.Contains(keyword);

        public Color color
        {
            get => GetColor("_Color");
            set => SetColor("_Color", value);
        }

        public Texture mainTexture
        {
            get => GetTexture("_MainTex");
            set => SetTexture("_MainTex", value);
        }

        // True when the material's shader declares the property.
        public bool HasProperty(string name) => shader != null && shader.FindPropertyIndex(name) >= 0;
        public bool HasProperty(int nameID) => HasProperty(Shader.IdToName(nameID));

        private T Get<T>(string name, T fallback)
        {
            if (m_Values.TryGetValue(name, out object v) && v is T t) return t;
            if (shader != null && shader.m_Defaults.TryGetValue(name, out object d) && d is T dt) return dt;
            return fallback;
        }

        public void SetFloat(string name, float value) => m_Values[name] = value;
        public void SetFloat(int nameID, float value) => SetFloat(Shader.IdToName(nameID), value);
        public float GetFloat(string name) => Get(name, 0f);
        public float GetFloat(int nameID) => GetFloat(Shader.IdToName(nameID));
        public void SetInt(string name, int value) => m_Values[name] = (float)value;
        public int GetInt(string name) => (int)GetFloat(name);
        public void SetColor(string name, Color value) => m_Values[name] = value;
        public void SetColor(int nameID, Color value) => SetColor(Shader.IdToName(nameID), value);
        public Color GetColor(string name) => Get(name, default(Color));
        public Color GetColor(int nameID) => GetColor(Shader.IdToName(nameID));
        public void SetVector(string name, Vector4 value) => m_Values[name] = value;
        public void SetVector(int nameID, Vector4 value) => SetVector(Shader.IdToName(nameID), value);
        public Vector4 GetVector(string name) => Get(name, default(Vector4));
        public Vector4 GetVector(int nameID) => GetVector(Shader.IdToName(nameID));
        public void SetTexture(string name, Texture value) => m_Values[name] = value;
        public void SetTexture(int nameID, Texture value) => SetTexture(Shader.IdToName(nameID), value);
        public Texture GetTexture(string name) => Get<Texture>(name, null);
        public Texture GetTexture(int nameID) => GetTexture(Shader.IdToName(nameID));
        public void SetFloatArray(string name, float[] values) => m_Values[name] = (float[])values.Clone();
        public void SetFloatArray(string name, List<float> values) => m_Values[name] = values.ToArray();
        public float[] GetFloatArray(string name) => m_Values.TryGetValue(name, out object v) && v is float[] a ? (float[])a.Clone() : null;

        // Offset and scale are kept as one "_ST" vector per texture, as Unity's shaders see them.
        public Vector2 GetTextureOffset(string name)
        {
            Vector4 st = Get(name + "_ST", new Vector4(1f, 1f, 0f, 0f));
            return new Vector2(st.z, st.w);
        }

        public Vector2 GetTextureScale(string name)
        {
            Vector4 st = Get(name + "_ST", new Vector4(1f, 1f, 0f, 0f));
            return new Vector2(st.x, st.y);
        }

        public void SetTextureOffset(string name, Vector2 value)
        {
            Vector2 scale = GetTextureScale(name);
            m_Values[name + "_ST"] = new Vector4(scale.x, scale.y, value.x, value.y);
        }

        public void SetTextureScale(string name, Vector2 value)
        {
            Vector2 offset = GetTextureOffset(name);
            m_Values[name + "_ST"] = new Vector4(value.x, value.y, offset.x, offset.y);
        }

        public void CopyPropertiesFromMaterial(Material mat)
        {
            m_Values = new Dictionary<string, object>(mat.m_Values);
            m_Keywords = new HashSet<string>(mat.m_Keywords);
        }

        internal override Object StandInCloneAsset() => new Material(this);
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, object> m_Values = new Dictionary<string, object>();

        public bool isEmpty => m_Values.Count == 0;
        public void Clear() => m_Values.Clear();

        public void SetFloat(string name, float value) => m_Values[name] = value;
        public void SetFloat(int nameID, float value) => SetFloat(Shader.IdToName(nameID), value);
        public void SetColor(string name, Color value) => m_Values[name] = value;
        public void SetColor(int nameID, Color value) => SetColor(Shader.IdToName(nameID), value);
        public void SetVector(string name, Vector4 value) => m_Values[name] = value;
        public void SetVector(int nameID, Vector4 value) => SetVector(Shader.IdToName(nameID), value);
        public void SetTexture(string name, Texture value) => m_Values[name] = value;
        public void SetTexture(int nameID, Texture value) => SetTexture(Shader.IdToName(nameID), value);
        public float GetFloat(string name) => m_Values.TryGetValue(name, out object v) && v is float f ? f : 0f;
        public float GetFloat(int nameID) => GetFloat(Shader.IdToName(nameID));
        public Color GetColor(string name) => m_Values.TryGetValue(name, out object v) && v is Color c ? c : default;
        public Color GetColor(int nameID) => GetColor(Shader.IdToName(nameID));
        public Vector4 GetVector(string name) => m_Values.TryGetValue(name, out object v) && v is Vector4 c ? c : default;
        public Vector4 GetVector(int nameID) => GetVector(Shader.IdToName(nameID));
        public Texture GetTexture(string name) => m_Values.TryGetValue(name, out object v) ? v as Texture : null;
        public Texture GetTexture(int nameID) => GetTexture(Shader.IdToName(nameID));
        public bool HasProperty(string name) => m_Values.ContainsKey(name);
    }

    public class Renderer : Component
    {
        private Material[] m_Materials = Array.Empty<Material>();
        private bool m_OwnsInstances;
        [NonSerialized] private Dictionary<string, object> m_Block;

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public Transform probeAnchor { get; set; }
        public int lightmapIndex { get; set; } = -1;
        public Vector4 lightmapScaleOffset { get; set; } = new Vector4(1f, 1f, 0f, 0f);
        public int realtimeLightmapIndex { get; set; } = -1;
        public Vector4 realtimeLightmapScaleOffset { get; set; } = new Vector4(1f, 1f, 0f, 0f);
        public bool allowOcclusionWhenDynamic { get; set; } = true;
        public int sortingOrder { get; set; }
        public uint renderingLayerMask { get; set; } = 1;

        public bool isVisible => false;

        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set
            {
                if (m_Materials.Length == 0) m_Materials = new Material[1];
                else m_Materials = (Material[])m_Materials.Clone();
                m_Materials[0] = value;
                m_OwnsInstances = false;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])m_Materials.Clone();
            set
            {
                m_Materials = value == null ? Array.Empty<Material>() : (Material[])value.Clone();
                m_OwnsInstances = false;
            }
        }

        // As in Unity, reading material(s) gives this renderer its own copies.
        public Material material
        {
            get
            {
                OwnInstances();
                return sharedMaterial;
            }
            set => sharedMaterial = value;
        }

        public Material[] materials
        {
            get
            {
                OwnInstances();
                return sharedMaterials;
            }
            set => sharedMaterials = value;
        }

        private void OwnInstances()
        {
            if (m_OwnsInstances) return;
            var copies = new Material[m_Materials.Length];
            for (int i = 0; i < copies.Length; i++)
            {
                if (m_Materials[i] == null) continue;
                copies[i] = new Material(m_Materials[i]) { name = m_Materials[i].name + " (Instance)" };
            }
            m_Materials = copies;
            m_OwnsInstances = true;
        }

        // World box of the mesh this renderer draws (a point at the position when there is none).
        public Bounds bounds
        {
            get
            {
                MeshFilter filter = GetComponent<MeshFilter>();
                if (filter != null && filter.sharedMesh != null)
                    return StandInBounds.Transform(filter.sharedMesh.bounds, transform.localToWorldMatrix);
                return new Bounds(transform.position, Vector3.zero);
            }
        }

        public Bounds localBounds
        {
            get
            {
                MeshFilter filter = GetComponent<MeshFilter>();
                return filter != null && filter.sharedMesh != null ? filter.sharedMesh.bounds : default;
            }
        }

        public bool HasPropertyBlock() => m_Block != null;

        public void SetPropertyBlock(MaterialPropertyBlock properties) =>
            m_Block = properties == null || properties.isEmpty ? null : new Dictionary<string, object>(properties.m_Values);

        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            properties.Clear();
            if (m_Block == null) return;
            foreach (var kv in m_Block) properties.m_Values[kv.Key] = kv.Value;
        }
    }

    public class MeshRenderer : Renderer { }

    public class Texture : Object
    {
        public int width { get; set; }
        public int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public int anisoLevel { get; set; } = 1;
        public virtual int mipmapCount => 1;
    }

    public class Texture2D : Texture
    {
        private static Texture2D s_White;
        private readonly bool m_MipChain;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
            m_MipChain = mipChain;
        }

        public TextureFormat format { get; }

        public override int mipmapCount
        {
            get
            {
                if (!m_MipChain) return 1;
                int count = 1;
                for (int size = Math.Max(width, height); size > 1; size >>= 1) count++;
                return count;
            }
        }

        public static Texture2D whiteTexture => s_White ??= new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width;
            this.height = height;
            this.depth = depth;
            this.format = format;
        }

        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) =>
            new Sprite { texture = texture, rect = rect, pivot = pivot };
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
    }

    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;

        // The first enabled camera tagged MainCamera on an active object.
        public static Camera main
        {
            get
            {
                foreach (Camera c in Object.FindObjectsOfType<Camera>())
                {
                    if (c.enabled && c.CompareTag("MainCamera")) return c;
                }
                return null;
            }
        }
    }

    public static class RenderSettings
    {
        public static Color ambientLight { get; set; } = new Color(0.2f, 0.2f, 0.2f, 1f);
        public static bool fog { get; set; }
        public static Color fogColor { get; set; } = Color.gray;
        public static float fogDensity { get; set; } = 0.01f;
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }

    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }

    public enum ReflectionProbeUsage { Off = 0, BlendProbes = 1, BlendProbesAndSkybox = 2, Simple = 3 }

    public enum ShaderPropertyType { Color = 0, Vector = 1, Float = 2, Range = 3, Texture = 4, Int = 5 }

    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
}
