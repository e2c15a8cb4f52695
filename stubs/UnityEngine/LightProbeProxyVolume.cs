// Stand-in for the Unity engine (not Unity's code): UnityEngine.LightProbeProxyVolume. Only named by Graphics.DrawMeshInstanced
// (the code passes null).
namespace UnityEngine
{
    public sealed class LightProbeProxyVolume : Behaviour
    {
    }
}
