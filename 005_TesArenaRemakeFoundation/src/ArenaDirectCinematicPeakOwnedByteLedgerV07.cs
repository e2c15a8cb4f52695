namespace TesArenaRemake.Foundation;

/// <summary>
/// Bytes a direct cinematic decode owned at its peak: the fixed identity-phase budget, the source
/// bytes held while decoding, the decoder's working buffers and the decoded RGBA frames.
/// </summary>
public sealed record ArenaDirectCinematicPeakOwnedByteLedgerV07(
    long IdentityPhaseBytes,
    long SourceBytes,
    long DecodeWorkingBytes,
    long DecodedRgbaBytes)
{
    /// <summary>
    /// Checked sum of the four parts, so an overflow throws instead of wrapping.
    /// </summary>
    public long PeakOwnedBytes =>
        checked(IdentityPhaseBytes + SourceBytes + DecodeWorkingBytes + DecodedRgbaBytes);
}
