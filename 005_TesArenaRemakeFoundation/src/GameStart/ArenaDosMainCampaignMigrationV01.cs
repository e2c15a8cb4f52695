/*
 * Merges the legacy 10-byte main quest record into main campaign state, once per game under a
 * version stamp. Byte 1 counts completed stages, and the stage after them takes a phase chosen
 * from bytes 3, 5 and 7. Each stage then reveals locations, retains items and gains a journal
 * entry according to its phase. Phases are only ever raised, and items and journal entries only
 * added when missing, so existing progress is kept.
 */
using System;
using System.Linq;
namespace TesArenaRemake.Foundation.GameStart;

public static class ArenaDosMainCampaignMigrationV01
{
    public const int CurrentVersion = 1;
    public static bool Apply(ArenaNewGameStateV01 game, ArenaQuestRegistryV01 registry)
    {
        if (game is null) throw new ArgumentNullException(nameof(game));
        if (registry is null) throw new ArgumentNullException(nameof(registry));
        var legacy = game.Universal.DosLegacy;
        if (legacy is null || legacy.MainCampaignMigrationVersion == CurrentVersion) return false;
        if (legacy.MainCampaignMigrationVersion != 0) throw new System.IO.InvalidDataException("DOS_SAVE_MAIN_QUEST_MIGRATION_VERSION_UNSUPPORTED");
        if (legacy.MainQuestBase64.Length == 0)
        {
            legacy.MainCampaignMigrationVersion = CurrentVersion;
            return false;
        }

        var record = Convert.FromBase64String(legacy.MainQuestBase64);
        // The record must be exactly 10 bytes, with byte 1 at most 9.
        if (record.Length != 10 || record[1] > 9) throw new System.IO.InvalidDataException("DOS_SAVE_MAIN_QUEST_RECORD_INVALID");
        var state = game.Universal.Engines.QuestRuntime;
        // Stage states must exist before the loop, because Single below requires exactly one state
        // per stage.
        state.EnsureInitialized(registry);
        bool inProgress = record[0] != 0 || record[1] != 0;
        // Byte 1 = 9 still counts 8 completed stages; the value 9 also marks the campaign complete
        // further down.
        int completedCount = Math.Min(8, (int)record[1]);
        state.MainCampaign.FirstCampaignStarted |= inProgress;
        state.MainCampaign.StartingDungeonExited |= game.Universal.DosImportResume.Pending;
        state.MainCampaign.StaffPieceCount = Math.Max(state.MainCampaign.StaffPieceCount, completedCount);
        // Stages up to the count are acquired. Only the next stage, and only while in progress,
        // takes a phase from the bytes. Byte 7 set gives MainQuestAccepted if byte 5 is set, else
        // ArtifactRetained. Otherwise byte 3 gives SupportTravelEngaged, byte 5 gives
        // LeadAccepted, and the fallback is LeadOffered. For example, count 2 with byte 7 = 1 and
        // byte 5 = 0 gives stage 3 ArtifactRetained.
        for (int stageNumber = 1; stageNumber <= 8; stageNumber++)
        {
            var definition = registry.Stage(stageNumber);
            var stageState = state.MainCampaign.Stages.Single(value => value.StageId == definition.StageId);
            var phase = stageNumber <= completedCount ? ArenaMainQuestStagePhaseV01.StaffPieceAcquired
                : stageNumber == completedCount + 1 && inProgress
                    ? record[7] != 0 ? record[5] != 0 ? ArenaMainQuestStagePhaseV01.MainQuestAccepted : ArenaMainQuestStagePhaseV01.ArtifactRetained : record[3] != 0 ? ArenaMainQuestStagePhaseV01.SupportTravelEngaged : record[5] != 0 ? ArenaMainQuestStagePhaseV01.LeadAccepted : ArenaMainQuestStagePhaseV01.LeadOffered
                    : ArenaMainQuestStagePhaseV01.NotOffered;
            // A stage already further along keeps its phase; the threshold checks below rely on
            // the enum's numeric order.
            if (stageState.Phase < phase) stageState.Phase = phase;
            if (phase >= ArenaMainQuestStagePhaseV01.SupportTravelEngaged)
                state.RevealedLocationIds.Add(definition.SupportLocationId);
            if (phase >= ArenaMainQuestStagePhaseV01.MainQuestAccepted)
                state.RevealedLocationIds.Add(definition.MainLocationId);
            // The lead item is kept from ArtifactRetained onward, and the staff piece only once it
            // has been acquired.
            if (phase >= ArenaMainQuestStagePhaseV01.ArtifactRetained) RetainItem(state, registry.MainQuestId, definition.StageId, definition.LeadItemId);
            if (phase == ArenaMainQuestStagePhaseV01.StaffPieceAcquired) RetainItem(state, registry.MainQuestId, definition.StageId, definition.StaffPieceItemId);
            if (phase >= ArenaMainQuestStagePhaseV01.SupportTravelEngaged)
            {
                // One entry per stage id is added and never replaced. Its status follows the
                // stored phase, which may be higher than the one derived here, while its text
                // follows the derived phase.
                string journalId = $"ARENA-JOURNAL-MAIN-LEAD-{stageNumber:00}-V01";
                if (!game.Journal.Entries.Any(value => value.StableId == journalId))
                    game.Journal.Entries.Add(new ArenaJournalEntryV01
                    {
                        StableId = journalId,
                        Status = stageState.Phase == ArenaMainQuestStagePhaseV01.StaffPieceAcquired ? ArenaJournalStatusV01.Completed : ArenaJournalStatusV01.Active,
                        Text = phase >= ArenaMainQuestStagePhaseV01.MainQuestAccepted ? definition.MainRevealText : definition.SupportRevealText,
                        TimeToken = game.Universal.WorldMap.WorldMinutes,
                        SemanticReferences = [registry.MainQuestId, definition.StageId, phase >= ArenaMainQuestStagePhaseV01.MainQuestAccepted ? definition.MainLocationId : definition.SupportLocationId]
                    });
            }
        }
        // All eight pieces reveal the palace.
        if (completedCount == 8)
        {
            state.MainCampaign.ImperialPalaceRevealed = true;
            state.RevealedLocationIds.Add("ARENA-LOCATION-IMPERIAL-PALACE");
        }
        if (record[1] == 9)
        {
            state.MainCampaign.JewelOfFireActivated = true;
            state.MainCampaign.CampaignComplete = true;
        }
        legacy.MainCampaignMigrationVersion = CurrentVersion;
        return true;
    }

    /// <summary>
    /// An item already recorded is left untouched, even if it has another owner or stage.
    /// </summary>
    private static void RetainItem(ArenaQuestRuntimeStateV01 state, string questId, string stageId, string itemId)
    {
        if (!state.QuestItems.ContainsKey(itemId)) state.QuestItems.Add(itemId, new() { ItemId = itemId, QuestId = questId, StageId = stageId, OwnedByPlayer = true });
    }
}
