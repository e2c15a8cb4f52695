// Stand-in for the Unity engine (not Unity's code): UnityEngine.AudioSource. State only, no sound: a playing source's time
// advances with StandInPlayerLoop.Tick and it stops at the clip's end unless it loops.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class AudioSource : Behaviour
    {
        private static readonly List<AudioSource> sources = new List<AudioSource>();

        private bool playing;
        private bool paused;
        private float playTime;

        public AudioClip clip { get; set; }

        public float volume { get; set; } = 1f;

        public bool loop { get; set; }

        public bool playOnAwake { get; set; } = true;

        public int priority { get; set; } = 128;

        public float dopplerLevel { get; set; } = 1f;

        public float spatialBlend { get; set; }

        public float spread { get; set; }

        public AudioRolloffMode rolloffMode { get; set; } = AudioRolloffMode.Logarithmic;

        public bool isPlaying
        {
            get { return playing && !paused; }
        }

        public float time
        {
            get { return playTime; }
            set { playTime = value < 0f ? 0f : value; }
        }

        public int timeSamples
        {
            get { return clip != null ? (int)(playTime * clip.frequency) : 0; }
        }

        public void Play()
        {
            playing = clip != null;
            paused = false;
            playTime = 0f;
        }

        /// <summary>
        /// The time argument is ignored and playback starts at once, whereas Unity waits until the
        /// given AudioSettings.dspTime before it starts the clip.
        /// </summary>
        public void PlayScheduled(double time)
        {
            Play();
        }

        /// <summary>
        /// Does nothing here; Unity plays the clip once on top of whatever the source is playing,
        /// without changing clip or isPlaying.
        /// </summary>
        public void PlayOneShot(AudioClip clip)
        {
        }

        /// <summary>
        /// Does nothing here, like the overload above; Unity plays the clip once, scaled by
        /// volumeScale.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
        }

        public void Stop()
        {
            playing = false;
            paused = false;
            playTime = 0f;
        }

        public void Pause()
        {
            paused = playing;
        }

        public void UnPause()
        {
            paused = false;
        }

        /// <summary>
        /// The curve is ignored here, whereas Unity applies it to the source's rolloff, spatial
        /// blend, reverb zone mix or spread.
        /// </summary>
        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve)
        {
        }

        // ---- stand-in internals ----

        internal override void HandleAttached()
        {
            sources.Add(this);
        }

        internal override void HandleActivated()
        {
            if (playOnAwake && enabled && clip != null && !playing)
            {
                Play();
            }
        }

        internal override void HandleDestroying()
        {
            sources.Remove(this);
        }

        internal static void AdvanceAll(float deltaTime)
        {
            foreach (var source in sources.ToArray())
            {
                if (!source.isPlaying || source.isDestroyed || !source.isActiveAndEnabled)
                {
                    continue;
                }

                var length = source.clip != null ? source.clip.length : 0f;
                source.playTime += deltaTime;
                if (source.playTime >= length)
                {
                    if (source.loop && length > 0f)
                    {
                        source.playTime %= length;
                    }
                    else
                    {
                        source.Stop();
                    }
                }
            }
        }

        internal static void ResetState()
        {
            sources.Clear();
        }
    }
}
