// Stand-in for the Unity engine (not Unity's code): UnityEngine.MaterialPropertyBlock. Per-renderer overrides kept by property id.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<int, Texture> m_Textures = new Dictionary<int, Texture>();

        public void Clear() => m_Textures.Clear();

        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => m_Textures[nameID] = value;
        public Texture GetTexture(int nameID) => m_Textures.TryGetValue(nameID, out var value) ? value : null;

        // Renderer.SetPropertyBlock/GetPropertyBlock copy values with this.
        internal void CopyFrom(MaterialPropertyBlock other)
        {
            m_Textures.Clear();
            if (other == null) return;
            foreach (var pair in other.m_Textures) m_Textures[pair.Key] = pair.Value;
        }
    }
}
