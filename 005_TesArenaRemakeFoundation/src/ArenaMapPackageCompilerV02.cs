/*
 * Builds the manifest for one normalized map package from that map's catalog descriptor. The
 * package supplies every count and anchor id. The descriptor supplies the map, location and source
 * record ids, and when not empty it overrides the package's own source kind and map family. Anchor
 * and transition id lists are sorted ordinally and counts are keyed in ordinal order, so neither
 * depends on the order of the package's lists. Source records and levels are copied in package
 * order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TesArenaRemake.Foundation;

/// <summary>
/// The map package compiler's runtime half: the manifest that goes with a normalized package,
/// naming its map, location, source records, levels, structural counts and the runtime references
/// (population, containers, items, loot, quests, transitions) the package carries.
/// </summary>
public static class ArenaMapPackageCompilerV02
{
    /// <summary>
    /// Fixed strings written into every manifest as its schema, compiler and presentation profile.
    /// </summary>
    public const string ManifestSchemaId = "ARENA_MAP_PACKAGE_MANIFEST_V01";
    public const string CompilerId = "ARENA_MAP_PACKAGE_COMPILER_V02";
    public const string PresentationProfile = "CLASSIC_ORIGINAL";

    /// <summary>
    /// The descriptor and the package must name the same map. The runtime state of the map is
    /// owned by the world runtime, and no original bytes are embedded in the package.
    /// </summary>
    public static ArenaMapPackageManifestV01 BuildRuntimeManifest(
        ArenaWorldMapSourceRecordV01 descriptor,
        ArenaNormalizedMapPackage package)
    {
        if (descriptor == null) throw new ArgumentNullException(nameof(descriptor));
        if (package == null) throw new ArgumentNullException(nameof(package));
        // Map ids compare ordinally, so ids that differ only in case count as a mismatch and
        // throw.
        if (!string.Equals(descriptor.MapId, package.Identity.MapId, StringComparison.Ordinal))
            throw new InvalidOperationException("MAP_PACKAGE_MANIFEST_MAP_ID_MISMATCH:" + descriptor.MapId);

        // Sorts ids ordinally, where upper case comes before lower: anchors b, a and B give B, a,
        // b. Duplicate ids are kept.
        static IReadOnlyList<string> Ids(IEnumerable<ArenaNormalizedAnchor> anchors) =>
            anchors.Select(value => value.AnchorId).OrderBy(value => value, StringComparer.Ordinal).ToArray();

        // One count per structural list of the package. SortedDictionary keeps the keys in ordinal
        // order, so level_transitions comes before levels and cells comes first.
        var counts = new SortedDictionary<string, int>(StringComparer.Ordinal)
        {
            ["levels"] = package.Levels.Count,
            ["cells"] = package.CellRegistry.Count,
            ["floors"] = package.FloorDescriptors.Count,
            ["walls"] = package.WallDescriptors.Count,
            ["doors"] = package.DoorDescriptors.Count,
            ["surface_bindings"] = package.SurfaceBindings.Count,
            ["level_transitions"] = package.LevelTransitions.Count,
            ["entrances_and_exits"] = package.EntrancesAndExits.Count,
            ["player_starts"] = package.PlayerStartAnchors.Count,
            ["monster_spawns"] = package.MonsterSpawnAnchors.Count,
            ["npcs"] = package.NpcAnchors.Count,
            ["items"] = package.ItemAnchors.Count,
            ["loot"] = package.LootAnchors.Count,
            ["quest_anchors"] = package.QuestAnchors.Count,
            ["triggers"] = package.TriggerAnchors.Count
        };
        // Service anchors are package features whose Role is exactly SERVICE, compared
        // case-sensitively.
        var serviceAnchors = package.Features.Where(value => string.Equals(value.Role, "SERVICE", StringComparison.Ordinal));
        // A null or empty location id is written as empty and marks the manifest UNBOUND; any
        // other makes it LOCATION_BOUND. The first id list joins monster spawns and NPCs. Chests
        // are only loot anchors of family CHEST, while the next loot list holds all of them, and
        // NPCs also get a list of their own. Transition ids merge level transitions with entrances
        // and exits and drop repeats, so an id in both lists appears once even though
        // level_transitions counts it.
        return new ArenaMapPackageManifestV01(
            ManifestSchemaId,
            CompilerId,
            descriptor.MapId,
            descriptor.LocationId ?? "",
            descriptor.SourceRecordId ?? "",
            string.IsNullOrEmpty(descriptor.SourceKind) ? package.Identity.SourceKind : descriptor.SourceKind,
            string.IsNullOrEmpty(descriptor.MapFamily) ? package.Identity.MapFamily : descriptor.MapFamily,
            PresentationProfile,
            string.IsNullOrEmpty(descriptor.LocationId) ? "UNBOUND" : "LOCATION_BOUND",
            package.SourceRecords.ToArray(),
            package.Levels.ToArray(),
            counts,
            Ids(package.MonsterSpawnAnchors.Concat(package.NpcAnchors)),
            Ids(package.LootAnchors.Where(value => string.Equals(value.Family, "CHEST", StringComparison.Ordinal))),
            Ids(package.ItemAnchors),
            Ids(package.LootAnchors),
            Ids(package.QuestAnchors),
            Ids(serviceAnchors),
            Ids(package.NpcAnchors),
            Array.Empty<string>(),
            package.LevelTransitions.Concat(package.EntrancesAndExits)
                .Select(value => value.TransitionId).Distinct(StringComparer.Ordinal).OrderBy(value => value, StringComparer.Ordinal).ToArray(),
            Array.Empty<string>(),
            "WORLD_RUNTIME_STATE",
            false);
    }
}
