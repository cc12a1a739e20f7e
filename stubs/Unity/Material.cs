// Stand-in for UnityEngine's Shader and Material: named shaders with their property lists, and property bags.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShaderPropertyType { Color = 0, Vector = 1, Float = 2, Range = 3, Texture = 4 }

    /// <summary>
    /// Unity's ShadowCastingMode also has TwoSided and ShadowsOnly; this stub has only Off and On.
    /// </summary>
    public enum ShadowCastingMode { Off = 0, On = 1 }
}

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        internal int queue;
        private Shader() { }
        internal (string name, ShaderPropertyType type, Vector4 value)[] props;

        private static Vector4 V(float x, float y, float z, float w) => new Vector4(x, y, z, w);
        private static readonly Vector4 White = V(1f, 1f, 1f, 1f), Black = V(0f, 0f, 0f, 1f);

        private static (string, ShaderPropertyType, Vector4) P(string n, ShaderPropertyType t, float f = 0f) => (n, t, V(f, 0f, 0f, 0f));
        private static (string, ShaderPropertyType, Vector4) C(string n, Vector4 c) => (n, ShaderPropertyType.Color, c);

        private static Shader Make(string name, int queue, params (string, ShaderPropertyType, Vector4)[] props)
            => new Shader { name = name, queue = queue, props = props };

        private static Shader[] Additive(params string[] names) => names.Select(n => Make(n, 3000,
            C("_TintColor", V(0.5f, 0.5f, 0.5f, 0.5f)), P("_MainTex", ShaderPropertyType.Texture),
            P("_InvFade", ShaderPropertyType.Range, 1f))).ToArray();

        /// <summary>The shaders this stand-in knows, with the main properties of Unity's built-in ones.</summary>
        private static Dictionary<string, Shader> known;

        private static Dictionary<string, Shader> Known()
        {
            // Built once; built again only if a reset of the world destroyed them.
            if (known != null && known.Values.All(s => (bool)s)) return known;
            var list = new List<Shader>
            {
                Make("Standard", 2000,
                    C("_Color", White), P("_MainTex", ShaderPropertyType.Texture), P("_Cutoff", ShaderPropertyType.Range, 0.5f),
                    P("_Glossiness", ShaderPropertyType.Range, 0.5f), P("_Metallic", ShaderPropertyType.Range),
                    P("_MetallicGlossMap", ShaderPropertyType.Texture), P("_BumpScale", ShaderPropertyType.Float, 1f),
                    P("_BumpMap", ShaderPropertyType.Texture), P("_OcclusionMap", ShaderPropertyType.Texture),
                    C("_EmissionColor", Black), P("_EmissionMap", ShaderPropertyType.Texture)),
                Make("Sprites/Default", 3000,
                    P("_MainTex", ShaderPropertyType.Texture), C("_Color", White), P("PixelSnap", ShaderPropertyType.Float),
                    C("_RendererColor", White), ("_Flip", ShaderPropertyType.Vector, V(1f, 1f, 1f, 1f)),
                    P("_AlphaTex", ShaderPropertyType.Texture), P("_EnableExternalAlpha", ShaderPropertyType.Float)),
                Make("Hidden/Internal-Colored", 3000,
                    C("_Color", White), P("_SrcBlend", ShaderPropertyType.Float, 5f), P("_DstBlend", ShaderPropertyType.Float, 10f),
                    P("_ZWrite", ShaderPropertyType.Float, 1f), P("_ZTest", ShaderPropertyType.Float, 4f),
                    P("_Cull", ShaderPropertyType.Float), P("_ZBias", ShaderPropertyType.Float)),
                Make("Mobile/Particles/Additive", 3000, P("_MainTex", ShaderPropertyType.Texture)),
            };
            list.AddRange(Additive("Legacy Shaders/Particles/Additive", "Particles/Additive"));
            foreach (Shader s in list) s.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return known = list.ToDictionary(s => s.name);
        }

        /// <summary>The named shader, or a real null (not a destroyed object) when the build has none of that name.</summary>
        public static Shader Find(string name) => Known().TryGetValue(name, out Shader s) ? s : null;

        public int GetPropertyCount() => props.Length;
        public string GetPropertyName(int propertyIndex) => props[propertyIndex].name;
        public ShaderPropertyType GetPropertyType(int propertyIndex) => props[propertyIndex].type;
        internal bool Has(string name) => props.Any(p => p.name == name);
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Vector4> vectors = new Dictionary<string, Vector4>();
        private readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        private readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        private readonly List<string> keywords = new List<string>();
        private Shader shader_;

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Material(Material source)
        {
            name = source.name;
            shader_ = source.shader_;
            vectors = new Dictionary<string, Vector4>(source.vectors);
            floats = new Dictionary<string, float>(source.floats);
            textures = new Dictionary<string, Texture>(source.textures);
            keywords = new List<string>(source.keywords);
        }

        /// <summary>Setting a shader fills in the defaults of the properties the material doesn't hold yet.</summary>
        public Shader shader
        {
            get => shader_;
            set
            {
                shader_ = value;
                if (value == null) return;
                foreach (var p in value.props)
                {
                    if (p.type == ShaderPropertyType.Texture) { if (!textures.ContainsKey(p.name)) textures[p.name] = null; }
                    else if (p.type == ShaderPropertyType.Float || p.type == ShaderPropertyType.Range) { if (!floats.ContainsKey(p.name)) floats[p.name] = p.value.x; }
                    else if (!vectors.ContainsKey(p.name)) vectors[p.name] = p.value;
                }
            }
        }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        /// <summary>
        /// Read-only here and always the shader's queue; Unity's Material.renderQueue can also be
        /// set per material.
        /// </summary>
        public int renderQueue => shader_ ? shader_.queue : 2000;
        /// <summary>
        /// Read-only here; Unity lets shaderKeywords be assigned and also offers DisableKeyword,
        /// which this stub lacks.
        /// </summary>
        public string[] shaderKeywords => keywords.ToArray();

        public void EnableKeyword(string keyword)
        {
            if (!keywords.Contains(keyword)) keywords.Add(keyword);
        }

        public bool HasProperty(string name) => shader_ && shader_.Has(name);

        public void SetColor(string name, Color value) => vectors[name] = new Vector4(value.r, value.g, value.b, value.a);
        public void SetFloat(string name, float value) => floats[name] = value;
        public void SetTexture(string name, Texture value) => textures[name] = value;

        public Vector4 GetVector(string name) => vectors.TryGetValue(name, out Vector4 v) ? v : new Vector4(0f, 0f, 0f, 0f);
        public Color GetColor(string name)
        {
            Vector4 v = GetVector(name);
            return new Color(v.x, v.y, v.z, v.w);
        }
        public float GetFloat(string name) => floats.TryGetValue(name, out float f) ? f : 0f;
        public Texture GetTexture(string name) => textures.TryGetValue(name, out Texture t) ? t : null;

        /// <summary>The shader's texture slots, in the shader's order.</summary>
        public string[] GetTexturePropertyNames() =>
            shader_ ? shader_.props.Where(p => p.type == ShaderPropertyType.Texture).Select(p => p.name).ToArray() : new string[0];
    }
}
