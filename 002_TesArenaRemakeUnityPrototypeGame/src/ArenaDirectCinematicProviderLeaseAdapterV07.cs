/*
 * Runs one cinematic family decode on the thread pool and keeps its result until the caller takes
 * it. BeginDecode starts the task, which decodes through the supplied delegate and wraps the
 * frames in a Product. TakeCompletedProduct hands the finished Product over once and clears the
 * pending task, and Dispose releases a finished Product that was never taken. Product checks that
 * all frames share one size and expands palette indices into RGBA bytes on request, reading frames
 * forwards or backwards.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using TesArenaRemake.Foundation;
using TesArenaRemake.UnityPrototype.DevRoom.MapImport;

namespace TesArenaRemake.UnityPrototype.GameStart;

/// <summary>
/// One lease on the session's cinematic decoder: decodes one family off the main thread and hands
/// the finished RGBA product over once. A product that was never taken is released with the lease.
/// </summary>
internal sealed class ArenaDirectCinematicProviderLeaseAdapterV07 : IArenaDirectCinematicProviderLeaseRuntimeV07
{
    private readonly Func<string, ArenaIndexedVisualV01> decode;
    /// <summary>
    /// The running or finished decode; set by BeginDecode and cleared by TakeCompletedProduct or
    /// Dispose, so a lease has at most one decode in flight.
    /// </summary>
    private Task<IArenaDirectCinematicFamilyProductRuntimeV07>? pending;
    private bool disposed;

    public ArenaDirectCinematicProviderLeaseAdapterV07(Func<string, ArenaIndexedVisualV01> decode)
    {
        this.decode = decode ?? throw new ArgumentNullException(nameof(decode));
    }

    public Task BeginDecode(string familyId, CancellationToken cancellationToken)
    {
        if (disposed) throw new ObjectDisposedException(nameof(ArenaDirectCinematicProviderLeaseAdapterV07));
        if (string.IsNullOrWhiteSpace(familyId)) throw new ArgumentException("Cinematic family id is required.", nameof(familyId));
        if (pending != null) throw new InvalidOperationException("DIRECT_CINEMATIC_DECODE_ALREADY_STARTED");
        // Because the token is passed to Task.Run, cancellation before the start leaves the task
        // cancelled without running; errors from decode or from the Product checks fault the
        // returned task.
        pending = Task.Run<IArenaDirectCinematicFamilyProductRuntimeV07>(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            var visual = decode(familyId);
            cancellationToken.ThrowIfCancellationRequested();
            return new Product(familyId, visual);
        }, cancellationToken);
        return pending;
    }

    public IArenaDirectCinematicFamilyProductRuntimeV07 TakeCompletedProduct()
    {
        if (disposed) throw new ObjectDisposedException(nameof(ArenaDirectCinematicProviderLeaseAdapterV07));
        if (pending == null || !pending.IsCompletedSuccessfully) throw new InvalidOperationException("DIRECT_CINEMATIC_PRODUCT_NOT_READY");
        var product = pending.Result;
        // Clearing pending passes ownership of the product to the caller, so Dispose will not
        // release it, and a second take throws.
        pending = null;
        return product;
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        // Only a product that has already finished is disposed; a task still running is not waited
        // on.
        if (pending != null && pending.IsCompletedSuccessfully) pending.Result.Dispose();
        pending = null;
    }

    /// <summary>The decoded frames of one family; frames without their own palette use the world palette.</summary>
    private sealed class Product : IArenaDirectCinematicFamilyProductRuntimeV07
    {
        private ArenaIndexedVisualV01? visual;
        private readonly byte[]? worldPalette;

        public Product(string familyId, ArenaIndexedVisualV01 visual)
        {
            // A family needs at least one frame, and each frame must match the first frame's size
            // with exactly Width * Height indices.
            if (visual == null || visual.Frames.Count == 0) throw new InvalidOperationException("DIRECT_CINEMATIC_FAMILY_EMPTY:" + familyId);
            FamilyId = familyId;
            Width = visual.Frames[0].Width;
            Height = visual.Frames[0].Height;
            foreach (var frame in visual.Frames)
                if (frame.Width != Width || frame.Height != Height || frame.Indices.Length != Width * Height)
                    throw new InvalidOperationException("DIRECT_CINEMATIC_FRAME_SHAPE_MISMATCH:" + familyId);
            // The world palette is fetched only when the first frame has none of its own; a later
            // frame without a palette then fails in CopyPhysicalFrameRgba with
            // DIRECT_CINEMATIC_PALETTE_MISSING.
            worldPalette = visual.Frames[0].PaletteRgb == null
                ? ArenaRuntimeVisualContentProviderV01.RequireActiveOriginalSkyPalette("PAL.COL")
                : null;
            this.visual = visual;
        }

        public string FamilyId { get; }
        public int Width { get; }
        public int Height { get; }
        /// <summary>
        /// Four bytes per pixel: 320 by 200 gives 256000, and an overflow throws instead of
        /// wrapping.
        /// </summary>
        public int BytesPerFrame => checked(Width * Height * 4);

        /// <summary>Visible index i is physical frame i going forward and the i-th from the end in reverse.</summary>
        public int ResolveVisiblePhysicalIndex(int visibleIndex, bool reverse)
        {
            int count = (visual ?? throw new ObjectDisposedException(nameof(Product))).Frames.Count;
            if (visibleIndex < 0 || visibleIndex >= count) throw new ArgumentOutOfRangeException(nameof(visibleIndex));
            // With 15 frames, visible 0 in reverse is physical 14, and visible 14 is physical 0.
            return reverse ? count - 1 - visibleIndex : visibleIndex;
        }

        public void CopyPhysicalFrameRgba(int physicalIndex, byte[] destination)
        {
            var frames = (visual ?? throw new ObjectDisposedException(nameof(Product))).Frames;
            if (physicalIndex < 0 || physicalIndex >= frames.Count) throw new ArgumentOutOfRangeException(nameof(physicalIndex));
            if (destination == null || destination.Length < BytesPerFrame) throw new ArgumentException("Destination is smaller than one frame.", nameof(destination));
            var frame = frames[physicalIndex];
            byte[] palette = frame.PaletteRgb ?? worldPalette ?? throw new InvalidOperationException("DIRECT_CINEMATIC_PALETTE_MISSING");
            for (int index = 0; index < frame.Indices.Length; index++)
            {
                // Each palette entry is an RGB triple, so index 5 reads palette bytes 15, 16 and
                // 17; alpha is always opaque, and only the first BytesPerFrame bytes of
                // destination are written.
                int colour = frame.Indices[index] * 3;
                destination[index * 4] = palette[colour];
                destination[index * 4 + 1] = palette[colour + 1];
                destination[index * 4 + 2] = palette[colour + 2];
                destination[index * 4 + 3] = 255;
            }
        }

        /// <summary>
        /// Dropping the frames makes later frame calls throw ObjectDisposedException, while the
        /// size and family id stay readable.
        /// </summary>
        public void Dispose() => visual = null;
    }
}
