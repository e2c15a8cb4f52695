// Stand-in for the Unity engine (not Unity's code): UnityEngine.UI.Text, its text only (draws nothing).
namespace UnityEngine.UI
{
    public class Text : MaskableGraphic
    {
        public virtual string text { get; set; } = string.Empty;
    }
}
