/*
 * Connects quest interactions in the game-start shell to the quest runtime and to the player's
 * item and RPG state. Role, rumor and informant handlers check `game`, the loaded map package and
 * `TryEnsureQuestNarrative`, then build events that `DispatchQuestEvent` turns into committed or
 * rejected results. `HandleQuestRoleInteraction` tries its handlers in a fixed order and stops at
 * the first one that commits. Quest transaction results are applied to the playable item runtime
 * through inventory transactions. Dialogue contexts fill `%`-prefixed tokens from the character,
 * the travel locations and the citizen dialogue catalog.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using TesArenaRemake.Foundation;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.ItemRuntime;
using TesArenaRemake.Foundation.Population;
using TesArenaRemake.Foundation.RpgSystems;
using TesArenaRemake.UnityPrototype.DevRoom;
using TesArenaRemake.UnityPrototype.DevRoom.MapImport;
using TesArenaRemake.UnityPrototype.ItemRuntime;
using TesArenaRemake.UnityPrototype.WorldRuntime;
using UnityEngine;
using UDebug = UnityEngine.Debug;
using UColor = UnityEngine.Color;
using UFont = UnityEngine.Font;
using UTexture = UnityEngine.Texture;
using UTexture2D = UnityEngine.Texture2D;

namespace TesArenaRemake.UnityPrototype.GameStart;

public sealed partial class ArenaGameStartShellV01 : MonoBehaviour,
    TesArenaRemake.UnityPrototype.DevRoom.MapImport.IArenaMapTransitionActivationSinkV01,
    TesArenaRemake.UnityPrototype.DevRoom.MapImport.IArenaWildernessGateActivationSinkV01
{
    /// <summary>
    /// Applies a quest result's gold, artifacts and experience, in that order. It stops at the
    /// first item transaction that does not commit and reports that transaction's code as the
    /// failure. Experience is only added after every item step has succeeded.
    /// </summary>
    private bool TryApplyQuestProductMutations(
        ArenaQuestTransactionResultV01 result,
        out string failure)
    {
        failure = "";
        // A result with nothing to apply succeeds at once, even when no game or playable state is
        // loaded.
        if (result.GoldDelta == 0 &&
            result.ExperienceDelta == 0 &&
            result.GrantedArtifactIds.Count == 0)
            return true;
        if (game == null ||
            PlayableController?.State == null)
        {
            failure = "CANONICAL_ITEM_RUNTIME_UNAVAILABLE";
            return false;
        }

        // A new inventory runtime is built on each call. Its equipment permission authority reads
        // `registry` and the current `game.Rpg`.
        var inventory = new ArenaInventoryTransactionRuntimeV01(
            itemCatalog,
            new ArenaAcceptedRpgEquipmentPermissionAuthorityV01(
                registry,
                game.Rpg));
        var item = PlayableController.State.ItemRuntime;

        // The sign picks the transaction kind and the magnitude becomes the amount. For example, a
        // delta of -250 gives RemoveGold with Amount 250 and id "<transaction>:QUEST_GOLD". The
        // value is widened to long before `Math.Abs`, so the most negative value can't overflow,
        // then capped at `int.MaxValue`.
        if (result.GoldDelta != 0)
        {
            var gold = inventory.Execute(item,
                new ArenaItemTransactionRequestV01
                {
                    TransactionId = result.TransactionId + ":QUEST_GOLD",
                    Kind = result.GoldDelta < 0
                        ? ArenaItemTransactionKindV01.RemoveGold
                        : ArenaItemTransactionKindV01.AddGold,
                    Amount = checked((int)Math.Min(
                        int.MaxValue,
                        Math.Abs((long)result.GoldDelta)))
                });
            if (!gold.Committed)
            {
                failure = gold.Code;
                return false;
            }
        }

        foreach (string stableArtifactId in result.GrantedArtifactIds)
        {
            // `Single` throws unless exactly one artifact has this stable id and exactly one
            // Artifact-family catalog definition has a matching `OriginalItemId`.
            var artifact = registry.Artifacts.Single(
                value => value.StableId == stableArtifactId);
            var definition = itemCatalog.Definitions.Single(
                value => value.Family == ArenaItemFamilyV01.Artifact &&
                         value.OriginalItemId == artifact.ArtifactId);
            // The artifact id is formatted as two hex digits in both derived ids. For example, id
            // 10 gives the suffixes ":ARTIFACT:0A" and ":QUEST_ARTIFACT:0A".
            var instance = ArenaArtifactAcquisitionRuntimeV01.CreateCanonicalItem(
                artifact,
                definition,
                result.TransactionId +
                    $":ARTIFACT:{artifact.ArtifactId:X2}");
            var artifactAdded = inventory.Execute(item,
                new ArenaItemTransactionRequestV01
                {
                    TransactionId = result.TransactionId +
                        $":QUEST_ARTIFACT:{artifact.ArtifactId:X2}",
                    Kind = ArenaItemTransactionKindV01.Add,
                    Item = instance
                });
            if (!artifactAdded.Committed)
            {
                failure = artifactAdded.Code;
                return false;
            }
        }

        // The product projection is refreshed once, after all gold and artifact transactions, so
        // it reflects the final item state.
        PlayableController.SynchronizeProductProjection();

        // The checked conversion throws instead of wrapping if the delta does not fit in a uint.
        if (result.ExperienceDelta != 0)
            ArenaCharacterRuntimeV01.AddExperience(
                game.Rpg,
                checked((uint)result.ExperienceDelta));
        return true;
    }

    /// <summary>
    /// Tries, in order: role dialogue for the palace ruler or a named city role, a generated-quest
    /// destination contact, the inn artifact informant, and finally a patron quest from the ruler.
    /// Returns false when none of these handles the interaction.
    /// </summary>
    private bool HandleQuestRoleInteraction(
        ArenaQuestRoleProductInteractionV01 interaction)
    {
        if (game == null || interaction == null || !TryEnsureQuestNarrative())
            return false;
        // With no loaded package, the family is empty, so the palace-map test fails and no ruler
        // path is taken.
        string mapFamily = MapLoader?.CurrentGenerator?.LoadedPackage
            ?.Identity.MapFamily ?? "";
        var palace = ArenaPalaceRegistryV01.Build(travelLocations)
            .TryResolve(game.Universal.WorldMap.CurrentLocationId);
        // Ruler handling needs three things: a palace registered for the current location, a
        // palace map family, and a ruler anchor role.
        bool palaceRuler = palace != null &&
            ArenaPalaceRegistryV01.IsPalaceMapFamily(mapFamily) &&
            ArenaPalaceRegistryV01.IsRulerAnchor(
                interaction.SemanticRole);
        string palaceRulerSpeaker = palaceRuler
            ? ResolvePalaceRulerSpeaker(palace)
            : "";
        // The ruler always uses the "RULER" role. For anyone else, an empty result from
        // `QuestRole` skips the role dialogue step.
        string role = palaceRuler ? "RULER" : QuestRole(interaction.SemanticRole);
        if (role.Length != 0 && !string.IsNullOrWhiteSpace(interaction.CityName))
        {
            // The ruler uses the palace's main-quest role id. Other roles get an id built from the
            // role name and the slug of the city name.
            string roleId = palaceRuler
                ? palace.MainQuestRoleId
                : "ARENA-QUEST-ROLE-" + role + "-" +
                  QuestSlug(interaction.CityName);
            var result = DispatchQuestEvent(
                ArenaQuestEventKindV01.OpenRoleDialogue,
                questEvent =>
                {
                    questEvent.RoleId = roleId;
                    // The ruler's dialogue context is a Patron generated-quest context with the
                    // resolved speaker. Other roles get the main-quest service context.
                    questEvent.DialogueContext = palaceRuler
                        ? BuildGeneratedQuestDialogueContext(
                            ArenaQuestFamilyV01.Patron,
                            interaction,
                            palaceRulerSpeaker)
                        : BuildMainQuestServiceDialogueContext();
                });
            // An uncommitted or null result falls through to the later handlers instead of ending
            // the interaction.
            if (result?.Committed == true)
            {
                return true;
            }
        }
        // Destination contacts are only tried for service-profile interactions or the ruler.
        if ((!string.IsNullOrWhiteSpace(interaction.ServiceProfileId) ||
                palaceRuler) &&
            TryHandleGeneratedQuestContact())
        {
            return true;
        }
        // Only the inn service profile, matched by ordinal comparison, can reach the artifact
        // informant.
        if (string.Equals(interaction.ServiceProfileId,
                "ARENA-SERVICE-INN-V01",
                StringComparison.Ordinal) &&
            TryHandleArtifactInformantInteraction())
            return true;
        // Only the ruler reaches patron quest generation. The interaction's speaker name is
        // overwritten first, so the generated dialogue uses the ruler's name.
        if (!palaceRuler)
            return false;
        interaction.SpeakerName = palaceRulerSpeaker;
        return HandleGeneratedQuestInteraction(
            interaction,
            ArenaQuestFamilyV01.Patron);
    }

    /// <summary>
    /// Opens the shared destination-contact dialogue when an Active quest targets both the current
    /// location and the current map. The map id is also passed as the building instance id.
    /// </summary>
    private bool TryHandleGeneratedQuestContact()
    {
        if (game == null)
            return false;
        string locationId = MapLoader?.CurrentLocationId ?? "";
        string mapId = MapLoader?.CurrentGenerator?.LoadedPackage
            ?.Identity.MapId ?? "";
        // A missing map id is rejected before any quest is scanned.
        if (string.IsNullOrWhiteSpace(mapId) ||
            !game.Universal.Engines.QuestRuntime.QuestInstances.Values.Any(
                value => value.Lifecycle == ArenaQuestLifecycleV01.Active &&
                    string.Equals(value.DestinationLocationId,
                        locationId,
                        StringComparison.Ordinal) &&
                    string.Equals(value.TargetMapId, mapId,
                        StringComparison.Ordinal)))
            return false;
        var result = DispatchQuestEvent(
            ArenaQuestEventKindV01.OpenRoleDialogue,
            questEvent =>
            {
                questEvent.RoleId =
                    "ARENA-GENERATED-QUEST-DESTINATION-CONTACT";
                questEvent.LocationId = locationId;
                questEvent.MapId = mapId;
                questEvent.BuildingInstanceId = mapId;
            });
        return result?.Committed == true;
    }

    /// <summary>
    /// Returns an empty array, never null, when no game or quest narrative is available.
    /// </summary>
    private IReadOnlyList<ArenaQuestCitizenTopicV01>
        ActiveCitizenQuestTopics()
    {
        if (game == null || !TryEnsureQuestNarrative())
            return Array.Empty<ArenaQuestCitizenTopicV01>();
        return ArenaQuestTopicRuntimeV01.ActiveTopics(
            questNarrative.Registry,
            game.Universal.Engines.QuestRuntime);
    }

    /// <summary>
    /// Returns null when the quest narrative can't be ensured. Otherwise it resolves the topic text
    /// from the narrative registry and the quest runtime state.
    /// </summary>
    private string ResolveCitizenQuestTopic(
        string topicId,
        ArenaCitizenDialogueRequestV01 request,
        ArenaCitizenRngV01 rng)
    {
        if (game == null || !TryEnsureQuestNarrative())
            return null;
        // A palace at the current location supplies the ruler title. Otherwise the title from the
        // request context is used.
        var palace = ArenaPalaceRegistryV01.Build(travelLocations)
            .TryResolve(
            game.Universal.WorldMap.CurrentLocationId);
        // Candidate dungeons are named Dungeon-class locations in the request's province, in
        // travel-list order.
        string[] dungeons = travelLocations.Locations
            .Where(value => value.ProvinceIndex ==
                request.Context.ProvinceIndex &&
                value.LocationClass ==
                    ArenaWorldLocationClassV02.Dungeon &&
                value.SourceName.Length != 0)
            .Select(value => value.SourceName)
            .ToArray();
        return ArenaQuestTopicRuntimeV01.Resolve(
            questNarrative.Registry,
            game.Universal.Engines.QuestRuntime,
            topicId,
            request,
            rng,
            palace?.RulerTitle ?? request.Context.RulerTitle,
            dungeons);
    }

    /// <summary>
    /// Builds the main-quest service context: the player's full name, first name, gender and an
    /// oath for the current province. Reading `QuestRngState` here does not advance it.
    /// </summary>
    private ArenaQuestDialogueContextSnapshotV01
        BuildMainQuestServiceDialogueContext()
    {
        var catalog = LoadGeneratedQuestCitizenDialogueCatalog();
        int province = travelLocations.Require(
            game.Universal.WorldMap.CurrentLocationId).ProvinceIndex;
        // Province 8 resolves its oath from the raw draw. Any other province indexes its oath list
        // with the high 16 bits. For example, draw 0x00050000 with 3 oaths gives 5 % 3 = 2.
        uint draw = game.Universal.Engines.QuestRuntime.QuestRngState;
        string otherProvince = province == 8
            ? catalog.ResolveOathForProvince(8, draw)
            : catalog.RequireOath(
                province,
                (int)((draw >> 16) %
                    (uint)catalog.OathsByProvince[province].Count));
        return new ArenaQuestDialogueContextSnapshotV01
        {
            PlayerFullName = game.CharacterName,
            PlayerGender = game.SexVariant
                ? ArenaCitizenDialogueGenderV01.Female
                : ArenaCitizenDialogueGenderV01.Male,
            Values = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["%pcn"] = game.CharacterName,
                ["%pcf"] = game.CharacterName.Split(
                    ' ',
                    StringSplitOptions.RemoveEmptyEntries)[0],
                ["%oth"] = otherProvince
            }
        };
    }

    /// <summary>
    /// Starts a generated artifact retrieval from a citizen's rumor. Success means the dispatch
    /// commits with the contact-revealed code; the citizen dialogue is then closed.
    /// </summary>
    private bool HandleArtifactRumorInteraction(
        ArenaQuestRoleProductInteractionV01 interaction)
    {
        if (game == null || interaction == null ||
            string.IsNullOrWhiteSpace(interaction.CityName) ||
            string.IsNullOrWhiteSpace(interaction.StableInstanceId) ||
            string.IsNullOrWhiteSpace(interaction.SpeakerName) ||
            string.IsNullOrWhiteSpace(
                game.Universal.WorldMap.CurrentLocationId) ||
            MapLoader?.CurrentGenerator?.LoadedPackage == null)
            return false;
        if (!TryEnsureQuestNarrative())
            return false;
        var narrative = questNarrative;
        var questRuntime = game.Universal.Engines.QuestRuntime;
        // Only one artifact quest may be outstanding. Any Offered, Accepted, Active or Finalizing
        // one blocks a new rumor.
        if (questRuntime.QuestInstances.Values.Any(value =>
            value.Family == ArenaQuestFamilyV01.Artifact &&
            value.Lifecycle is ArenaQuestLifecycleV01.Offered or
                ArenaQuestLifecycleV01.Accepted or
                ArenaQuestLifecycleV01.Active or
                ArenaQuestLifecycleV01.Finalizing))
            return false;

        try
        {
            // The id counts every artifact quest so far, whatever its state, plus one. With 3
            // existing quests this gives ARENA-GENERATED-ARTIFACT-0004.
            int sequence = questRuntime.QuestInstances.Values.Count(value =>
                value.Family == ArenaQuestFamilyV01.Artifact) + 1;
            string questInstanceId =
                $"ARENA-GENERATED-ARTIFACT-{sequence:0000}";
            // Inns come from the Tavern candidate generator, limited to pool 0. They are sorted by
            // source row, then by map id, so the first inn and its informant are chosen
            // deterministically.
            var bounded = BuildGeneratedQuestCandidates(
                ArenaQuestFamilyV01.Tavern,
                questInstanceId)
                .Where(value => value.SourcePoolIndex == 0)
                .OrderBy(value => value.SourceTargetRowIndex)
                .ThenBy(value => value.TargetMapId,
                    StringComparer.Ordinal)
                .ToArray();
            if (bounded.Length == 0)
                return false;

            int sourceProvince = travelLocations.Require(
                game.Universal.WorldMap.CurrentLocationId)
                .ProvinceIndex;
            var citizenDialogue =
                LoadGeneratedQuestCitizenDialogueCatalog();
            // Each inn becomes one eligible informant. The informant's name comes from the origin
            // province, the inn's building record and the catalog name chunks.
            var candidateInformants = bounded
                .Select(inn =>
                {
                    // An inn without a building record throws. The general catch below turns this
                    // into a failed-closed status.
                    uint sourceRecord = inn.SourceBuildingRecordIdentity ??
                        throw new InvalidOperationException(
                            "ARTIFACT_INN_SOURCE_RECORD_REQUIRED");
                    string sourceName =
                        ArenaArtifactQuestOfferGeneratorV01
                            .SourceInformantName(sourceProvince,
                                sourceRecord,
                                citizenDialogue.NameChunks);
                    var dialogueContext =
                        BuildGeneratedQuestDialogueContext(
                            ArenaQuestFamilyV01.Artifact,
                            interaction,
                            sourceName);
                    // The inn's values and genders are copied in first. The informant tokens are
                    // then overwritten with the informant's name as male. `%nt` takes the inn's
                    // `%tl` text with no gender entry. `Validate` runs before the context is used.
                    foreach (var pair in inn.DialogueValues)
                        dialogueContext.Values[pair.Key] = pair.Value;
                    foreach (var pair in inn.DialogueGenders)
                        dialogueContext.Genders[pair.Key] = pair.Value;
                    foreach (var key in new[]
                    {
                        "%nc", "%ne", "%nr", "%qf"
                    })
                    {
                        dialogueContext.Values[key] = sourceName;
                        dialogueContext.Genders[key] =
                            ArenaCitizenDialogueGenderV01.Male;
                    }
                    dialogueContext.Values["%nt"] =
                        inn.DialogueValues["%tl"];
                    dialogueContext.Genders.Remove("%nt");
                    dialogueContext.Validate();
                    return new ArenaArtifactQuestInformantV01
                    {
                        MapId = inn.TargetMapId,
                        RoleId = "ARENA-QUEST-ROLE-ARTIFACT-INFORMANT-" +
                            QuestSlug(inn.TargetMapId),
                        SpeakerName = sourceName,
                        SourceRowIndex = inn.SourceTargetRowIndex,
                        SourceBuildingRecordIdentity = sourceRecord,
                        DialogueContext = dialogueContext
                    };
                })
                .ToList();
            var unavailable = new HashSet<string>(StringComparer.Ordinal);
            foreach (var value in questRuntime.QuestInstances.Values.Where(
                value => value.Family == ArenaQuestFamilyV01.Artifact &&
                value.Lifecycle is ArenaQuestLifecycleV01.Offered or
                    ArenaQuestLifecycleV01.Accepted or
                    ArenaQuestLifecycleV01.Active or
                    ArenaQuestLifecycleV01.Finalizing))
            {
                if (!string.IsNullOrWhiteSpace(value.UniqueRewardId))
                    unavailable.Add(value.UniqueRewardId);
            }

            // The first informant's role is the giver. The citizen who spoke the rumor is both the
            // speaker and the rumor speaker.
            var request = new ArenaArtifactQuestGenerationRequestV01
            {
                QuestInstanceId = questInstanceId,
                WorldMinutes = game.Universal.WorldMap.WorldMinutes,
                QuestRngState = questRuntime.QuestRngState,
                OriginLocationId = game.Universal.WorldMap.CurrentLocationId,
                OriginMapId = bounded[0].TargetMapId,
                GiverRoleId = candidateInformants[0].RoleId,
                SpeakerName = interaction.SpeakerName,
                RumorSpeakerName = interaction.SpeakerName,
                DialogueContext = BuildGeneratedQuestDialogueContext(
                    ArenaQuestFamilyV01.Artifact,
                    interaction,
                    interaction.SpeakerName),
                EligibleInformants = candidateInformants,
                UnavailableArtifactIds = unavailable,
                ClassEligibleArtifactIds =
                    ArenaArtifactQuestOfferGeneratorV01
                        .OriginalClassEligibleArtifacts(
                            narrative.Registry,
                            registry,
                            game.Rpg.ClassId),
                OriginProvinceIndex = sourceProvince,
                HasHeldArtifact = game.Rpg.Items.Any(item =>
                    item.ArtifactId.HasValue)
            };
            var result = DispatchQuestEvent(
                ArenaQuestEventKindV01.StartGeneratedRetrieval,
                questEvent =>
                {
                    questEvent.ArtifactQuestRequest = request;
                    questEvent.ArtifactDungeonContext =
                        new ArenaArtifactDungeonContextV01
                        {
                            Locations = travelLocations
                        };
                });
            // A committed result with any code other than the contact-revealed one still counts as
            // not handled.
            if (result?.Committed != true ||
                result.Code != "ARTIFACT_RUMOR_CONTACT_REVEALED")
                return false;
            PlayableController?.CloseCitizenDialogue();
            return true;
        }
        catch (InvalidDataException exception)
            when (exception.Message.Contains(
                "ARTIFACT_QUEST_ORIGINAL_FIFTY_TRY_SELECTION_EXHAUSTED",
                StringComparison.Ordinal))
        {
            // When the artifact selection is exhausted, the handler returns false quietly, without
            // setting a status or logging.
            return false;
        }
        catch (Exception exception)
        {
            // Any other failure is shown in `Status`, logged as an error and reported as not
            // handled.
            Status = "ARTIFACT RUMOR CONTEXT FAILED CLOSED — " +
                exception.Message;
            UDebug.LogError(Status);
            return false;
        }
    }

    /// <summary>
    /// Opens the informant dialogue when an artifact quest began at the current location and map.
    /// The quest must be Offered, Accepted or Finalizing; Active quests do not match.
    /// </summary>
    private bool TryHandleArtifactInformantInteraction()
    {
        if (game == null ||
            string.IsNullOrWhiteSpace(game.Universal.WorldMap.CurrentLocationId) ||
            MapLoader?.CurrentGenerator?.LoadedPackage == null)
            return false;
        if (!TryEnsureQuestNarrative())
            return false;
        string locationId = game.Universal.WorldMap.CurrentLocationId;
        string mapId = MapLoader.CurrentGenerator.LoadedPackage.Identity.MapId;
        if (!game.Universal.Engines.QuestRuntime.QuestInstances.Values.Any(
            value => value.Family == ArenaQuestFamilyV01.Artifact &&
                value.OriginLocationId == locationId &&
                value.OriginMapId == mapId &&
                value.Lifecycle is ArenaQuestLifecycleV01.Offered or
                    ArenaQuestLifecycleV01.Accepted or
                    ArenaQuestLifecycleV01.Finalizing))
            return false;
        var result = DispatchQuestEvent(
            ArenaQuestEventKindV01.OpenArtifactInformantDialogue,
            questEvent =>
            {
                questEvent.LocationId = locationId;
                questEvent.MapId = mapId;
            });
        return result?.Committed == true;
    }

    /// <summary>
    /// Only work-rumor entries are handled. They generate a Tavern-family quest through the shared
    /// generated-quest path.
    /// </summary>
    private bool HandleTavernWorkRumorInteraction(
        ArenaQuestRoleProductInteractionV01 interaction)
    {
        if (interaction == null || !interaction.WorkRumorEntry)
            return false;
        return HandleGeneratedQuestInteraction(
            interaction,
            ArenaQuestFamilyV01.Tavern);
    }

}
