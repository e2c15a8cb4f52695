/*
 * Lets creature spellcasting reach the player, freezes and unfreezes the population simulation,
 * and dispatches player interactions with population entities: quest NPCs and items, fixed items,
 * containers, service NPCs and citizens. HandleInteraction chooses a path by interaction kind, and
 * HandleStealInteraction sends items and containers back through it while pickpocketing citizens
 * through the theft runtime. OpenCitizenDialogue fills the shared active-dialogue fields, and
 * SelectCitizenDialogueChoice and BackCitizenDialogue then move through the conversation stages
 * using those fields. Random state is copied in and out around each use: between an actor and its
 * magic state for spells, and between the shared rng, state and persistent map state for quest
 * topics.
 */
using System;
using System.Linq;
using TesArenaRemake.Foundation.ItemRuntime;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.PlayableRuntime;
using TesArenaRemake.Foundation.Population;
using TesArenaRemake.Foundation.RpgSystems;
using TesArenaRemake.UnityPrototype.ItemRuntime;
using UnityEngine;
namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport;
public sealed partial class ArenaStartingDungeonPlayableController : MonoBehaviour
{
    /// <summary>
    /// Returns false with no side effects when any precondition fails. Otherwise it either resolves
    /// the spell at once or launches a projectile and resolves it on impact; in the projectile case
    /// the return value is only whether the launch succeeded.
    /// </summary>
    public bool ReceiveEnemySpell(ArenaPopulationActorRuntime actor, int spellId)
    {
        // A rejected input retains no attempt, consumes no seeded RNG, applies no effect and starts no VFX/audio.
        if (actor == null || !actor.FoundationState.Alive || !actor.FoundationState.TargetAcquired || state == null || !state.Player.Alive || productRegistry == null || productRpgState == null || productEngines == null || spellId < 0 || spellId >= 64 || ActorActionsSuppressed(actor) || ActorSpellSuppressed(actor))
            return false;
        var spell = productRegistry.Spell(spellId);
        // A target that casts to 255 is rejected. A single-target spell is also rejected when the
        // approximate distance to the player is over 170.
        if ((byte)spell.Target == byte.MaxValue ||
            (spell.Target == ArenaSpellTargetV01.Single && ArenaOriginalAiMath.ApproximateDistance(actor.FoundationState.Position, state.Player.Position) > 170))
            return false;
        bool projectile = ArenaSpellPresentationAuthorityV01.UsesProjectile(spell.Target);
        // Checked before any random state is touched, so a projectile that cannot launch leaves
        // the actor's stream unchanged.
        if (projectile && (SpellVfx == null || playerCamera == null || !SpellVfx.CanLaunchProjectile))
            return false;
        // The caster's magic state takes the actor's stream so that consumption during the cast
        // continues the actor's sequence.
        var caster = ActorMagicState(actor);
        caster.RngState = actor.FoundationState.RngState;
        caster.RngConsumptionCount = actor.FoundationState.RngConsumptionCount;
        // The cost depends on the stored point cost and the caster's level. It travels on the
        // prepared cast as IncomingSpellPointValue.
        int cost = ArenaGlobalRpgMathV01.CastingCost(spell.StoredPointCost, caster.StoredLevel);
        var prepared = new ArenaPreparedCastV01(
            true, ArenaEffectResolutionV01.CannotCast, 0, spell.OriginalId, spell.Target,
            "SOURCE_1000_1F43_CREATURE_CAST_NO_DEBIT"){ IncomingSpellPointValue=cost};
        int family = ArenaSpellPresentationAuthorityV01.ConsumeFamilyIndex(spell.Element, caster);
        actor.AdoptMagicRng(caster.RngState, caster.RngConsumptionCount);
        if (projectile) {
            // Registry, player state, map generation and map id are captured at launch. The impact
            // callback compares them with current values to detect a context change during flight.
            var flightRegistry = productRegistry;
            var flightPlayer = productRpgState;
            var flightGeneration = state.ItemRuntime.MapGenerationId;
            var flightMapId = activeMapId;
            var actorController = actor.GetComponent<CharacterController>();
            // The projectile starts at the centre of the actor's CharacterController bounds, or at
            // its transform when it has none. It aims at the player's enabled controller centre,
            // or at the camera when that controller is absent or disabled.
            var origin = actorController is null ? actor.transform.position : actorController.bounds.center;
            var playerController = PlayerCollisionRoot().GetComponent<CharacterController>();
            var direction = (playerController != null && playerController.enabled ? playerController.bounds.center : playerCamera.transform.position) - origin;
            bool launched = SpellVfx.LaunchProjectile(
                family, origin, direction, 12f, actor.transform,
                impact => { EmitSpellAudio("SPELL_PROJECTILE_IMPACT");
                // Deterministic short-circuit: an actor or context that dies/changes during transit
                // neither consumes further RNG nor retains caster continuity on its dead object.
                if (actor == null || !actor.FoundationState.Alive || productEngines == null || productRpgState != flightPlayer || state.ItemRuntime.MapGenerationId != flightGeneration || !string.Equals(activeMapId, flightMapId, StringComparison.Ordinal) ||
                    !productEngines.ActorRpgStates.TryGetValue(actor.StableInstanceId, out var currentCaster) || !ReferenceEquals(currentCaster, caster)) return;
                // The stream is copied again at impact because the actor may have consumed random
                // values while the projectile was in flight.
                caster.RngState = actor.FoundationState.RngState;
                caster.RngConsumptionCount = actor.FoundationState.RngConsumptionCount;
                // A TargetArea spell centres on the impact point, converted to Arena units and
                // narrowed to ushort for the area resolver.
                if (spell.Target == ArenaSpellTargetV01.TargetArea) {
                    var castCenter = ArenaUnityCoordinateBridgeV01.UnityWorldToArenaUnits(RequireCoordinateMapRoot(), impact.Position);
                    ArenaMagicRuntimeV01.ResolvePreparedAreaCast(flightRegistry, caster, spell, (ushort)castCenter.X, (ushort)castCenter.Y, MagicAreaCandidates(), prepared);
                } else if (impact.Collider != null && IsPlayerCollider(impact.Collider)) {
                    ArenaMagicRuntimeV01.ResolvePreparedCast(flightRegistry, caster, spell, flightPlayer, prepared);
                }
                SynchronizeMagicRecipients();
                actor.AdoptMagicRng(caster.RngState, caster.RngConsumptionCount); ProjectCanonicalVitalsToPlayable(); });
            // Release audio is emitted only when the launch actually happened.
            if (launched) EmitSpellAudio("SPELL_PROJECTILE_RELEASE");
            return launched;
        }
        // A non-projectile Area spell centres on the caster's own position.
        if (spell.Target == ArenaSpellTargetV01.Area) {
            var castCenter = actor.FoundationState.Position;
            ArenaMagicRuntimeV01.ResolvePreparedAreaCast(productRegistry, caster, spell, (ushort)castCenter.X, (ushort)castCenter.Y, MagicAreaCandidates(), prepared);
        } else {
            // A Self-targeted spell passes a null recipient; every other target resolves against
            // the player's RPG state.
            ArenaMagicRuntimeV01.ResolvePreparedCast(productRegistry, caster, spell, spell.Target == ArenaSpellTargetV01.Self ? null : productRpgState, prepared);
        }
        SynchronizeMagicRecipients();
        // Writing the stream back and projecting vitals keeps the actor and the playable view in
        // step with the resolved effects.
        actor.AdoptMagicRng(caster.RngState, caster.RngConsumptionCount); ProjectCanonicalVitalsToPlayable();
        return true;
    }

    /// <summary>
    /// Applies the flag to every active actor and every non-null citizen.
    /// </summary>
    public void SetSimulationFrozen(bool frozen)
    {
        SimulationFrozen = frozen;
        foreach (var actor in this.ActivePopulationComponents<ArenaPopulationActorRuntime>())
            actor.SetFrozen(frozen);
        foreach (var citizen in citizenRuntimes)
            if (citizen != null)
                citizen.SetFrozen(frozen);
        // On unfreeze with a generated map, any citizen simulation time that had accumulated is
        // dropped.
        if (!frozen && MapGenerator?.GeneratedRoot != null) citizenSimulationAccumulator = 0f;
    }

    public bool HandleInteraction(ArenaPopulationInteractionRuntime interaction)
    {
        // The rescue-NPC runtime action is checked before the kind, so it takes precedence over
        // every kind branch.
        if (interaction.RuntimeAction == "ARENA_QUEST_RESCUE_NPC_INTERACTION_V01") return InteractWithQuestNpc(interaction);
        if (interaction.Kind == ArenaPopulationInteractionKind.QuestItemAnchor)
        {
            // Without a quest item handler the interaction fails and a status is set.
            if (QuestItemInteractionHandler == null) { Status = "QUEST ITEM RUNTIME REQUIRED"; return false; }
            bool consumed = QuestItemInteractionHandler(new ArenaQuestAnchorProductInteractionV01
            {
                MapId=activeMapId, LevelId=activeLevelId, LevelIndex=interaction.SourceLevelIndex, CellX=interaction.SourceCellX, CellY=interaction.SourceCellY,
                SourceItemId=interaction.SourceItemId, SemanticItemId=interaction.ItemId, SourceRecordId=interaction.SourceRecordId, StableInstanceId=interaction.StableInstanceId
            });
            // The anchor is consumed only when the handler accepts it.
            if (consumed) { interaction.ConsumeFromAuthority("QUEST_ITEM_ACQUIRED"); Status = interaction.LastInteraction; }
            return consumed;
        }
        if (interaction.Kind == ArenaPopulationInteractionKind.FixedItem)
        {
            var consumed = state.Pickup(interaction.StableInstanceId);
            // Projection is synchronised before the message. Door keys (DoorKeyId >= 0) report
            // their stable id; other items report their item id.
            if (consumed) { SynchronizeProductProjection(); interaction.ConsumeFromAuthority(interaction.DoorKeyId >= 0 ? "KEY PICKED UP:" + interaction.StableInstanceId : "PICKED_UP:" + interaction.ItemId); Status = interaction.LastInteraction; }
            return consumed;
        }
        if (interaction.Kind == ArenaPopulationInteractionKind.Container)
        {
            // The playable container and the authority container are found by the same stable id.
            // Only the playable one is required.
            var container = state.Containers.FirstOrDefault(value => value.StableInstanceId == interaction.StableInstanceId);
            if (container == null) return false;
            var authorityContainer = state.ItemRuntime.Containers.FirstOrDefault(value => value.StableInstanceId == interaction.StableInstanceId);
            // Loot is generated lazily, once per authority container. The seed is read before
            // generation, so the recorded provenance holds the seed that was actually used.
            if (authorityContainer != null && !authorityContainer.LootGenerated) {
                var seed=authorityContainer.LootSeed;
                var result=itemLootCompiler.GenerateContainer(authorityContainer, 1, 1);
                RecordLootProvenance(authorityContainer, seed, result);
                foreach (var item in result.Generated) container.Contents.Add(new ArenaInventoryStackV01 {ItemId=item.ItemDefinitionId, Quantity=item.Quantity, Condition=item.CurrentCondition});
                // The generation counter is kept on state and mirrored to the controller property.
                state.RandomLootGenerationEvents++; RandomLootGenerationEvents=state.RandomLootGenerationEvents;
            }
            container.Opened = true;
            // Looted is true only when the container is still empty after any generation.
            container.Looted = container.Contents.Count == 0;
            if (authorityContainer != null) authorityContainer.Opened=true;
            ActiveContainerId = interaction.StableInstanceId;
            // IsEmpty is judged from the authority container, and is true when that container is
            // absent. The message below uses the playable container's contents.
            interaction.IsEmpty=authorityContainer==null || authorityContainer.Contents.Count==0;
            interaction.ConsumeFromAuthority(container.Contents.Count==0?"The container is empty.":"You find items within.");
            Status=interaction.LastInteraction;
            if (authorityContainer != null) interaction.ProjectContainer(authorityContainer);
            return true;
        }
        if (interaction.Kind == ArenaPopulationInteractionKind.ServiceNpc || interaction.Kind == ArenaPopulationInteractionKind.CitizenNpc)
        {
            // The quest role handler gets the first chance, and only when a world context exists.
            // Only citizens pass a speaker name.
            if (QuestRoleInteractionHandler != null && citizenDialogueWorldContext != null) {
                var consumed = QuestRoleInteractionHandler(new ArenaQuestRoleProductInteractionV01
                {
                    SemanticRole=interaction.SemanticRole, CityName=citizenDialogueWorldContext.CityName,
                    StableInstanceId=interaction.StableInstanceId, SourceRecordId=interaction.SourceRecordId, ServiceProfileId=interaction.ServiceProfileId,
                    SpeakerName=interaction.Kind==ArenaPopulationInteractionKind.CitizenNpc ? ResolveCitizenIdentity(interaction).Item3 : string.Empty,
                    OriginalEntityIndex=interaction.OriginalEntityIndex
                });
                if (consumed) { interaction.ConsumeFromAuthority("QUEST_DIALOGUE_READY"); Status = interaction.LastInteraction; return true; }
            }
            if (interaction.Kind == ArenaPopulationInteractionKind.ServiceNpc) {
                var opened=OpenService(interaction);
                // On failure the message carries the Status that OpenService left behind.
                interaction.ConsumeFromAuthority(opened?("SERVICE_READY:"+interaction.ServiceProfileId):Status);
                return opened;
            }
            if (interaction.Kind == ArenaPopulationInteractionKind.CitizenNpc) {
                var opened=OpenCitizenDialogue(interaction);
                // On failure the message carries the Status left by OpenCitizenDialogue.
                interaction.ConsumeFromAuthority(opened?"CITIZEN_DIALOGUE_READY":Status);
                return opened;
            }
        }
        return false;
    }

    /// <summary>
    /// Items and containers take the ordinary interaction path. Only citizens are pickpocketed, and
    /// only when a map package is loaded.
    /// </summary>
    public bool HandleStealInteraction(ArenaPopulationInteractionRuntime interaction)
    {
        if (interaction == null || productEngines == null || productRpgState == null)
            { Status = "THEFT AUTHORITY REQUIRED"; return false; }
        if (interaction.Kind is ArenaPopulationInteractionKind.FixedItem or ArenaPopulationInteractionKind.Container)
            return HandleInteraction(interaction);
        if (interaction.Kind != ArenaPopulationInteractionKind.CitizenNpc)
            { Status = "NOT STEALABLE"; return false; }
        if (MapGenerator?.LoadedPackage == null) { Status="PICKPOCKET LOCATION AUTHORITY REQUIRED"; return false; }

        EnsureTheftRuntime();
        // The pre-increment makes ids unique within a session. For example, session 7 on its first
        // attempt gives "PICKPOCKET:7:1:" followed by the stable id.
        string transaction=$"PICKPOCKET:{state.ItemRuntime.GameSessionGenerationId}:{++theftInteractionSequence}:{interaction.StableInstanceId}";
        var result=theftRuntime.AttemptCitizenPickpocket(
            productEngines.Theft, state.ItemRuntime, productRpgState, transaction, interaction.StableInstanceId,
            SourceCityTypeIndex(MapGenerator.LoadedPackage.Identity.MapFamily));
        // Projection is synchronised whatever the outcome. A noticed theft is submitted by
        // transaction id, and the return value is whether the theft committed.
        SynchronizeProductProjection();
        if (result.Noticed)
            SubmitNoticedTheft(result.TransactionId);
        Status=result.ResultCode; return result.Committed;
    }

    /// <summary>
    /// Requires a citizen carrying the bridge runtime action, plus both the bridge and the world
    /// context.
    /// </summary>
    public bool OpenCitizenDialogue(ArenaPopulationInteractionRuntime interaction)
    {
        if (interaction == null || interaction.Kind != ArenaPopulationInteractionKind.CitizenNpc || !string.Equals(interaction.RuntimeAction, "CITIZEN_DIALOGUE_PRODUCT_BRIDGE_V01", StringComparison.Ordinal) || citizenDialogueBridge == null || citizenDialogueWorldContext == null)
            { Status = "CITIZEN DIALOGUE AUTHORITY REQUIRED"; return false; }
        var (citizenRuntime, gender, citizenName, repeatedFixedCitizen) = ResolveCitizenIdentity(interaction);
        // A negative entity index becomes null, and the pool ordinal is null for fixed citizens.
        // The tick counter is seconds times 18.2065…, floored: 10 seconds gives 182.
        var context=citizenDialogueWorldContext with { CitizenName=citizenName, CitizenGender=gender, SemanticRole=interaction.SemanticRole,
            OriginalEntityIndex=interaction.OriginalEntityIndex < 0 ? null : interaction.OriginalEntityIndex, TransientCitizenPoolOrdinal=citizenRuntime?.State.Identity.PoolOrdinal,
            SourcePitTickCounter=(ushort)System.Math.Floor(Time.realtimeSinceStartupAsDouble*18.206512451171875) };
        var active=new ArenaCitizenDialogueRequestV01(interaction.StableInstanceId, repeatedFixedCitizen, context);
        // Opening a dialogue clears the active container and closes any service, so only this
        // panel stays active.
        activeCitizenDialogueRequest=active; activeCitizenDialogueRuntime=citizenRuntime; activeCitizenDialogueIsOrdinary=true; activeCitizenDialogueIsInnRumor=false; ActiveCitizenDialogueName=citizenName; ActiveContainerId=string.Empty; CloseActiveService();
        // The where-is submenu starts empty, so the ask-about stage opens on its top menu.
        activeCitizenWhereIsMenuOptions = BuildCitizenWhereIsMenuOptions(); activeCitizenWhereIsSubmenuTargets = Array.Empty<ArenaCitizenWhereIsTargetV01>(); ShowCitizenAskAboutMenu();
        Status=$"ASK ABOUT — {citizenName.ToUpperInvariant()}"; return true;
    }

    /// <summary>
    /// Throws if the bridge is missing. A transient citizen is matched by ordinal stable id;
    /// SingleOrDefault throws if two match.
    /// </summary>
    private (ArenaCitizenRuntimeV01 RuntimeCitizen, ArenaCitizenDialogueGenderV01 Gender, string Name, bool RepeatedFixedCitizen) ResolveCitizenIdentity(ArenaPopulationInteractionRuntime interaction)
    {
        if (citizenDialogueBridge == null) throw new InvalidOperationException("CITIZEN DIALOGUE AUTHORITY REQUIRED");
        var runtimeCitizen=citizenRuntimes.SingleOrDefault(value => value != null && string.Equals(value.StableCitizenId, interaction.StableInstanceId, StringComparison.Ordinal));
        if (runtimeCitizen != null) {
            // Any gender other than Female maps to Male.
            var gender = runtimeCitizen.State.Identity.Gender == ArenaCitizenGenderV01.Female ? ArenaCitizenDialogueGenderV01.Female : ArenaCitizenDialogueGenderV01.Male;
            return (runtimeCitizen, gender, citizenDialogueBridge.GenerateCitizenName(citizenLocalRaceId, gender, runtimeCitizen.State.Identity.NameSeed), runtimeCitizen.State.HasInteracted);
        }
        // A fixed citizen with no runtime object gets a gender and a name seed derived from its
        // ids, so its name is the same on every visit. Its repeat flag comes from the repeat set.
        var fixedGender=ArenaCitizenNameRuntimeV01.FixedPresentationGender(interaction.SourceRecordId);
        var seed=ArenaCitizenNameRuntimeV01.StableFixedPlacementSeed(interaction.StableInstanceId, interaction.SourceRecordId);
        return (null, fixedGender, citizenDialogueBridge.GenerateCitizenName(citizenLocalRaceId, fixedGender, seed), fixedCitizenRepeatInteractions.Contains(interaction.StableInstanceId));
    }

    public bool SelectCitizenDialogueChoice(int choiceIndex)
    {
        // The unsigned cast rejects negative and too-large indexes in one comparison; for example,
        // -1 becomes 4294967295.
        if (activeCitizenDialogueRequest == null || (uint)choiceIndex >= (uint)ActiveCitizenDialogueChoices.Count) return false;
        switch (ActiveCitizenConversationStage)
        {
            case ArenaCitizenConversationStageV01.Main:
                switch (choiceIndex)
                {
                    // Choice 0 resolves ordinary dialogue with a null topic. When resolution
                    // fails, false is returned and the stage is left as it was.
                    case 0: if (!TryResolveActiveCitizenDialogue(null, out var responseText)) return false; ActiveCitizenDialogue = responseText; MarkActiveCitizenInteracted(); ShowCitizenResponse("Back", keepMainOnBack:false); return true;
                    // Quest topics fall back to an empty list when no provider is set.
                    case 1: ActiveCitizenConversationStage = ArenaCitizenConversationStageV01.AskAbout; ActiveCitizenDialogue = "WHERE IS..."; activeCitizenQuestTopics=QuestTopicProvider?.Invoke() ?? Array.Empty<ArenaQuestCitizenTopicV01>(); ShowCitizenWhereIsTopMenu(); return true;
                    case 2: ShowCitizenRumorsMenu(); return true;
                    default: CloseCitizenDialogue(); return true;
                }
            case ArenaCitizenConversationStageV01.AskAbout:
                // Inside a submenu, the index equal to the target count is the trailing Back
                // entry.
                if (activeCitizenWhereIsSubmenuTargets.Count != 0) {
                    if (choiceIndex == activeCitizenWhereIsSubmenuTargets.Count) { ShowCitizenWhereIsTopMenu(); return true; }
                    if ((uint)choiceIndex >= (uint)activeCitizenWhereIsSubmenuTargets.Count) return false;
                    return ResolveCitizenWhereIsTarget(activeCitizenWhereIsSubmenuTargets[choiceIndex]);
                }
                // The top menu lists where-is options first, then quest topics, then Back. With 3
                // options and 2 topics, indexes 0–2 are options, 3–4 are topics 0–1, and 5 is
                // Back.
                if (choiceIndex == activeCitizenWhereIsMenuOptions.Count + activeCitizenQuestTopics.Count) { ShowCitizenAskAboutMenu(); return true; }
                // An index past the end of the topic list is not checked here; it would throw from
                // the list indexer.
                if (choiceIndex >= activeCitizenWhereIsMenuOptions.Count) return TryResolveActiveCitizenQuestTopic(activeCitizenQuestTopics[choiceIndex-activeCitizenWhereIsMenuOptions.Count]);
                var selected = activeCitizenWhereIsMenuOptions[choiceIndex];
                // An option with named targets opens a submenu of their display names followed by
                // Back.
                if (selected.NamedTargets.Count != 0) {
                    activeCitizenWhereIsSubmenuTargets = selected.NamedTargets;
                    ActiveCitizenDialogue = selected.Label.ToUpperInvariant() + "S...";
                    ActiveCitizenDialogueChoices = selected.NamedTargets.Select(value => value.DisplayName).Concat(new[] { "Back" }).ToArray();
                    return true;
                }
                // An option with neither named targets nor a direct target returns false.
                return selected.DirectTarget != null && ResolveCitizenWhereIsTarget(selected.DirectTarget);
            case ArenaCitizenConversationStageV01.Rumors:
                // In the rumors menu, 2 is Back, 1 is work and 0 is the artifact rumor. Back
                // closes an inn rumor and otherwise returns to ask-about.
                if (choiceIndex == 2) { if (activeCitizenDialogueIsInnRumor) CloseCitizenDialogue(); else ShowCitizenAskAboutMenu(); return true; }
                var isWork = choiceIndex == 1;
                // Quest handlers are tried first. If they are absent or decline, ordinary topic
                // text is used instead.
                if (!isWork && QuestRumorInteractionHandler != null && activeCitizenDialogueRequest != null) {
                    var consumed=QuestRumorInteractionHandler(new ArenaQuestRoleProductInteractionV01{
                        SemanticRole="ARTIFACT_RUMOR_SOURCE", CityName=activeCitizenDialogueRequest.Context.CityName,
                        StableInstanceId=activeCitizenDialogueRequest.StableCitizenId, SpeakerName=ActiveCitizenDialogueName});
                    if (consumed) { MarkActiveCitizenInteracted(); Status="ARTIFACT_RUMOR_DIALOGUE_READY"; return true; }
                }
                if (isWork && QuestWorkRumorInteractionHandler != null && activeCitizenDialogueRequest != null) {
                    var consumed=QuestWorkRumorInteractionHandler(new ArenaQuestRoleProductInteractionV01{
                        SemanticRole="TAVERN_WORK_RUMOR_SOURCE", CityName=activeCitizenDialogueRequest.Context.CityName,
                        StableInstanceId=activeCitizenDialogueRequest.StableCitizenId, SpeakerName=ActiveCitizenDialogueName, WorkRumorEntry=true});
                    if (consumed) { MarkActiveCitizenInteracted(); Status="TAVERN_WORK_QUEST_DIALOGUE_READY"; return true; }
                }
                if (!TryResolveActiveCitizenDialogue(isWork, out var topicText)) return false;
                ActiveCitizenDialogue = topicText; MarkActiveCitizenInteracted();
                // Set after the work fallback resolves, so the status notes that no quest handler
                // supplied work.
                if (isWork) Status="NO_SOURCE_BACKED_WORK_AVAILABLE";
                ShowCitizenResponse("Back", keepMainOnBack:true); return true;
            case ArenaCitizenConversationStageV01.Response:
                // From a response, an inn rumor goes back to the rumors menu. A non-ordinary
                // dialogue closes, and an ordinary one returns to ask-about.
                if (activeCitizenDialogueIsInnRumor) { ShowCitizenRumorsMenu(); return true; }
                if (!activeCitizenDialogueIsOrdinary) CloseCitizenDialogue(); else ShowCitizenAskAboutMenu();
                return true;
            default: return false;
        }
    }

    /// <summary>
    /// Returns true while the dialogue stays open and false once it has been closed.
    /// </summary>
    public bool BackCitizenDialogue()
    {
        // An inn rumor steps back only from a response; from any other stage it closes.
        if (activeCitizenDialogueIsInnRumor) { if (ActiveCitizenConversationStage==ArenaCitizenConversationStageV01.Response) { ShowCitizenRumorsMenu(); return true; } CloseCitizenDialogue(); return false; }
        if (ActiveCitizenConversationStage==ArenaCitizenConversationStageV01.AskAbout && activeCitizenWhereIsSubmenuTargets.Count!=0) { ShowCitizenWhereIsTopMenu(); return true; }
        if (ActiveCitizenConversationStage==ArenaCitizenConversationStageV01.Main || !activeCitizenDialogueIsOrdinary) { CloseCitizenDialogue(); return false; }
        ShowCitizenAskAboutMenu();
        return true;
    }

    private bool TryResolveActiveCitizenQuestTopic(ArenaQuestCitizenTopicV01 topic)
    {
        if (activeCitizenDialogueRequest == null || QuestTopicResponseHandler == null) return false;
        // The handler draws from a copy of the shared stream. Draws made before a blank response
        // are discarded.
        var citizenRng=new ArenaCitizenRngV01(rng.State, rng.ConsumptionCount);
        var text=QuestTopicResponseHandler(topic.TopicId, activeCitizenDialogueRequest, citizenRng);
        if (string.IsNullOrWhiteSpace(text)) { ShowCitizenAskAboutMenu(); return false; }
        // On success the advanced stream is written to rng, to state and, when present, to the
        // persistent map state, so that all three stay in step.
        rng=new ArenaRuntimeRng(citizenRng.State){ ConsumptionCount=citizenRng.ConsumptionCount }; state.RngState=citizenRng.State; state.RngConsumptionCount=citizenRng.ConsumptionCount;
        if (activePersistentMapState != null) { activePersistentMapState.RngState=citizenRng.State; activePersistentMapState.RngConsumptionCount=citizenRng.ConsumptionCount; }
        ActiveCitizenDialogue = text; MarkActiveCitizenInteracted(); ShowCitizenResponse("Back", keepMainOnBack:true); return true;
    }
}
