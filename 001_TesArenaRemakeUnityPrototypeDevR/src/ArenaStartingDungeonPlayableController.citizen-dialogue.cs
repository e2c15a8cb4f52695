/*
 * Runs the ask-about conversation with a citizen and keeps its stage, text and choice list in
 * step. OpenCitizenDialogue checks the interaction, resolves who the citizen is and stores an
 * active request. SelectCitizenDialogueChoice and BackCitizenDialogue then move between the
 * ask-about, where-is, rumours and response stages, and every stage change sets
 * ActiveCitizenConversationStage, ActiveCitizenDialogue and ActiveCitizenDialogueChoices together.
 * Any text that draws random numbers works on a copy of the controller RNG, and the advanced state
 * is written back to rng, state and the persistent map state only when a reply is produced. Each
 * answered line marks the citizen as interacted, so later requests are flagged as repeats.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TesArenaRemake.Foundation;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.Population;
using TesArenaRemake.Foundation.PlayableRuntime;
using TesArenaRemake.UnityPrototype.DevRoom;
using TesArenaRemake.UnityPrototype.ItemRuntime;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
public sealed partial class ArenaStartingDungeonPlayableController : MonoBehaviour
{
    /// <summary>
    /// Returns false and sets Status unless the interaction is a citizen NPC carrying the exact
    /// runtime action and the bridge and world context both exist. On success it replaces any
    /// earlier active request and opens on the ask-about menu.
    /// </summary>
    public bool OpenCitizenDialogue(ArenaPopulationInteractionRuntime interaction)
    {
        if (interaction == null || interaction.Kind != ArenaPopulationInteractionKind.CitizenNpc ||
            !string.Equals(interaction.RuntimeAction, "CITIZEN_DIALOGUE_PRODUCT_BRIDGE_V01",
                StringComparison.Ordinal) ||
            citizenDialogueBridge == null || citizenDialogueWorldContext == null)
        {
            Status = "CITIZEN DIALOGUE AUTHORITY REQUIRED";
            return false;
        }

        var identity = ResolveCitizenIdentity(interaction);
        var runtime = identity.Runtime;
        var gender = identity.Gender;
        var citizenName = identity.CitizenName;
        var repeatInteraction = identity.RepeatInteraction;
        // The shared world context is copied with this citizen's details. A negative entity index
        // becomes null, and the pool ordinal is set only for transient citizens.
        // SourcePitTickCounter is real time since startup times the constant, floored and cast to
        // ushort; for example, 10 seconds gives floor(182.065...) = 182.
        var worldContext = citizenDialogueWorldContext with
        {
            CitizenName = citizenName,
            CitizenGender = gender,
            SemanticRole = interaction.SemanticRole,
            OriginalEntityIndex = interaction.OriginalEntityIndex < 0 ? null : interaction.OriginalEntityIndex,
            TransientCitizenPoolOrdinal = runtime == null ? null : runtime.State.Identity.PoolOrdinal,
            SourcePitTickCounter = (ushort)Math.Floor(Time.realtimeSinceStartupAsDouble *
                18.206512451171875)
        };
        activeCitizenDialogueRequest = new(interaction.StableInstanceId, repeatInteraction, worldContext);
        activeCitizenDialogueRuntime = runtime;
        activeCitizenDialogueIsOrdinary = true;
        ActiveCitizenDialogueName = citizenName;
        // Clears any open container id and closes the active service before the conversation takes
        // over the dialogue fields.
        ActiveContainerId = "";
        CloseActiveService();
        // Where-is options are built once, when the conversation opens, from the player's position
        // at that moment. All menus in this conversation reuse them, so the distances do not
        // update while talking.
        activeCitizenWhereIsMenuOptions = BuildCitizenWhereIsMenuOptions();
        activeCitizenWhereIsSubmenuTargets = Array.Empty<ArenaCitizenWhereIsTargetV01>();
        ShowCitizenAskAboutMenu();
        Status = $"ASK ABOUT — {citizenName.ToUpperInvariant()}";
        return true;
    }

    /// <summary>
    /// A transient citizen is matched by StableCitizenId and takes its gender, name seed and
    /// interacted flag from runtime state. Otherwise the citizen is treated as a fixed placement:
    /// gender comes from SourceRecordId, the seed from the instance and record ids, and repeat
    /// state from fixedCitizenRepeatInteractions. SingleOrDefault throws if two runtimes share one
    /// id.
    /// </summary>
    private (ArenaCitizenRuntimeV01 Runtime, ArenaCitizenDialogueGenderV01 Gender, string CitizenName,
        bool RepeatInteraction) ResolveCitizenIdentity(ArenaPopulationInteractionRuntime interaction)
    {
        if (citizenDialogueBridge == null) throw new InvalidOperationException("CITIZEN DIALOGUE AUTHORITY REQUIRED");
        var runtime = citizenRuntimes.SingleOrDefault(value => value != null &&
            string.Equals(value.StableCitizenId, interaction.StableInstanceId, StringComparison.Ordinal));
        if (runtime != null)
        {
            // Any gender other than Woman is spoken of as Man.
            var gender = runtime.State.Identity.Gender == ArenaCitizenGenderV01.Woman
                ? ArenaCitizenDialogueGenderV01.Woman
                : ArenaCitizenDialogueGenderV01.Man;
            return (
                runtime,
                gender,
                citizenDialogueBridge.GenerateCitizenName(citizenLocalRaceId, gender,
                    runtime.State.Identity.NameSeed),
                runtime.State.HasInteracted);
        }

        var fixedGender = ArenaCitizenNameRuntimeV01.FixedPresentationGender(interaction.SourceRecordId);
        var fixedSeed = ArenaCitizenNameRuntimeV01.StableFixedPlacementSeed(
            interaction.StableInstanceId, interaction.SourceRecordId);
        return (
            null,
            fixedGender,
            citizenDialogueBridge.GenerateCitizenName(citizenLocalRaceId, fixedGender, fixedSeed),
            fixedCitizenRepeatInteractions.Contains(interaction.StableInstanceId));
    }

    /// <summary>
    /// The uint casts reject negative and too-large indexes in one test; for example, -1 becomes
    /// 4294967295. Returns false when no conversation is active.
    /// </summary>
    public bool SelectCitizenDialogueChoice(int choiceIndex)
    {
        if (activeCitizenDialogueRequest == null ||
            (uint)choiceIndex >= (uint)ActiveCitizenDialogueChoices.Count) return false;
        switch (ActiveCitizenConversationStage)
        {
            case ArenaCitizenConversationStageV01.AskAboutMenu:
                // Index 0 gives the greeting, 1 opens where-is and 2 opens rumours. Any other
                // valid index closes the conversation.
                switch (choiceIndex)
                {
                    case 0:
                        // A null workRumor routes to the bridge's plain Resolve rather than a
                        // rumour. On failure the stage stays unchanged.
                        if (!TryResolveActiveCitizenDialogue(null, out var greeting)) return false;
                        ActiveCitizenDialogue = greeting;
                        MarkActiveCitizenInteracted();
                        ShowCitizenResponse("Back", retainText: false);
                        return true;
                    case 1:
                        ActiveCitizenConversationStage = ArenaCitizenConversationStageV01.WhereIsMenu;
                        ActiveCitizenDialogue = "WHERE IS...";
                        // Quest topics are fetched again on every entry to where-is. A missing
                        // provider or a null result leaves an empty list.
                        activeCitizenQuestTopics = QuestTopicProvider?.Invoke() ??
                            Array.Empty<ArenaQuestCitizenTopicV01>();
                        ShowCitizenWhereIsTopMenu();
                        return true;
                    case 2:
                        ActiveCitizenConversationStage = ArenaCitizenConversationStageV01.RumorsMenu;
                        ActiveCitizenDialogue = "RUMORS...";
                        ActiveCitizenDialogueChoices = ArenaCitizenConversationAuthorityV01.RumorChoices;
                        return true;
                    default:
                        CloseCitizenDialogue();
                        return true;
                }
            case ArenaCitizenConversationStageV01.WhereIsMenu:
                // In a submenu the choices are the targets followed by Back, so an index equal to
                // Count means Back. For example, with 3 inns, 0 to 2 pick an inn and 3 goes back.
                if (activeCitizenWhereIsSubmenuTargets.Count != 0)
                {
                    if (choiceIndex == activeCitizenWhereIsSubmenuTargets.Count)
                    {
                        ShowCitizenWhereIsTopMenu();
                        return true;
                    }
                    if ((uint)choiceIndex >= (uint)activeCitizenWhereIsSubmenuTargets.Count) return false;
                    return ResolveCitizenWhereIsTarget(activeCitizenWhereIsSubmenuTargets[choiceIndex]);
                }
                // The top menu lists the options, then the quest topics, then Back. For example,
                // with 9 options and 2 topics, 0 to 8 are options, 9 and 10 are topics, and 11 is
                // Back.
                if (choiceIndex == activeCitizenWhereIsMenuOptions.Count +
                    activeCitizenQuestTopics.Count)
                {
                    ShowCitizenAskAboutMenu();
                    return true;
                }
                if (choiceIndex >= activeCitizenWhereIsMenuOptions.Count)
                    return TryResolveActiveCitizenQuestTopic(
                        activeCitizenQuestTopics[choiceIndex - activeCitizenWhereIsMenuOptions.Count]);
                var option = activeCitizenWhereIsMenuOptions[choiceIndex];
                // Options with named targets open a submenu whose title adds "S..." to the label,
                // such as "INNS...". An option with neither named nor direct targets returns
                // false, as an Inn option does when no tavern is admitted.
                if (option.NamedTargets.Count != 0)
                {
                    activeCitizenWhereIsSubmenuTargets = option.NamedTargets;
                    ActiveCitizenDialogue = $"{option.Label.ToUpperInvariant()}S...";
                    ActiveCitizenDialogueChoices = option.NamedTargets.Select(value => value.DisplayName)
                        .Concat(new[] { "Back" }).ToArray();
                    return true;
                }
                return option.DirectTarget != null && ResolveCitizenWhereIsTarget(option.DirectTarget);
            case ArenaCitizenConversationStageV01.RumorsMenu:
                // Back returns before any dialogue mutation, RNG draw, or runtime mutation.
                if (choiceIndex == 2)
                {
                    ShowCitizenAskAboutMenu();
                    return true;
                }
                // Rumour choice 1 asks for work, 2 is Back, and any other valid index takes the
                // artifact path first.
                var workRumor = choiceIndex == 1;
                // Artifact rumour path; without a handler, or when it declines, the ordinary
                // citizen dialogue below answers.
                if (!workRumor && QuestRumorInteractionHandler != null &&
                    activeCitizenDialogueRequest != null)
                {
                    var artifactRequest = new ArenaQuestRoleProductInteractionV01
                    {
                        SemanticRole = "ARTIFACT_RUMOR_SOURCE",
                        CityName = activeCitizenDialogueRequest.Context.CityName,
                        StableInstanceId = activeCitizenDialogueRequest.StableCitizenId,
                        SpeakerName = ActiveCitizenDialogueName,
                    };
                    if (QuestRumorInteractionHandler(artifactRequest))
                    {
                        MarkActiveCitizenInteracted();
                        Status = "ARTIFACT_RUMOR_DIALOGUE_READY";
                        return true;
                    }
                }
                // Tavern work-rumour path; when the handler declines, the shared dialogue
                // fallback below answers.
                if (workRumor && QuestWorkRumorInteractionHandler != null &&
                    activeCitizenDialogueRequest != null)
                {
                    var workRumorRequest = new ArenaQuestRoleProductInteractionV01
                    {
                        SemanticRole = "TAVERN_WORK_RUMOR_SOURCE",
                        CityName = activeCitizenDialogueRequest.Context.CityName,
                        StableInstanceId = activeCitizenDialogueRequest.StableCitizenId,
                        SpeakerName = ActiveCitizenDialogueName,
                        WorkRumorEntry = true,
                    };
                    if (QuestWorkRumorInteractionHandler(workRumorRequest))
                    {
                        MarkActiveCitizenInteracted();
                        Status = "TAVERN_WORK_QUEST_DIALOGUE_READY";
                        return true;
                    }
                }
                // Reached when neither quest handler is set or the one tried declines. The bridge
                // then resolves an ordinary rumour of the chosen kind.
                if (!TryResolveActiveCitizenDialogue(workRumor, out var rumorDialogue)) return false;
                ActiveCitizenDialogue = rumorDialogue;
                MarkActiveCitizenInteracted();
                // The status is changed only for work rumours. An ordinary rumour leaves the
                // earlier status in place.
                if (workRumor) Status = "NO_SOURCE_BACKED_WORK_AVAILABLE";
                ShowCitizenResponse("Back", retainText: true);
                return true;
            // An ordinary conversation goes back to ask-about after a response, and any other
            // conversation closes instead.
            case ArenaCitizenConversationStageV01.Response:
                if (!activeCitizenDialogueIsOrdinary)
                {
                    CloseCitizenDialogue();
                    return true;
                }
                ShowCitizenAskAboutMenu();
                return true;
            default: return false;
        }
    }

    /// <summary>
    /// Returns true while the conversation stays open and false once it closes. A submenu steps
    /// back to the where-is top menu, and any stage other than ask-about returns to ask-about.
    /// </summary>
    public bool BackCitizenDialogue()
    {
        if (ActiveCitizenConversationStage == ArenaCitizenConversationStageV01.WhereIsMenu &&
            activeCitizenWhereIsSubmenuTargets.Count != 0)
        {
            ShowCitizenWhereIsTopMenu();
            return true;
        }
        if (ActiveCitizenConversationStage == ArenaCitizenConversationStageV01.AskAboutMenu ||
            !activeCitizenDialogueIsOrdinary)
        {
            CloseCitizenDialogue();
            return false;
        }
        ShowCitizenAskAboutMenu();
        return true;
    }

    /// <summary>
    /// The handler gets a copy of the RNG. A blank reply drops that copy, so the controller RNG is
    /// unchanged, and the menu returns to ask-about. A non-blank reply commits the advanced RNG and
    /// shows the text.
    /// </summary>
    private bool TryResolveActiveCitizenQuestTopic(ArenaQuestCitizenTopicV01 topic)
    {
        if (activeCitizenDialogueRequest == null || QuestTopicResponseHandler == null) return false;
        var rngToConsume = new ArenaCitizenRngV01(rng.State, rng.ConsumptionCount);
        var response = QuestTopicResponseHandler(topic.TopicId, activeCitizenDialogueRequest, rngToConsume);
        if (string.IsNullOrWhiteSpace(response))
        {
            ShowCitizenAskAboutMenu();
            return false;
        }
        // The advanced state and count are written to the live RNG, the saved state and, if
        // present, the persistent map state, so all three stay in step.
        rng = new ArenaRuntimeRng(rngToConsume.State)
            { ConsumptionCount = rngToConsume.ConsumptionCount };
        state.RngState = rngToConsume.State;
        state.RngConsumptionCount = rngToConsume.ConsumptionCount;
        if (activePersistentMapState != null)
        {
            activePersistentMapState.RngState = rngToConsume.State;
            activePersistentMapState.RngConsumptionCount = rngToConsume.ConsumptionCount;
        }
        ActiveCitizenDialogue = response;
        MarkActiveCitizenInteracted();
        ShowCitizenResponse("Back", retainText: true);
        return true;
    }

    /// <summary>
    /// A null workRumor asks for a greeting, and true or false asks for a work or ordinary rumour.
    /// Only the two known context-missing messages are caught and reported in Status; other
    /// exceptions propagate. On any failure the RNG copy is dropped, so nothing has been consumed.
    /// </summary>
    private bool TryResolveActiveCitizenDialogue(bool? workRumor, out string text)
    {
        text = "";
        if (citizenDialogueBridge == null || activeCitizenDialogueRequest == null) return false;
        var rngToConsume = new ArenaCitizenRngV01(rng.State, rng.ConsumptionCount);
        ArenaCitizenDialogueResolutionV01 resolution;
        try
        {
            resolution = workRumor.HasValue
                ? citizenDialogueBridge.ResolveRumor(
                    workRumor.Value, activeCitizenDialogueRequest, rngToConsume)
                : citizenDialogueBridge.Resolve(activeCitizenDialogueRequest, rngToConsume);
        }
        catch (InvalidOperationException ex) when (
            ex.Message.StartsWith("DIALOGUE_HANDLER_VALUE_REQUIRED:", StringComparison.Ordinal) ||
            string.Equals(ex.Message, "DIALOGUE_WEATHER_CONTEXT_REQUIRED", StringComparison.Ordinal))
        {
            Status = "CITIZEN DIALOGUE CONTEXT UNRESOLVED — " + ex.Message;
            return false;
        }
        rng = new ArenaRuntimeRng(rngToConsume.State)
            { ConsumptionCount = rngToConsume.ConsumptionCount };
        state.RngState = rngToConsume.State;
        state.RngConsumptionCount = rngToConsume.ConsumptionCount;
        if (activePersistentMapState != null)
        {
            activePersistentMapState.RngState = rngToConsume.State;
            activePersistentMapState.RngConsumptionCount = rngToConsume.ConsumptionCount;
        }
        text = resolution.Text;
        return true;
    }

    private void ShowCitizenAskAboutMenu()
    {
        ActiveCitizenConversationStage = ArenaCitizenConversationStageV01.AskAboutMenu;
        ActiveCitizenDialogue = "ASK ABOUT ?";
        ActiveCitizenDialogueChoices = ArenaCitizenConversationAuthorityV01.AskAboutChoices;
    }

    /// <summary>
    /// With retainText false, blank dialogue is replaced by "..." so the response never shows
    /// empty. The single choice given becomes the only option.
    /// </summary>
    private void ShowCitizenResponse(string choice, bool retainText = false)
    {
        if (!retainText && string.IsNullOrWhiteSpace(ActiveCitizenDialogue)) ActiveCitizenDialogue = "...";
        ActiveCitizenConversationStage = ArenaCitizenConversationStageV01.Response;
        ActiveCitizenDialogueChoices = new[] { choice };
    }

    /// <summary>
    /// Transient citizens record the interaction in their runtime state, and fixed ones record it
    /// in the repeat set by id. The active request is then copied with RepeatInteraction set, so
    /// later lines in the same conversation resolve as repeats.
    /// </summary>
    private void MarkActiveCitizenInteracted()
    {
        if (activeCitizenDialogueRuntime != null) activeCitizenDialogueRuntime.State.HasInteracted = true;
        else if (activeCitizenDialogueRequest != null)
            fixedCitizenRepeatInteractions.Add(activeCitizenDialogueRequest.StableCitizenId);
        if (activeCitizenDialogueRequest != null)
            activeCitizenDialogueRequest = activeCitizenDialogueRequest with { RepeatInteraction = true };
    }

    private void ShowCitizenWhereIsTopMenu()
    {
        // Clearing the submenu targets is what makes SelectCitizenDialogueChoice read indexes
        // against the top menu again.
        activeCitizenWhereIsSubmenuTargets = Array.Empty<ArenaCitizenWhereIsTargetV01>();
        ActiveCitizenDialogue = "WHERE IS...";
        ActiveCitizenDialogueChoices = activeCitizenWhereIsMenuOptions.Select(value => value.Label)
            .Concat(activeCitizenQuestTopics.Select(value => value.Label)).Concat(new[] { "Back" }).ToArray();
    }

    private bool ResolveCitizenWhereIsTarget(ArenaCitizenWhereIsTargetV01 target)
    {
        // Returns false and keeps the current stage when the target cannot be resolved into text.
        if (!TryResolveActiveCitizenWhereIs(target, out var text)) return false;
        ActiveCitizenDialogue = text;
        MarkActiveCitizenInteracted();
        ShowCitizenResponse("Back", retainText: true);
        return true;
    }

    private IReadOnlyList<CitizenWhereIsMenuOptionV01> BuildCitizenWhereIsMenuOptions()
    {
        // Without a loaded package there are no options, and the where-is menu then holds only
        // quest topics and Back. Map ids that parse as wilderness maps are handled by the
        // wilderness builder.
        var package = MapGenerator?.LoadedPackage;
        if (package == null) return Array.Empty<CitizenWhereIsMenuOptionV01>();
        var player = PlayerPoint();
        if (ArenaWildernessProductRuntimeV01.TryParseMapId(package.Identity.MapId,
            out _, out _, out _)) return BuildWildernessCitizenWhereIsMenuOptions(package, player);
        // Approach identity (not transient prism volume ids) orders duplicate buildings; every
        // admitted building entrance of an available family takes part.
        var approaches = ArenaBuildingEntranceApproachResolverV01.ResolveAll(package);
        // Only entrances with building access, a policy other than SOURCE_NONENTERABLE and an
        // available family are offered.
        var entrances = package.EntrancesAndExits
            .Where(value => value.BuildingAccess != null &&
                value.BuildingAccess.PolicyId != "SOURCE_NONENTERABLE" &&
                CitizenWhereIsFamilyAvailable(value.BuildingAccess.BuildingFamily)).ToArray();
        // Builds a placeholder that carries a fixed reply. Its id is the label upper-cased with
        // spaces turned to underscores; for example, "Nearest Inn" becomes
        // "UNRESOLVED:NEAREST_INN".
        ArenaCitizenWhereIsTargetV01 Unresolved(string label) => new ArenaCitizenWhereIsTargetV01(
            "UNRESOLVED:" + label.ToUpperInvariant().Replace(' ', '_'), "", label, "", 0,
            "I'm not sure. Try asking someone outside.", -1, -1, 0);
        var sourceNames = ResolveCitizenBuildingNames(package.Identity.MapId);
        // Targets are sorted by approach number, then distance, then orientation, then entrance id
        // compared ordinally. The last key breaks exact ties, so the submenu order is repeatable.
        ArenaCitizenWhereIsTargetV01[] FamilyTargets(string family)
        {
            var candidates = entrances.Where(value =>
                value.BuildingAccess.BuildingFamily == family).ToArray();
            // A family with no admitted access yields no targets; nothing is substituted.
            if (candidates.Length == 0) return Array.Empty<ArenaCitizenWhereIsTargetV01>();
            return candidates.Select(value =>
            {
                // An entrance with no resolved approach passes the default value on to the target
                // builder.
                approaches.TryGetValue(value, out var approach);
                return BuildCitizenWhereIsTarget(package, player, value.Anchor,
                    ResolveSourceBuildingName(value, sourceNames, family), approach);
            }).OrderBy(value => value.ApproachNumber)
                .ThenBy(value => value.DistanceFromReferenceUnits)
                .ThenBy(value => (int)value.Orientation)
                .ThenBy(value => value.EntranceId, StringComparer.Ordinal).ToArray();
        }
        // Returns null unless exactly one entrance of the family exists. Zero or several Mages
        // Guild entrances therefore both end up as Unresolved.
        ArenaCitizenWhereIsTargetV01 SingleFamilyTarget(string family, string label)
        {
            var candidates = entrances.Where(value =>
                value.BuildingAccess.BuildingFamily == family).ToArray();
            if (candidates.Length != 1) return null;
            approaches.TryGetValue(candidates[0], out var approach);
            return BuildCitizenWhereIsTarget(package, player, candidates[0].Anchor,
                ResolveSourceBuildingName(candidates[0], sourceNames, label), approach);
        }
        var taverns = FamilyTargets("TAVERN");
        var temples = FamilyTargets("TEMPLE");
        var stores = FamilyTargets("EQUIP");
        var magesGuild = SingleFamilyTarget("MAGE", "Mages Guild");
        var palace = SingleFamilyTarget("PALACE", "Palace");
        // Prefers anchors whose type is SPAWN_CITY_GATES, compared case-insensitively, and within
        // each group takes the lowest AnchorId in ordinal order.
        var gates = package.PlayerStartAnchors
            .OrderBy(value => string.Equals(value.AnchorType, "SPAWN_CITY_GATES",
                StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .ThenBy(value => value.AnchorId, StringComparer.Ordinal).FirstOrDefault();
        // No player start anchor: the gates stay unresolved.
        var gatesTarget = gates == null ? Unresolved("City gates")
            : BuildCitizenWhereIsTarget(package, player, gates, "City gates");
        // Nine options in a fixed order. Inn, Temple and Equipment Store have no direct target and
        // open submenus; the rest answer directly. A null nearest target or single-family target
        // falls back to Unresolved.
        return new[]
        {
            new CitizenWhereIsMenuOptionV01("Inn", null, taverns),
            new CitizenWhereIsMenuOptionV01("Temple", null, temples),
            new CitizenWhereIsMenuOptionV01("Equipment Store", null, stores),
            new CitizenWhereIsMenuOptionV01("Mages Guild", magesGuild ?? Unresolved("Mages Guild"),
                Array.Empty<ArenaCitizenWhereIsTargetV01>()),
            new CitizenWhereIsMenuOptionV01("Palace", palace ?? Unresolved("Palace"),
                Array.Empty<ArenaCitizenWhereIsTargetV01>()),
            new CitizenWhereIsMenuOptionV01("City gates", gatesTarget,
                Array.Empty<ArenaCitizenWhereIsTargetV01>()),
            new CitizenWhereIsMenuOptionV01("Nearest Inn", NearestCitizenWhereIsTarget(taverns) ??
                Unresolved("Nearest Inn"), Array.Empty<ArenaCitizenWhereIsTargetV01>()),
            new CitizenWhereIsMenuOptionV01("Nearest Temple", NearestCitizenWhereIsTarget(temples) ??
                Unresolved("Nearest Temple"), Array.Empty<ArenaCitizenWhereIsTargetV01>()),
            new CitizenWhereIsMenuOptionV01("Nearest Store", NearestCitizenWhereIsTarget(stores) ??
                Unresolved("Nearest Store"), Array.Empty<ArenaCitizenWhereIsTargetV01>()),
        };
    }
}
}
