// Stand-in for the Unity engine (not Unity's code): UnityEngine.AudioClip. Sample data kept as interleaved floats;
// nothing is played.
using System;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        private float[] m_Data = Array.Empty<float>();
        private int m_Samples;
        private int m_Channels;
        private int m_Frequency;

        private AudioClip()
        {
        }

        /// <summary>Clips made by Create are Loaded; a loader may set another state.</summary>
        internal AudioDataLoadState m_LoadState = AudioDataLoadState.Loaded;

        public int samples => m_Samples;
        public int channels => m_Channels;
        public int frequency => m_Frequency;
        public float length => m_Frequency > 0 ? (float)m_Samples / m_Frequency : 0f;
        public AudioDataLoadState loadState => m_LoadState;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0) throw new ArgumentException("Length of created clip must be larger than 0");
            if (channels <= 0) throw new ArgumentException("Number of channels in created clip must be greater than 0");
            if (frequency <= 0) throw new ArgumentException("Frequency in created clip must be greater than 0");
            return new AudioClip
            {
                name = name,
                m_Samples = lengthSamples,
                m_Channels = channels,
                m_Frequency = frequency,
                m_Data = new float[lengthSamples * channels],
            };
        }

        public bool LoadAudioData()
        {
            if (m_LoadState == AudioDataLoadState.Unloaded) m_LoadState = AudioDataLoadState.Loaded;
            return m_LoadState == AudioDataLoadState.Loaded;
        }

        /// <summary>Writes interleaved samples from sample frame offsetSamples on, wrapping at the clip's end as Unity does.</summary>
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || m_Data.Length == 0 || offsetSamples < 0 || offsetSamples >= m_Samples) return false;
            var start = offsetSamples * m_Channels;
            for (var i = 0; i < data.Length; i++) m_Data[(start + i) % m_Data.Length] = data[i];
            return true;
        }

        /// <summary>Reads interleaved samples from sample frame offsetSamples on, wrapping at the clip's end as Unity does.</summary>
        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null || m_Data.Length == 0 || offsetSamples < 0 || offsetSamples >= m_Samples) return false;
            var start = offsetSamples * m_Channels;
            for (var i = 0; i < data.Length; i++) data[i] = m_Data[(start + i) % m_Data.Length];
            return true;
        }
    }
}
