using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace TesArenaRemake.Foundation;

/// <summary>
/// Joins a settlement's exterior to its interiors: binds the building entrances (the menu
/// surfaces of the interior slice) as INTERIOR_ENTER transitions of the exterior's prepared
/// layers, and rebuilds a settlement's interior slice for one palace variant.
/// </summary>
public static class ArenaSettlementInteriorInstanceCompilerV01
{
    /// <summary>
    /// The exterior layers with one INTERIOR_ENTER transition per menu surface that leads into an
    /// interior of the slice, at the surface's cell on the exterior's starting level. The slice
    /// must belong to the plan.
    /// </summary>
    public static ArenaPreparedMapImportV01 BindExteriorTransitions(
        ArenaSettlementLocationPlanV01 plan,
        ArenaPreparedMapImportV01 prepared,
        ArenaSettlementLocationInteriorSliceV01 slice)
    {
        if (plan == null) throw new ArgumentNullException(nameof(plan));
        if (prepared == null) throw new ArgumentNullException(nameof(prepared));
        if (slice == null) throw new ArgumentNullException(nameof(slice));
        slice.Validate(plan);
        var interiors = slice.InteriorInstances.ToDictionary(value => value.InteriorMapId, StringComparer.Ordinal);
        string levelId = ArenaNormalizedMapImporterV02.LevelId(plan.MapId, prepared.StartingLevelIndex);
        var bound = new List<ArenaNormalizedTransition>(prepared.BoundTransitions);
        foreach (var surface in slice.MenuSurfaces
                     .Where(value => !string.IsNullOrEmpty(value.InteriorMapId) && interiors.ContainsKey(value.InteriorMapId))
                     .OrderBy(value => value.Y).ThenBy(value => value.X))
        {
            var interior = interiors[surface.InteriorMapId];
            string transitionId = ArenaNormalizedMapImporterV02.TransitionId(levelId, surface.X, surface.Y);
            // One transition per cell: a second surface on the same cell adds nothing.
            if (bound.Any(value => value.TransitionId == transitionId)) continue;
            bound.Add(new ArenaNormalizedTransition
            {
                TransitionId = transitionId,
                Kind = "INTERIOR_ENTER",
                LevelId = levelId,
                X = surface.X,
                Y = surface.Y,
                DestinationId = interior.InteriorMapId,
                Authority = "SETTLEMENT_MENU_SURFACE_INTERIOR_BINDING",
                SourceAssetId = surface.SurfaceBindingId,
                ActivationPolicy = "CONTACT_TRIGGER_ON_ENTER",
                ReciprocityPolicy = "INTERIOR_EXIT_RETURNS_TO_ENTRANCE",
                SourceApproachX = surface.X,
                SourceApproachY = surface.Y,
                BuildingAccess = new ArenaBuildingAccessBindingV01
                {
                    BuildingInstanceId = interior.InteriorMapId,
                    BuildingFamily = surface.InteriorFamily ?? "",
                    RoomOrBuildingId = interior.InteriorLocationId,
                    PolicyId = ArenaBuildingAccessPolicyIdV01.SourceAlwaysOpen
                }
            });
        }
        return new ArenaPreparedMapImportV01
        {
            MifName = prepared.MifName,
            MifSha256 = prepared.MifSha256,
            StartingLevelIndex = prepared.StartingLevelIndex,
            StartPoints = prepared.StartPoints,
            Levels = prepared.Levels,
            BoundTransitions = bound,
            DistantLandProfile = plan.DistantLand
        };
    }

    /// <summary>
    /// The settlement's interior slice with its palace interiors switched to one palace variant
    /// (1 to 3): the palace MIF's trailing digit is replaced by the variant, and that MIF is read
    /// through the session as the palace's source record.
    /// </summary>
    public static ArenaSettlementLocationInteriorSliceV01 BuildLocationSliceFromSession(
        IArenaSourceSession source,
        ArenaSettlementLocationPlanV01 parent,
        int palaceVariant)
    {
        if (source == null) throw new ArgumentNullException(nameof(source));
        if (parent == null) throw new ArgumentNullException(nameof(parent));
        if (palaceVariant is < 1 or > 3) throw new ArgumentOutOfRangeException(nameof(palaceVariant), "SETTLEMENT_PALACE_VARIANT_INVALID");
        source.VerifyStillValid();
        var slice = ArenaSettlementExactSourceIndexV01.GetOrBuild(source).RequireInteriorSlice(parent.MapId);
        var reader = ArenaNormalizedMapImporterV02.SessionReader(source);
        var records = slice.SourceRecords.ToList();
        var instances = new List<ArenaSettlementInteriorInstanceV01>();
        foreach (var instance in slice.InteriorInstances)
        {
            if (!ArenaSettlementSourceIndexV01.IsPalaceMif(instance.SourceMifName))
            {
                instances.Add(instance);
                continue;
            }
            string stem = Path.GetFileNameWithoutExtension(instance.SourceMifName).TrimEnd('0', '1', '2', '3', '4', '5', '6', '7', '8', '9');
            string mifName = (stem + palaceVariant + ".MIF").ToUpperInvariant();
            var record = records.FirstOrDefault(value => string.Equals(value.MifName, mifName, StringComparison.OrdinalIgnoreCase));
            if (record == null)
            {
                record = ArenaWorldMapSourceCatalogBuilderV01.ReadRecord(reader, mifName);
                records.Add(record);
            }
            // A copy through JSON, so the cached slice of the index is never changed.
            var copy = JsonSerializer.Deserialize<ArenaSettlementInteriorInstanceV01>(JsonSerializer.Serialize(instance));
            copy.SourceMifName = record.MifName;
            copy.SourceMifSha256 = record.MifSha256;
            copy.SourceRecordId = record.SourceRecordId;
            instances.Add(copy);
        }
        var result = slice with { InteriorInstances = instances, SourceRecords = records };
        result.Validate(parent);
        return result;
    }
}
