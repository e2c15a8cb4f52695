
namespace TesArenaRemake.Foundation.GameStart;

/// <summary>
/// Phases are in progression order, so ordinal comparison follows quest progress only while this
/// order holds.
/// </summary>
public enum ArenaMainQuestStagePhaseV01
{
    Unavailable,
    LeadAvailable,
    LeadOffered,
    LeadActive,
    LeadItemAcquired,
    MainLocationRevealed,
    StaffPieceAcquired,
}
