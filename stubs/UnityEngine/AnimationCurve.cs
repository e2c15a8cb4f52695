// Stand-in for the Unity engine (not Unity's code): UnityEngine.AnimationCurve. Holds the straight line the code builds;
// audio curves are not applied by the stand-in.
namespace UnityEngine
{
    public sealed class AnimationCurve
    {
        private readonly float[] times;
        private readonly float[] values;

        private AnimationCurve(float[] times, float[] values)
        {
            this.times = times;
            this.values = values;
        }

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd) =>
            new AnimationCurve(new[] { timeStart, timeEnd }, new[] { valueStart, valueEnd });
    }
}
