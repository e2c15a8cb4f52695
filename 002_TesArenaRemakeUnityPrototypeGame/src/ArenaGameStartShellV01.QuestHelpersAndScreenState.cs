/*
 * Derives generated-quest data from map packages and world locations: a 0–16383 source row, a
 * building display name, placeholder substitution tables and a compass direction. Quest anchor and
 * actor interactions become quest events through DispatchQuestEvent, which counts as success only
 * when the event commits. Level-up handling pauses the simulation and opens a notice or an
 * allocation panel. UpdateVanillaSequence advances the timed intro and character-creation screens,
 * measuring time from stateEntered. SetClassicState can defer a screen change until a closing
 * dialog finishes, leaving the target in pendingClassicState for CompleteClassicDialogClose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TesArenaRemake.Foundation;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.Population;
using TesArenaRemake.Foundation.RpgSystems;
using TesArenaRemake.UnityPrototype.DevRoom;
using TesArenaRemake.UnityPrototype.DevRoom.MapImport;
using TesArenaRemake.UnityPrototype.WorldRuntime;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.GameStart
{
    public sealed partial class ArenaGameStartShellV01 : MonoBehaviour, IArenaMapTransitionActivationSinkV01, IArenaWildernessGateActivationSinkV01
    {

        /// <summary>
        /// Returns a row as y * 128 + x on a 128-wide grid. It first tries "-X&lt;n&gt;-Y&lt;m&gt;"
        /// markers in the map id, then falls back to the parent map's interior-entry transitions.
        /// It throws rather than guessing when neither path yields a row.
        /// </summary>
        private int GeneratedQuestSourceRow(ArenaProductionMapPackageCatalogEntryV01 entry)
        {
            string id = entry.MapId;
            // LastIndexOf takes the final markers, so earlier "-X"/"-Y" text in the id is ignored;
            // requiring yMarker > xMarker + 2 guarantees at least one character for the X number.
            int xMarker = id.LastIndexOf("-X", StringComparison.Ordinal), yMarker = id.LastIndexOf("-Y", StringComparison.Ordinal);
            // Example: an id ending "-X12-Y5" gives 5 * 128 + 12 = 652; a negative or out-of-range
            // coordinate such as X128 skips this shortcut and uses the parent-map lookup.
            if (xMarker >= 0 && yMarker > xMarker + 2 && int.TryParse(id.AsSpan(xMarker + 2, yMarker - xMarker - 2), out int sourceX) && int.TryParse(id.AsSpan(yMarker + 2), out int sourceY) && sourceX >= 0 && sourceX <= 127 && sourceY >= 0 && sourceY <= 127) return checked(sourceY * 128 + sourceX);
            ArenaSettlementInteriorPackageMaterializationDescriptorV01? materialization = entry.Materialization?.Descriptor;
            if (materialization == null) throw new InvalidOperationException("GENERATED_QUEST_SOURCE_ROW_DESCRIPTOR_REQUIRED:" + id);
            // Rows are cached per parent map, so the parent package is scanned once and every
            // later interior of that parent reads the same dictionary.
            if (!generatedQuestSourceRowsByParentMap.TryGetValue(materialization.TargetParentMapId, out var rows))
            {
                if (!ArenaDirectSourceRuntimeV01.Active) throw new InvalidOperationException("GENERATED_QUEST_DIRECT_SOURCE_RUNTIME_REQUIRED");
                // Only INTERIOR_ENTER transitions count; other transition kinds on the parent map
                // never supply a row.
                var parentTransitions = ArenaDirectSourceRuntimeV01.RuntimeMapProvider.Require(materialization.TargetParentMapId).Package.LevelTransitions.Where(static value => string.Equals(value.Kind, "INTERIOR_ENTER", StringComparison.Ordinal)).ToArray();
                // One out-of-range transition rejects the whole parent map, so no cache entry is
                // added and the next call throws again.
                if (parentTransitions.Any(static value => value.X < 0 || value.X > 127 || value.Y < 0 || value.Y > 127)) throw new InvalidOperationException("GENERATED_QUEST_PARENT_TRANSITION_COORDINATE_INVALID:" + materialization.TargetParentMapId);
                // Several entrances into the same interior collapse to the smallest row. Example:
                // transitions at (3,2) and (1,4) give rows 259 and 513, so 259 is kept.
                rows = parentTransitions.Select(value => new { MapId = ArenaMapTransitionDestinationRuntimeV01.ParseMapArrival(value.DestinationId).MapId, Row = checked(value.Y * 128 + value.X) }).GroupBy(value => value.MapId, StringComparer.Ordinal).ToDictionary(value => value.Key, value => value.Min(row => row.Row), StringComparer.Ordinal);
                generatedQuestSourceRowsByParentMap.Add(materialization.TargetParentMapId, rows);
            }
            // The interior must be the destination of some parent entrance; otherwise the identity
            // is treated as invalid.
            if (!rows.TryGetValue(id, out int row)) throw new InvalidOperationException("GENERATED_QUEST_SOURCE_ROW_IDENTITY_INVALID:" + id);
            return row;
        }

        /// <summary>
        /// Pools 0, 1 and 3 choose a formatted name template, 2 and 6 return fixed names, and any
        /// other pool throws. The formatter's seed is destination.ProvinceIndex &lt;&lt; 5 |
        /// destination.SourceSlot; shift binds tighter than OR, so province 3 with slot 7 gives 96
        /// | 7 = 103.
        /// </summary>
        private static string GeneratedQuestBuildingName(int pool, int first, int second, ArenaWorldLocationDefinitionV02 destination, string targetSpeaker)
        {
            // Location classes other than City, Town or Village fall back to the word
            // "Settlement".
            string settlement = destination.LocationClass switch { ArenaWorldLocationClassV02.City => "City", ArenaWorldLocationClassV02.Town => "Town", ArenaWorldLocationClassV02.Village => "Village", _ => "Settlement" };
            // The template switch runs before the fixed-name returns, so an unknown pool throws
            // even though pools 2 and 6 never use their empty template.
            string template = pool switch { 0 => "TAVERN", 1 => "EQUIP", 3 => "TEMPLE", 2 => "", 6 => "", _ => throw new InvalidOperationException("GENERATED_QUEST_BUILDING_POOL_INVALID") };
            if (pool == 2) return "The Mages Guild"; if (pool == 6) return "the Palace";
            return ArenaSettlementBuildingNameAuthorityV01.ResolveDisplayName(ArenaSettlementBuildingNameAuthorityV01.FormatTemplate(template, first, second, destination.ProvinceIndex << 5 | destination.SourceSlot, destination.LocationClass.ToString().ToUpperInvariant()), targetSpeaker, settlement);
        }

        /// <summary>
        /// Builds the placeholder-to-text table for candidate quest dialogue with ordinal keys.
        /// Several tokens deliberately share a value: four carry the target speaker, two the actor
        /// name, and two the destination name.
        /// </summary>
        private static Dictionary<string,string> GeneratedQuestCandidateDialogueValues(
            ArenaWorldLocationDefinitionV02 origin,
            ArenaWorldLocationDefinitionV02 destination,
            string targetLocationName,
            string targetSpeaker,
            string actorName) => new(StringComparer.Ordinal)
            {
                ["%tc"] = destination.DisplayName,
                ["%tl"] = targetLocationName,
                ["%tan"] = destination.DisplayName,
                ["%mn"] = actorName,
                ["%nc"] = targetSpeaker,
                ["%ne"] = targetSpeaker,
                ["%nr"] = targetSpeaker,
                ["%qf"] = targetSpeaker,
                ["%mt"] = actorName,
                ["%di"] = GeneratedQuestDirection(origin, destination)
            };

        /// <summary>
        /// Gives grammatical gender for the person tokens only. The actor token is left Unresolved,
        /// and place tokens such as %tl have no entry at all.
        /// </summary>
        private static Dictionary<string,ArenaCitizenDialogueGenderV01> GeneratedQuestCandidateDialogueGenders(
            ArenaCitizenDialogueGenderV01 gender) => new(StringComparer.Ordinal)
            {
                ["%mn"] = ArenaCitizenDialogueGenderV01.Unresolved,
                ["%nc"] = gender,
                ["%ne"] = gender,
                ["%nr"] = gender,
                ["%qf"] = gender
            };

        /// <summary>
        /// Reports the rough compass direction from origin to destination, with smaller WorldY
        /// counted as north. One axis wins only when it is more than twice the other; otherwise
        /// both are joined.
        /// </summary>
        private static string GeneratedQuestDirection(
            ArenaWorldLocationDefinitionV02 origin,
            ArenaWorldLocationDefinitionV02 destination)
        {
            int eastWest = destination.WorldX - origin.WorldX;
            int northSouth = destination.WorldY - origin.WorldY;
            if (eastWest == 0 && northSouth == 0) return "nearby";
            string ns = northSouth < 0 ? "north" : "south";
            string ew = eastWest < 0 ? "west" : "east";
            // Example: dx = 1, dy = -5 gives 2 < 5, so "north"; dx = 4, dy = 3 fails both tests
            // and gives "southeast"; dx = 3, dy = 0 passes the second test and gives "east".
            if (Math.Abs(eastWest) * 2 < Math.Abs(northSouth)) return ns;
            if (Math.Abs(northSouth) * 2 < Math.Abs(eastWest)) return ew;
            return ns + ew;
        }

        /// <summary>
        /// Uses the loaded package's display name when the null-conditional chain reaches a
        /// non-blank value, otherwise the caller's fallback.
        /// </summary>
        private string CurrentInteriorDisplayName(string fallback)
        {
            string mapName = MapLoader?.CurrentGenerator?.LoadedPackage?.Identity.DisplayName ?? "";
            // Keeps only the text before the first em dash, so "Name — Detail" becomes "Name".
            if (!string.IsNullOrWhiteSpace(mapName)) return mapName.Split('—')[0].Trim();
            return fallback;
        }

        /// <summary>
        /// Follows one of three paths: a semantic item id is matched against an active
        /// artifact-fetch quest, a Jewel of Fire palace anchor raises a fixed EnteredLocation
        /// event, and anything else is resolved through the narrative registry's anchor table.
        /// </summary>
        private bool HandleQuestItemAnchorInteraction(ArenaQuestAnchorProductInteractionV01 interaction)
        {
            if (game == null || interaction == null || !TryEnsureQuestNarrative()) return false;
            ArenaQuestNarrativeProductRuntimeV01 runtime = questNarrative!;
            if (!string.IsNullOrWhiteSpace(interaction.SemanticItemId))
            {
                string locationId = game.Universal.WorldMap.CurrentLocationId;
                // The artifact quest's expected item depends on progress. Before its map is
                // acquired, the map item must be picked up at the primary destination; afterwards,
                // the target item must be picked up at the secondary destination. SingleOrDefault
                // throws if two active quests match the same pickup.
                ArenaQuestInstanceRuntimeStateV01? artifact = game.Universal.Engines.QuestRuntime.QuestInstances.Values.SingleOrDefault(value =>
                    value.Family == ArenaQuestFamilyV01.ArtifactFetch && value.Lifecycle == ArenaQuestLifecycleV01.Active &&
                    ((!value.ArtifactMapAcquired && value.ArtifactMapItemId == interaction.SemanticItemId && value.DestinationLocationId == locationId && value.TargetMapId == interaction.MapId) ||
                    (value.ArtifactMapAcquired && value.TargetItemId == interaction.SemanticItemId && value.SecondaryDestinationLocationId == locationId && value.SecondaryTargetMapId == interaction.MapId)));
                // Returning false without dispatching leaves quest state untouched when no quest
                // claims this item at this location and map.
                if (artifact == null) { Status = "ARTIFACT QUEST ITEM STABLE BINDING MISMATCH"; return false; }
                return DispatchQuestEvent(ArenaQuestEventKindV01.FoundQuestItem, questEvent => { questEvent.LocationId = locationId; questEvent.MapId = interaction.MapId; questEvent.LevelId = interaction.LevelId; questEvent.QuestId = artifact.QuestInstanceId; questEvent.ItemId = interaction.SemanticItemId; })?.Committed == true;
            }
            // This anchor dispatches with hard-coded palace location, map, level and item ids
            // rather than the interaction's own values.
            if (ArenaQuestPalaceMapCompilerV01.IsJewelOfFireAnchor(interaction.MapId, interaction.LevelId, interaction.LevelIndex, interaction.CellX, interaction.CellY, interaction.SourceItemId, interaction.SourceRecordId))
                return DispatchQuestEvent(ArenaQuestEventKindV01.EnteredLocation, questEvent => { questEvent.LocationId = "ARENA-LOCATION-IMPERIAL-PALACE"; questEvent.MapId = "ARENA-MAP-QUEST-IMPERIAL-PALACE-V01"; questEvent.LevelId = "ARENA-MAP-QUEST-IMPERIAL-PALACE-V01:L003"; questEvent.ItemId = "FIREGEM.DFA#flat:47"; })?.Committed == true;
            ArenaQuestAnchorDefinitionV01? anchor = runtime.Registry.ResolveQuestAnchor(interaction.MapId, interaction.LevelIndex, interaction.CellX, interaction.CellY, interaction.SourceItemId);
            if (anchor == null) { Status = "QUEST ANCHOR AUTHORITY MISMATCH"; return false; }
            // Single throws unless exactly one main stage lists the anchor as either a support or
            // a main anchor.
            ArenaQuestStageDefinitionV01 stage = runtime.Registry.MainStages.Single(value => value.SupportQuestAnchors.Contains(anchor) || value.MainQuestAnchors.Contains(anchor));
            // An item already held counts as handled, so re-touching the anchor reports success
            // without a duplicate event.
            if (game.Universal.Engines.QuestRuntime.QuestItems.ContainsKey(anchor.SemanticItemId)) return true;
            // The event's location is the stage's support location for support anchors and its
            // main location otherwise.
            bool support = stage.SupportQuestAnchors.Contains(anchor);
            return DispatchQuestEvent(ArenaQuestEventKindV01.FoundQuestItem,
                questEvent => { questEvent.LocationId = support ? stage.SupportLocationId : stage.MainLocationId; questEvent.MapId = anchor.MapId; questEvent.LevelId = interaction.LevelId; questEvent.StageId = stage.StageId; questEvent.ItemId = anchor.SemanticItemId; })?.Committed == true;
        }

        /// <summary>
        /// Turns an interaction with a quest actor into a quest event. All identifiers and a
        /// current world location are required; otherwise it returns false without dispatching.
        /// </summary>
        private bool HandleQuestActorInteraction(ArenaQuestActorProductInteractionV01 interaction)
        {
            if (game == null || interaction == null || string.IsNullOrWhiteSpace(interaction.QuestId) || string.IsNullOrWhiteSpace(interaction.SemanticActorId) || string.IsNullOrWhiteSpace(interaction.MapId) || string.IsNullOrWhiteSpace(game.Universal.WorldMap.CurrentLocationId)) return false;
            if (!TryEnsureQuestNarrative()) return false;
            bool rescue = interaction.ObjectiveKind == ArenaGeneratedQuestObjectiveKindV01.RescueIndividual;
            // A rescue objective only counts once the actor is defeated. Information and track
            // objectives only count while the actor is not defeated; every other objective kind is
            // rejected.
            if (rescue != interaction.Defeated || (!rescue && interaction.ObjectiveKind is not (ArenaGeneratedQuestObjectiveKindV01.InformationIndividual or ArenaGeneratedQuestObjectiveKindV01.TrackIndividual))) return false;
            // Damage is accepted only for information targets, so a damaged rescue or track actor
            // returns false.
            if (interaction.DamageCommitted && interaction.ObjectiveKind != ArenaGeneratedQuestObjectiveKindV01.InformationIndividual) return false;
            bool wound = interaction.DamageCommitted && interaction.ObjectiveKind == ArenaGeneratedQuestObjectiveKindV01.InformationIndividual;
                // A damaged information target raises HarmedActor, a rescue raises RescuedActor,
                // and the remaining undamaged information or track cases raise FoundCitizen.
                return DispatchQuestEvent(wound ? ArenaQuestEventKindV01.HarmedActor : rescue ? ArenaQuestEventKindV01.RescuedActor : ArenaQuestEventKindV01.FoundCitizen,
                    questEvent =>
                    {
                        questEvent.QuestId = interaction.QuestId;
                        questEvent.ActorId = interaction.SemanticActorId;
                        questEvent.ActorOriginalClassId = interaction.OriginalClassId;
                        questEvent.ActorHealth = interaction.Health;
                        questEvent.ActorMaximumHealth = interaction.MaximumHealth;
                        questEvent.LocationId = game.Universal.WorldMap.CurrentLocationId;
                        questEvent.MapId = interaction.MapId;
                    })?.Committed == true;
        }

        /// <summary>
        /// Tints the quest cinematic by the active definition's family text. RIA is checked before
        /// JAGAR, and any other family gets the third colour.
        /// </summary>
        private void DrawQuestCinematic()
        {
            if (questNarrative?.ActiveDefinition == null || vanilla == null) return;
            Color32 faction = questNarrative.ActiveDefinition.Family.Contains("RIA", StringComparison.Ordinal) ? new Color32(105,174,207,255) : questNarrative.ActiveDefinition.Family.Contains("JAGAR", StringComparison.Ordinal) ? new Color32(207,105,105,255) : new Color32(223,176,73,255);
            // Frame and subtitle are both sampled from unscaled real time, so the cinematic keeps
            // advancing while the simulation is paused.
            vanilla.ComposeQuestCinematic(questNarrative.ActiveSourceName, questNarrative.ActiveFrameAt(Time.realtimeSinceStartup), questNarrative.ActiveSubtitleAt(Time.realtimeSinceStartup), faction);
            vanilla.PresentCinematic();
        }

        /// <summary>
        /// Opens level-up UI only when no panel is shown, the player is alive and no hostile is
        /// near. A new level is begun only when allowAdvance is set and nothing is already pending.
        /// </summary>
        private void TryOpenPendingLevelUp(bool allowAdvance)
        {
            if (game == null || PlayableController == null || activePanel.Length != 0 || !game.Dungeon.Player.Alive || PlayableController.HasHostileNearPlayer()) return;
            ArenaLevelUpBeginResultV01? advance = null;
            if (game.Rpg.PendingLevelUp == null)
            {
                if (!allowAdvance) return;
                // TryBeginLevelUp reports whether the class's experience threshold was crossed;
                // when it was not, nothing changes and the method returns.
                advance = ArenaCharacterRuntimeV01.TryBeginLevelUp(game.Rpg, registry.Class(game.Rpg.ClassId));
                if (!advance.Advanced) return;
            }
            if (advance?.Advanced == true)
            {
                // The fallback transaction id is built from the displayed level and experience,
                // for the case where advancing did not leave a pending record.
                string transactionId = game.Rpg.PendingLevelUp?.TransactionId ?? $"LEVELUP:{game.Rpg.DisplayLevel}:{game.Rpg.Experience}";
                EmitAttributeTrace("XP_THRESHOLD_CROSSED","TryOpenPendingLevelUp",transactionId,game.Rpg.PendingLevelUp);
                if (game.Rpg.PendingLevelUp != null) EmitAttributeTrace("LEVEL_UP_PENDING_CREATED","TryOpenPendingLevelUp",transactionId,game.Rpg.PendingLevelUp);
                // The fanfare fields are tied to the current session, and a zero retry time
                // requests an immediate playback attempt.
                pendingLevelUpFanfareTransactionId=transactionId;
                pendingLevelUpFanfareSessionId=activeSessionId;
                pendingLevelUpFanfareRetryAt=0.0;
                TryPlayPendingLevelUpFanfare();
                Status = $"LEVEL ADVANCED — LEVEL {game.Rpg.DisplayLevel}";
            }
            // Vitals are refreshed on both paths, so the controller reflects the RPG state before
            // either panel appears.
            PlayableController.RefreshCanonicalVitalsFromRpg();
            if (advance?.Advanced == true)
            {
                // A freshly advanced level first shows the LEVELUPNOTICE panel with text that
                // never expires. Allocation opens only on a later path where a pending level-up
                // already exists.
                activeDescriptiveText = "You have gained a level of experience!";
                activeDescriptiveTextExpiresAt = float.PositiveInfinity;
                activePanel = "LEVELUPNOTICE";
                // The current mouse and attack-button states are passed in on entry, before the
                // simulation is paused.
                classicInput.EnterState(Input.GetMouseButton(0));
                attackInputEdge.EnterBoundary(AttackInputHeld());
                ApplyProductSimulationPause(true);
                return;
            }
            if (game.Rpg.PendingLevelUp == null) return;
            OpenSourceLevelUpAllocation();
        }

        private void OpenSourceLevelUpAllocation()
        {
            // Without a pending level-up there is nothing to allocate, so the level-up flow is
            // finished instead of showing an empty panel.
            if (game?.Rpg.PendingLevelUp is not { } pending) { FinishSourceLevelUp(); return; }
            // Allocation always starts at the first attribute, and the simulation stays paused
            // while the LEVELUP panel is open.
            activeAttributeIndex=0; activePanel="LEVELUP"; classicInput.EnterState(Input.GetMouseButton(0)); attackInputEdge.EnterBoundary(AttackInputHeld()); ApplyProductSimulationPause(true);
            EmitAttributeTrace("LEVEL_UP_UI_BOUND","OpenSourceLevelUpAllocation",pending.TransactionId,pending,game.Rpg);
            EmitAttributeTrace("LEVEL_UP_RENDER_FIELDS_CAPTURED","OpenSourceLevelUpAllocation",pending.TransactionId,pending,game.Rpg);
        }

        /// <summary>
        /// A running direct cinematic sequence takes priority and suppresses this state machine for
        /// the frame. Otherwise each state waits for its own time since stateEntered and then moves
        /// to its successor.
        /// </summary>
        private void UpdateVanillaSequence()
        {
            if (UpdateDirectCinematicSequenceV07()) return;
            float elapsed = Time.realtimeSinceStartup - stateEntered;
            if (ScreenState is ArenaGameStartScreenV01.OpeningAnimationV07 or ArenaGameStartScreenV01.OpeningAudioV07 or ArenaGameStartScreenV01.OpeningFadeOutV07 or ArenaGameStartScreenV01.TitleFadeInV07 or ArenaGameStartScreenV01.TitleHoldV07 or ArenaGameStartScreenV01.TitleFadeOutV07 or ArenaGameStartScreenV01.QuoteOpeningV07 or ArenaGameStartScreenV01.HistoricalScrollOpenV07 or ArenaGameStartScreenV01.HistoricalPageV07 or ArenaGameStartScreenV01.HistoricalScrollCloseV07)
            {
                // During any intro state the skip setting or a skip press jumps straight to the
                // main menu.
                if (settings.SkipIntro || CinematicSkipPressed()) { OpenMainMenu(); return; }
            }
            switch (ScreenState)
            {
                case ArenaGameStartScreenV01.OpeningAnimationV07:
                    if (elapsed >= 0.1f) SetClassicState(ArenaGameStartScreenV01.OpeningAudioV07, "OPENING ANIMATION");
                    break;
                case ArenaGameStartScreenV01.OpeningAudioV07:
                    // Unskipped, the intro runs roughly 0.1 + 10.792 + 1 + 1 + 4 + 1 + 5 + 2.1 +
                    // 42.3 + 2.1 seconds before reaching the main menu.
                    if (elapsed >= 10.792001f) SetClassicState(ArenaGameStartScreenV01.OpeningFadeOutV07, "OPENING FADE TO BLACK");
                    break;
                case ArenaGameStartScreenV01.OpeningFadeOutV07:
                    if (elapsed >= 1.0f) SetClassicState(ArenaGameStartScreenV01.TitleFadeInV07, "TITLE FADE IN");
                    break;
                case ArenaGameStartScreenV01.TitleFadeInV07:
                    if (elapsed >= 1.0f) SetClassicState(ArenaGameStartScreenV01.TitleHoldV07, "TITLE HOLD");
                    break;
                case ArenaGameStartScreenV01.TitleHoldV07:
                    if (elapsed >= 4.0f) SetClassicState(ArenaGameStartScreenV01.TitleFadeOutV07, "TITLE FADE TO BLACK");
                    break;
                case ArenaGameStartScreenV01.TitleFadeOutV07:
                    if (elapsed >= 1.0f) SetClassicState(ArenaGameStartScreenV01.QuoteOpeningV07, "QUOTE");
                    break;
                case ArenaGameStartScreenV01.QuoteOpeningV07:
                    if (elapsed >= 5.0f) SetClassicState(ArenaGameStartScreenV01.HistoricalScrollOpenV07, "HISTORICAL SCROLL OPEN");
                    break;
                case ArenaGameStartScreenV01.HistoricalScrollOpenV07:
                    // 126 / 60 = 2.1 seconds, used for each scroll opening and closing here.
                    if (elapsed >= 126.0f / 60.0f) SetClassicState(ArenaGameStartScreenV01.HistoricalPageV07, "HISTORICAL PAGE SEQUENCE");
                    break;
                case ArenaGameStartScreenV01.HistoricalPageV07:
                    if (elapsed >= 42.3f) SetClassicState(ArenaGameStartScreenV01.HistoricalScrollCloseV07, "HISTORICAL SCROLL CLOSE");
                    break;
                case ArenaGameStartScreenV01.HistoricalScrollCloseV07:
                    if (elapsed >= 126.0f / 60.0f) OpenMainMenu();
                    break;
                case ArenaGameStartScreenV01.ThanksOpenV07:
                    if (elapsed >= 126.0f / 60.0f) SetClassicState(ArenaGameStartScreenV01.ThanksViewingV07, "JAGAR THARN STORY");
                    break;
                case ArenaGameStartScreenV01.MethodOpenV07:
                    if (elapsed >= 126.0f / 60.0f) SetClassicState(ArenaGameStartScreenV01.MethodSelectionV07, "CLASS METHOD SELECTION");
                    break;
                case ArenaGameStartScreenV01.RaceTransitionV07:
                    // The race and procedural-attribute transition states do their work on the
                    // first update instead of waiting for a timer.
                    CommitPendingRace();
                    break;
                case ArenaGameStartScreenV01.ProceduralAttributeTransitionV07:
                    // Sets the attribute index to 0 and calls classicInput.EnterState with the
                    // current mouse state, after preparing attributes for the procedural
                    // allocation screen.
                    PrepareAttributes(ArenaGameStartScreenV01.ProceduralAttributeAllocationV07); activeAttributeIndex = 0; classicInput.EnterState(Input.GetMouseButton(0));
                    break;
                case ArenaGameStartScreenV01.VictoryOpenV08:
                    if (elapsed < 1.0f) break;
                    // After one second, the Imperial Dungeons entry consumes the cinematic for
                    // this session and character; if it cannot be consumed, gameplay is not
                    // entered and the completion is reported as stale.
                    if (session.TryConsumeCinematic(activeSessionId, activeCharacterId, ArenaGameStartCinematicActionV01.EnterImperialDungeons)) { EmitLifecycleTrace("RIA_CINEMATIC_CONSUMED"); EnterGameplay(); }
                    else Status = "STALE RIA COMPLETION REJECTED";
                    break;
            }
        }

        /// <summary>
        /// When pixelation and the vanilla renderer are active and the current screen is a dialog
        /// state, the change is deferred. The close start time, target and status are recorded, and
        /// CompleteClassicDialogClose applies them later.
        /// </summary>
        private void SetClassicState(ArenaGameStartScreenV01 next, string status)
        {
            // The classicDialogClosing guard stops a second close from overwriting a pending
            // target, and re-entering the same state never starts a close.
            if (settings.PixelationEnabled && vanilla != null && !classicDialogClosing && next != ScreenState && RequiresSourceDialogClose(ScreenState))
            {
                classicDialogClosing = true;
                classicDialogCloseStarted = Time.realtimeSinceStartup;
                pendingClassicState = next;
                pendingClassicStatus = status;
                Status = "CLOSING " + ScreenState;
                classicInput.EnterState(Input.GetMouseButton(0));
                return;
            }
            SetClassicStateImmediate(next, status);
        }

        /// <summary>
        /// Resetting stateEntered restarts every timer in UpdateVanillaSequence. The questionnaire
        /// scroll resets only when the questionnaire is entered from a different screen.
        /// </summary>
        private void SetClassicStateImmediate(ArenaGameStartScreenV01 next, string status)
        {
            if (next == ArenaGameStartScreenV01.ClassificationQuestionnaireV07 && ScreenState != ArenaGameStartScreenV01.ClassificationQuestionnaireV07) questionnaireScrollLine = 0;
            ScreenState = next;
            stateEntered = introStarted = Time.realtimeSinceStartup;
            Status = status;
            classicInput.EnterState(Input.GetMouseButton(0));
        }

        private void CompleteClassicDialogClose()
        {
            // The pending target is copied before the flags are cleared, since
            // SetClassicStateImmediate can then run as a normal state change.
            var next = pendingClassicState;
            string status = pendingClassicStatus;
            classicDialogClosing = false;
            pendingClassicStatus = "";
            SetClassicStateImmediate(next, status);
        }

        /// <summary>
        /// Lists the character-creation screens that close with a dialog animation; SetClassicState
        /// uses it to decide whether a change must be deferred.
        /// </summary>
        public static bool RequiresSourceDialogClose(ArenaGameStartScreenV01 state) =>
            state is ArenaGameStartScreenV01.MethodSelectionV07
                or ArenaGameStartScreenV01.ConfirmClassV07
                or ArenaGameStartScreenV01.ClassificationQuestionnaireV07
                or ArenaGameStartScreenV01.ClassConfirmationV07
                or ArenaGameStartScreenV01.CharacterNameV07
                or ArenaGameStartScreenV01.CharacterResultV07
                or ArenaGameStartScreenV01.RaceSelectionV07
                or ArenaGameStartScreenV01.FinalRaceConfirmationV07
                or ArenaGameStartScreenV01.FinalTransitionV07
                or ArenaGameStartScreenV01.AddictionChoiceV07
                or ArenaGameStartScreenV01.AddictionDiceV07
                or ArenaGameStartScreenV01.AddictionResultV07
                or ArenaGameStartScreenV01.AttributeAllocationV07
                or ArenaGameStartScreenV01.ProceduralAttributeAllocationV07
                or ArenaGameStartScreenV01.GenderSelectionV07
                or ArenaGameStartScreenV01.AppearanceSelectionV07;
    }
}
