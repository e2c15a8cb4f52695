using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TesArenaRemake.Foundation.ItemRuntime;
using TesArenaRemake.Foundation.PlayableRuntime;
using TesArenaRemake.Foundation.RpgSystems;
using TesArenaRemake.Foundation.Population;
using TesArenaRemake.Foundation.Modding;
using TesArenaRemake.Foundation.CombatSimulation;
using TesArenaRemake.Foundation;

namespace TesArenaRemake.Foundation.GameStart;

/// <summary>
/// The saved state of the quest engine: the main campaign, quest instances and items, generated
/// quest stock, pending text/audio/cinematic requests, revealed locations, names of local
/// dungeons and the quest RNG.
/// </summary>
public sealed class ArenaQuestRuntimeStateV01
{
    public ArenaMainCampaignRuntimeStateV01 MainCampaign { get; set; } = new();
    public Dictionary<string, ArenaQuestInstanceRuntimeStateV01> QuestInstances { get; set; } = new(StringComparer.Ordinal);
    public Dictionary<string, ArenaQuestItemRuntimeStateV01> QuestItems { get; set; } = new(StringComparer.Ordinal);
    public List<ArenaGeneratedQuestStockEntryV01> GeneratedQuestStock { get; set; } = new();
    public ulong GeneratedQuestStockSequence { get; set; }
    public ushort? OriginalGeneratedQuestRefreshPhase { get; set; } = 0;
    public ushort? ArtifactQuestSelectionHistoryMask { get; set; }
    public Dictionary<string, string> OriginalLocalDungeonNames { get; set; } = new(StringComparer.Ordinal);
    public List<ArenaQuestTextRequestV01> PendingTextRequests { get; set; } = new();
    public List<ArenaQuestAudioRequestV01> PendingAudioRequests { get; set; } = new();
    public ArenaQuestCinematicRuntimeStateV01 Cinematics { get; set; } = new();
    public List<string> PresentedTextEventIds { get; set; } = new();
    public List<string> CompletedTransactionIds { get; set; } = new();
    public List<string> RevealedLocationIds { get; set; } = new();
    public uint QuestRngState { get; set; }

    /// <summary>
    /// Gives the campaign one stage state per main stage of the registry (in stage order) when it
    /// has none yet; existing stage states are kept.
    /// </summary>
    public void EnsureInitialized(ArenaQuestRegistryV01 registry)
    {
        if (registry == null) throw new ArgumentNullException(nameof(registry));
        ReconcileAfterLoad();
        foreach (var stage in registry.MainStages.OrderBy(value => value.StageNumber))
        {
            if (!MainCampaign.Stages.Any(value => string.Equals(value.StageId, stage.StageId, StringComparison.Ordinal)))
                MainCampaign.Stages.Add(new ArenaMainQuestStageRuntimeStateV01 { StageId = stage.StageId });
        }
    }

    /// <summary>
    /// Replaces collections a loaded save left null with empty ones.
    /// </summary>
    public void ReconcileAfterLoad()
    {
        MainCampaign ??= new();
        MainCampaign.Stages ??= new();
        QuestInstances ??= new(StringComparer.Ordinal);
        QuestItems ??= new(StringComparer.Ordinal);
        GeneratedQuestStock ??= new();
        OriginalLocalDungeonNames ??= new(StringComparer.Ordinal);
        PendingTextRequests ??= new();
        PendingAudioRequests ??= new();
        Cinematics ??= new();
        PresentedTextEventIds ??= new();
        CompletedTransactionIds ??= new();
        RevealedLocationIds ??= new();
    }

    /// <summary>
    /// Checks that every collection is present, that stage ids are unique and non-blank, and that
    /// quest instances and items are keyed by non-blank ids.
    /// </summary>
    public void ValidatePersistenceShape()
    {
        if (MainCampaign?.Stages is null || QuestInstances is null || QuestItems is null || GeneratedQuestStock is null
            || OriginalLocalDungeonNames is null || PendingTextRequests is null || PendingAudioRequests is null || Cinematics is null
            || PresentedTextEventIds is null || CompletedTransactionIds is null || RevealedLocationIds is null)
            throw new InvalidDataException("QUEST_RUNTIME_COLLECTION_MISSING");
        if (MainCampaign.Stages.Any(value => value is null || string.IsNullOrWhiteSpace(value.StageId))
            || MainCampaign.Stages.Select(value => value.StageId).Distinct(StringComparer.Ordinal).Count() != MainCampaign.Stages.Count)
            throw new InvalidDataException("QUEST_RUNTIME_STAGES_INVALID");
        if (QuestInstances.Any(pair => string.IsNullOrWhiteSpace(pair.Key) || pair.Value is null)
            || QuestItems.Any(pair => string.IsNullOrWhiteSpace(pair.Key) || pair.Value is null))
            throw new InvalidDataException("QUEST_RUNTIME_ENTRY_INVALID");
    }
}
