// Stand-in for the Unity engine (not Unity's code): UnityEngine.Texture. Size and sampling settings of a texture;
// nothing is uploaded to a GPU.
namespace UnityEngine
{
    public class Texture : Object
    {
        internal int m_Width;
        internal int m_Height;

        protected Texture()
        {
        }

        public int width => m_Width;
        public int height => m_Height;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public int anisoLevel { get; set; } = 1;
    }
}
