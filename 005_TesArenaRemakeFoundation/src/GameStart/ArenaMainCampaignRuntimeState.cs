/*
 * Holds the mutable progress of the main campaign: campaign-wide flags and counters, plus one
 * entry per stage with its phase, arrival flags and optional dialogue context. Nothing here
 * enforces consistency between fields.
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
    /// Starts empty rather than null, so callers can add stage entries without creating the list
    /// first.
    /// </summary>
    public List<ArenaMainQuestStageRuntimeStateV01> Stages { get; set; } = new();
}
