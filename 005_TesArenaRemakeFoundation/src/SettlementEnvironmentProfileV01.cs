/*
 * Positional records describing a settlement environment: a byte pair with its disposition, one
 * entry per INF source, and a profile combining terrain, climate and those INF entries.
 */
using System.Collections.Generic;

namespace TesArenaRemake.Foundation;

public sealed record ArenaSettlementSourcePairV01(
    int FirstByte,
    int SecondByte,
    string SemanticDisposition);

public sealed record ArenaSettlementInfSourceV01(
    string InfName,
    string Sha256,
    string WeatherSuffix,
    bool SourceAvailable,
    string SourceDisposition);

/// <summary>
/// Record equality compares InfSources with the list's own Equals, which for arrays and
/// List&lt;T&gt; is reference identity, so equal entries in separate lists make profiles unequal.
/// </summary>
public sealed record ArenaSettlementEnvironmentProfileV01(
    string ProfileId,
    int GeographicBand,
    int TerrainX,
    int TerrainY,
    int TerrainSourceByte,
    int ClimateClass,
    string ClimateGroup,
    string NeutralInfName,
    IReadOnlyList<ArenaSettlementInfSourceV01> InfSources,
    bool SnowSuffixRemapsToWinter,
    string TerrainAuthority,
    string InfSelectionAuthority);
