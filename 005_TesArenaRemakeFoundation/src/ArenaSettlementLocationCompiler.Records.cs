/*
 * Defines an immutable positional record that gathers one settlement location's compiled plan: its
 * identity and world position, base map template, category grid and macro cells, generator seed
 * and post-state, environment and distant-land profiles, and source authority entries.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
namespace TesArenaRemake.Foundation;

/// <summary>
/// Record equality compares each list member by reference, so two plans built with equal but
/// separate list instances are not equal; compare CategoryGrid, MacroCells,
/// SourceReservedCellIndices and SourceAuthority element by element when content matters.
/// </summary>
public sealed record ArenaSettlementLocationPlanV01(
    string Schema, string Result, string CompilerId, string LocationId, string MapId,
    string ProvinceId, int ProvinceIndex, int SourceSlot, string SourceName, string LocationClass,
    int WorldX, int WorldY, int AuthoredFlags, int PackedLocationSelector, bool SpecialSelector,
    string BaseMifName, string BaseMapId, string BaseSourceRecordId, string BaseMifSha256,
    int BaseTemplateOrdinal, int MacroDimension, ArenaSettlementSourcePairV01 SourcePair,
    int ExteriorOriginX, int ExteriorOriginY, int ExteriorOriginByteOffset,
    int SourceSeedListIndex, IReadOnlyList<int> SourceReservedCellIndices,
    IReadOnlyList<int> CategoryGrid, IReadOnlyList<ArenaSettlementMacroCellBindingV01> MacroCells,
    uint GeneratorSeed, uint GeneratorPostState, int GeneratorDrawCount,
    string GeneratorIsolationPolicy, string ExteriorGeometryPolicy,
    ArenaSettlementEnvironmentProfileV01 Environment,
    ArenaSettlementDistantLandProfileV01 DistantLand,
    IReadOnlyList<ArenaSettlementSourceAuthorityV01> SourceAuthority);
