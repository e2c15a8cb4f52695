// Stand-in for the Unity engine (not Unity's code): UnityEngine.RenderTexture. A size and a descriptor; nothing is rendered.
namespace UnityEngine
{
    public class RenderTexture : Texture
    {
        private RenderTextureDescriptor m_Descriptor;

        public RenderTexture(RenderTextureDescriptor desc)
        {
            m_Descriptor = desc;
            m_Width = desc.width;
            m_Height = desc.height;
        }

        public RenderTextureDescriptor descriptor => m_Descriptor;

        public bool sRGB => m_Descriptor.sRGB;

        public static RenderTexture GetTemporary(RenderTextureDescriptor desc) => new RenderTexture(desc);

        public static void ReleaseTemporary(RenderTexture temp)
        {
        }
    }
}
