// Stand-in for the Unity engine (not Unity's code): UnityEngine.RenderSettings. Scene lighting and fog settings, stored only.
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static class RenderSettings
    {
        public static bool fog { get; set; }
        public static Color fogColor { get; set; } = new Color(0.5f, 0.5f, 0.5f, 1f);
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static float fogStartDistance { get; set; } = 0f;
        public static float fogEndDistance { get; set; } = 300f;
        public static Color ambientLight { get; set; } = new Color(0.212f, 0.227f, 0.259f, 1f);
        public static AmbientMode ambientMode { get; set; } = AmbientMode.Skybox;
        public static Material skybox { get; set; }
    }
}
