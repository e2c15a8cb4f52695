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
/// The quest catalogue the loader reads from JSON: the main campaign's texts and eight stages,
/// the clue sections, the generated quest families, the artifact quests, the cinematics and the
/// dialogue token contracts. Validate checks the whole catalogue; lookups throw for unknown ids.
/// </summary>
public sealed class ArenaQuestRegistryV01
{
    public string SchemaId { get; set; } = "";
    public string CompilerId { get; set; } = "";
    public string SourceRegistrySha256 { get; set; } = "";
    public string MainQuestId { get; set; } = "";
    public string OpeningRiaSectionId { get; set; } = "";
    public string OpeningRiaText { get; set; } = "";
    public string FirstCampaignSectionId { get; set; } = "";
    public string FirstCampaignText { get; set; } = "";
    public string FinalRiaSectionId { get; set; } = "";
    public string FinalRiaText { get; set; } = "";
    public string FinalPalaceJagarSectionId { get; set; } = "";
    public string FinalPalaceJagarText { get; set; } = "";
    public string JewelWarningSectionId { get; set; } = "";
    public string JewelWarningText { get; set; } = "";
    public string EmperorThanksSectionId { get; set; } = "";
    public string EmperorThanksText { get; set; } = "";
    public string ChampionSectionId { get; set; } = "";
    public string ChampionText { get; set; } = "";
    public string EndingReflectionSectionId { get; set; } = "";
    public string EndingReflectionText { get; set; } = "";
    public int JagarBasePercent { get; set; }
    public int JagarAdditionalPercentPerPiece { get; set; }
    public List<string> QuestAudioAssets { get; set; } = new();
    public Dictionary<string, List<string>> MainQuestClueSections { get; set; } = new(StringComparer.Ordinal);
    public List<ArenaQuestStageDefinitionV01> MainStages { get; set; } = new();
    public List<ArenaGeneratedQuestFamilyDefinitionV01> GeneratedFamilies { get; set; } = new();
    public List<ArenaArtifactQuestDefinitionV01> ArtifactQuests { get; set; } = new();
    public List<ArenaCinematicDefinitionV01> Cinematics { get; set; } = new();
    public List<ArenaCinematicSequenceDefinitionV01> CinematicSequences { get; set; } = new();
    public List<ArenaQuestDialogueTokenContractV01> DialogueTokenContracts { get; set; } = new();

    /// <summary>
    /// The main stage with this number (1 to 8); throws when there is none or more than one.
    /// </summary>
    public ArenaQuestStageDefinitionV01 Stage(int stageNumber)
    {
        return MainStages.SingleOrDefault(value => value.StageNumber == stageNumber)
            ?? throw new InvalidOperationException("QUEST_REGISTRY_STAGE_NOT_FOUND:" + stageNumber);
    }

    /// <summary>
    /// The artifact quest with this quest id (ordinal match).
    /// </summary>
    public ArenaArtifactQuestDefinitionV01 Artifact(string questId)
    {
        return ArtifactQuests.SingleOrDefault(value => string.Equals(value.QuestId, questId, StringComparison.Ordinal))
            ?? throw new InvalidOperationException("QUEST_REGISTRY_ARTIFACT_NOT_FOUND:" + questId);
    }

    public ArenaCinematicDefinitionV01 Cinematic(string cinematicId)
    {
        return Cinematics.SingleOrDefault(value => string.Equals(value.CinematicId, cinematicId, StringComparison.Ordinal))
            ?? throw new InvalidOperationException("QUEST_REGISTRY_CINEMATIC_NOT_FOUND:" + cinematicId);
    }

    /// <summary>
    /// The main or support quest anchor of a stage at this map, level and cell carrying this source
    /// item id, or null when no stage has one there.
    /// </summary>
    public ArenaQuestAnchorDefinitionV01 ResolveQuestAnchor(string mapId, int levelIndex, int x, int y, int sourceItemId)
    {
        return MainStages
            .SelectMany(stage => stage.MainQuestAnchors.Concat(stage.SupportQuestAnchors))
            .FirstOrDefault(anchor => string.Equals(anchor.MapId, mapId, StringComparison.Ordinal)
                && anchor.LevelIndex == levelIndex && anchor.X == x && anchor.Y == y && anchor.SourceItemId == sourceItemId);
    }

    /// <summary>
    /// Checks the identities, the eight main stages numbered 1 to 8 with distinct ids, and every
    /// family, artifact quest, anchor and token contract; the first fault throws.
    /// </summary>
    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(SchemaId) || string.IsNullOrWhiteSpace(CompilerId) || string.IsNullOrWhiteSpace(MainQuestId))
            throw new InvalidDataException("QUEST_REGISTRY_IDENTITY_MISSING");
        if (MainStages.Count != 8 || !MainStages.Select(value => value.StageNumber).OrderBy(value => value).SequenceEqual(Enumerable.Range(1, 8))
            || MainStages.Select(value => value.StageId).Distinct(StringComparer.Ordinal).Count() != 8)
            throw new InvalidDataException("QUEST_REGISTRY_MAIN_STAGES_INVALID");
        if (GeneratedFamilies.Select(value => value.FamilyId).Distinct(StringComparer.Ordinal).Count() != GeneratedFamilies.Count
            || ArtifactQuests.Select(value => value.QuestId).Distinct(StringComparer.Ordinal).Count() != ArtifactQuests.Count
            || Cinematics.Select(value => value.CinematicId).Distinct(StringComparer.Ordinal).Count() != Cinematics.Count)
            throw new InvalidDataException("QUEST_REGISTRY_DUPLICATE_ID");
        foreach (var stage in MainStages)
        {
            foreach (var anchor in stage.MainQuestAnchors.Concat(stage.SupportQuestAnchors)) anchor.Validate();
        }

        foreach (var family in GeneratedFamilies) family.Validate();
        foreach (var artifact in ArtifactQuests) artifact.Validate();
        foreach (var contract in DialogueTokenContracts) contract.Validate();
    }
}
