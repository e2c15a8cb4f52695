// Stand-in for the Unity engine (not Unity's code): UnityEngine.Font. A named font; no glyphs are rendered.
namespace UnityEngine
{
    public sealed class Font : Object
    {
        public Font()
        {
        }

        public Font(string name)
        {
            this.name = name;
        }
    }
}
