/*
 * Declares the data contracts for generated quests: dialogue requests, dialogue branches, token
 * contracts, spawn requests, stage and anchor definitions, and quest-family definitions. Most
 * types only carry settable properties. Their Validate methods check them and throw
 * InvalidDataException with a code string, often followed by the failing id. The context snapshot
 * also resolves text: it copies its token values and genders into a citizen dialogue context
 * seeded from a quest RNG state, runs the citizen resolver, and rejects output with any '%' left.
 * A family's Validate checks its own fields before each of its dialogue branches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Linq;
using TesArenaRemake.Foundation.Population;
using UnityEngine;
using Input = UnityEngine.Input;
using KeyCode = UnityEngine.KeyCode;
using Physics = UnityEngine.Physics;
using Ray = UnityEngine.Ray;

namespace TesArenaRemake.Foundation.GameStart
{
// Defines the exact quest-dialogue input: ordinal, event, speaker, source
// section, selected text, and generated choices. No session context is invented.
public sealed class ArenaQuestDialogueRequestV01
{
    public int SourceEntryOrdinal { get; set; }
    public string EventId { get; set; } = "";
    public string SpeakerName { get; set; } = "";
    public string QuestId { get; set; } = "";
    public string StageId { get; set; } = "";
    public string SourceSectionId { get; set; } = "";
    public string Text { get; set; } = "";
    /// <summary>
    /// Choices holds plain strings and ChoiceValues holds typed choices; nothing in this class
    /// keeps the two lists the same length or order.
    /// </summary>
    public List<string> Choices { get; set; } = new List<string>();
    public List<ArenaQuestDialogueChoiceV01> ChoiceValues { get; set; } = new List<ArenaQuestDialogueChoiceV01>();
}

public sealed class ArenaQuestDialogueBranchDefinitionV01
{
    public string SectionId { get; set; } = "";
    public List<string> Entries { get; set; } = new List<string>();

    /// <summary>
    /// Throws when the section id is blank, there are no entries, or any entry is blank. The
    /// message names owner and branch, so a family "F" with a bad "OFFER" branch gives
    /// "QUEST_DIALOGUE_BRANCH_INVALID:F:OFFER".
    /// </summary>
    public void Validate(string owner, string branch)
    {
        if(string.IsNullOrWhiteSpace(SectionId) || Entries.Count == 0 || Entries.Any(string.IsNullOrWhiteSpace))
            throw new InvalidDataException("QUEST_DIALOGUE_BRANCH_INVALID:" + owner + ":" + branch);
    }
}

public sealed class ArenaQuestDialogueTokenContractV01
{
    public string Token { get; set; } = "";
    public string ContextOwner { get; set; } = "";
    public string InputType { get; set; } = "";
    public bool MandatoryContext { get; set; }
    public string FormatBehavior { get; set; } = "";
    public string MissingContextBehavior { get; set; } = "";

    /// <summary>
    /// A token is valid only when it starts with '%' and every text field is filled.
    /// MandatoryContext also fixes the missing-context behaviour: true requires
    /// "DEVELOPMENT_FAIL_CLOSED" and false requires "TERMINAL_FALLBACK_EMPTY". Any other pairing
    /// throws, and so does an empty Token, because StartsWith returns false for it.
    /// </summary>
    public void Validate()
    {
        if(!Token.StartsWith('%') || string.IsNullOrWhiteSpace(ContextOwner) || string.IsNullOrWhiteSpace(InputType) ||
           string.IsNullOrWhiteSpace(FormatBehavior) || string.IsNullOrWhiteSpace(MissingContextBehavior) ||
           (MandatoryContext && MissingContextBehavior != "DEVELOPMENT_FAIL_CLOSED") ||
           (!MandatoryContext && MissingContextBehavior != "TERMINAL_FALLBACK_EMPTY"))
            throw new InvalidDataException("QUEST_DIALOGUE_TOKEN_CONTRACT_INVALID:" + Token);
    }
}

public sealed class ArenaQuestDialogueContextSnapshotV01
{
    public string PlayerFullName { get; set; } = "";
    public ArenaCitizenDialogueGenderV01 PlayerGender { get; set; }
    /// <summary>
    /// Defaults to Neuter when unset; Resolve copies it onto the citizen dialogue context before
    /// any token is set.
    /// </summary>
    public ArenaCitizenDialogueGenderV01 InitialDialogueGender { get; set; } = ArenaCitizenDialogueGenderV01.Neuter;
    /// <summary>
    /// Keys are raw tokens including the leading '%', compared ordinally, so "%a" and "%A" are
    /// different entries.
    /// </summary>
    public Dictionary<string,string> Values { get; set; } = new Dictionary<string,string>(StringComparer.Ordinal);
    /// <summary>
    /// Optional per-token gender; Validate requires every key here to also exist in Values.
    /// </summary>
    public Dictionary<string,ArenaCitizenDialogueGenderV01> Genders { get; set; } = new Dictionary<string,ArenaCitizenDialogueGenderV01>(StringComparer.Ordinal);

    /// <summary>
    /// Builds new dictionaries with the same ordinal comparer, so adding or removing entries on the
    /// clone leaves this snapshot's maps untouched.
    /// </summary>
    public ArenaQuestDialogueContextSnapshotV01 Clone()
    {
        return new ArenaQuestDialogueContextSnapshotV01
        {
            PlayerFullName=PlayerFullName, PlayerGender=PlayerGender,
            InitialDialogueGender=InitialDialogueGender,
            Values=new Dictionary<string,string>(Values,StringComparer.Ordinal),
            Genders=new Dictionary<string,ArenaCitizenDialogueGenderV01>(Genders,StringComparer.Ordinal)
        };
    }
    /// <summary>
    /// Throws when the player name is blank, any value key lacks a leading '%', any value is null,
    /// or a gender is recorded for a token absent from Values. An empty Values map with an empty
    /// Genders map passes.
    /// </summary>
    public void Validate()
    {
        if(string.IsNullOrWhiteSpace(PlayerFullName) || Values.Any(value=>!value.Key.StartsWith('%') || value.Value is null) ||
           Genders.Keys.Any(value=>!Values.ContainsKey(value)))
            throw new InvalidDataException("QUEST_DIALOGUE_CONTEXT_SNAPSHOT_INVALID");
    }
    /// <summary>
    /// Validate runs first, so a bad snapshot throws before any resolver work. Each call builds a
    /// fresh context from questRngState, so resolving the same source from the same state starts
    /// from the same RNG state.
    /// </summary>
    public string Resolve(string source,uint questRngState)
    {
        Validate();
        var context=new ArenaCitizenDialogueContextV01(PlayerFullName,PlayerGender,new ArenaCitizenRngV01(questRngState,0))
            {InitialDialogueGender=InitialDialogueGender};
        foreach(var (token,value) in Values)
            context.Set(token,value,Genders.TryGetValue(token,out var gender)?gender:(ArenaCitizenDialogueGenderV01?)null);
        // Only the resolved text, the tuple's first item, is kept; the tuple's other item is
        // ignored.
        var resolved=new ArenaCitizenDialogueResolverV01().Resolve(source,context).Item1;
        // Any '%' left in the result throws, whether it is an unknown token or a literal percent
        // sign in the source.
        if(resolved.Contains('%')) throw new InvalidDataException("UNRESOLVED_RAW_QUEST_DIALOGUE_TOKEN");
        return resolved;
    }
}

public sealed class ArenaQuestItemSpawnRequestV01
{
    public string QuestId { get; set; } = "";
    public string StableItemId { get; set; } = "";
    public string SemanticItemId { get; set; } = "";
    public string LocationId { get; set; } = "";
    public string MapId { get; set; } = "";
    public string SourceRecordId { get; set; } = "";
    public bool PreferDeepestReachableLevel { get; set; }
}

public sealed class ArenaQuestActorSpawnRequestV01
{
    public string QuestId { get; set; } = "";
    public string StableActorId { get; set; } = "";
    public string LocationId { get; set; } = "";
    public string MapId { get; set; } = "";
    /// <summary>
    /// Defaults to -1, which keeps "not set" distinct from entity id 0.
    /// </summary>
    public int OriginalEntityId { get; set; } = -1;
    public ArenaGeneratedQuestObjectiveKindV01 ObjectiveKind { get; set; }
    /// <summary>Set for a humanoid (class) actor; null for a creature.</summary>
    public int? OriginalHumanoidClassId { get; set; }
    public bool IsObjectiveTarget { get; set; }
    /// <summary>The original generator's 32-bit identity code; null takes the legacy cell path.</summary>
    public uint? OriginalGeneratedIdentityCode { get; set; }
    public int? OriginalStaticEntityIndex { get; set; }
}

public sealed class ArenaQuestStageDefinitionV01
{
    public int StageNumber { get; set; }
    public string StageId { get; set; } = "";
    public int ProvinceIndex { get; set; }
    public string StaffPieceItemId { get; set; } = "";
    public string Province { get; set; } = "";
    public string MainLocationName { get; set; } = "";
    public string MainLocationId { get; set; } = "";
    public string MainMapId { get; set; } = "";
    public string MainSourceMapId { get; set; } = "";
    public string SupportLocationName { get; set; } = "";
    public string SupportLocationId { get; set; } = "";
    public string SupportMapId { get; set; } = "";
    public string SupportSourceMapId { get; set; } = "";
    public string GiverCity { get; set; } = "";
    public string GiverRole { get; set; } = "";
    public string RiaSectionId { get; set; } = "";
    public string RiaText { get; set; } = "";
    public string LeadItemId { get; set; } = "";
    public string LeadItemSectionId { get; set; } = "";
    public string LeadItemText { get; set; } = "";
    public string StaffPieceSectionId { get; set; } = "";
    public string StaffPieceText { get; set; } = "";
    public string MainRevealSectionId { get; set; } = "";
    public string MainRevealText { get; set; } = "";
    public string SupportRevealSectionId { get; set; } = "";
    public string SupportRevealText { get; set; } = "";
    public string ArrivalText { get; set; } = "";
    public string JagarSectionId { get; set; } = "";
    public string JagarText { get; set; } = "";
    public List<string> LeadDialogueSectionIds { get; set; } = new List<string>();
    public List<string> LeadOfferEntries { get; set; } = new List<string>();
    /// <summary>
    /// Keyed by branch name with ordinal comparison, matching the family DialogueBranches map.
    /// </summary>
    public Dictionary<string,ArenaQuestDialogueBranchDefinitionV01> LeadDialogueBranches { get; set; } =
        new Dictionary<string,ArenaQuestDialogueBranchDefinitionV01>(StringComparer.Ordinal);
    public List<ArenaQuestAnchorDefinitionV01> SupportQuestAnchors { get; set; } = new List<ArenaQuestAnchorDefinitionV01>();
    public List<ArenaQuestAnchorDefinitionV01> MainQuestAnchors { get; set; } = new List<ArenaQuestAnchorDefinitionV01>();
}

public sealed class ArenaQuestAnchorDefinitionV01
{
    public string AnchorId { get; set; } = "";
    public string Role { get; set; } = "";
    public string MapId { get; set; } = "";
    public string MifName { get; set; } = "";
    public string MifSha256 { get; set; } = "";
    public int LevelIndex { get; set; }
    public string Layer { get; set; } = "";
    public int X { get; set; }
    public int Y { get; set; }
    public int SourceWord { get; set; }
    public int FlatIndex { get; set; }
    public int SourceItemId { get; set; }
    public string Asset { get; set; } = "";
    public string SemanticItemId { get; set; } = "";
    public string SemanticEvent { get; set; } = "";
    public string DuplicatePolicy { get; set; } = "";

    /// <summary>
    /// All checks are combined in one condition, so any failure throws with the anchor id.
    /// MifSha256 is checked only for a length of 64 characters, not for its content. Layer must be
    /// exactly "MAP1" or "FLOR", and SourceWord must fit in 0..65535. SourceItemId must equal 13.
    /// SemanticEvent and DuplicatePolicy must match their fixed literals.
    /// </summary>
    public void Validate()
    {
        if(string.IsNullOrWhiteSpace(AnchorId) || string.IsNullOrWhiteSpace(Role) ||
           string.IsNullOrWhiteSpace(MapId) || string.IsNullOrWhiteSpace(MifName) ||
           MifSha256.Length!=64 || LevelIndex<0 ||
           (Layer!="MAP1" && Layer!="FLOR") || X<0 || Y<0 ||
           SourceWord<0 || SourceWord>65535 || FlatIndex<0 || SourceItemId!=13 ||
           string.IsNullOrWhiteSpace(Asset) || string.IsNullOrWhiteSpace(SemanticItemId) ||
           SemanticEvent!="PLAYER_ACQUIRED_ITEM" || DuplicatePolicy!="FIRST_STAGE_ITEM_GRANT_WINS")
            throw new InvalidDataException("QUEST_ANCHOR_DEFINITION_INVALID:" + AnchorId);
    }
}

public sealed class ArenaGeneratedQuestFamilyDefinitionV01
{
    public ArenaQuestFamilyV01 Family { get; set; }
    public string FamilyId { get; set; } = "";
    public string OfferSectionId { get; set; } = "";
    public List<string> OfferEntries { get; set; } = new List<string>();
    public string CompletionSectionId { get; set; } = "";
    public List<string> CompletionEntries { get; set; } = new List<string>();
    public string FailureSectionId { get; set; } = "";
    public List<string> FailureEntries { get; set; } = new List<string>();
    public string JournalSectionId { get; set; } = "";
    public List<string> JournalEntries { get; set; } = new List<string>();
    public Dictionary<string,ArenaQuestDialogueBranchDefinitionV01> DialogueBranches { get; set; } =
        new Dictionary<string,ArenaQuestDialogueBranchDefinitionV01>(StringComparer.Ordinal);
    public string SelectionDisposition { get; set; } = "";
    public string ReachabilityClassification { get; set; } = "";
    public bool ActiveOriginalFamily { get; set; }
    public bool ProductBindingAllowed { get; set; }
    public bool SaveStateAllowed { get; set; }
    public int SourceTypeIndex { get; set; }
    public string SelectionOwner { get; set; } = "";
    public string DeadlineFormula { get; set; } = "";
    public string RewardFormula { get; set; } = "";
    public bool DoubleRouteDays { get; set; }
    /// <summary>
    /// The table lists from here down are shape-checked only for the Palace family; for other
    /// families any sizes pass.
    /// </summary>
    public List<int> RewardBandThresholds { get; set; } = new List<int>();
    public List<int> RewardContextCoefficients { get; set; } = new List<int>();
    public List<int> LevelBandThresholds { get; set; } = new List<int>();
    public List<List<int>> LevelBandValues { get; set; } = new List<List<int>>();
    public List<int> SelectionTargetPoolThresholds { get; set; } = new List<int>();
    public List<int> SelectionTargetPoolValues { get; set; } = new List<int>();
    public List<int> ExcludedTargetTypeIds { get; set; } = new List<int>();

    /// <summary>
    /// Requires non-blank ids, formulas and selection owner, plus non-empty offer, completion and
    /// journal entries. Failure section and entries are not checked. SourceTypeIndex must be 0..6.
    /// DialogueBranches needs at least five entries including OFFER, COMPLETION and JOURNAL, so two
    /// more keys of any name are required. The flags must match one of two profiles. An active
    /// family needs product binding and save state allowed, "ACTIVE_REACHABLE_ORIGINAL_FAMILY" and
    /// "IMPLEMENTED_EXACT". An inactive one needs both flags false, SourceTypeIndex 2,
    /// "ORIGINAL_UNUSED_DEAD_TEMPLATE" and "ORIGINAL_UNUSED".
    /// </summary>
    public void Validate()
    {
        if(string.IsNullOrWhiteSpace(FamilyId) || string.IsNullOrWhiteSpace(OfferSectionId) ||
           OfferEntries.Count==0 || string.IsNullOrWhiteSpace(CompletionSectionId) ||
           CompletionEntries.Count==0 || string.IsNullOrWhiteSpace(JournalSectionId) ||
           JournalEntries.Count==0 || SourceTypeIndex<0 || SourceTypeIndex>6 ||
           DialogueBranches.Count<5 || !DialogueBranches.ContainsKey("OFFER") ||
           !DialogueBranches.ContainsKey("COMPLETION") ||
           !DialogueBranches.ContainsKey("JOURNAL") ||
           string.IsNullOrWhiteSpace(SelectionOwner) ||
           string.IsNullOrWhiteSpace(DeadlineFormula) ||
           string.IsNullOrWhiteSpace(RewardFormula) ||
           (SelectionDisposition!="IMPLEMENTED_EXACT" && SelectionDisposition!="ORIGINAL_UNUSED") ||
           (ActiveOriginalFamily && (!ProductBindingAllowed || !SaveStateAllowed ||
            ReachabilityClassification!="ACTIVE_REACHABLE_ORIGINAL_FAMILY" ||
            SelectionDisposition!="IMPLEMENTED_EXACT")) ||
           (!ActiveOriginalFamily && (ProductBindingAllowed || SaveStateAllowed ||
            SourceTypeIndex!=2 || ReachabilityClassification!="ORIGINAL_UNUSED_DEAD_TEMPLATE" ||
            SelectionDisposition!="ORIGINAL_UNUSED")))
            throw new InvalidDataException("GENERATED_QUEST_FAMILY_INVALID:" + FamilyId);
        // Branches are checked only after the family fields pass, so a family-level error is
        // reported before any branch error.
        foreach(var (branch,definition) in DialogueBranches) definition.Validate(FamilyId,branch);
        // Palace tables need a fixed shape: 5 reward thresholds, 3 context coefficients, 4 level
        // thresholds and 4 level rows of 3 values each. They also need 5 pool thresholds, 5 pool
        // values and 7 excluded type ids. Only counts are checked, not ordering or value ranges.
        if(Family==ArenaQuestFamilyV01.Palace &&
           (RewardBandThresholds.Count!=5 || RewardContextCoefficients.Count!=3 ||
            LevelBandThresholds.Count!=4 || LevelBandValues.Count!=4 ||
            LevelBandValues.Any(value=>value.Count!=3) ||
            SelectionTargetPoolThresholds.Count!=5 || SelectionTargetPoolValues.Count!=5 ||
            ExcludedTargetTypeIds.Count!=7))
            throw new InvalidDataException("PALACE_QUEST_STATIC_TABLES_INVALID:" + FamilyId);
    }
}
}
