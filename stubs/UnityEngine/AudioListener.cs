// Stand-in for the Unity engine (not Unity's code): UnityEngine.AudioListener (hears nothing).
namespace UnityEngine
{
    public sealed class AudioListener : Behaviour
    {
    }
}
