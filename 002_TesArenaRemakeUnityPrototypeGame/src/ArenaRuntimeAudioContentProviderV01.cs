using System;
using System.IO;
using TesArenaRemake.Foundation.GameStart;

namespace TesArenaRemake.UnityPrototype.GameStart
{
    /// <summary>
    /// Audio content in direct-source mode: the audio registry, decoded PCM assets and MIDI assets,
    /// each requested from the direct content request by its StreamingAssets key.
    /// </summary>
    public static class ArenaRuntimeAudioContentProviderV01
    {
        private const string RegistryKey = "StreamingAssets/ArenaOriginalAudioV01/ARENA_ORIGINAL_AUDIO_REGISTRY_V01.json";
        private static ArenaOriginalAudioRegistryV01 startupRegistry;
        private static string startupRegistrySession = "";

        public static ArenaOriginalAudioRegistryV01 RequireStartupRegistry()
        {
            if (!ArenaDirectSourceRuntimeV01.Active)
                throw new InvalidOperationException("ORIGINAL_AUDIO_DIRECT_SOURCE_INACTIVE");
            // The registry is read once per validated source session.
            string session = ArenaDirectSourceRuntimeV01.SourceSessionIdentity;
            if (startupRegistry == null || !string.Equals(startupRegistrySession, session, StringComparison.Ordinal))
            {
                startupRegistry = ArenaOriginalAudioRegistryV01.Load(
                    File.ReadAllText(ArenaDirectContentRequestV01.RequireAsset(RegistryKey).ArtifactPath));
                startupRegistrySession = session;
            }
            return startupRegistry;
        }

        /// <summary>The decoded file of a logical asset ("ArenaOriginalAudio/X.wav"), once it exists.</summary>
        public static bool TryGetDecodedAsset(string logicalAsset, out string path) =>
            TryGetAsset(logicalAsset, out path);

        /// <summary>The MIDI file for a MIDI asset key, once it exists.</summary>
        public static bool TryGetMidiAsset(string assetKey, out string path) =>
            TryGetAsset(assetKey, out path);

        private static bool TryGetAsset(string key, out string path)
        {
            path = "";
            if (string.IsNullOrWhiteSpace(key)) throw new ArgumentException("Audio asset key is required.", nameof(key));
            path = ArenaDirectContentRequestV01.RequireAsset(key).ArtifactPath ?? "";
            return path.Length > 0 && File.Exists(path);
        }
    }
}
