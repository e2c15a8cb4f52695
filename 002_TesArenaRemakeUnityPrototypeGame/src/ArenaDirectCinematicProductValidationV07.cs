using System;
using System.Threading;
using System.Threading.Tasks;

namespace TesArenaRemake.UnityPrototype.GameStart
{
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

    /// <summary>
    /// None is 0, so a default or unassigned owner field reads as no owner.
    /// </summary>
    internal enum ArenaDirectCinematicSequenceOwnerV07
    {
        None,
        ApplicationStartup,
        NewGameStory,
        GameStartPrisonVision
    }

    // built copy: ArenaNewGameStoryStillV07.cs
#if ARENA_REBUILT_DUPLICATE_COPY
    public enum ArenaNewGameStoryStillV07
    {
        Scroll01,
        Scroll02,
        Scroll03,
        Intro01,
        Intro02,
        Intro03,
        Intro04,
        Intro05,
        Intro06,
        Intro07,
        Intro08,
        Intro09
    }
#endif

    internal enum ArenaDirectCinematicAdoptionStageV07
    {
        ProductValidated,
        UploadBufferFilled,
        FrameZeroApplied
    }

    /// <summary>
    /// Each step is its own bit, so completed steps can be OR-ed into one mask and tested one at a
    /// time. The ushort base has 16 bits; steps use bits 0 to 8, leaving bits 9 to 15 free for new
    /// steps.
    /// </summary>
    [Flags]
    internal enum ArenaDirectCinematicCleanupStepV07 : ushort
    {
        ObserveTask = 1 << 0,
        TransferWorkerResult = 1 << 1,
        DisposeResultFamily = 1 << 2,
        ReleaseRgba = 1 << 3,
        DisposeSourceHandle = 1 << 4,
        DisposeProviderLease = 1 << 5,
        DisposeCancellation = 1 << 6,
        ReleaseTaskReference = 1 << 7,
        /// <summary>
        /// This is bit 8, value 256, which a byte-sized mask could not hold.
        /// </summary>
        ReleaseExceptionReference = 1 << 8
    }

    internal interface IArenaDirectCinematicProviderLeaseRuntimeV07 : IDisposable
    {
        Task BeginDecode(string familyId, CancellationToken cancellationToken);

        IArenaDirectCinematicFamilyProductRuntimeV07 TakeCompletedProduct();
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
}
