// Stand-in for Unity's rendering-side types (Renderer, Material, Shader, textures, Light, RenderSettings); they hold what is set and draw nothing. Not Unity's code.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum FilterMode { Point = 0, Bilinear = 1 }

    public enum TextureWrapMode { Repeat = 0 }

    public enum TextureFormat
    {
        RGBA32 = 4
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0
    }

    [Flags]
    public enum MaterialGlobalIlluminationFlags
    {
        None = 0,
        EmissiveIsBlack = 4
    }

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

        /// <summary>
        /// Always true in this stub, while Unity reports whether the shader can run on the current
        /// graphics hardware.
        /// </summary>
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

        public static void SetGlobalColor(int nameID, Color value) => s_Globals[nameID] = value;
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

        public void DisableKeyword(string keyword) => m_Keywords.Remove(keyword);

        public Color color
        {
            get => GetColor("_Color");
            set => SetColor("_Color", value);
        }

        // True when the material's shader declares the property.
        public bool HasProperty(string name) => shader != null && shader.FindPropertyIndex(name) >= 0;

        private T Get<T>(string name, T fallback)
        {
            if (m_Values.TryGetValue(name, out object v) && v is T t) return t;
            if (shader != null && shader.m_Defaults.TryGetValue(name, out object d) && d is T dt) return dt;
            return fallback;
        }

        public void SetFloat(string name, float value) => m_Values[name] = value;
        public float GetFloat(string name) => Get(name, 0f);
        public void SetColor(string name, Color value) => m_Values[name] = value;
        public Color GetColor(string name) => Get(name, default(Color));
        /// <summary>
        /// Only a value stored as a Vector4 is found. No setter here stores one, and a color set
        /// with SetColor is not converted, so a color property reads as the zero vector. Unity
        /// returns a color property's value as a Vector4.
        /// </summary>
        public Vector4 GetVector(string name) => Get(name, default(Vector4));
        public void SetTexture(string name, Texture value) => m_Values[name] = value;
        public Texture GetTexture(string name) => Get<Texture>(name, null);
        public void SetFloatArray(string name, float[] values) => m_Values[name] = (float[])values.Clone();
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

        internal override Object StandInCloneAsset() => new Material(this);
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, object> m_Values = new Dictionary<string, object>();

        public bool isEmpty => m_Values.Count == 0;
        public void Clear() => m_Values.Clear();
    }

    public class Renderer : Component
    {
        private Material[] m_Materials = Array.Empty<Material>();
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

        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set
            {
                if (m_Materials.Length == 0) m_Materials = new Material[1];
                else m_Materials = (Material[])m_Materials.Clone();
                m_Materials[0] = value;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])m_Materials.Clone();
            set
            {
                m_Materials = value == null ? Array.Empty<Material>() : (Material[])value.Clone();
            }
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
        public RenderTextureFormat format { get; set; }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }

        /// <summary>
        /// The pivot is stored exactly as given. Unity takes this argument as a fraction of the
        /// rect (0 to 1) but reports Sprite.pivot in pixels, so the two can differ here.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) =>
            new Sprite { texture = texture, rect = rect, pivot = pivot };
    }

    public class Light : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
    }

    public static class RenderSettings
    {
        public static Color ambientLight { get; set; } = new Color(0.2f, 0.2f, 0.2f, 1f);
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1 }

    public enum LightProbeUsage { Off = 0, BlendProbes = 1 }

    public enum ReflectionProbeUsage { Off = 0, BlendProbes = 1 }

    public enum ShaderPropertyType { Color = 0, Vector = 1, Float = 2, Range = 3, Texture = 4 }
}
