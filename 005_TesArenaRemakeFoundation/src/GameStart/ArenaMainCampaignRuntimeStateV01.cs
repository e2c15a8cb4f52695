/*
 * Holds mutable progress for the main quest: campaign-wide flags and counters, plus one entry per
 * quest stage recording its phase, whether each of its two arrival messages was shown, and an
 * optional dialogue context snapshot.
 */
using System.Collections.Generic;

namespace TesArenaRemake.Foundation.GameStart;

public sealed class ArenaMainQuestStageRuntimeStateV01
{
    public string StageId { get; set; } = "";
    public ArenaMainQuestStagePhaseV01 Phase { get; set; }
    public bool SupportArrivalDisplayed { get; set; }
    public bool MainArrivalDisplayed { get; set; }
    public ArenaQuestDialogueContextSnapshotV01? DialogueContext { get; set; }
}

public sealed class ArenaMainCampaignRuntimeStateV01
{
    public bool StartingDungeonExited { get; set; }
    public bool FirstCampaignStarted { get; set; }
    public int StaffPieceCount { get; set; }
    public int JagarEncounterEligiblePiece { get; set; }
    public int JagarEncounterCompletedThroughPiece { get; set; }
    public bool ImperialPalaceRevealed { get; set; }
    public bool JewelOfFireActivated { get; set; }
    public bool CampaignComplete { get; set; }
    /// <summary>
    /// Starts as an empty list rather than null, so a fresh campaign state has no stages and can be
    /// added to at once.
    /// </summary>
    public List<ArenaMainQuestStageRuntimeStateV01> Stages { get; set; } = new();
}
