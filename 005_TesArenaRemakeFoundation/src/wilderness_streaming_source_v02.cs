/*
 * Declares immutable positional records that carry wilderness streaming source data, gate arrival
 * data and settlement exit data; they hold values only and do no validation.
 */
namespace TesArenaRemake.Foundation;

using UnityEngine;

/// <summary>
/// Exact mounted WLD/RDS/IMG/INF outputs consumed by the v02 streaming source contract.
/// </summary>
public sealed record ArenaWildernessStreamingSourceV02(
    string Schema,
    string Result,
    string RuntimeId,
    string LocationId,
    uint GeneratorSeed,
    string SettlementBaseMifContext,
    int ClimateClass,
    string ClimateInfoName,
    string ClimateInfoSha256,
    InfMetadata ClimateInfo,
    ArenaWildernessStreamingCompositionSourceV02 Composition,
    string SourceAuthority);

/// <summary>
/// Holds gate and arrival grid coordinates together with the arrival cell id and map position for
/// one boundary side.
/// </summary>
public sealed record ArenaWildernessGateArrivalV01(
    string BoundarySide,
    int GateX,
    int GateY,
    int ArrivalX,
    int ArrivalY,
    string ArrivalCellId,
    TesArenaRemake.Foundation.GameStart.ArenaMapPositionV01 ArrivalPoint);

/// <summary>
/// PointerDelta is stored as given and is not computed here from the two pointer offsets.
/// </summary>
public sealed record ArenaWildernessSettlementExitPlanV01(
    string BoundarySide,
    int GateX,
    int GateY,
    int SourcePlayerCellX,
    int SourcePlayerCellY,
    int ContactPointerOffset,
    int PlayerPointerOffset,
    int PointerDelta,
    int WindowBlockX,
    int WindowBlockY,
    TesArenaRemake.Foundation.GameStart.ArenaMapPositionV01 ArrivalPoint);
