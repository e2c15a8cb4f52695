/*
 * Declares the shared vocabulary for direct cinematic playback: adoption stages, cleanup steps,
 * consumers, sequence owners, the segment orders for startup and the new-game story, and two
 * runtime contracts. A provider lease starts an asynchronous, cancellable decode of a family by id
 * and hands over a product. The product reports frame width, height and byte size, and copies one
 * frame's RGBA bytes into a caller-supplied buffer by physical index.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace TesArenaRemake.UnityPrototype.GameStart;

internal enum ArenaDirectCinematicAdoptionStageV07
{
    ProductValidated,
    UploadBufferFilled,
    FrameZeroApplied
}

/// <summary>
/// Each step is a distinct power of two, so steps combine with bitwise OR into one ushort mask, for
/// example 1 | 8 = 9.
/// </summary>
[Flags]
internal enum ArenaDirectCinematicCleanupStepV07 : ushort
{
    ObserveTask = 1,
    TransferWorkerResult = 2,
    DisposeResultFamily = 4,
    ReleaseRgba = 8,
    DisposeSourceHandle = 16,
    DisposeProviderLease = 32,
    DisposeCancellation = 64,
    ReleaseTaskReference = 128,
    ReleaseExceptionReference = 256
}

internal enum ArenaDirectCinematicConsumerV07
{
    GameStartPrisonVision,
    QuestVision,
    DeathVision,
    LegacyVision
}

internal enum ArenaDirectCinematicNewGameSegmentV07
{
    ScrollOpen,
    Scroll01,
    Scroll02,
    Scroll03,
    ScrollClose,
    IntroSlide,
    Complete
}

internal enum ArenaDirectCinematicSequenceOwnerV07
{
    None,
    ApplicationStartup,
    NewGameStory,
    GameStartPrisonVision
}

internal enum ArenaDirectCinematicStartupSegmentV07
{
    /// <summary>
    /// Members number 0 to 11 in declaration order, with Complete as 11.
    /// </summary>
    Intro,
    IntroFadeToBlack,
    TitleFadeIn,
    TitleHold,
    TitleFadeToBlack,
    Quote,
    HistoricalScrollOpen,
    HistoricalScroll01,
    HistoricalScroll02,
    HistoricalScroll03,
    HistoricalScrollClose,
    Complete
}

internal interface IArenaDirectCinematicFamilyProductRuntimeV07 : IDisposable
{
    string FamilyId { get; }
    int Width { get; }
    int Height { get; }
    int BytesPerFrame { get; }

    int ResolveVisiblePhysicalIndex(int visibleIndex, bool reverse);
    void CopyPhysicalFrameRgba(int physicalIndex, byte[] destination);
}

internal interface IArenaDirectCinematicProviderLeaseRuntimeV07 : IDisposable
{
    Task BeginDecode(string familyId, CancellationToken cancellationToken);
    IArenaDirectCinematicFamilyProductRuntimeV07 TakeCompletedProduct();
}
