/*
 * Holds a decoded cinematic as one contiguous RGBA byte array, laid out frame after frame, and
 * copies single frames into caller buffers of exactly one frame's size. Disposing drops the array,
 * so any later copy throws.
 */
using System;
using System.Threading;

namespace TesArenaRemake.Foundation;

public sealed class ArenaDirectCinematicDecodedRgbaFamilyV07 : IDisposable
{
    private byte[]? rgba;

    internal ArenaDirectCinematicDecodedRgbaFamilyV07(
        int width,
        int height,
        int physicalFrameCount,
        byte[] rgba,
        ArenaDirectCinematicPeakOwnedByteLedgerV07 peakOwnedByteLedger)
    {
        Width = width;
        Height = height;
        PhysicalFrameCount = physicalFrameCount;
        this.rgba = rgba ?? throw new ArgumentNullException(nameof(rgba));
        PeakOwnedByteLedger = peakOwnedByteLedger ?? throw new ArgumentNullException(nameof(peakOwnedByteLedger));
    }

    public int Width { get; }
    public int Height { get; }
    public int PhysicalFrameCount { get; }
    /// <summary>
    /// Four bytes per pixel: for example, 320x200 gives 256000 bytes. Checked arithmetic throws on
    /// overflow instead of wrapping.
    /// </summary>
    public int BytesPerFrame => checked(Width * Height * 4);
    public long OwnedRgbaBytes => rgba?.LongLength ?? 0;
    public ArenaDirectCinematicPeakOwnedByteLedgerV07 PeakOwnedByteLedger { get; }

    public void CopyPhysicalFrameRgba(int physicalIndex, byte[] destination)
    {
        // Reading the field once keeps a concurrent Dispose from nulling the array partway through
        // the copy.
        var source = rgba;
        if (source is null)
        {
            throw new ObjectDisposedException(nameof(ArenaDirectCinematicDecodedRgbaFamilyV07));
        }
        // The unsigned compare rejects negative indexes and indexes at or past the frame count in
        // one test.
        if ((uint)physicalIndex >= (uint)PhysicalFrameCount)
        {
            throw new ArgumentOutOfRangeException(nameof(physicalIndex));
        }
        if (destination is null || destination.Length != BytesPerFrame)
        {
            throw new ArgumentException("DIRECT_CINEMATIC_FRAME_DESTINATION_LENGTH_INVALID", nameof(destination));
        }
        // With 256000 bytes per frame, frame 2 starts at offset 512000.
        Buffer.BlockCopy(source, checked(physicalIndex * BytesPerFrame), destination, 0, BytesPerFrame);
    }

    /// <summary>
    /// The atomic swap to null makes OwnedRgbaBytes report 0, and disposing again does nothing.
    /// </summary>
    public void Dispose() => Interlocked.Exchange(ref rgba, null);
}
