// Stand-in for the Unity engine (not Unity's code): UnityEngine.TextMesh, settings only (draws nothing).
namespace UnityEngine
{
    public sealed class TextMesh : Component
    {
        public string text { get; set; } = string.Empty;

        public Font font { get; set; }

        public int fontSize { get; set; }

        public float characterSize { get; set; } = 1f;

        public TextAnchor anchor { get; set; } = TextAnchor.UpperLeft;

        public TextAlignment alignment { get; set; } = TextAlignment.Left;

        public Color color { get; set; } = new Color(1f, 1f, 1f, 1f);
    }
}
