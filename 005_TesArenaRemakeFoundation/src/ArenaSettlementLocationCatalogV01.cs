/*
 * Holds a compiled catalog of settlement plans and unused location slots. Validate checks it,
 * throwing InvalidDataException at the first failure: first the identity strings, then the counts,
 * then that IDs are unique, then each plan's grid, compositor origin, cell bindings, environment
 * sources, distant-land cards and volcano. The record's constructor does not call Validate, so
 * callers must run it before relying on the data. Require then looks up one plan by location ID.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TesArenaRemake.Foundation;

public sealed record ArenaSettlementLocationCatalogV01(
    string Schema, string Result, string CompilerId, string CityDataSha256,
    string TerrainSha256, string GlobalBsaSha256, int SettlementSlotDenominator,
    int ActivePlanCount, int UnusedSlotCount,
    IReadOnlyList<ArenaSettlementLocationPlanV01> Plans,
    IReadOnlyList<ArenaSettlementUnusedSlotV01> UnusedSlots)
{
    public void Validate()
    {
        if (Schema != "ARENA_SETTLEMENT_LOCATION_CATALOG_V03" || Result != "PASS" ||
            CompilerId != "ARENA_SETTLEMENT_LOCATION_COMPILER_V03")
        {
            throw new InvalidDataException("Settlement catalog identity is invalid.");
        }
        // The stored counts must equal the real list lengths and together fill all 288 slots, so a
        // stale count field fails even if the lists are correct.
        if (SettlementSlotDenominator != 288 ||
            ActivePlanCount != Plans.Count || UnusedSlotCount != UnusedSlots.Count ||
            ActivePlanCount + UnusedSlotCount != SettlementSlotDenominator)
        {
            throw new InvalidDataException("Settlement catalog denominator is invalid.");
        }
        // The previous check allows any split that sums to 288; this one pins the split to exactly
        // 257 active plans and 31 unused slots.
        if (Plans.Count != 257 || UnusedSlots.Count != 31)
        {
            throw new InvalidDataException(
                "Settlement catalog active/unused source denominator changed.");
        }
        // IDs from both lists are pooled and compared ordinally. With 288 entries in total, a
        // distinct count of 288 rules out any repeat, including one shared between a plan and an
        // unused slot.
        if (Plans.Select(value => value.LocationId)
                .Concat(UnusedSlots.Select(value => value.LocationId))
                .Distinct(StringComparer.Ordinal)
                .Count() != SettlementSlotDenominator)
        {
            throw new InvalidDataException(
                "Settlement catalog contains duplicate location IDs.");
        }
        // Same pooled uniqueness rule as for location IDs, applied to map IDs.
        if (Plans.Select(value => value.MapId)
                .Concat(UnusedSlots.Select(value => value.MapId))
                .Distinct(StringComparer.Ordinal)
                .Count() != SettlementSlotDenominator)
        {
            throw new InvalidDataException("Settlement catalog contains duplicate map IDs.");
        }
        foreach (var plan in Plans)
        {
            // The grid is square, so dimension 5 needs 25 category values and 25 macro cells; only
            // dimensions 4, 5 and 6 are accepted.
            if (plan.Result != "PASS" ||
                plan.Schema != "ARENA_SETTLEMENT_LOCATION_PLAN_V03" ||
                plan.MacroDimension is not (4 or 5 or 6) ||
                plan.CategoryGrid.Count != plan.MacroDimension * plan.MacroDimension ||
                plan.MacroCells.Count != plan.CategoryGrid.Count)
            {
                throw new InvalidDataException(
                    $"Settlement plan structure is invalid: {plan.MapId}.");
            }
            // Categories must lie in 1..8. Grid entry i must equal the category of the i-th macro
            // cell after sorting the cells by CellIndex.
            if (plan.CategoryGrid.Any(value => value is < 1 or > 8) ||
                !plan.CategoryGrid.SequenceEqual(plan.MacroCells
                    .OrderBy(value => value.CellIndex)
                    .Select(value => value.CategoryId)))
            {
                throw new InvalidDataException(
                    $"Settlement category grid is invalid: {plan.MapId}.");
            }
            // The origin comes straight from the source byte pair, and its offset is X*2 + Y*256.
            // For example, X=10 and Y=3 give 20 + 768 = 788.
            if (plan.ExteriorGeometryPolicy !=
                    "SOURCE_BASE_PLUS_20X20_DETAIL_LAYER_COMPOSITION_EXACT" ||
                plan.ExteriorOriginX != plan.SourcePair.FirstByte ||
                plan.ExteriorOriginY != plan.SourcePair.SecondByte ||
                plan.ExteriorOriginByteOffset != plan.ExteriorOriginX * 2 +
                    plan.ExteriorOriginY * 256 ||
                plan.SourcePair.SemanticDisposition !=
                    "EXACT_SETTLEMENT_COMPOSITOR_ORIGIN_X_Y_BYTES")
            {
                throw new InvalidDataException(
                    $"Settlement compositor origin is invalid: {plan.MapId}.");
            }
            // Category 1 cells keep the base geometry, and every category from 2 to 8 takes the
            // 20x20 detail overlay; no other pairing is accepted.
            if (plan.MacroCells.Where(value => value.CategoryId == 1).Any(value =>
                    value.ExteriorGeometryDisposition !=
                        "SOURCE_BASE_RESERVED_NO_DETAIL_OVERLAY") ||
                plan.MacroCells.Where(value => value.CategoryId >= 2).Any(value =>
                    value.ExteriorGeometryDisposition !=
                        "SOURCE_DETAIL_MIF_20X20_LAYER_OVERLAY"))
            {
                throw new InvalidDataException(
                    $"Settlement cell geometry disposition is invalid: {plan.MapId}.");
            }
            // Overlay cells need a named template, a 64-character hash (hex SHA-256 length), an
            // ordinal and a one-character orientation.
            if (plan.MacroCells.Where(value => value.CategoryId >= 2).Any(value =>
                    string.IsNullOrWhiteSpace(value.SourceTemplateMifName) ||
                    value.SourceTemplateSha256.Length != 64 ||
                    value.SourceTemplateOrdinal is null ||
                    value.SourceOrientation.Length != 1))
            {
                throw new InvalidDataException(
                    $"Settlement interior binding is incomplete: {plan.MapId}.");
            }
            // Reserved cells must carry an empty template name, the opposite of the overlay rule
            // above.
            if (plan.MacroCells.Where(value => value.CategoryId == 1).Any(value =>
                    value.BindingDisposition != "SOURCE_BASE_RESERVED" ||
                    value.SourceTemplateMifName.Length != 0))
            {
                throw new InvalidDataException(
                    $"Settlement source-reserved cell is invalid: {plan.MapId}.");
            }
            // There must be exactly four INF sources, and each available one needs a 64-character
            // hash. An unavailable source is allowed only in climate group D, where exactly one
            // must be missing: DCS.INF with suffix S, an empty hash and the absent-member
            // disposition. The neutral INF must always be present and available.
            if (plan.Environment.InfSources.Count != 4 ||
                plan.Environment.InfSources.Where(value => value.SourceAvailable)
                    .Any(value => value.Sha256.Length != 64) ||
                plan.Environment.InfSources.Where(value => !value.SourceAvailable)
                    .Any(value => plan.Environment.ClimateGroup != "D" ||
                        value.InfName != "DCS.INF" || value.WeatherSuffix != "S" ||
                        value.Sha256.Length != 0 ||
                        value.SourceDisposition !=
                            "LOGICAL_EXECUTABLE_TABLE_ENTRY_SOURCE_ARCHIVE_MEMBER_ABSENT") ||
                plan.Environment.InfSources.Count(value => !value.SourceAvailable) !=
                    (plan.Environment.ClimateGroup == "D" ? 1 : 0) ||
                !plan.Environment.InfSources.Any(value =>
                    value.InfName == plan.Environment.NeutralInfName &&
                    value.SourceAvailable))
            {
                throw new InvalidDataException(
                    $"Settlement environment binding is incomplete: {plan.MapId}.");
            }
            var distantLand = plan.DistantLand;
            // A plan needs 2 to 5 cards, indexed 0..n-1 in list order. Each card sits at an angle
            // in 0..511 and a radius of 20000. The draw count is 1 + 2n, so 3 cards require 7.
            if (distantLand.StaticCardCount is < 2 or > 5 ||
                distantLand.StaticCards.Count != distantLand.StaticCardCount ||
                !distantLand.StaticCards.Select(value => value.CardIndex)
                    .SequenceEqual(Enumerable.Range(0, distantLand.StaticCardCount)) ||
                distantLand.StaticCards.Any(value =>
                    value.Angle512 is < 0 or > 511 ||
                    value.RadiusArenaUnits != 20_000 ||
                    value.TransparencyMode != "INDEX_0_BINARY_CUTOUT" ||
                    string.IsNullOrWhiteSpace(value.TextureIdentity)) ||
                distantLand.GeneratorDrawCount !=
                    1 + distantLand.StaticCardCount * 2 ||
                distantLand.GeneratorIsolationPolicy !=
                    "ORIGINAL_SKY_RNG_CALLER_STATE_SAVED_AND_RESTORED" ||
                distantLand.PlacementPolicy !=
                    "CAMERA_RELATIVE_HORIZON_PRESERVE_ANGLE_AND_SOURCE_PIXEL_ANGULAR_SIZE" ||
                distantLand.TransparencyMode != "INDEX_0_BINARY_CUTOUT")
            {
                throw new InvalidDataException(
                    $"Settlement distant-land profile is invalid: {plan.MapId}.");
            }
            // The climate class picks the texture family: 1 or 4 gives MOUNT, 3 or 5 gives DESERT,
            // and any other value, including 0 and 2, gives TEMP.
            string expectedPrefix = plan.Environment.ClimateClass switch
            {
                1 or 4 => "MOUNT",
                3 or 5 => "DESERT",
                _ => "TEMP"
            };
            // Every card's texture identity must begin with that prefix, compared ordinally and
            // case-sensitively.
            if (distantLand.StaticCards.Any(value =>
                    !value.TextureIdentity.StartsWith(expectedPrefix,
                        StringComparison.Ordinal)))
            {
                throw new InvalidDataException(
                    $"Settlement distant-land climate family is invalid: {plan.MapId}.");
            }
            // A volcano must exist exactly when ProvinceIndex is 3. A missing volcano in province
            // 3, or one present in any other province, fails.
            if ((plan.ProvinceIndex == 3) != (distantLand.MorrowindVolcano is not null))
            {
                throw new InvalidDataException(
                    $"Settlement Morrowind volcano ownership is invalid: {plan.MapId}.");
            }
            // The volcano uses the same angle range and radius as the cards. It must have 1 or 7
            // frame textures and a frame rate of 0 or 18.
            if (distantLand.MorrowindVolcano is { } volcano &&
                    (volcano.Angle512 is < 0 or > 511 ||
                        volcano.RadiusArenaUnits != 20_000 ||
                        volcano.FrameTextureIdentities.Count is not (1 or 7) ||
                        volcano.FrameRate is not (0 or 18)))
            {
                throw new InvalidDataException(
                    $"Settlement Morrowind volcano profile is invalid: {plan.MapId}.");
            }
        }
    }

    /// <summary>
    /// Single throws if no plan matches or if several do, and the match uses ordinal string
    /// equality. IDs are known to be unique only after Validate has passed.
    /// </summary>
    public ArenaSettlementLocationPlanV01 Require(string locationId) =>
        Plans.Single(value => value.LocationId == locationId);
}
