/*
 * Immutable record holding a result label, side, palace and gate card counts, rewrite counts and
 * gate distance.
 */
namespace TesArenaRemake.Foundation;
using System.Text.Json;

/// <summary>
/// Being a positional record, two results compare equal when all seven values match.
/// </summary>
public sealed record ArenaSettlementPalaceGatePreparationResultV01(
    string Result,
    string Side,
    int PalaceCardCount,
    int PalaceCardRewriteCount,
    int GateCardCount,
    int GateOrientationRewriteCount,
    int GateDistance);
