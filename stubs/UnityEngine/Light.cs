// Stand-in for the Unity engine (not Unity's code): UnityEngine.Light, settings only (no lighting is computed).
namespace UnityEngine
{
    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;

        public Color color { get; set; } = new Color(1f, 1f, 1f, 1f);

        public float intensity { get; set; } = 1f;

        public LightShadows shadows { get; set; } = LightShadows.None;
    }
}
