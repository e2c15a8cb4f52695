/*
 * Holds one compiled map package manifest as an immutable value: identifying strings, normalized
 * source records and levels, structural counts, reference and anchor identifier lists, and a
 * persistent-state owner and raw-payload flag.
 */
using System.Collections.Generic;

namespace TesArenaRemake.Foundation;

/// <summary>
/// Generated record equality compares the list and dictionary members by reference, so two
/// manifests holding equal contents in separate collections are unequal.
/// </summary>
public sealed record ArenaMapPackageManifestV01(
    string Schema,
    string CompilerId,
    string MapId,
    string LocationId,
    string SourceRecordId,
    string SourceKind,
    string MapFamily,
    string PresentationProfile,
    string LocationBindingDisposition,
    IReadOnlyList<ArenaNormalizedSourceRecord> SourceRecords,
    IReadOnlyList<ArenaNormalizedLevel> Levels,
    IReadOnlyDictionary<string, int> StructuralCounts,
    IReadOnlyList<string> PopulationReferences,
    IReadOnlyList<string> ContainerReferences,
    IReadOnlyList<string> FixedItemReferences,
    IReadOnlyList<string> LootReferences,
    IReadOnlyList<string> QuestAnchors,
    IReadOnlyList<string> ServiceAnchors,
    IReadOnlyList<string> NpcRoleAnchors,
    IReadOnlyList<string> RiaCinematicAnchors,
    IReadOnlyList<string> TransitionIds,
    IReadOnlyList<string> ExceptionDispositions,
    string PersistentStateOwner,
    bool RawOriginalPayloadEmbedded);
