
namespace TesArenaRemake.Foundation.GameStart;

/// <summary>
/// Phases are in progression order, so ordinal comparison follows quest progress only while this
/// order holds.
/// </summary>
public enum ArenaMainQuestStagePhaseV01
{
    Unavailable,
    // Phases the DOS save import and the quest runtime name, in the order their >= checks need.
    NotOffered = Unavailable,
    LeadAvailable,
    LeadOffered,
    LeadAccepted,
    LeadActive,
    LeadItemAcquired,
    SupportTravelEngaged,
    ArtifactRetained,
    MainLocationRevealed,
    MainQuestAccepted,
    StaffPieceAcquired,
}
