using System;
using System.Collections.Generic;
using System.Linq;

namespace TesArenaRemake.Foundation.GameStart;

/// <summary>
/// Closed presentation-independent map-loop state; world truth remains kernel-owned.
/// </summary>
public sealed partial class ArenaPersistentMapStateV01
{
    // Duplicate members left out of the build; the built copies are in ArenaMapTransitionDestinationRuntimeV01.cs.
#if ARENA_REBUILT_DUPLICATE_COPY
    public string MapId { get; set; } = "";
    public string LocationId { get; set; } = "";
    public long GameSessionGenerationId { get; set; }
    public long WorldGenerationId { get; set; }
    public long MapGenerationId { get; set; }
    public string PackageSha256 { get; set; } = "";
    public string PackageCompilerId { get; set; } = "";
    /// <summary>
    /// This is the only required identity with a non-empty default. Every other required id starts
    /// empty and fails validation until it is assigned.
    /// </summary>
    public string PresentationCompilerId { get; set; } = "ARENA_MAP_PRESENTATION_COMPILER_V02";
    public string MapFamily { get; set; } = "";
    public string LastLevelId { get; set; } = "";
    public string LastArrivalAnchorId { get; set; } = "";
    public ArenaMapPositionV01 PlayerPosition { get; set; }
    public int PlayerFacing { get; set; }
    public uint RngState { get; set; }
    public ulong RngConsumptionCount { get; set; }
    public long NextEncounterEventSequence { get; set; }
    public bool Mode4Availability191D { get; set; }
    public Dictionary<string, bool> DoorOpenById { get; set; } = new(StringComparer.Ordinal);
    public Dictionary<string, string> DoorStateById { get; set; } = new(StringComparer.Ordinal);
    public Dictionary<string, string> ActorStateById { get; set; } = new(StringComparer.Ordinal);
    public Dictionary<string, string> DynamicActorBlueprintById { get; set; } = new(StringComparer.Ordinal);
    public Dictionary<string, string> ContainerStateById { get; set; } = new(StringComparer.Ordinal);
    public Dictionary<string, string> ItemStateById { get; set; } = new(StringComparer.Ordinal);
    public HashSet<string> ExploredCellIds { get; set; } = new(StringComparer.Ordinal);
    public Dictionary<string, byte> AutomapRevealGradeByCellId { get; set; } = new(StringComparer.Ordinal);
    public HashSet<string> ConsumedDescriptiveEventIds { get; set; } = new(StringComparer.Ordinal);
    public Dictionary<string, string> TransitionStateById { get; set; } = new(StringComparer.Ordinal);
    public long MutationSequence { get; set; }
    public bool IsLoaded { get; set; }
#endif

    /// <summary>
    /// Rejects impossible fields before desktop/mobile adapters can persist a run.
    /// </summary>
    public void ValidateStoredState()
    {
        if (string.IsNullOrWhiteSpace(MapId) || string.IsNullOrWhiteSpace(LocationId) || string.IsNullOrWhiteSpace(PackageSha256)
            || string.IsNullOrWhiteSpace(PackageCompilerId) || string.IsNullOrWhiteSpace(PresentationCompilerId) || string.IsNullOrWhiteSpace(MapFamily)
            || string.IsNullOrWhiteSpace(LastLevelId) || string.IsNullOrWhiteSpace(LastArrivalAnchorId)) throw new InvalidOperationException("PERSISTENT_MAP_STATE_REQUIRED_IDENTITY_MISSING");
        // Generation ids must be positive, so the default of zero on a fresh instance counts as
        // unset. Facing spans 0 to 511 inclusive, which is 512 steps.
        if (GameSessionGenerationId <= 0 || WorldGenerationId <= 0 || MapGenerationId <= 0 || PlayerPosition.X < 0 || PlayerPosition.Y < 0 || PlayerFacing is < 0 or > 511 || NextEncounterEventSequence < 0 || MutationSequence < 0)
            throw new InvalidOperationException("PERSISTENT_MAP_STATE_SCALAR_INVALID");
        // Setters are public, so a deserialized null can replace the empty default collections.
        if (DoorOpenById is null || ActorStateById is null || DynamicActorBlueprintById is null || ContainerStateById is null || ItemStateById is null || ExploredCellIds is null
            || AutomapRevealGradeByCellId is null || ConsumedDescriptiveEventIds is null || TransitionStateById is null) throw new InvalidOperationException("PERSISTENT_MAP_STATE_COLLECTION_MISSING");
        // Door-open entries only have their keys checked, since their values are booleans. Text
        // maps need both a non-blank key and a non-blank value. Reveal grades accept only 7, 14 or
        // 21, and any other byte, including 0, rejects the whole state.
        if (DoorOpenById.Keys.Any(string.IsNullOrWhiteSpace) || InvalidTextState(ActorStateById) || InvalidTextState(DynamicActorBlueprintById) || InvalidTextState(ContainerStateById) || InvalidTextState(ItemStateById)
            || InvalidTextState(TransitionStateById) || ExploredCellIds.Any(string.IsNullOrWhiteSpace) || AutomapRevealGradeByCellId.Any(pair => string.IsNullOrWhiteSpace(pair.Key) || pair.Value is not 7 and not 14 and not 21) || ConsumedDescriptiveEventIds.Any(string.IsNullOrWhiteSpace))
            throw new InvalidOperationException("PERSISTENT_MAP_STATE_COLLECTION_INVALID");
    }

    // Duplicate members left out of the build; the built copies are in ArenaMapTransitionDestinationRuntimeV01.cs.
#if ARENA_REBUILT_DUPLICATE_COPY
    private static bool InvalidTextState(IReadOnlyDictionary<string, string> values) => values.Any(pair => string.IsNullOrWhiteSpace(pair.Key) || string.IsNullOrWhiteSpace(pair.Value));
    /// <summary>
    /// Refuses resume when any source, session, or world identity differs from the loaded plan.
    /// </summary>
    public void ValidateIdentity(ArenaProductionMapLoadPlanV01 plan)
    {
        // Stored-state errors are raised first, so a malformed save reports its own code rather
        // than an identity mismatch.
        ValidateStoredState();
        // All comparisons are ordinal, so ids that differ only by case count as a mismatch.
        if (!string.Equals(MapId, plan.MapId, StringComparison.Ordinal) || !string.Equals(LocationId, plan.LocationId, StringComparison.Ordinal)
            || !string.Equals(PackageSha256, plan.PackageSha256, StringComparison.Ordinal) || !string.Equals(PackageCompilerId, plan.PackageCompilerId, StringComparison.Ordinal)
            || !string.Equals(PresentationCompilerId, plan.PresentationCompilerId, StringComparison.Ordinal) || !string.Equals(MapFamily, plan.MapFamily, StringComparison.Ordinal)
            || GameSessionGenerationId != plan.GameSessionGenerationId
            || WorldGenerationId != plan.WorldGenerationId)
            throw new InvalidOperationException("PERSISTENT_MAP_STATE_IDENTITY_MISMATCH");
    }
#endif
}
