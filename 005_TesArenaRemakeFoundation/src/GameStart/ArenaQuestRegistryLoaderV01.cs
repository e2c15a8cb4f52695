/*
 * Turns the quest registry JSON into an ArenaQuestRegistryV01. The text is first passed through
 * any active mod patches for the quest domain, then parsed with System.Text.Json and read part by
 * part: campaign text, citizen clue sections, main stages, generated quest families, artifact
 * quests, cinematics, cinematic sequences and dialogue token contracts. Required properties are
 * read with GetProperty, so a missing one stops the load with an exception, while a small set of
 * optional ones fall back to empty values or false. Local helper functions inside Load do the
 * repeated reads of anchors, branches, string lists and integer arrays. After everything is read,
 * stages are sorted by number and the registry's own Validate runs before it is returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TesArenaRemake.Foundation.Modding;

namespace TesArenaRemake.Foundation.GameStart;

public static class ArenaQuestRegistryLoaderV01
{
    /// <summary>
    /// Returns a fully populated registry or throws. InvalidDataException covers empty input, clue
    /// sections of the wrong shape and unknown commit boundaries; a missing required property
    /// surfaces as KeyNotFoundException from GetProperty, and a value of the wrong JSON kind as
    /// InvalidOperationException from the typed getters.
    /// </summary>
    public static ArenaQuestRegistryV01 Load(string json)
    {
        // Rejects null, empty and whitespace-only input before mod patching or parsing, so an
        // empty registry never reaches JsonDocument.Parse.
        if (string.IsNullOrWhiteSpace(json)) throw new InvalidDataException("QUEST_REGISTRY_JSON_EMPTY");
        // Mod patches for the QUEST_CORE document are applied to the raw text before parsing, so
        // patched content goes through the same reads and checks as the base file.
        var activeMods = ArenaModRuntimeHostV01.Active;
        if (activeMods.HasActiveMods)
            json = activeMods.ApplyDocumentPatches(ArenaModDomainV01.Quests, "QUEST_CORE", json);
        // The document is disposed when Load returns; all reads below turn elements into strings,
        // numbers and lists before then, so no JsonElement is kept in the registry.
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        var campaign = root.GetProperty("main_campaign");
        // SourceRegistrySha256 hashes json after patching, so with active mods it identifies the
        // patched text rather than the base file. The ! only silences nullable warnings: a JSON
        // null value still arrives here as a null string.
        var registry = new ArenaQuestRegistryV01
        {
            SchemaId = root.GetProperty("schema_id").GetString()!,
            CompilerId = root.GetProperty("compiler_id").GetString()!,
            SourceRegistrySha256 = Sha256Utf8(json),
            MainQuestId = campaign.GetProperty("quest_id").GetString()!,
            OpeningRiaSectionId = campaign.GetProperty("opening_ria_section_id").GetString()!,
            OpeningRiaText = campaign.GetProperty("opening_ria_text").GetString()!,
            FirstCampaignSectionId = campaign.GetProperty("first_campaign_section_id").GetString()!,
            FirstCampaignText = campaign.GetProperty("first_campaign_text").GetString()!,
            FinalRiaSectionId = campaign.GetProperty("final_ria_section_id").GetString()!,
            FinalRiaText = campaign.GetProperty("final_ria_text").GetString()!,
            FinalPalaceJagarSectionId = campaign.GetProperty("final_palace_jagar_section_id").GetString()!,
            FinalPalaceJagarText = campaign.GetProperty("final_palace_jagar_text").GetString()!,
            JewelWarningSectionId = campaign.GetProperty("jewel_warning_section_id").GetString()!,
            JewelWarningText = campaign.GetProperty("jewel_warning_text").GetString()!,
            EmperorThanksSectionId = campaign.GetProperty("emperor_thanks_section_id").GetString()!,
            EmperorThanksText = campaign.GetProperty("emperor_thanks_text").GetString()!,
            ChampionSectionId = campaign.GetProperty("champion_section_id").GetString()!,
            ChampionText = campaign.GetProperty("champion_text").GetString()!,
            EndingReflectionSectionId = campaign.GetProperty("ending_reflection_section_id").GetString()!,
            EndingReflectionText = campaign.GetProperty("ending_reflection_text").GetString()!,
            JagarBasePercent = root.GetProperty("jagar_encounter_authority")
                .GetProperty("base_percent_after_first_piece").GetInt32(),
            JagarAdditionalPercentPerPiece = root.GetProperty("jagar_encounter_authority")
                .GetProperty("additional_percent_per_piece_after_first").GetInt32(),
            QuestAudioAssets = root.GetProperty("quest_audio_assets").EnumerateArray().Select(value => value.GetString()!).ToList()
        };
        // Only template sections whose section_id parses as an integer from 1305 to 1314 are kept
        // as citizen clue sections; every other template section is skipped. They are keyed by
        // their original text, and a repeated id makes Dictionary.Add throw.
        foreach (var section in root.GetProperty("template_sections").EnumerateArray())
        {
            var sectionIdText = section.GetProperty("section_id").GetString()!;
            if (int.TryParse(sectionIdText, out var sectionId) &&
                sectionId is >= 1305 and <= 1314)
                registry.MainQuestClueSections.Add(sectionIdText, ReadStringList(section, "entries"));
        }
        // Each of the ten clue ids must be present with an exact entry count: 1305 needs 12
        // entries, 1306 needs 10, and 1307 through 1314 need 3 each. The lookup key is
        // sectionId.ToString(), for example "1305".
        for (var sectionId = 1305;
            sectionId <= 1314;
            sectionId++)
        {
            var expectedEntries = sectionId switch
            {
                1305 => 12,
                1306 => 10,
                _ => 3
            };
            // A missing section and a wrong count raise the same error, suffixed with the numeric
            // id, e.g. MAIN_QUEST_CITIZEN_CLUE_SECTION_MISSING:1306 when section 1306 has 9
            // entries.
            if (!registry.MainQuestClueSections.TryGetValue(sectionId.ToString(), out var entries) || entries.Count != expectedEntries)
                throw new InvalidDataException("MAIN_QUEST_CITIZEN_CLUE_SECTION_MISSING:" + sectionId);
        }

        // Stages are appended in file order here and only sorted at the end, so the stages array
        // may list them in any order.
        foreach (var stage in campaign.GetProperty("stages").EnumerateArray())
        {
            // Read first because GiverCity and LeadItemId below are derived from it.
            var stageNumber = stage.GetProperty("stage_number").GetInt32();
            // For stage 7 a giver_city of Conclave is stored as Stormhold; every other case keeps
            // the JSON value. LeadItemId is built rather than read, with the stage number
            // zero-padded to two digits: stage 3 gives ARENA-QUEST-ITEM-STAFF-LEAD-03-V01 and
            // stage 12 gives ARENA-QUEST-ITEM-STAFF-LEAD-12-V01.
            registry.MainStages.Add(new()
            {
                StageNumber = stageNumber,
                StageId = stage.GetProperty("stage_id").GetString()!,
                StaffPieceItemId = stage.GetProperty("staff_piece_item_id").GetString()!,
                Province = stage.GetProperty("province").GetString()!,
                ProvinceIndex = stage.GetProperty("province_index").GetInt32(),
                MainLocationName = stage.GetProperty("main_location_name").GetString()!,
                MainLocationId = stage.GetProperty("main_location_id").GetString()!,
                MainMapId = stage.GetProperty("main_map_id").GetString()!,
                MainSourceMapId = stage.GetProperty("main_source_map_id").GetString()!,
                SupportLocationName = stage.GetProperty("support_location_name").GetString()!,
                SupportLocationId = stage.GetProperty("support_location_id").GetString()!,
                SupportMapId = stage.GetProperty("support_map_id").GetString()!,
                SupportSourceMapId = stage.GetProperty("support_source_map_id").GetString()!,
                GiverCity = stageNumber == 7 && stage.GetProperty("giver_city").GetString() == "Conclave"
                    ? "Stormhold"
                    : stage.GetProperty("giver_city").GetString()!,
                GiverRole = stage.GetProperty("giver_role").GetString()!,
                RiaSectionId = stage.GetProperty("ria_section_id").GetString()!,
                RiaText = stage.GetProperty("ria_text").GetString()!,
                LeadItemId = $"ARENA-QUEST-ITEM-STAFF-LEAD-{stageNumber:D2}-V01",
                LeadItemSectionId = stage.GetProperty("lead_item_section_id").GetString()!,
                LeadItemText = stage.GetProperty("lead_item_text").GetString()!,
                StaffPieceSectionId = stage.GetProperty("staff_piece_section_id").GetString()!,
                StaffPieceText = stage.GetProperty("staff_piece_text").GetString()!,
                MainRevealSectionId = stage.GetProperty("main_reveal_section_id").GetString()!,
                MainRevealText = stage.GetProperty("main_reveal_text").GetString()!,
                SupportRevealSectionId = stage.GetProperty("support_reveal_section_id").GetString()!,
                SupportRevealText = stage.GetProperty("support_reveal_text").GetString()!,
                ArrivalText = stage.GetProperty("arrival_text").GetString()!,
                JagarSectionId = stage.GetProperty("jagar_section_id").GetString()!,
                JagarText = stage.GetProperty("jagar_text").GetString()!,
                LeadDialogueSectionIds = stage.GetProperty("lead_dialogue_section_ids").EnumerateArray()
                    .Select(section => section.GetString()!).ToList(),
                LeadOfferEntries = ReadStringList(stage, "lead_offer_entries"),
                LeadDialogueBranches = ReadBranches(stage.GetProperty("lead_dialogue")),
                SupportQuestAnchors = ReadAnchors(stage.GetProperty("support_quest_anchors")),
                MainQuestAnchors = ReadAnchors(stage.GetProperty("main_quest_anchors"))
            });
        }
        // Palace and tavern-work families share one reader and land in the same GeneratedFamilies
        // list, told apart only by the family value passed in; palace families are appended first.
        ReadGeneratedFamilies(root.GetProperty("palace_quest_families"), ArenaQuestFamilyV01.Palace, registry);
        ReadGeneratedFamilies(root.GetProperty("tavern_work_quest_families"), ArenaQuestFamilyV01.TavernWork, registry);
        // Each artifact quest is copied field by field, and every property here is required; the
        // deadline and dungeon index bounds are stored here exactly as given.
        foreach (var authority in root.GetProperty("artifact_quests").EnumerateArray())
        {
            registry.ArtifactQuests.Add(new()
            {
                QuestId = authority.GetProperty("quest_id").GetString()!,
                TextOrderIndex = authority.GetProperty("text_order_index").GetInt32(),
                SourceArtifactOrdinal = authority.GetProperty("source_artifact_ordinal").GetInt32(),
                ArtifactStableId = authority.GetProperty("artifact_stable_id").GetString()!,
                ArtifactId = authority.GetProperty("artifact_id").GetInt32(),
                ArtifactName = authority.GetProperty("artifact_name").GetString()!,
                FirstProvinceIndex = authority.GetProperty("first_province_index").GetInt32(),
                SecondProvincePolicy = authority.GetProperty("second_province_policy").GetString()!,
                OfferPriceGold = authority.GetProperty("offer_price_gold").GetInt32(),
                DeadlineMinimumDays = authority.GetProperty("deadline_minimum_days").GetInt32(),
                DeadlineMaximumDaysExclusive = authority.GetProperty("deadline_maximum_days_exclusive").GetInt32(),
                LocalDungeonIndexMinimum = authority.GetProperty("local_dungeon_index_minimum").GetInt32(),
                LocalDungeonIndexMaximum = authority.GetProperty("local_dungeon_index_maximum").GetInt32(),
                WorldDungeonSlotMinimum = authority.GetProperty("world_dungeon_slot_minimum").GetInt32(),
                WorldDungeonSlotMaximum = authority.GetProperty("world_dungeon_slot_maximum").GetInt32(),
                MapItemId = authority.GetProperty("map_item_id").GetString()!,
                RumorSectionId = authority.GetProperty("rumor_section_id").GetString()!,
                RumorEntries = ReadStringList(authority, "rumor_entries"),
                InitialOfferSourceEntries = ReadStringList(authority, "initial_offer_source_entries"),
                RepeatOfferSourceEntries = ReadStringList(authority, "repeat_offer_source_entries"),
                MapFoundSectionId = authority.GetProperty("map_found_section_id").GetString()!,
                MapFoundText = authority.GetProperty("map_found_text").GetString()!,
                ArtifactFoundSectionId = authority.GetProperty("artifact_found_section_id").GetString()!,
                ArtifactFoundText = authority.GetProperty("artifact_found_text").GetString()!,
                ArtifactMapHintSectionId = authority.GetProperty("artifact_map_hint_section_id").GetString()!,
                ArtifactMapHintText = authority.GetProperty("artifact_map_hint_text").GetString()!,
                ArtifactLocationHintSectionId = authority.GetProperty("artifact_location_hint_section_id").GetString()!,
                ArtifactLocationHintText = authority.GetProperty("artifact_location_hint_text").GetString()!,
                ArtifactVanishSectionId = authority.GetProperty("artifact_vanish_section_id").GetString()!,
                ArtifactVanishEntries = ReadStringList(authority, "artifact_vanish_entries"),
                LoreSectionId = authority.GetProperty("lore_section_id").GetString()!,
                LoreText = authority.GetProperty("lore_text").GetString()!,
                UniqueReward = authority.GetProperty("unique_reward").GetBoolean(),
                RandomLootAllowed = authority.GetProperty("random_loot_allowed").GetBoolean(),
                ExecutableAuthority = authority.GetProperty("executable_authority").GetString()!,
                BindingDisposition = authority.GetProperty("binding_disposition").GetString()!
            });
        }
        // Cinematic metadata is copied as given; commit_boundary is the only field turned into an
        // enum, through ParseCommitBoundary, which throws on an unknown name.
        foreach (var authority in root.GetProperty("cinematics").EnumerateArray())
        {
            registry.Cinematics.Add(new()
            {
                CinematicId = authority.GetProperty("cinematic_id").GetString()!,
                SourceName = authority.GetProperty("source_name").GetString()!,
                SourceSha256 = authority.GetProperty("source_sha256").GetString()!,
                SourceBytes = authority.GetProperty("source_bytes").GetInt64(),
                SourceDeclaredFrameCount = authority.GetProperty("source_declared_frame_count").GetInt32(),
                DecodedFrameCount = authority.GetProperty("decoded_frame_count").GetInt32(),
                Width = authority.GetProperty("width").GetInt32(),
                Height = authority.GetProperty("height").GetInt32(),
                ColorDepth = authority.GetProperty("color_depth").GetInt32(),
                SourceFrameDelayMilliseconds = authority.GetProperty("source_frame_delay_milliseconds").GetInt32(),
                Family = authority.GetProperty("family").GetString()!,
                PalettePolicy = authority.GetProperty("palette_policy").GetString()!,
                Filtering = authority.GetProperty("filtering").GetString()!,
                CommitBoundary = ParseCommitBoundary(authority.GetProperty("commit_boundary").GetString()!),
                MaySkip = authority.GetProperty("may_skip").GetBoolean(),
                OneTime = authority.GetProperty("one_time").GetBoolean(),
                TriggerDisposition = authority.GetProperty("trigger_disposition").GetString()!
            });
        }
        // audio_event_id is optional and becomes an empty string when absent; the cinematic and
        // speech id lists are required, though they may be empty arrays.
        foreach (var authority in root.GetProperty("cinematic_sequences").EnumerateArray())
        {
            registry.CinematicSequences.Add(new()
            {
                SequenceId = authority.GetProperty("sequence_id").GetString()!,
                CinematicIds = ReadStringList(authority, "cinematic_ids"),
                SpeechSectionIds = ReadStringList(authority, "speech_section_ids"),
                AudioEventId = authority.TryGetProperty("audio_event_id", out var audio)
                    ? audio.GetString()!
                    : "",
                CommitBoundary = ParseCommitBoundary(authority.GetProperty("commit_boundary").GetString()!),
                MaySkip = authority.GetProperty("may_skip").GetBoolean(),
                ExecutableAuthority = authority.GetProperty("executable_authority").GetString()!
            });
        }
        // Token contracts sit two levels down, under
        // quest_dialogue_authority.token_context_contract, and every field of each contract is
        // required.
        foreach (var contract in root.GetProperty("quest_dialogue_authority")
            .GetProperty("token_context_contract").EnumerateArray())
        {
            registry.DialogueTokenContracts.Add(new()
            {
                Token = contract.GetProperty("token").GetString()!,
                ContextOwner = contract.GetProperty("context_owner").GetString()!,
                InputType = contract.GetProperty("input_type").GetString()!,
                FormatBehavior = contract.GetProperty("format_behavior").GetString()!,
                MandatoryContext = contract.GetProperty("mandatory_context").GetBoolean(),
                MissingContextBehavior = contract.GetProperty("missing_context_behavior").GetString()!
            });
        }
        // OrderBy is a stable sort, so stages sharing a number keep their file order; the list is
        // replaced with a new sorted list rather than sorted in place.
        registry.MainStages = registry.MainStages.OrderBy(value => value.StageNumber).ToList();
        // Runs only after sorting, so Validate sees the stages in number order.
        registry.Validate();
        return registry;

        // Reads one family array into registry.GeneratedFamilies. Failure text may appear under
        // either the failure_* names or the failure_or_event_* names, with the section id and the
        // entries each chosen separately by presence; if neither name exists, GetProperty throws.
        // The formula tables are optional and default to empty lists.
        void ReadGeneratedFamilies(
            JsonElement values,
            ArenaQuestFamilyV01 family,
            ArenaQuestRegistryV01 registry)
        {
            foreach (var value in values.EnumerateArray())
            {
                // When both forms exist, failure_section_id is the one read.
                var failureProperty = value.TryGetProperty("failure_section_id", out _)
                    ? "failure_section_id"
                    : "failure_or_event_section_id";
                var failureEntryProperty = value.TryGetProperty("failure_entries", out _)
                    ? "failure_entries"
                    : "failure_or_event_entries";
                // DoubleRouteDays is true only when the property exists and holds true; an absent
                // property gives false, and a non-boolean value throws.
                registry.GeneratedFamilies.Add(new()
                {
                    FamilyId = value.GetProperty("family_id").GetString()!,
                    Family = family,
                    OfferSectionId = value.GetProperty("offer_section_id").GetString()!,
                    OfferEntries = ReadStringList(value, "offer_entries"),
                    CompletionSectionId = value.GetProperty("completion_section_id").GetString()!,
                    CompletionEntries = ReadStringList(value, "completion_entries"),
                    FailureSectionId = value.GetProperty(failureProperty).GetString()!,
                    FailureEntries = ReadStringList(value, failureEntryProperty),
                    JournalSectionId = value.GetProperty("journal_section_id").GetString()!,
                    JournalEntries = ReadStringList(value, "journal_entries"),
                    DialogueBranches = ReadBranches(value.GetProperty("dialogue_branches")),
                    SelectionDisposition = value.GetProperty("selection_disposition").GetString()!,
                    ActiveOriginalFamily = value.GetProperty("active_original_family").GetBoolean(),
                    ProductBindingAllowed = value.GetProperty("product_binding_allowed").GetBoolean(),
                    SaveStateAllowed = value.GetProperty("save_state_allowed").GetBoolean(),
                    ReachabilityClassification = value.GetProperty("reachability_classification").GetString()!,
                    SourceTypeIndex = value.GetProperty("source_type_index").GetInt32(),
                    SelectionOwner = value.GetProperty("selection_owner").GetString()!,
                    DeadlineFormula = value.GetProperty("deadline_formula").GetString()!,
                    RewardFormula = value.GetProperty("reward_formula").GetString()!,
                    DoubleRouteDays = value.TryGetProperty("double_route_days", out var doubleRouteDays)
                        && doubleRouteDays.GetBoolean(),
                    RewardBandThresholds = OptionalInts(value, "reward_band_thresholds"),
                    RewardContextCoefficients = OptionalInts(value, "reward_context_coefficients"),
                    LevelBandThresholds = OptionalInts(value, "level_band_thresholds"),
                    LevelBandValues = OptionalIntMatrix(value, "level_band_values"),
                    SelectionTargetPoolThresholds = OptionalInts(value, "selection_target_pool_thresholds"),
                    SelectionTargetPoolValues = OptionalInts(value, "selection_target_pool_values"),
                    ExcludedTargetTypeIds = OptionalInts(value, "excluded_target_type_ids")
                });
            }
        }
        // Maps each anchor object to an ArenaQuestAnchorDefinitionV01. All sixteen properties are
        // required, and the coordinates and ids are read as 32-bit integers, so a fractional or
        // out-of-range number makes GetInt32 throw.
        List<ArenaQuestAnchorDefinitionV01> ReadAnchors(JsonElement values) => values.EnumerateArray().Select(value => new ArenaQuestAnchorDefinitionV01
        {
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
            DuplicatePolicy = value.GetProperty("duplicate_policy").GetString()!
        }).ToList();
        // Turns a JSON object into a dictionary keyed by property name, compared ordinally and
        // case-sensitively; the same name appearing twice in one object makes ToDictionary throw.
        Dictionary<string, ArenaQuestDialogueBranchDefinitionV01> ReadBranches(JsonElement values) =>
            values.EnumerateObject().ToDictionary(value => value.Name, value => new ArenaQuestDialogueBranchDefinitionV01
            {
                SectionId = value.Value.GetProperty("section_id").GetString()!,
                Entries = ReadStringList(value.Value, "entries")
            }, StringComparer.Ordinal);
        // An absent property gives an empty list rather than null, so callers can always enumerate
        // the result.
        List<int> OptionalInts(JsonElement value, string property) =>
            value.TryGetProperty(property, out var values)
                ? values.EnumerateArray().Select(entry => entry.GetInt32()).ToList()
                : new List<int>();
        // Reads an array of integer arrays as rows, which may differ in length; an absent property
        // gives an empty outer list.
        List<List<int>> OptionalIntMatrix(JsonElement value, string property) =>
            value.TryGetProperty(property, out var values)
                ? values.EnumerateArray().Select(row => row.EnumerateArray().Select(entry => entry.GetInt32()).ToList()).ToList()
                : new List<List<int>>();
        // Matches the exact, case-sensitive JSON string. NONE is stored as AfterPlayback, so the
        // registry cannot tell the two apart afterwards; any other unlisted value throws with the
        // value appended.
        ArenaCinematicCommitBoundaryV01 ParseCommitBoundary(string value) => value switch
        {
            "BEFORE_PLAYBACK" => ArenaCinematicCommitBoundaryV01.BeforePlayback,
            "AFTER_PLAYBACK" => ArenaCinematicCommitBoundaryV01.AfterPlayback,
            "AFTER_DISMISSAL" => ArenaCinematicCommitBoundaryV01.AfterDismissal,
            "AFTER_DESTINATION_LOAD" => ArenaCinematicCommitBoundaryV01.AfterDestinationLoad,
            "NONE" => ArenaCinematicCommitBoundaryV01.AfterPlayback,
            _ => throw new InvalidDataException("CINEMATIC_COMMIT_BOUNDARY_UNKNOWN:" + value)
        };
    }

    /// <summary>
    /// Returns the SHA-256 of the UTF-8 bytes as 64 lowercase hex characters: BitConverter gives
    /// dash-separated uppercase pairs, which are joined and lowercased.
    /// </summary>
    private static string Sha256Utf8(string value)
    {
        using var sha = SHA256.Create();
        return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value))).Replace("-", "").ToLowerInvariant();
    }
    /// <summary>
    /// Internal so other code in the assembly can reuse it. The property is required and each
    /// element is read as a string, so a non-string element throws and a JSON null becomes a null
    /// entry.
    /// </summary>
    internal static List<string> ReadStringList(JsonElement value, string property) =>
        value.GetProperty(property).EnumerateArray().Select(entry => entry.GetString()!).ToList();
}
