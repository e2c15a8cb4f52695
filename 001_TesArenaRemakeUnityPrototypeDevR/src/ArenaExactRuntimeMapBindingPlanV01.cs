/*
 * Checks that a runtime map product is exactly the fixed starting-dungeon map and, if so, returns
 * the static binding routes. Require first checks identity fields and the package hash. It then
 * gathers every stable id the package declares, confirms each route's ids are among them, and
 * confirms each resolved surface texture has a route. Finally it compares the manifest's four
 * reference lists with the expected arrays. Routes and the reference arrays are static state read
 * on every call and not written here. Any failed check throws InvalidDataException with a code
 * string instead of returning partial results.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TesArenaRemake.Foundation;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport;

internal static partial class ArenaExactRuntimeMapBindingPlanV01
{
    public const string SchemaId = "ARENA_EXACT_RUNTIME_MAP_BINDING_PLAN_V01";
    public const string MapId = "ARENA-MAP-STARTING-DUNGEON-0001";
    public const string MapFamily = "FIXED_STARTING_DUNGEON";
    public const string AcceptedMatrixSha256 = "d88d31f75be1b12232b27dfba6d1f3d6676c98974375da4e7e942c0450807946";
    public const string AcceptedPresentationSha256 = "e388922914171ea7ea5b7a6100751f1b289e7cd3d57dbc25177d66d1e5820468";
    /// <summary>
    /// Compared case-insensitively with the product's PackageSha256, so upper- or lower-case hex
    /// both pass.
    /// </summary>
    public const string AcceptedPackageSha256 = "91038eb29b356cc1b8d0ac8bcaedf1b793b495623a117363e9bd8b4336e07bd9";
    public const string PlanSha256 = "e494c469eec99709cb83dde0bc9373c747a0444c8093c23cc7208dabbf6b7d0d";
    public const string PresentationGroupId = "MAP_RUNTIME/ARENA-MAP-STARTING-DUNGEON-0001/PRESENTATION";
    public const string PopulationGroupId = "MAP_RUNTIME/ARENA-MAP-STARTING-DUNGEON-0001/POPULATION";
    public static readonly string[] PopulationReferences;
    public static readonly string[] ContainerReferences;
    public static readonly string[] FixedItemReferences;
    public static readonly string[] LootReferences;

    private static readonly ArenaExactRuntimeMapBindingRouteV01[] Routes;

    /// <summary>
    /// Returns the shared Routes array itself only after every check has passed.
    /// </summary>
    public static IReadOnlyList<ArenaExactRuntimeMapBindingRouteV01> Require(ArenaRuntimeMapProductV01 product)
    {
        // A null product fails the property pattern, so it throws the identity-mismatch error
        // rather than a null dereference. The package identity and manifest must both name the
        // same map, the raw payload must not be embedded, and the session identity must be
        // non-blank.
        if (product is not { Schema: "ARENA_RUNTIME_MAP_PRODUCT_V01", MapId: MapId, MapFamily: MapFamily }
            || product.Package.Identity.MapId != MapId || product.Package.Identity.MapFamily != MapFamily
            || product.Manifest.MapId != MapId || product.Manifest.MapFamily != MapFamily
            || product.Manifest.RawOriginalPayloadEmbedded || string.IsNullOrWhiteSpace(product.SourceSessionIdentity)
            || !string.Equals(product.PackageSha256, AcceptedPackageSha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("EXACT_MAP_BINDING_PRODUCT_IDENTITY_MISMATCH");
        }

        // Ids are compared ordinally and merged across all descriptor families, so an id shared
        // by, say, a wall and a door counts once.
        var stableIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var surface in product.Package.SurfaceBindings)
        {
            stableIds.Add(surface.SurfaceBindingId);
        }
        foreach (var surface in product.Package.WallDescriptors)
        {
            stableIds.Add(surface.SurfaceId);
        }
        foreach (var surface in product.Package.FloorDescriptors)
        {
            stableIds.Add(surface.SurfaceId);
        }
        foreach (var surface in product.Package.CeilingDescriptors)
        {
            stableIds.Add(surface.SurfaceId);
        }
        foreach (var door in product.Package.DoorDescriptors)
        {
            stableIds.Add(door.DoorId);
        }
        foreach (var anchor in product.Package.ItemAnchors.Concat(product.Package.LootAnchors)
                     .Concat(product.Package.QuestAnchors).Concat(product.Package.TriggerAnchors))
        {
            stableIds.Add(anchor.AnchorId);
        }
        foreach (var transition in product.Package.EntrancesAndExits.Concat(product.Package.LevelTransitions))
        {
            stableIds.Add(transition.TransitionId);
        }
        // Every id a route lists must exist in the package; a route listing no ids passes
        // trivially.
        foreach (var route in Routes)
        {
            if (route.StableReferenceIds.Any(value => !stableIds.Contains(value)))
            {
                throw new InvalidDataException("EXACT_MAP_BINDING_STABLE_REFERENCE_MISMATCH:" + route.BindingId);
            }
        }
        var routedIdentities = Routes.Select((ArenaExactRuntimeMapBindingRouteV01 value) => value.TextureIdentity).ToHashSet(StringComparer.Ordinal);
        // Bindings marked UNRESOLVED_EXPLICIT are exempt. Any other binding whose texture matches
        // no route's TextureIdentity fails, for example a binding with texture T when no route
        // names T.
        if (product.Package.SurfaceBindings.Any(value => value.TextureIdentity != "UNRESOLVED_EXPLICIT" && !routedIdentities.Contains(value.TextureIdentity)))
        {
            throw new InvalidDataException("EXACT_MAP_BINDING_TEXTURE_ROUTE_MISSING");
        }
        RequireReferences(product.Manifest.PopulationReferences, PopulationReferences, "POPULATION");
        RequireReferences(product.Manifest.ContainerReferences, ContainerReferences, "CONTAINER");
        RequireReferences(product.Manifest.FixedItemReferences, FixedItemReferences, "FIXED_ITEM");
        RequireReferences(product.Manifest.LootReferences, LootReferences, "LOOT");
        return Routes;
    }

    /// <summary>
    /// Both lists are sorted ordinally and compared in full, so order does not matter but
    /// duplicates do: actual [a, b, a] against expected [a, b] fails. The family name forms the
    /// error code, such as EXACT_MAP_LOOT_REFERENCE_MISMATCH.
    /// </summary>
    private static void RequireReferences(IReadOnlyList<string> actual, IReadOnlyList<string> expected, string family)
    {
        if (!actual.OrderBy(value => value, StringComparer.Ordinal).SequenceEqual(expected.OrderBy(value => value, StringComparer.Ordinal), StringComparer.Ordinal))
        {
            throw new InvalidDataException("EXACT_MAP_" + family + "_REFERENCE_MISMATCH");
        }
    }
}
