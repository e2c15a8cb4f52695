/*
 * Applies quest transaction results to the player's items, and routes quest-role, tavern, inn and
 * citizen-topic interactions into quest events. Most handlers first require a game and a
 * successful TryEnsureQuestNarrative. They then build a request or dialogue context and pass it
 * through DispatchQuestEvent, and they report success only when the returned result is committed.
 * Random picks take QuestRngState shifted right by 16 bits, modulo the pool size, so the same
 * quest RNG state always picks the same entry. Generated instance ids number quests per family as
 * the existing count plus one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using SystemRandom = System.Random;
using TesArenaRemake.Foundation;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.ItemRuntime;
using TesArenaRemake.Foundation.RpgSystems;
using TesArenaRemake.Foundation.Population;
using TesArenaRemake.UnityPrototype.DevRoom;
using TesArenaRemake.UnityPrototype.DevRoom.MapImport;
using TesArenaRemake.UnityPrototype.ItemRuntime;
using TesArenaRemake.UnityPrototype.WorldRuntime;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.GameStart
{
    public sealed partial class ArenaGameStartShellV01 : MonoBehaviour, IArenaMapTransitionActivationSinkV01, IArenaWildernessGateActivationSinkV01
    {
            /// <summary>
            /// Applies the gold change first and then each granted artifact in list order, each as
            /// its own inventory transaction. It stops at the first uncommitted transaction and
            /// returns that transaction's code in failure. This method does not undo transactions
            /// that committed before the failure.
            /// </summary>
            private bool TryApplyQuestProductMutations(
                ArenaQuestTransactionResultV01 result,
                out string failure)
            {
                failure = string.Empty;
                // A result with no gold change and no artifacts succeeds here, before the runtime
                // check, so it returns true even when no game is loaded.
                if (result.GoldDelta == 0 && result.GrantedArtifactIds.Count == 0)
                    return true;
                if (game == null || PlayableController?.State == null)
                {
                    failure = "CANONICAL_ITEM_RUNTIME_UNAVAILABLE";
                    return false;
                }

                // A new transaction runtime is built on every call, with equipment permissions
                // taken from the registry and the current game's Rpg state.
                var inventory = new ArenaInventoryTransactionRuntimeV01(
                    itemCatalog,
                    new ArenaAcceptedRpgEquipmentPermissionAuthorityV01(registry, game.Rpg));
                var equipment = PlayableController.State.ItemRuntime;
                if (result.GoldDelta != 0)
                {
                    // The sign picks the kind and the magnitude becomes Amount. For example,
                    // GoldDelta -250 gives ConsumeGold with Amount 250 under id
                    // "<TransactionId>:QUEST_GOLD". Widening to long before Math.Abs and clamping
                    // to int.MaxValue keeps the magnitude of the most negative int inside range.
                    var goldResult = inventory.Execute(
                        equipment,
                        new ArenaItemTransactionRequestV01
                        {
                            TransactionId = result.TransactionId + ":QUEST_GOLD",
                            Kind = result.GoldDelta < 0
                                ? ArenaItemTransactionKindV01.ConsumeGold
                                : ArenaItemTransactionKindV01.GrantGold,
                            Amount = checked((int)Math.Min(
                                int.MaxValue,
                                Math.Abs((long)result.GoldDelta))),
                        });
                    if (!goldResult.Committed)
                    {
                        failure = goldResult.Code;
                        return false;
                    }
                }

                foreach (string stableArtifactId in result.GrantedArtifactIds)
                {
                    // Single throws unless exactly one artifact has this stable id, and likewise
                    // unless exactly one QuestArtifact definition matches its ArtifactId. Such
                    // exceptions leave this method uncaught.
                    var artifact = registry.Artifacts.Single(
                        value => value.StableId == stableArtifactId);
                    var definition = itemCatalog.Definitions.Single(
                        value => value.Family
                            == ArenaItemFamilyV01.QuestArtifact
                            && value.OriginalItemId == artifact.ArtifactId);
                    // The item id and the transaction id both append the artifact id as two
                    // uppercase hex digits. ArtifactId 10, for example, gives ":ARTIFACT:0A" for
                    // the item and ":QUEST_ARTIFACT:0A" for the transaction.
                    var item = ArenaArtifactAcquisitionRuntimeV01.CreateCanonicalItem(
                        artifact,
                        definition,
                        result.TransactionId
                            + string.Format(
                                CultureInfo.InvariantCulture,
                                ":ARTIFACT:{0:X2}",
                                artifact.ArtifactId));
                    var artifactResult = inventory.Execute(
                        equipment,
                        new ArenaItemTransactionRequestV01
                        {
                            TransactionId = result.TransactionId
                                + string.Format(
                                    CultureInfo.InvariantCulture,
                                    ":QUEST_ARTIFACT:{0:X2}",
                                    artifact.ArtifactId),
                            Kind = ArenaItemTransactionKindV01.Acquire,
                            Item = item,
                        });
                    if (!artifactResult.Committed)
                    {
                        failure = artifactResult.Code;
                        return false;
                    }
                }

                // The projection is refreshed only after every transaction has committed; any
                // failure path returns before reaching this call.
                PlayableController.SynchronizeProductProjection();
                return true;
            }

            /// <summary>
            /// Tries three routes in order. First, inn interactions go to the artifact informant.
            /// Next, the role's pointer target is advanced. Last, palace rulers alone fall back to
            /// a generated Court quest. Returns true as soon as one route commits.
            /// </summary>
            private bool HandleQuestRoleInteraction(
                ArenaQuestRoleProductInteractionV01 interaction)
            {
                if (game == null || interaction == null || !TryEnsureQuestNarrative())
                    return false;
                // The service id match is ordinal and exact. An inn interaction that the informant
                // does not handle continues down the normal role path.
                if (string.Equals(
                        interaction.ServiceProfileId,
                        "ARENA-SERVICE-INN-V01",
                        StringComparison.Ordinal)
                    && TryHandleArtifactInformantInteraction())
                {
                    return true;
                }

                // When no map package is loaded the family is empty, and that empty family is what
                // the palace family check receives.
                string mapFamily = MapLoader?.CurrentGenerator?.LoadedPackage
                    ?.Identity.MapFamily ?? string.Empty;
                // The palace registry is rebuilt from the travel locations on each call, then
                // looked up by the current world location.
                var palaces = ArenaPalaceRegistryV01.Build(travelLocations);
                var palace = palaces.TryResolve(game.Universal.WorldMap.CurrentLocationId);
                // Ruler handling needs all three conditions: a palace at this location, a palace
                // map family, and an interaction anchored on the ruler.
                bool palaceRuler = palace != null
                    && ArenaPalaceRegistryV01.IsPalaceMapFamily(mapFamily)
                    && ArenaPalaceRegistryV01.IsRulerAnchor(interaction.SemanticRole);
                string palaceRulerSpeaker = palaceRuler
                    ? ResolvePalaceRulerSpeaker(palace)
                    : string.Empty;
                string role = palaceRuler
                    ? "RULER"
                    : QuestRole(interaction.SemanticRole);
                // An empty role or a blank city name skips the pointer advance entirely. Only the
                // palace-ruler fallback below can then apply.
                if (role.Length != 0
                    && !string.IsNullOrWhiteSpace(interaction.CityName))
                {
                    // Palace rulers use the palace's main quest role id. Every other role builds
                    // its id from the role name and the city's slug.
                    string roleId = palaceRuler
                        ? palace.MainQuestRoleId
                        : "ARENA-QUEST-ROLE-" + role
                            + "-" + QuestSlug(interaction.CityName);
                    if (DispatchQuestEvent(
                            ArenaQuestEventKindV01.AdvancePointerTarget,
                            questEvent =>
                            {
                                questEvent.RoleId = roleId;
                                // Rulers get a Court generated-quest context voiced by the
                                // resolved ruler speaker; all other roles get the main quest
                                // service context.
                                questEvent.DialogueContext = palaceRuler
                                    ? BuildGeneratedQuestDialogueContext(
                                        ArenaQuestFamilyV01.Court,
                                        interaction,
                                        palaceRulerSpeaker)
                                    : BuildMainQuestServiceDialogueContext();
                            })?.Committed == true)
                    {
                        return true;
                    }
                }
                // If the advance did not commit, which includes a null dispatch result, only a
                // palace ruler falls back. The speaker name is written onto the caller's
                // interaction object before the generated Court quest is attempted.
                if (!palaceRuler)
                    return false;
                interaction.SpeakerName = palaceRulerSpeaker;
                return HandleGeneratedQuestInteraction(
                    interaction, ArenaQuestFamilyV01.Court);
            }

            private IReadOnlyList<ArenaQuestCitizenTopicV01> ActiveCitizenQuestTopics()
            {
                // Returns an empty list, not null, when no game or quest narrative is available,
                // so callers can enumerate without checks.
                if (game == null || !TryEnsureQuestNarrative())
                    return Array.Empty<ArenaQuestCitizenTopicV01>();
                return ArenaQuestTopicRuntimeV01.ActiveTopics(
                    questNarrative.Registry,
                    game.Universal.Engines.QuestRuntime);
            }

            private string ResolveCitizenQuestTopic(
                string topicId,
                ArenaCitizenDialogueRequestV01 request,
                ArenaCitizenRngV01 rng)
            {
                // Returns null rather than a string when no game or narrative is available.
                if (game == null || !TryEnsureQuestNarrative())
                    return null;
                var palaces = ArenaPalaceRegistryV01.Build(travelLocations);
                var current = palaces.TryResolve(
                    game.Universal.WorldMap.CurrentLocationId);
                // Candidate cities are the non-empty source names of City-class locations in the
                // request's province, kept in travel-location order.
                string[] cities = travelLocations.Locations
                    .Where(value =>
                        value.ProvinceIndex == request.Context.ProvinceIndex
                        && value.LocationClass
                            == ArenaWorldLocationClassV02.City
                        && value.SourceName.Length != 0)
                    .Select(value => value.SourceName)
                    .ToArray();
                // The ruler title comes from the palace at the current location when there is one.
                // Otherwise it comes from the request's own context.
                return ArenaQuestTopicRuntimeV01.Resolve(
                    questNarrative.Registry,
                    game.Universal.Engines.QuestRuntime,
                    topicId,
                    request,
                    rng,
                    current?.RulerTitle ?? request.Context.RulerTitle,
                    cities);
            }
            private ArenaQuestDialogueContextSnapshotV01 BuildMainQuestServiceDialogueContext()
            {
                // The province comes from the current location through Require, and its oath list
                // is the pool the oath index selects from.
                var catalog = LoadGeneratedQuestCitizenDialogueCatalog();
                int provinceIndex = travelLocations.Require(
                    game.Universal.WorldMap.CurrentLocationId).ProvinceIndex;
                const int oathChannel = 16;
                // Bits 16 and up of the quest RNG state, modulo the province's oath count, give
                // the oath index. For example, state 0x00050000 with 3 oaths gives 5 % 3 = 2. A
                // province with no oaths makes the modulo throw.
                int oathIndex = checked((int)((game.Universal.Engines.QuestRuntime
                    .QuestRngState >> oathChannel)
                    % (uint)catalog.OathsByProvince[provinceIndex].Count));
                // %pcf is the first space-separated word of the character name. A name that is
                // empty or only spaces leaves no element, and indexing [0] then throws.
                return new ArenaQuestDialogueContextSnapshotV01
                {
                    PlayerFullName = game.CharacterName,
                    PlayerGender = game.SexVariant
                        ? ArenaCitizenDialogueGenderV01.Woman
                        : ArenaCitizenDialogueGenderV01.Man,
                    Values = new Dictionary<string, string>(StringComparer.Ordinal)
                    {
                        ["%pcn"] = game.CharacterName,
                        ["%pcf"] = game.CharacterName.Split(
                            ' ', StringSplitOptions.RemoveEmptyEntries)[0],
                        ["%oth"] = catalog.RequireOath(
                            provinceIndex, oathIndex),
                    },
                };
            }
            private bool HandleArtifactRumorInteraction(
                ArenaQuestRoleProductInteractionV01 interaction)
            {
                // All of these inputs must be present. Any blank field or an unloaded map package
                // declines the interaction without touching the quest runtime.
                if (game == null || interaction == null
                    || string.IsNullOrWhiteSpace(interaction.CityName)
                    || string.IsNullOrWhiteSpace(interaction.StableInstanceId)
                    || string.IsNullOrWhiteSpace(interaction.SpeakerName)
                    || string.IsNullOrWhiteSpace(
                        game.Universal.WorldMap.CurrentLocationId)
                    || MapLoader?.CurrentGenerator?.LoadedPackage == null)
                {
                    return false;
                }
                if (!TryEnsureQuestNarrative())
                    return false;
                var loader = questNarrative;
                var runtime = game.Universal.Engines.QuestRuntime;
                // Only one artifact quest may be open at a time. An active or failed one, or one
                // still preparing its failure effects, blocks a new rumor offer.
                bool alreadyActive = runtime.QuestInstances.Values.Any(value =>
                    value.Family == ArenaQuestFamilyV01.Artifact
                    && value.Lifecycle
                        is ArenaQuestLifecycleV01.Active
                        or ArenaQuestLifecycleV01.Failed
                        or ArenaQuestLifecycleV01.FailedRetryable
                        or ArenaQuestLifecycleV01.FailureEffectsPreparing);
                if (alreadyActive)
                    return false;
                try
                {
                    // The ordinal counts every artifact quest ever admitted, whatever its state.
                    // With two earlier ones, the id becomes "ARENA-GENERATED-ARTIFACT-0003".
                    int ordinal = runtime.QuestInstances.Count(value =>
                        value.Value.Family
                        == ArenaQuestFamilyV01.Artifact) + 1;
                    string instanceId = string.Format(
                        CultureInfo.InvariantCulture,
                        "ARENA-GENERATED-ARTIFACT-{0:0000}",
                        ordinal);
                    // Work-rumor candidates from pool 0 are ordered by target row and then by map
                    // id, compared ordinally. This fixed order is what makes the RNG-based index
                    // below reproducible.
                    var sources = BuildGeneratedQuestCandidates(
                        ArenaQuestFamilyV01.WorkRumor, instanceId)
                        .Where(value => value.SourcePoolIndex == 0)
                        .OrderBy(value => value.SourceTargetRowIndex)
                        .ThenBy(value => value.TargetMapId, StringComparer.Ordinal)
                        .ToArray();
                    if (sources.Length == 0)
                        return false;
                    // The same bits 16 and up of the RNG state pick the source. For example, upper
                    // bits of 7 with 3 sources select index 1.
                    int candidateIndex = checked((int)((runtime.QuestRngState
                        >> 16)
                        % (uint)sources.Length));
                    var selected = sources[candidateIndex];
                    var context = BuildGeneratedQuestDialogueContext(
                        ArenaQuestFamilyV01.Artifact, interaction,
                        selected.TargetSpeakerName);
                    // The selected candidate's dialogue values and genders overwrite any matching
                    // keys already in the base context.
                    foreach (var value in selected.DialogueValues)
                        context.Values[value.Key] = value.Value;
                    foreach (var value in selected.DialogueGenders)
                        context.Genders[value.Key] = value.Value;
                    // %nt takes the candidate's %tl value when present. Otherwise it falls back to
                    // the current interior's display name for the city.
                    context.Values["%nt"] = selected.DialogueValues.TryGetValue(
                        "%tl", out string selectedTownLocation)
                        ? selectedTownLocation
                        : CurrentInteriorDisplayName(interaction.CityName);
                    // The context is validated before generation, so a malformed context throws
                    // into the general handler below instead of reaching the offer generator.
                    context.Validate();
                    // Artifacts already acquired are excluded, as are the reward ids of artifact
                    // quests that are active, retryable, preparing failure or completed. The plain
                    // Failed state is not in this list.
                    var unavailable = new HashSet<string>(
                        runtime.AcquiredUniqueArtifactIds, StringComparer.Ordinal);
                    foreach (var value in runtime.QuestInstances.Values.Where(value =>
                        value.Family == ArenaQuestFamilyV01.Artifact
                        && value.Lifecycle
                            is ArenaQuestLifecycleV01.Active
                            or ArenaQuestLifecycleV01.FailedRetryable
                            or ArenaQuestLifecycleV01.FailureEffectsPreparing
                            or ArenaQuestLifecycleV01.Completed))
                    {
                        if (!string.IsNullOrWhiteSpace(value.UniqueRewardId))
                            unavailable.Add(value.UniqueRewardId);
                    }
                    var offer = ArenaArtifactQuestOfferGeneratorV01.Generate(
                        loader.Registry, travelLocations,
                        new ArenaArtifactQuestGenerationRequestV01
                        {
                            QuestInstanceId = instanceId,
                            WorldMinutes = game.Universal.WorldMap.WorldMinutes,
                            QuestRngState = runtime.QuestRngState,
                            OriginLocationId =
                                game.Universal.WorldMap.CurrentLocationId,
                            OriginMapId = selected.TargetMapId,
                            GiverRoleId = "ARENA-QUEST-ROLE-ARTIFACT-INFORMANT-"
                                + QuestSlug(selected.TargetMapId),
                            SpeakerName = selected.TargetSpeakerName,
                            RumorSpeakerName = interaction.SpeakerName,
                            DialogueContext = context,
                            UnavailableArtifactIds = unavailable,
                        });
                    var accepted = DispatchQuestEvent(
                        ArenaQuestEventKindV01.AcceptArtifactRumorOffer,
                        questEvent => questEvent.GeneratedOffer = offer);
                    // The citizen dialogue is closed only when the accept event commits; a null or
                    // uncommitted result leaves it open.
                    if (accepted?.Committed != true)
                        return false;
                    PlayableController?.CloseCitizenDialogue();
                    return true;
                }
                catch (InvalidDataException exception)
                when (exception.Message.Contains(
                    "ARTIFACT_QUEST_ORIGINAL_FIFTY_TRY_SELECTION_EXHAUSTED",
                    StringComparison.Ordinal))
                {
                    return false;
                }
                catch (Exception exception)
                {
                    // Any other failure is surfaced through Status and the error log, and the
                    // interaction is declined.
                    Status = "ARTIFACT RUMOR CONTEXT FAILED CLOSED — "
                        + exception.Message;
                    Debug.LogError(Status);
                    return false;
                }
            }

            /// <summary>
            /// Handles the inn service only when an artifact quest originated at this exact
            /// location and map and is active or failed. The event then carries that location and
            /// map.
            /// </summary>
            private bool TryHandleArtifactInformantInteraction()
            {
                if (game == null
                    || string.IsNullOrWhiteSpace(
                        game.Universal.WorldMap.CurrentLocationId)
                    || MapLoader?.CurrentGenerator?.LoadedPackage == null)
                {
                    return false;
                }
                if (!TryEnsureQuestNarrative())
                    return false;
                string locationId = game.Universal.WorldMap.CurrentLocationId;
                string mapId = MapLoader.CurrentGenerator.LoadedPackage
                    .Identity.MapId;
                // The lifecycle test is one pattern joined by or, and the whole test is combined
                // with the location and map checks.
                bool hasCorrespondingRumor = game.Universal.Engines.QuestRuntime
                    .QuestInstances.Values.Any(value =>
                        value.Family == ArenaQuestFamilyV01.Artifact
                        && value.OriginLocationId == locationId
                        && value.OriginMapId == mapId
                        && value.Lifecycle is ArenaQuestLifecycleV01.Active
                            or ArenaQuestLifecycleV01.Failed
                            or ArenaQuestLifecycleV01.FailedRetryable);
                if (!hasCorrespondingRumor)
                    return false;
                // A null dispatch result counts as not handled.
                return DispatchQuestEvent(
                        ArenaQuestEventKindV01.ArtifactInformantServiceAction,
                        questEvent =>
                        {
                            questEvent.LocationId = locationId;
                            questEvent.MapId = mapId;
                        })?.Committed == true;
            }

            private bool HandleTavernWorkRumorInteraction(
                ArenaQuestRoleProductInteractionV01 interaction)
            {
                // Only interactions flagged as work-rumor entries are passed on, as
                // WorkRumor-family quests.
                if (interaction == null || !interaction.WorkRumorEntry)
                    return false;
                return HandleGeneratedQuestInteraction(
                    interaction, ArenaQuestFamilyV01.WorkRumor);
            }
            /// <summary>
            /// The interaction must be non-null; the callers shown check this before calling. Any
            /// exception, including a missing origin map, is caught and turned into a status
            /// message and false.
            /// </summary>
            private bool HandleGeneratedQuestInteraction(
                ArenaQuestRoleProductInteractionV01 interaction,
                ArenaQuestFamilyV01 family)
            {
                if (game == null
                    || string.IsNullOrWhiteSpace(interaction.CityName)
                    || string.IsNullOrWhiteSpace(interaction.StableInstanceId)
                    || string.IsNullOrWhiteSpace(
                        game.Universal.WorldMap.CurrentLocationId))
                {
                    return false;
                }
                if (!TryEnsureQuestNarrative())
                    return false;
                try
                {
                    // Court quests use the palace court role key; every other family uses the
                    // tavern work key. The giver id combines the key with the city and instance
                    // slugs.
                    string roleKey = family == ArenaQuestFamilyV01.Court
                        ? "PALACE_COURT"
                        : "TAVERN_WORK";
                    string giverRoleId = "ARENA-QUEST-ROLE-" + roleKey + "-"
                        + QuestSlug(interaction.CityName) + "-"
                        + QuestSlug(interaction.StableInstanceId);
                    // A blank speaker name falls back to "Ruler of <city>" for Court quests or
                    // "Innkeeper of <city>" for other families.
                    string speaker = !string.IsNullOrWhiteSpace(
                        interaction.SpeakerName)
                        ? interaction.SpeakerName
                        : family == ArenaQuestFamilyV01.Court
                        ? "Ruler of " + interaction.CityName
                        : "Innkeeper of " + interaction.CityName;
                    // The ordinal counts all existing instances of this family across every city,
                    // while the id also carries the city slug. For example, with four Court quests
                    // anywhere, a new one in any city gets suffix 0005.
                    int ordinal = game.Universal.Engines.QuestRuntime
                        .QuestInstances.Count(value =>
                            value.Value.Family == family) + 1;
                    string instanceId = string.Format(
                        CultureInfo.InvariantCulture,
                        "ARENA-GENERATED-{0}-{1}-{2:0000}",
                        family,
                        QuestSlug(interaction.CityName),
                        ordinal);
                    var origin = travelLocations.Require(
                        game.Universal.WorldMap.CurrentLocationId);
                    // Generation needs a loaded map id. A blank one throws here, and the catch
                    // block below reports it.
                    string originMap = MapLoader?.CurrentGenerator?.LoadedPackage
                        ?.Identity.MapId ?? string.Empty;
                    if (string.IsNullOrWhiteSpace(originMap))
                    {
                        throw new InvalidOperationException(
                            "GENERATED_QUEST_ORIGIN_MAP_REQUIRED");
                    }
                    // The display level is floored at 1. The reward context index and the
                    // admission rule are both derived from the family and the current location by
                    // the product binding.
                    var request = new ArenaGeneratedQuestGenerationRequestV01
                    {
                        QuestInstanceId = instanceId,
                        Family = family,
                        WorldMinutes = game.Universal.WorldMap.WorldMinutes,
                        DisplayLevel = Math.Max(1, game.Rpg.DisplayLevel),
                        OriginLocationId =
                            game.Universal.WorldMap.CurrentLocationId,
                        OriginMapId = originMap,
                        OriginProvinceIndex = origin.ProvinceIndex,
                        OriginSourceSlot = origin.SourceSlot,
                        GiverRoleId = giverRoleId,
                        SpeakerName = speaker,
                        Admission = ArenaGeneratedQuestProductBindingV01
                            .AdmissionFor(family),
                        PlayerClassCode = (int)registry.Class(
                            game.Rpg.ClassId).FullClassCode,
                        RewardContextIndex = ArenaGeneratedQuestProductBindingV01
                            .ContextIndexFor(game.Universal.WorldMap.CurrentLocationId),
                        DialogueContext = BuildGeneratedQuestDialogueContext(
                            family, interaction, speaker),
                        EligibleCandidates = BuildGeneratedQuestCandidates(
                            family, instanceId),
                    };
                    var accepted = DispatchQuestEvent(
                        ArenaQuestEventKindV01.AdmitGeneratedQuest,
                        questEvent => questEvent.GeneratedQuestRequest = request);
                    // The citizen dialogue is closed only for committed work-rumor entries;
                    // committed Court quests leave the dialogue state alone.
                    if (accepted?.Committed == true
                        && interaction.WorkRumorEntry)
                    {
                        PlayableController?.CloseCitizenDialogue();
                    }
                    return accepted?.Committed == true;
                }
                catch (Exception exception)
                {
                    Status = "GENERATED QUEST CONTEXT FAILED CLOSED — " + exception.Message;
                    Debug.LogError(Status);
                    return false;
                }
            }
    }
}
