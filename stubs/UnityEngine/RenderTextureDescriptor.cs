// Stand-in for the Unity engine (not Unity's code): UnityEngine.RenderTextureDescriptor. The settings of a render texture.
namespace UnityEngine
{
    public struct RenderTextureDescriptor
    {
        public RenderTextureDescriptor(int width, int height)
        {
            this.width = width;
            this.height = height;
            msaaSamples = 1;
            depthBufferBits = 0;
            useMipMap = false;
            autoGenerateMips = true;
            enableRandomWrite = false;
            bindMS = false;
            useDynamicScale = false;
            sRGB = false;
        }

        public int width { get; set; }
        public int height { get; set; }
        public int msaaSamples { get; set; }
        public int depthBufferBits { get; set; }
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; }
        public bool enableRandomWrite { get; set; }
        public bool bindMS { get; set; }
        public bool useDynamicScale { get; set; }
        public bool sRGB { get; set; }
    }
}
