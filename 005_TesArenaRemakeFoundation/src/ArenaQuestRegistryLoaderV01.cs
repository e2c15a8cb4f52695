/*
 * Turns one quest-registry JSON text into an ArenaQuestRegistryV01 object graph and checks it
 * before returning it. Load parses the text once and reads the campaign-wide fields and a SHA-256
 * of the raw text. It then fills the registry's lists section by section: clue templates, main
 * stages, generated palace and tavern families, artifact quests, cinematics, cinematic sequences
 * and dialogue token contracts. Local functions inside Load read the shapes that repeat across
 * sections, and StringList reads plain string arrays for all of them. Stages are sorted only after
 * every section is read, and the registry's own Validate runs last, so a caller gets either a
 * filled, validated registry or an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.IO;namespace TesArenaRemake.Foundation.GameStart;

/// <summary>
/// Holds no state, so every call to Load builds a new registry from its own input, and concurrent
/// calls share nothing.
/// </summary>
public static class ArenaQuestRegistryLoaderV01
{
    /// <summary>
    /// A missing key or a value of the wrong kind surfaces as a System.Text.Json exception:
    /// KeyNotFoundException from GetProperty, or InvalidOperationException from GetString or
    /// GetInt32. Inside Load itself, apart from whatever Validate throws, InvalidDataException
    /// comes only from empty input, bad clue sections and unknown commit boundaries.
    /// </summary>
    public static ArenaQuestRegistryV01 Load(string json)
    {
        // Null, empty or whitespace-only text is rejected with a coded message here, because
        // JsonDocument.Parse would otherwise fail with a JsonException.
        if (string.IsNullOrWhiteSpace(json)) {
            throw new InvalidDataException("QUEST_REGISTRY_JSON_EMPTY");
        }
        // The document is disposed when Load returns, so every value is read out into strings,
        // numbers, booleans, lists and dictionaries before then, and no JsonElement is kept in the
        // result.
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        var mainCampaign = root.GetProperty("main_campaign");
        // The source hash covers the exact text passed in, so reformatting the same JSON gives a
        // different SourceRegistrySha256. Both Jagar percentages are read from the same
        // jagar_encounter_authority object.
        var result = new ArenaQuestRegistryV01 {
            SchemaId = root.GetProperty("schema_id").GetString()!,
            CompilerId = root.GetProperty("compiler_id").GetString()!,
            SourceRegistrySha256 = Sha256Utf8(json),
            MainQuestId = mainCampaign.GetProperty("quest_id").GetString()!,
            OpeningRiaSectionId = mainCampaign.GetProperty("opening_ria_section_id").GetString()!,
            OpeningRiaText = mainCampaign.GetProperty("opening_ria_text").GetString()!,
            FirstCampaignSectionId = mainCampaign.GetProperty("first_campaign_section_id").GetString()!,
            FirstCampaignText = mainCampaign.GetProperty("first_campaign_text").GetString()!,
            FinalRiaSectionId = mainCampaign.GetProperty("final_ria_section_id").GetString()!,
            FinalRiaText = mainCampaign.GetProperty("final_ria_text").GetString()!,
            FinalPalaceJagarSectionId = mainCampaign.GetProperty("final_palace_jagar_section_id").GetString()!,
            FinalPalaceJagarText = mainCampaign.GetProperty("final_palace_jagar_text").GetString()!,
            JewelWarningSectionId = mainCampaign.GetProperty("jewel_warning_section_id").GetString()!,
            JewelWarningText = mainCampaign.GetProperty("jewel_warning_text").GetString()!,
            EmperorThanksSectionId = mainCampaign.GetProperty("emperor_thanks_section_id").GetString()!,
            EmperorThanksText = mainCampaign.GetProperty("emperor_thanks_text").GetString()!,
            ChampionSectionId = mainCampaign.GetProperty("champion_section_id").GetString()!,
            ChampionText = mainCampaign.GetProperty("champion_text").GetString()!,
            EndingReflectionSectionId = mainCampaign.GetProperty("ending_reflection_section_id").GetString()!,
            EndingReflectionText = mainCampaign.GetProperty("ending_reflection_text").GetString()!,
            JagarBasePercent = root.GetProperty("jagar_encounter_authority")
                .GetProperty("base_percent_after_first_piece").GetInt32(),
            JagarAdditionalPercentPerPiece = root.GetProperty("jagar_encounter_authority")
                .GetProperty("additional_percent_per_piece_after_first").GetInt32(),
            QuestAudioAssets = root.GetProperty("quest_audio_assets").EnumerateArray()
                .Select(value => value.GetString()!)
                .ToList(),
        };
        // Only templates whose section_id parses as an integer from 1305 to 1314 are kept, keyed
        // by the id string exactly as written, and every other template is skipped here.
        var templates = root.GetProperty("template_sections");
        foreach (var section in templates.EnumerateArray()) {
            var sectionId = section.GetProperty("section_id").GetString()!;
            // int.TryParse accepts leading zeros and surrounding whitespace. An id written as
            // "01305" passes the range test but is stored under "01305", so the check below, which
            // looks up "1305", would then throw.
            if (int.TryParse(sectionId, out var numericId)
                && numericId >= 1305
                && numericId <= 1314) {
                result.MainQuestClueSections.Add(
                    sectionId,
                    section.GetProperty("entries").EnumerateArray()
                        .Select(entry => entry.GetString()!)
                        .ToList());
            }
        }
        // Every clue section from 1305 to 1314 must be present with an exact entry count. A
        // missing section and a wrong count throw the same MAIN_QUEST_CITIZEN_CLUE_SECTION_MISSING
        // error, with the section number appended.
        for (var sectionId = 1305;
            sectionId <= 1314;
            ++sectionId) {
            // Worked counts: 1305 needs 12 entries, 1306 needs 10, and each of 1307 to 1314 needs
            // 3, so the ten sections hold 46 entries in all.
            var expected = sectionId == 1305
                ? 12
                : sectionId == 1306
                    ? 10
                    : 3;
            if (!result.MainQuestClueSections.TryGetValue(
                sectionId.ToString(),
                out var entries)
                || entries.Count != expected) {
                throw new InvalidDataException(
                    "MAIN_QUEST_CITIZEN_CLUE_SECTION_MISSING:" + sectionId);
            }
        }
        // Stages are appended in file order here and sorted by StageNumber only at the end of
        // Load.
        foreach (var value in mainCampaign.GetProperty("stages").EnumerateArray()) {
            // GiverCity is rewritten in one case only: stage 7 with giver_city "Conclave" is
            // stored as "Stormhold", and any other stage or city keeps the JSON value. LeadItemId
            // is not read from the JSON but built from stage_number with two-digit padding, so
            // stage 3 gives ARENA-QUEST-ITEM-STAFF-LEAD-03-V01 and stage 12 gives
            // ARENA-QUEST-ITEM-STAFF-LEAD-12-V01.
            var stage = new ArenaQuestStageDefinitionV01 {
                StageNumber = value.GetProperty("stage_number").GetInt32(),
                StageId = value.GetProperty("stage_id").GetString()!,
                StaffPieceItemId = value.GetProperty("staff_piece_item_id").GetString()!,
                Province = value.GetProperty("province").GetString()!,
                ProvinceIndex = value.GetProperty("province_index").GetInt32(),
                MainLocationName = value.GetProperty("main_location_name").GetString()!,
                MainLocationId = value.GetProperty("main_location_id").GetString()!,
                MainMapId = value.GetProperty("main_map_id").GetString()!,
                MainSourceMapId = value.GetProperty("main_source_map_id").GetString()!,
                SupportLocationName = value.GetProperty("support_location_name").GetString()!,
                SupportLocationId = value.GetProperty("support_location_id").GetString()!,
                SupportMapId = value.GetProperty("support_map_id").GetString()!,
                SupportSourceMapId = value.GetProperty("support_source_map_id").GetString()!,
                GiverCity = value.GetProperty("stage_number").GetInt32() == 7
                    && value.GetProperty("giver_city").GetString() == "Conclave"
                    ? "Stormhold"
                    : value.GetProperty("giver_city").GetString()!,
                GiverRole = value.GetProperty("giver_role").GetString()!,
                RiaSectionId = value.GetProperty("ria_section_id").GetString()!,
                RiaText = value.GetProperty("ria_text").GetString()!,
                LeadItemId = string.Format(
                    "ARENA-QUEST-ITEM-STAFF-LEAD-{0:D2}-V01",
                    value.GetProperty("stage_number").GetInt32()),
                LeadItemSectionId = value.GetProperty("lead_item_section_id").GetString()!,
                LeadItemText = value.GetProperty("lead_item_text").GetString()!,
                StaffPieceSectionId = value.GetProperty("staff_piece_section_id").GetString()!,
                StaffPieceText = value.GetProperty("staff_piece_text").GetString()!,
                MainRevealSectionId = value.GetProperty("main_reveal_section_id").GetString()!,
                MainRevealText = value.GetProperty("main_reveal_text").GetString()!,
                SupportRevealSectionId = value.GetProperty("support_reveal_section_id").GetString()!,
                SupportRevealText = value.GetProperty("support_reveal_text").GetString()!,
                ArrivalText = value.GetProperty("arrival_text").GetString()!,
                JagarSectionId = value.GetProperty("jagar_section_id").GetString()!,
                JagarText = value.GetProperty("jagar_text").GetString()!,
                LeadDialogueSectionIds = value.GetProperty("lead_dialogue_section_ids").EnumerateArray()
                    .Select(section => section.GetString()!)
                    .ToList(),
                LeadOfferEntries = StringList(value, "lead_offer_entries"),
                LeadDialogueBranches = ReadBranches(value.GetProperty("lead_dialogue")),
                SupportQuestAnchors = ReadAnchors(value.GetProperty("support_quest_anchors")),
                MainQuestAnchors = ReadAnchors(value.GetProperty("main_quest_anchors")),
            };
            result.MainStages.Add(stage);
        }
        // Palace and tavern-work families share one reader and go into the same GeneratedFamilies
        // list, tagged by the Family value passed in. Palace entries are added first.
        ReadGeneratedFamilies(root.GetProperty("palace_quest_families"),
            ArenaQuestFamilyV01.Palace, result);
        ReadGeneratedFamilies(root.GetProperty("tavern_work_quest_families"),
            ArenaQuestFamilyV01.TavernWork, result);
        // Artifact quests are added in file order. TextOrderIndex and SourceArtifactOrdinal are
        // stored as read and are not used to reorder them.
        foreach (var value in root.GetProperty("artifact_quests").EnumerateArray()) {
            result.ArtifactQuests.Add(new ArenaArtifactQuestDefinitionV01 {
                QuestId = value.GetProperty("quest_id").GetString()!,
                TextOrderIndex = value.GetProperty("text_order_index").GetInt32(),
                SourceArtifactOrdinal = value.GetProperty("source_artifact_ordinal").GetInt32(),
                ArtifactStableId = value.GetProperty("artifact_stable_id").GetString()!,
                ArtifactId = value.GetProperty("artifact_id").GetInt32(),
                ArtifactName = value.GetProperty("artifact_name").GetString()!,
                FirstProvinceIndex = value.GetProperty("first_province_index").GetInt32(),
                SecondProvincePolicy = value.GetProperty("second_province_policy").GetString()!,
                OfferPriceGold = value.GetProperty("offer_price_gold").GetInt32(),
                DeadlineMinimumDays = value.GetProperty("deadline_minimum_days").GetInt32(),
                DeadlineMaximumDaysExclusive = value.GetProperty(
                    "deadline_maximum_days_exclusive").GetInt32(),
                LocalDungeonIndexMinimum = value.GetProperty("local_dungeon_index_minimum").GetInt32(),
                LocalDungeonIndexMaximum = value.GetProperty("local_dungeon_index_maximum").GetInt32(),
                WorldDungeonSlotMinimum = value.GetProperty("world_dungeon_slot_minimum").GetInt32(),
                WorldDungeonSlotMaximum = value.GetProperty("world_dungeon_slot_maximum").GetInt32(),
                MapItemId = value.GetProperty("map_item_id").GetString()!,
                RumorSectionId = value.GetProperty("rumor_section_id").GetString()!,
                RumorEntries = StringList(value, "rumor_entries"),
                InitialOfferSourceEntries = StringList(value, "initial_offer_source_entries"),
                RepeatOfferSourceEntries = StringList(value, "repeat_offer_source_entries"),
                MapFoundSectionId = value.GetProperty("map_found_section_id").GetString()!,
                MapFoundText = value.GetProperty("map_found_text").GetString()!,
                ArtifactFoundSectionId = value.GetProperty("artifact_found_section_id").GetString()!,
                ArtifactFoundText = value.GetProperty("artifact_found_text").GetString()!,
                ArtifactMapHintSectionId = value.GetProperty("artifact_map_hint_section_id")
                    .GetString()!,
                ArtifactMapHintText = value.GetProperty("artifact_map_hint_text").GetString()!,
                ArtifactLocationHintSectionId = value.GetProperty(
                    "artifact_location_hint_section_id").GetString()!,
                ArtifactLocationHintText = value.GetProperty("artifact_location_hint_text")
                    .GetString()!,
                ArtifactVanishSectionId = value.GetProperty("artifact_vanish_section_id")
                    .GetString()!,
                ArtifactVanishEntries = StringList(value, "artifact_vanish_entries"),
                LoreSectionId = value.GetProperty("lore_section_id").GetString()!,
                LoreText = value.GetProperty("lore_text").GetString()!,
                UniqueReward = value.GetProperty("unique_reward").GetBoolean(),
                RandomLootAllowed = value.GetProperty("random_loot_allowed").GetBoolean(),
                ExecutableAuthority = value.GetProperty("executable_authority").GetString()!,
                BindingDisposition = value.GetProperty("binding_disposition").GetString()!,
            });
        }
        // Cinematics and sequences both convert commit_boundary through ParseCommitBoundary, so
        // one unrecognized string stops the whole load.
        foreach (var value in root.GetProperty("cinematics").EnumerateArray()) {
            result.Cinematics.Add(new ArenaCinematicDefinitionV01 {
                CinematicId = value.GetProperty("cinematic_id").GetString()!,
                SourceName = value.GetProperty("source_name").GetString()!,
                SourceSha256 = value.GetProperty("source_sha256").GetString()!,
                SourceBytes = value.GetProperty("source_bytes").GetInt64(),
                SourceDeclaredFrameCount = value.GetProperty("source_declared_frame_count")
                    .GetInt32(),
                DecodedFrameCount = value.GetProperty("decoded_frame_count").GetInt32(),
                Width = value.GetProperty("width").GetInt32(),
                Height = value.GetProperty("height").GetInt32(),
                ColorDepth = value.GetProperty("color_depth").GetInt32(),
                SourceFrameDelayMilliseconds = value.GetProperty("source_frame_delay_milliseconds")
                    .GetInt32(),
                Family = value.GetProperty("family").GetString()!,
                PalettePolicy = value.GetProperty("palette_policy").GetString()!,
                Filtering = value.GetProperty("filtering").GetString()!,
                CommitBoundary = ParseCommitBoundary(value.GetProperty("commit_boundary").GetString()!),
                MaySkip = value.GetProperty("may_skip").GetBoolean(),
                OneTime = value.GetProperty("one_time").GetBoolean(),
                TriggerDisposition = value.GetProperty("trigger_disposition").GetString()!,
            });
        }
        // audio_event_id is optional: when the key is absent, AudioEventId becomes an empty
        // string, while a JSON null that is present yields null from GetString.
        foreach (var value in root.GetProperty("cinematic_sequences").EnumerateArray()) {
            result.CinematicSequences.Add(new ArenaCinematicSequenceDefinitionV01 {
                SequenceId = value.GetProperty("sequence_id").GetString()!,
                CinematicIds = StringList(value, "cinematic_ids"),
                SpeechSectionIds = StringList(value, "speech_section_ids"),
                AudioEventId = value.TryGetProperty("audio_event_id", out var eventId)
                    ? eventId.GetString()
                    : "",
                CommitBoundary = ParseCommitBoundary(value.GetProperty("commit_boundary").GetString()!),
                MaySkip = value.GetProperty("may_skip").GetBoolean(),
                ExecutableAuthority = value.GetProperty("executable_authority").GetString()!,
            });
        }
        // Token contracts come from the nested quest_dialogue_authority.token_context_contract
        // array and are kept in file order.
        foreach (var value in root.GetProperty("quest_dialogue_authority")
            .GetProperty("token_context_contract").EnumerateArray()) {
            result.DialogueTokenContracts.Add(new ArenaQuestDialogueTokenContractV01 {
                Token = value.GetProperty("token").GetString()!,
                ContextOwner = value.GetProperty("context_owner").GetString()!,
                InputType = value.GetProperty("input_type").GetString()!,
                FormatBehavior = value.GetProperty("format_behavior").GetString()!,
                MandatoryContext = value.GetProperty("mandatory_context").GetBoolean(),
                MissingContextBehavior = value.GetProperty("missing_context_behavior").GetString()!,
            });
        }
        // OrderBy is a stable sort, so stages with the same StageNumber keep their file order. The
        // sort runs before Validate so that validation sees the final order.
        result.MainStages = result.MainStages.OrderBy(value => value.StageNumber).ToList();
        result.Validate();
        return result;
        // Reads one array of generated quest families and appends each one to
        // registry.GeneratedFamilies, tagged with the given family. Optional fields fall back to
        // defaults instead of failing: a missing integer array becomes an empty list, and a
        // missing double_route_days becomes false.
        void ReadGeneratedFamilies(JsonElement values, ArenaQuestFamilyV01 family,
            ArenaQuestRegistryV01 registry)
        {
            foreach (var value in values.EnumerateArray()) {
                // A family may name its failure fields either failure_* or failure_or_event_*, and
                // the plain name wins when both exist. The two pairs are chosen independently, so
                // an entry could mix failure_section_id with failure_or_event_entries. If neither
                // name exists, GetProperty throws.
                var failureId = value.TryGetProperty("failure_section_id", out _)
                    ? "failure_section_id"
                    : "failure_or_event_section_id";
                var failureEntries = value.TryGetProperty("failure_entries", out _)
                    ? "failure_entries"
                    : "failure_or_event_entries";
                // DoubleRouteDays is true only when the key exists and holds true. A key that is
                // present with a non-boolean value throws from GetBoolean.
                registry.GeneratedFamilies.Add(new ArenaGeneratedQuestFamilyDefinitionV01 {
                    FamilyId = value.GetProperty("family_id").GetString()!,
                    Family = family,
                    OfferSectionId = value.GetProperty("offer_section_id").GetString()!,
                    OfferEntries = StringList(value, "offer_entries"),
                    CompletionSectionId = value.GetProperty("completion_section_id").GetString()!,
                    CompletionEntries = StringList(value, "completion_entries"),
                    FailureSectionId = value.GetProperty(failureId).GetString()!,
                    FailureEntries = StringList(value, failureEntries),
                    JournalSectionId = value.GetProperty("journal_section_id").GetString()!,
                    JournalEntries = StringList(value, "journal_entries"),
                    DialogueBranches = ReadBranches(value.GetProperty("dialogue_branches")),
                    SelectionDisposition = value.GetProperty("selection_disposition").GetString()!,
                    ActiveOriginalFamily = value.GetProperty("active_original_family").GetBoolean(),
                    ProductBindingAllowed = value.GetProperty(
                        "product_binding_allowed").GetBoolean(),
                    SaveStateAllowed = value.GetProperty("save_state_allowed").GetBoolean(),
                    ReachabilityClassification = value.GetProperty(
                        "reachability_classification").GetString()!,
                    SourceTypeIndex = value.GetProperty("source_type_index").GetInt32(),
                    SelectionOwner = value.GetProperty("selection_owner").GetString()!,
                    DeadlineFormula = value.GetProperty("deadline_formula").GetString()!,
                    RewardFormula = value.GetProperty("reward_formula").GetString()!,
                    DoubleRouteDays = value.TryGetProperty(
                        "double_route_days", out var route) && route.GetBoolean(),
                    RewardBandThresholds = OptionalInts(value, "reward_band_thresholds"),
                    RewardContextCoefficients = OptionalInts(
                        value, "reward_context_coefficients"),
                    LevelBandThresholds = OptionalInts(value, "level_band_thresholds"),
                    LevelBandValues = OptionalIntMatrix(value, "level_band_values"),
                    SelectionTargetPoolThresholds = OptionalInts(
                        value, "selection_target_pool_thresholds"),
                    SelectionTargetPoolValues = OptionalInts(
                        value, "selection_target_pool_values"),
                    ExcludedTargetTypeIds = OptionalInts(value, "excluded_target_type_ids"),
                });
            }
        }
        // Builds one anchor per array element, in order. Every field is required, so a single
        // incomplete anchor fails the whole load.
        List<ArenaQuestAnchorDefinitionV01> ReadAnchors(JsonElement values)
        {
            return values.EnumerateArray().Select(value =>
                new ArenaQuestAnchorDefinitionV01 {
                    AnchorId = value.GetProperty("anchor_id").GetString()!,
                    Role = value.GetProperty("role").GetString()!,
                    MapId = value.GetProperty("map_id").GetString()!,
                    MifName = value.GetProperty("mif_name").GetString()!,
                    MifSha256 = value.GetProperty("mif_sha256").GetString()!,
                    LevelIndex = value.GetProperty("level_index").GetInt32(),
                    Layer = value.GetProperty("layer").GetString()!,
                    X = value.GetProperty("x").GetInt32(),
                    Y = value.GetProperty("y").GetInt32(),
                    SourceWord = value.GetProperty("source_word").GetInt32(),
                    FlatIndex = value.GetProperty("flat_index").GetInt32(),
                    SourceItemId = value.GetProperty("source_item_id").GetInt32(),
                    Asset = value.GetProperty("asset").GetString()!,
                    SemanticItemId = value.GetProperty("semantic_item_id").GetString()!,
                    SemanticEvent = value.GetProperty("semantic_event").GetString()!,
                    DuplicatePolicy = value.GetProperty("duplicate_policy").GetString()!,
                }).ToList();
        }
        // Turns a JSON object of named branches into a dictionary keyed by property name, compared
        // ordinally and case-sensitively. JsonDocument keeps repeated property names, so an object
        // that repeats a name makes ToDictionary throw ArgumentException.
        Dictionary<string, ArenaQuestDialogueBranchDefinitionV01> ReadBranches(JsonElement values)
        {
            return values.EnumerateObject().ToDictionary(
                value => value.Name,
                value => new ArenaQuestDialogueBranchDefinitionV01 {
                    SectionId = value.Value.GetProperty("section_id").GetString()!,
                    Entries = StringList(value.Value, "entries"),
                },
                StringComparer.Ordinal);
        }
        // Returns an empty list when the property is absent. A value that is present must be an
        // array of integers, or reading it throws.
        List<int> OptionalInts(JsonElement value, string property)
        {
            return !value.TryGetProperty(property, out var values)
                ? new List<int>()
                : values.EnumerateArray().Select(entry => entry.GetInt32()).ToList();
        }
        // Works like OptionalInts but for an array of integer arrays. Nothing here checks the
        // shape, so rows may differ in length.
        List<List<int>> OptionalIntMatrix(JsonElement value, string property)
        {
            return !value.TryGetProperty(property, out var values)
                ? new List<List<int>>()
                : values.EnumerateArray().Select(row =>
                    row.EnumerateArray().Select(entry => entry.GetInt32()).ToList()).ToList();
        }
        // Maps the four boundary names to enum values and also accepts "NONE", which is stored as
        // AfterPlayback, so the two cannot be told apart after loading. Any other string throws,
        // with the value appended.
        static ArenaCinematicCommitBoundaryV01 ParseCommitBoundary(string value)
        {
            return value switch {
                "BEFORE_PLAYBACK" => ArenaCinematicCommitBoundaryV01.BeforePlayback,
                "AFTER_PLAYBACK" => ArenaCinematicCommitBoundaryV01.AfterPlayback,
                "AFTER_DISMISSAL" => ArenaCinematicCommitBoundaryV01.AfterDismissal,
                "AFTER_DESTINATION_LOAD" =>
                    ArenaCinematicCommitBoundaryV01.AfterDestinationLoad,
                "NONE" => ArenaCinematicCommitBoundaryV01.AfterPlayback,
                _ => throw new InvalidDataException("CINEMATIC_COMMIT_BOUNDARY_UNKNOWN:" + value),
            };
        }
    }

    /// <summary>
    /// Hashes the UTF-8 bytes of the string and returns lowercase hex with no separators: 64
    /// characters for the 32-byte digest.
    /// </summary>
    static string Sha256Utf8(string value)
    {
        using var sha256 = System.Security.Cryptography.SHA256.Create();
        // BitConverter.ToString produces uppercase pairs joined by dashes, such as "AB-0F".
        // Removing the dashes and lowering the case turns that into "ab0f".
        return BitConverter.ToString(
            sha256.ComputeHash(System.Text.Encoding.UTF8.GetBytes(value)))
            .Replace("-", "", StringComparison.Ordinal)
            .ToLowerInvariant();
    }

    /// <summary>
    /// Reads a required array of strings. The property must exist and be an array, or
    /// System.Text.Json throws.
    /// </summary>
    internal static List<string> StringList(JsonElement value, string property)
    {
        return value.GetProperty(property).EnumerateArray()
            .Select(entry => entry.GetString()!)
            .ToList();
    }
}
