// Stand-in for the Unity engine (not Unity's code): UnityEngine.Audio.AudioMixerGroup. The game names the namespace
// (using UnityEngine.Audio) but none of its types; this one keeps the namespace present.
namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
        internal AudioMixerGroup()
        {
        }
    }
}
