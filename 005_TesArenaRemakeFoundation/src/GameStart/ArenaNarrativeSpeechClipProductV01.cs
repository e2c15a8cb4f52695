/*
 * Record carrying a speech clip's sample rate and 16-bit samples, its WAV path, and its source,
 * accepted decoded and materialized hashes.
 */
namespace TesArenaRemake.Foundation.GameStart
{
    public sealed record ArenaNarrativeSpeechClipProductV01(
        string ClipName,
        string RouteSha256,
        string SourceSessionIdentity,
        int SampleRate,
        short[] Samples,
        string WavPath,
        string SourceSha256,
        string AcceptedDecodedSha256,
        string MaterializedSha256);
}
