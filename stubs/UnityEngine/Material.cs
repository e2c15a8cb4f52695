// Stand-in for the Unity engine (not Unity's code): UnityEngine.Material. A shader reference and property values kept in
// dictionaries by property id; nothing is rendered. HasProperty is true for a property given a value
// on this material (there is no shader code to declare properties).
using System.Collections.Generic;

namespace UnityEngine
{
    public class Material : Object
    {
        private const string ColorProperty = "_Color";
        private const string MainTexProperty = "_MainTex";
        private const string MainTexScaleOffsetProperty = "_MainTex_ST";

        private Dictionary<int, float> m_Floats = new Dictionary<int, float>();
        private Dictionary<int, Color> m_Colors = new Dictionary<int, Color>();
        private Dictionary<int, Vector4> m_Vectors = new Dictionary<int, Vector4>();
        private Dictionary<int, Texture> m_Textures = new Dictionary<int, Texture>();
        private HashSet<string> m_Keywords = new HashSet<string>();
        private int m_RenderQueue = -1;

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        /// <summary>A copy of the source's shader, name, values, keywords and queue.</summary>
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            m_Floats = new Dictionary<int, float>(source.m_Floats);
            m_Colors = new Dictionary<int, Color>(source.m_Colors);
            m_Vectors = new Dictionary<int, Vector4>(source.m_Vectors);
            m_Textures = new Dictionary<int, Texture>(source.m_Textures);
            m_Keywords = new HashSet<string>(source.m_Keywords);
            m_RenderQueue = source.m_RenderQueue;
            enableInstancing = source.enableInstancing;
        }

        public Shader shader { get; set; }

        /// <summary>-1 (the default) means the shader's queue.</summary>
        public int renderQueue
        {
            get => m_RenderQueue >= 0 ? m_RenderQueue : shader != null ? shader.renderQueue : 2000;
            set => m_RenderQueue = value;
        }

        public bool enableInstancing { get; set; }

        public Color color
        {
            // Always _Color here; Unity uses the shader's [MainColor] property when one is
            // declared, else _Color.
            get => GetColor(ColorProperty);
            set => SetColor(ColorProperty, value);
        }

        public Texture mainTexture
        {
            // Always _MainTex here; Unity uses the shader's [MainTexture] property when one is
            // declared.
            get => GetTexture(MainTexProperty);
            set => SetTexture(MainTexProperty, value);
        }

        public Vector2 mainTextureScale
        {
            get
            {
                var st = ScaleOffset();
                return new Vector2(st.x, st.y);
            }
            set
            {
                var st = ScaleOffset();
                SetVector(MainTexScaleOffsetProperty, new Vector4(value.x, value.y, st.z, st.w));
            }
        }

        public Vector2 mainTextureOffset
        {
            get
            {
                var st = ScaleOffset();
                return new Vector2(st.z, st.w);
            }
            set
            {
                var st = ScaleOffset();
                SetVector(MainTexScaleOffsetProperty, new Vector4(st.x, st.y, value.x, value.y));
            }
        }

        private Vector4 ScaleOffset() =>
            m_Vectors.TryGetValue(Shader.PropertyToID(MainTexScaleOffsetProperty), out var st) ? st : new Vector4(1f, 1f, 0f, 0f);

        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));

        public bool HasProperty(int nameID) =>
            m_Floats.ContainsKey(nameID) || m_Colors.ContainsKey(nameID) || m_Vectors.ContainsKey(nameID) || m_Textures.ContainsKey(nameID);

        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => m_Floats[nameID] = value;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => m_Floats.TryGetValue(nameID, out var value) ? value : 0f;

        public void SetInt(string name, int value) => SetFloat(name, value);
        public int GetInt(string name) => (int)GetFloat(name);

        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => m_Colors[nameID] = value;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => m_Colors.TryGetValue(nameID, out var value) ? value : new Color(1f, 1f, 1f, 1f);

        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);
        public void SetVector(int nameID, Vector4 value) => m_Vectors[nameID] = value;
        public Vector4 GetVector(string name) => GetVector(Shader.PropertyToID(name));
        public Vector4 GetVector(int nameID) => m_Vectors.TryGetValue(nameID, out var value) ? value : default;

        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => m_Textures[nameID] = value;
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int nameID) => m_Textures.TryGetValue(nameID, out var value) ? value : null;

        public void EnableKeyword(string keyword) => m_Keywords.Add(keyword);
        public void DisableKeyword(string keyword) => m_Keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => m_Keywords.Contains(keyword);
    }
}
