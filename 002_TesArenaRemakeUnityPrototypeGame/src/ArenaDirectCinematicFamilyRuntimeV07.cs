/*
 * Loads one direct cinematic family at a time through a provider lease and exposes its frames as a
 * Unity texture, with every state change made from main-thread calls. BeginFamily and
 * CancelMainThread advance a shared generation counter and tear down whatever is active.
 * PumpMainThread then adopts a finished decode. Once nothing is owned and no replaced decode is
 * still winding down, it starts the pending request. A decode result or provider failure is kept
 * only when its generation still equals the counter and no newer request is pending; after
 * adoption, UploadVisibleFrame swaps further frames into the same texture.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using TesArenaRemake.Foundation;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.GameStart;

internal sealed class ArenaDirectCinematicFamilyRuntimeV07 : IDisposable
{
    /// <summary>
    /// Called once for each decode start; each lease it returns is then owned here and disposed on
    /// release or failure.
    /// </summary>
    private readonly Func<IArenaDirectCinematicProviderLeaseRuntimeV07> providerLeaseFactory;
    /// <summary>
    /// Optional hook invoked at three adoption stages; if it throws, adoption takes its failure
    /// path and disposes the partial product.
    /// </summary>
    private readonly Action<ArenaDirectCinematicAdoptionStageV07>? adoptionFaultInjector;
    /// <summary>
    /// Request counter advanced by every BeginFamily and CancelMainThread; any request or result
    /// stamped with an older value is treated as stale.
    /// </summary>
    private long generation;
    /// <summary>
    /// Generation of the decode or adopted family currently held; 0 when nothing is active.
    /// </summary>
    private long activeGeneration;
    private long pendingGeneration;
    private string activeFamilyId = "";
    /// <summary>
    /// Normalized family waiting to start; empty means no request is pending.
    /// </summary>
    private string pendingFamilyId = "";
    private CancellationTokenSource? cancellation;
    private IArenaDirectCinematicProviderLeaseRuntimeV07? providerLease;
    private Task? decodeTask;
    private IArenaDirectCinematicFamilyProductRuntimeV07? family;
    private byte[]? uploadBytes;
    private Texture2D? texture;
    /// <summary>
    /// Physical frame index currently in the texture, or -1 when none has been uploaded.
    /// </summary>
    private int uploadedPhysicalIndex = -1;
    private Exception? failure;
    /// <summary>
    /// Number of replaced decode tasks whose terminal cleanup has not run yet; a new decode waits
    /// until this is 0.
    /// </summary>
    private int terminalCleanupInFlight;
    private int terminalReleaseSignal;
    private bool disposed;

    /// <summary>
    /// Default wiring: each lease adapts a direct-cinematic provider acquired at the moment a
    /// decode starts.
    /// </summary>
    public ArenaDirectCinematicFamilyRuntimeV07()
        : this(
            [ExcludeFromCodeCoverage]() => new ArenaDirectCinematicProviderLeaseAdapterV07(
                ArenaRuntimeVisualContentProviderV01.AcquireDirectCinematicProviderV07()),
            null)
    {
    }

    internal ArenaDirectCinematicFamilyRuntimeV07(
        Func<IArenaDirectCinematicProviderLeaseRuntimeV07> providerLeaseFactory,
        Action<ArenaDirectCinematicAdoptionStageV07>? adoptionFaultInjector = null)
    {
        this.providerLeaseFactory = providerLeaseFactory
                                    ?? throw new ArgumentNullException(nameof(providerLeaseFactory));
        this.adoptionFaultInjector = adoptionFaultInjector;
    }

    public string ActiveFamilyId => activeFamilyId;

    public bool Ready => family != null && texture != null && failure == null;

    /// <summary>
    /// True only while the texture holds the frame that visible index 0, played forward, resolves
    /// to; it turns false once UploadVisibleFrame shows another physical frame.
    /// </summary>
    public bool FrameZeroResident => Ready && uploadedPhysicalIndex == family!.ResolveVisiblePhysicalIndex(0, false);

    public Texture2D? Texture => texture;

    public Exception? Failure => failure;

    public long Generation => Interlocked.Read(ref generation);

    internal string PendingFamilyIdForTests => pendingFamilyId;

    internal int TerminalCleanupInFlightForTests => Volatile.Read(ref terminalCleanupInFlight);

    /// <summary>
    /// Counts each held resource as 1, plus every cleanup still in flight, so 0 means nothing
    /// remains to release.
    /// </summary>
    internal int OwnedResourceCountForTests =>
        (decodeTask == null ? 0 : 1)
        + (providerLease == null ? 0 : 1)
        + (family == null ? 0 : 1)
        + (uploadBytes == null ? 0 : 1)
        + (texture == null ? 0 : 1)
        + Volatile.Read(ref terminalCleanupInFlight);

    public long BeginFamily(string familyId)
    {
        if (disposed) throw new ObjectDisposedException(nameof(ArenaDirectCinematicFamilyRuntimeV07));

        // Null is treated as empty and case is ignored, so " vision " becomes VISION; anything
        // other than the three names is rejected before any state changes.
        string normalized = (familyId ?? "").Trim().ToUpperInvariant();
        if (normalized is not ("INTRO" or "SCROLL" or "VISION"))
        {
            throw new ArgumentOutOfRangeException(nameof(familyId),
                $"DIRECT_CINEMATIC_FAMILY_UNSUPPORTED:{normalized}");
        }

        // The new generation makes any running decode stale; the new decode is started by a later
        // PumpMainThread, not here.
        long nextGeneration = Interlocked.Increment(ref generation);
        pendingFamilyId = normalized;
        pendingGeneration = nextGeneration;
        failure = null;
        ReleaseActiveForReplacementMainThread();
        return nextGeneration;
    }

    public void PumpMainThread()
    {
        if (disposed) return;

        Interlocked.Exchange(ref terminalReleaseSignal, 0);
        // A completed decode is either adopted into the owned fields or disposed with its lease
        // here.
        if (decodeTask?.IsCompleted == true) AdoptCompletedMainThreadV07();
        // Starting waits until every active resource is released and every replaced decode has
        // reached its terminal cleanup, so a new decode does not start while an old one is still
        // winding down.
        if (pendingFamilyId.Length != 0 && OwnedActiveResourceCountV07() == 0
            && Volatile.Read(ref terminalCleanupInFlight) == 0)
        {
            StartPendingMainThreadV07();
        }
    }

    public bool UploadVisibleFrame(int visibleIndex, bool reverse)
    {
        // Returns false until a family has been adopted without failure; callers can retry after
        // later pumps.
        if (!Ready || family == null || uploadBytes == null || texture == null) return false;

        int physical = family.ResolveVisiblePhysicalIndex(visibleIndex, reverse);
        // Repeated requests for the frame already resident skip the copy and upload entirely.
        if (physical == uploadedPhysicalIndex) return true;

        // The single upload buffer, sized to BytesPerFrame at adoption, is reused for every frame.
        family.CopyPhysicalFrameRgba(physical, uploadBytes);
        FlipCanonicalTopDownToUnityBottomUpV07(uploadBytes, family.Width, family.Height);
        texture.LoadRawTextureData(uploadBytes);
        texture.Apply(updateMipmaps: false, makeNoLongerReadable: false);
        uploadedPhysicalIndex = physical;
        return true;
    }

    public void CancelMainThread()
    {
        // Advancing the generation invalidates the current request identity even though nothing
        // replaces it.
        Interlocked.Increment(ref generation);
        pendingGeneration = 0;
        pendingFamilyId = "";
        failure = null;
        ReleaseActiveForReplacementMainThread();
    }

    private void ReleaseActiveForReplacementMainThread()
    {
        // Fields are detached first, so PumpMainThread sees an empty runtime while the old
        // resources are being released.
        CancellationTokenSource? replacedCancellation = cancellation;
        cancellation = null;
        Task? replacedTask = decodeTask;
        decodeTask = null;
        IArenaDirectCinematicProviderLeaseRuntimeV07? replacedLease = providerLease;
        providerLease = null;
        // A task that is still referenced may be running, so its lease and token source cannot be
        // disposed here; they are handed to a terminal cleanup along with the task.
        if (replacedTask != null)
        {
            try { replacedCancellation?.Cancel(); } catch { }
            // Incremented before arming, so the count cannot drop below zero and no new decode
            // starts before this cleanup reports terminal.
            Interlocked.Increment(ref terminalCleanupInFlight);
            var terminalCleanup = new ArenaDirectCinematicTerminalCleanupV07(
                activeGeneration,
                activeFamilyId,
                replacedTask,
                lease: replacedLease,
                cancellation: replacedCancellation,
                onTerminal: _ =>
                {
                    // Runs when the replaced task ends, which lets the next PumpMainThread start
                    // the pending request.
                    Interlocked.Decrement(ref terminalCleanupInFlight);
                    Interlocked.Exchange(ref terminalReleaseSignal, 1);
                });
            terminalCleanup.Arm();
        }

        IArenaDirectCinematicFamilyProductRuntimeV07? replacedFamily = family;
        family = null;
        uploadBytes = null;
        uploadedPhysicalIndex = -1;
        DestroyTexture(ref texture);
        replacedFamily?.Dispose();
        // With no task (nothing started, or a family already adopted), the lease and token source
        // are idle and are disposed at once.
        if (replacedTask == null)
        {
            replacedCancellation?.Dispose();
            replacedLease?.Dispose();
        }
        activeFamilyId = "";
        activeGeneration = 0;
    }

    private int OwnedActiveResourceCountV07()
    {
        return (decodeTask == null ? 0 : 1)
            + (providerLease == null ? 0 : 1)
            + (family == null ? 0 : 1)
            + (uploadBytes == null ? 0 : 1)
            + (texture == null ? 0 : 1);
    }

    private void StartPendingMainThreadV07()
    {
        // A request stamped with an older generation is dropped without starting anything.
        if (pendingGeneration != Interlocked.Read(ref generation))
        {
            pendingGeneration = 0;
            pendingFamilyId = "";
            return;
        }

        string requestedFamily = pendingFamilyId;
        long requestedGeneration = pendingGeneration;
        // Pending state is cleared before the provider is called, so a failing start is not
        // retried on every pump.
        pendingFamilyId = "";
        pendingGeneration = 0;

        IArenaDirectCinematicProviderLeaseRuntimeV07? lease = null;
        CancellationTokenSource? tokenSource = null;
        try
        {
            lease = providerLeaseFactory()
                    ?? throw new InvalidOperationException("DIRECT_CINEMATIC_PROVIDER_LEASE_FACTORY_RETURNED_NULL");
            tokenSource = new CancellationTokenSource();
            Task task = lease.BeginDecode(requestedFamily, tokenSource.Token)
                        ?? throw new InvalidOperationException("DIRECT_CINEMATIC_DECODE_TASK_REQUIRED");
            activeFamilyId = requestedFamily;
            activeGeneration = requestedGeneration;
            providerLease = lease;
            cancellation = tokenSource;
            decodeTask = task;
            // Nulling the locals after the fields take ownership keeps the catch block from
            // disposing resources that are now held.
            lease = null;
            tokenSource = null;
        }
        catch (Exception providerFailure)
        {
            tokenSource?.Dispose();
            lease?.Dispose();
            activeFamilyId = "";
            activeGeneration = 0;
            // A failure is stored only for the latest request; e.g. with generation 5,
            // requestedGeneration 5 and nothing pending it is kept, otherwise it is dropped.
            if (requestedGeneration == Interlocked.Read(ref generation) && pendingFamilyId.Length == 0)
            {
                failure = providerFailure;
            }
        }
    }

    private void AdoptCompletedMainThreadV07()
    {
        Task task = decodeTask ?? throw new InvalidOperationException("DIRECT_CINEMATIC_COMPLETED_TASK_REQUIRED");
        IArenaDirectCinematicProviderLeaseRuntimeV07 lease = providerLease
                                                             ?? throw new InvalidOperationException(
                                                                 "DIRECT_CINEMATIC_COMPLETED_LEASE_REQUIRED");
        CancellationTokenSource? tokenSource = cancellation;
        long taskGeneration = activeGeneration;
        string taskFamily = activeFamilyId;
        // Detaching before GetResult means a throwing decode leaves no task behind for the next
        // pump to adopt again.
        decodeTask = null;
        providerLease = null;
        cancellation = null;
        tokenSource?.Dispose();

        IArenaDirectCinematicFamilyProductRuntimeV07? adoptedFamily = null;
        byte[]? adoptedUpload = null;
        Texture2D? adoptedTexture = null;
        try
        {
            // Rethrows a faulted decode's exception, or a cancellation exception, into the catch
            // below.
            task.GetAwaiter().GetResult();
            adoptedFamily = lease.TakeCompletedProduct();
            // The product must match the requested family and a still-current generation with no
            // newer request queued; otherwise it goes through the failure path.
            if (!string.Equals(adoptedFamily.FamilyId, taskFamily, StringComparison.Ordinal)
                || taskGeneration != Interlocked.Read(ref generation)
                || pendingFamilyId.Length != 0)
            {
                throw new InvalidOperationException("DIRECT_CINEMATIC_FAMILY_RESULT_IDENTITY_MISMATCH");
            }

            adoptionFaultInjector?.Invoke(ArenaDirectCinematicAdoptionStageV07.ProductValidated);
            adoptedUpload = new byte[adoptedFamily.BytesPerFrame];
            // Frame zero is uploaded during adoption, so Ready implies FrameZeroResident until
            // another frame is shown.
            int firstPhysical = adoptedFamily.ResolveVisiblePhysicalIndex(0, false);
            adoptedFamily.CopyPhysicalFrameRgba(firstPhysical, adoptedUpload);
            FlipCanonicalTopDownToUnityBottomUpV07(adoptedUpload, adoptedFamily.Width, adoptedFamily.Height);
            adoptionFaultInjector?.Invoke(ArenaDirectCinematicAdoptionStageV07.UploadBufferFilled);
            adoptedTexture = CreateTexture(adoptedFamily.Width, adoptedFamily.Height);
            adoptedTexture.LoadRawTextureData(adoptedUpload);
            adoptedTexture.Apply(updateMipmaps: false, makeNoLongerReadable: false);
            adoptionFaultInjector?.Invoke(ArenaDirectCinematicAdoptionStageV07.FrameZeroApplied);

            family = adoptedFamily;
            uploadBytes = adoptedUpload;
            texture = adoptedTexture;
            // The lease stays with the adopted product and is disposed when the family is
            // released.
            providerLease = lease;
            uploadedPhysicalIndex = firstPhysical;
            adoptedFamily = null;
            adoptedUpload = null;
            adoptedTexture = null;
            failure = null;
        }
        catch (Exception exception)
        {
            adoptedFamily?.Dispose();
            adoptedUpload = null;
            DestroyTexture(ref adoptedTexture);
            // On any adoption failure the lease is disposed here, because no cleanup object owns
            // it.
            lease.Dispose();
            activeFamilyId = "";
            activeGeneration = 0;
            uploadedPhysicalIndex = -1;
            if (taskGeneration == Interlocked.Read(ref generation) && pendingFamilyId.Length == 0)
            {
                failure = exception;
            }
        }
    }

    /// <summary>
    /// Scheduling requires a ready family with frame zero resident, and happens only once.
    /// </summary>
    public static bool ShouldScheduleRiaVoiceV07(
        bool familyReady,
        bool frameZeroResident,
        bool alreadyScheduled)
        => familyReady && frameZeroResident && !alreadyScheduled;

    public static bool SupportsConsumerV07(ArenaDirectCinematicConsumerV07 consumer)
        => consumer == ArenaDirectCinematicConsumerV07.GameStartPrisonVision;

    internal static Texture2D CreateTextureForTestsV07(int width, int height, byte[] canonicalTopDownRgba)
    {
        // Cloned so the caller's top-down array is not flipped in place.
        byte[] upload = (byte[])canonicalTopDownRgba.Clone();
        FlipCanonicalTopDownToUnityBottomUpV07(upload, width, height);
        Texture2D value = CreateTexture(width, height);
        value.LoadRawTextureData(upload);
        value.Apply(updateMipmaps: false, makeNoLongerReadable: false);
        return value;
    }

    internal static void FlipCanonicalTopDownToUnityBottomUpV07(byte[] rgba, int width, int height)
    {
        // Four bytes per RGBA pixel; checked arithmetic turns an oversized shape into an
        // OverflowException instead of a wrong length.
        int stride = checked(width * 4);
        // The buffer must hold exactly width*height pixels; e.g. a 2x3 frame needs stride 8 and
        // length 24.
        if (width <= 0 || height <= 0 || rgba.Length != checked(stride * height))
        {
            throw new InvalidOperationException("DIRECT_CINEMATIC_RGBA_UPLOAD_SHAPE_INVALID");
        }

        byte[] rowBuffer = new byte[stride];
        // Rows swap from both ends toward the middle; for height 3, rows 0 and 2 swap and row 1
        // stays, and height 1 swaps nothing.
        for (int top = 0, bottom = height - 1; top < bottom; ++top, --bottom)
        {
            int topOffset = checked(top * stride);
            int bottomOffset = checked(bottom * stride);
            Buffer.BlockCopy(rgba, topOffset, rowBuffer, 0, stride);
            Buffer.BlockCopy(rgba, bottomOffset, rgba, topOffset, stride);
            Buffer.BlockCopy(rowBuffer, 0, rgba, bottomOffset, stride);
        }
    }

    private static Texture2D CreateTexture(int width, int height)
    {
        // RGBA32 matches the four-byte layout that LoadRawTextureData receives, and without a mip
        // chain the raw size equals exactly one frame.
        var value = new Texture2D(width, height, TextureFormat.RGBA32, mipChain: false, linear: false)
        {
            name = "Arena Direct Cinematic V07"
        };
        value.filterMode = FilterMode.Point;
        value.wrapMode = TextureWrapMode.Clamp;
        value.anisoLevel = 0;
        // DontSave keeps the runtime texture out of scene serialization.
        value.hideFlags = HideFlags.DontSave;
        return value;
    }

    private static void DestroyTexture(ref Texture2D? value)
    {
        Texture2D? toDestroy = value;
        // The reference is cleared before destruction, so the caller never keeps a handle to a
        // destroyed texture.
        value = null;
        if (toDestroy == null) return;
        UnityEngine.Object.Destroy(toDestroy);
    }

    public void Dispose()
    {
        if (disposed) return;
        // Cancelling first releases everything while the instance is still usable; any replaced
        // decode is still handed to its terminal cleanup.
        CancelMainThread();
        disposed = true;
    }
}
