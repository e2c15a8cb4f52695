using UnityEngine;

namespace TesArenaRemake.Foundation
{
    /// <summary>
    /// Unity-local source-side marker for the S57.16 replacement-audio
    /// in-memory path. It copies only counts and replacement filenames;
    /// no generated WAV files, decoded raw audio, Arena bytes, or Unity assets.
    /// </summary>
    public sealed class ArenaGrayboxReplacementAudioMarker : MonoBehaviour
    {
        /// <summary>
        /// Scheme comes from the shared policy class like the other markers.
        /// </summary>
        public string Scheme = ArenaRuntimeActivationOwnershipPolicy.ReplacementAudioScheme;
        public int LevelCount;
        public int EntryCount;
        public int ReplacementCount;
        /// <summary>
        /// Counts entries served from a local install held in memory rather than a generated file.
        /// </summary>
        public int LocalInstallFallbackInMemoryCount;
        /// <summary>
        /// Filenames are packed into one string, so the delimiter is whatever the writer used.
        /// </summary>
        public string ReplacementFilenames = "";
        public string DataBoundary = "Unity-local replacement-audio presentation metadata only; no generated WAV files, decoded raw audio, Arena asset bytes, graybox PNG/mesh/scene files, or Unity assets";
    }
}
