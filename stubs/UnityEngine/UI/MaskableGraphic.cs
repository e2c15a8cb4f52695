// Stand-in for the Unity engine (not Unity's code): UnityEngine.UI.MaskableGraphic (draws nothing).
namespace UnityEngine.UI
{
    public abstract class MaskableGraphic : Graphic
    {
    }
}
