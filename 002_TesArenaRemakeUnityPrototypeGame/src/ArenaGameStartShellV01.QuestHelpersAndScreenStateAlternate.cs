/*
 * Supports the game-start shell's quest and screen handling. It derives a numeric source row for
 * generated quest maps, builds building names, dialogue tokens and compass directions for
 * generated quests, and turns quest item and quest actor interactions into dispatched quest
 * events. It also draws the active quest cinematic and opens the level-up notice and allocation
 * panels. On each update it moves the intro and character-creation screens forward by elapsed real
 * time. State changes go through SetClassicState, which can defer a change behind a closing
 * dialog; CompleteClassicDialogClose later applies the deferred state and status through
 * SetClassicStateImmediate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using TesArenaRemake.Foundation;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.Population;
using TesArenaRemake.Foundation.RpgSystems;
using TesArenaRemake.UnityPrototype.DevRoom.MapImport;
using TesArenaRemake.UnityPrototype.ItemRuntime;
using TesArenaRemake.UnityPrototype.WorldRuntime;

namespace TesArenaRemake.UnityPrototype.GameStart
{
    public sealed partial class ArenaGameStartShellV01 : MonoBehaviour, IArenaMapTransitionActivationSinkV01,
        IArenaWildernessGateActivationSinkV01
    {
        /// <summary>
        /// Returns a row index in a 128-wide grid, computed as y * 128 + x. A map id ending in
        /// "-X&lt;n&gt;-Y&lt;m&gt;" is parsed directly, so "…-X5-Y3" gives 3 * 128 + 5 = 389. Any
        /// other id is looked up among the interior-enter transitions of the descriptor's parent
        /// map. Those rows are computed once per parent and cached in
        /// generatedQuestSourceRowsByParentMap.
        /// </summary>
        private int GeneratedQuestSourceRow(ArenaProductionMapPackageCatalogEntryV01 entry)
        {
            string mapId = entry.MapId;
            // The last occurrences are used. Requiring yStart > xStart + 2 leaves at least one
            // character for the X number, and both numbers must fall in 0..127 before the row is
            // formed.
            int xStart = mapId.LastIndexOf("-X", StringComparison.Ordinal);
            int yStart = mapId.LastIndexOf("-Y", StringComparison.Ordinal);
            if (xStart >= 0 && yStart > xStart + 2 &&
                int.TryParse(mapId.AsSpan(xStart + 2, yStart - xStart - 2), out int x) &&
                int.TryParse(mapId.AsSpan(yStart + 2), out int y) &&
                x is >= 0 and <= 127 && y is >= 0 and <= 127)
                return checked(y * 128 + x);
            // A descriptor is needed only when the id carries no coordinates; without one the call
            // throws rather than guessing a row.
            var descriptor = entry.Materialization?.Descriptor ??
                             throw new InvalidOperationException(
                                 "GENERATED_QUEST_SOURCE_ROW_DESCRIPTOR_REQUIRED:" + mapId);
            string parentMapId = descriptor.TargetParentMapId;
            // On a cache miss the parent package is read from the direct source runtime, so that
            // runtime must be active by the first lookup for each parent.
            if (!generatedQuestSourceRowsByParentMap.TryGetValue(parentMapId, out var rows))
            {
                if (!ArenaDirectSourceRuntimeV01.Active)
                    throw new InvalidOperationException("GENERATED_QUEST_DIRECT_SOURCE_RUNTIME_REQUIRED");
                var parentTransitions = ArenaDirectSourceRuntimeV01.RuntimeMapProvider
                    .Require(parentMapId).Package.LevelTransitions
                    .Where(value => string.Equals(value.Kind, "INTERIOR_ENTER", StringComparison.Ordinal))
                    .ToArray();
                // The range check comes before any row is computed, because the encoding only
                // stays unique inside 0..127. For example, x = 128, y = 0 would give 128, the same
                // row as x = 0, y = 1.
                if (parentTransitions.Any(value =>
                    value.X is < 0 or > 127 || value.Y is < 0 or > 127))
                    throw new InvalidOperationException(
                        "GENERATED_QUEST_PARENT_TRANSITION_COORDINATE_INVALID:" + parentMapId);
                // Several transitions can lead to the same destination map; grouping by
                // destination id keeps the smallest row. Rows 300 and 129 for one map leave 129.
                rows = parentTransitions
                    .Select(value => new
                    {
                        MapId = ArenaMapTransitionDestinationRuntimeV01.ParseMapArrival(value.DestinationId).MapId,
                        Row = checked(value.Y * 128 + value.X)
                    })
                    .GroupBy(value => value.MapId, StringComparer.Ordinal)
                    .ToDictionary(value => value.Key, value => value.Min(row => row.Row), StringComparer.Ordinal);
                generatedQuestSourceRowsByParentMap.Add(parentMapId, rows);
            }
            // A map that no interior-enter transition of its parent leads to has no row, and this
            // is treated as an identity error.
            if (!rows.TryGetValue(mapId, out int value))
                throw new InvalidOperationException("GENERATED_QUEST_SOURCE_ROW_IDENTITY_INVALID:" + mapId);
            return value;
        }

        /// <summary>
        /// Pool 2 and pool 6 return fixed names. Pools 0, 1 and 3 select a template that is
        /// formatted with a seed, an instance and a place key, then resolved against the speaker
        /// and the settlement size word. Any other pool throws in the switch before the fixed-name
        /// checks run.
        /// </summary>
        private static string GeneratedQuestBuildingName(int pool, int first, int second,
            ArenaWorldLocationDefinitionV02 destination, string targetSpeaker)
        {
            // Location classes other than City, Town and Village all fall back to the size word
            // "Settlement".
            string sizeName = destination.LocationClass switch
            {
                ArenaWorldLocationClassV02.City => "City",
                ArenaWorldLocationClassV02.Town => "Town",
                ArenaWorldLocationClassV02.Village => "Village",
                _ => "Settlement"
            };
            string kind = pool switch
            {
                0 => "TAVERN",
                1 => "EQUIP",
                3 => "TEMPLE",
                2 => string.Empty,
                6 => string.Empty,
                _ => throw new InvalidOperationException("GENERATED_QUEST_BUILDING_POOL_INVALID")
            };
            if (pool == 2)
                return "The Mages Guild";
            if (pool == 6)
                return "the Palace";
            string template = kind;
            int seed = first;
            int instance = second;
            // Packs the province into the bits above the slot. Province 3 with slot 7 gives 3 << 5
            // | 7 = 103.
            int placeKey = destination.ProvinceIndex << 5 | destination.SourceSlot;
            string placeClassText = destination.LocationClass.ToString().ToUpperInvariant();
            return ArenaSettlementBuildingNameAuthorityV01.ResolveDisplayName(
                ArenaSettlementBuildingNameAuthorityV01.FormatTemplate(template, seed, instance, placeKey,
                    placeClassText),
                targetSpeaker, sizeName);
        }

        /// <summary>
        /// Fills the dialogue tokens for a generated quest candidate. Several tokens share one
        /// value: the destination name fills two, the actor name two, and the target speaker four.
        /// The direction token comes from GeneratedQuestDirection.
        /// </summary>
        private static Dictionary<string, string> GeneratedQuestCandidateDialogueValues(
            ArenaWorldLocationDefinitionV02 origin, ArenaWorldLocationDefinitionV02 destination,
            string targetLocationName, string targetSpeaker, string actorName)
        {
            string direction = GeneratedQuestDirection(origin, destination);
            return new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["%tc"] = destination.SourceName,
                ["%tl"] = targetLocationName,
                ["%tan"] = destination.SourceName,
                ["%mn"] = actorName,
                ["%nc"] = targetSpeaker,
                ["%ne"] = targetSpeaker,
                ["%nr"] = targetSpeaker,
                ["%qf"] = targetSpeaker,
                ["%mt"] = actorName,
                ["%di"] = direction
            };
        }

        /// <summary>
        /// Supplies a gender only for the person tokens. The actor-name token is always neutral,
        /// and the target-speaker tokens take the given gender. Place and direction tokens have no
        /// entry.
        /// </summary>
        private static Dictionary<string, ArenaCitizenDialogueGenderV01>
            GeneratedQuestCandidateDialogueGenders(ArenaCitizenDialogueGenderV01 gender)
        {
            return new Dictionary<string, ArenaCitizenDialogueGenderV01>(StringComparer.Ordinal)
            {
                ["%mn"] = ArenaCitizenDialogueGenderV01.Neutral,
                ["%nc"] = gender,
                ["%ne"] = gender,
                ["%nr"] = gender,
                ["%qf"] = gender
            };
        }

        /// <summary>
        /// Gives a compass word from origin to destination, with a negative dy meaning north and a
        /// negative dx meaning west. One axis wins outright only when it is more than twice the
        /// other. dx = 5, dy = -2 gives 4 &lt; 5, so "east". dx = 3, dy = -2 fails both tests and
        /// gives "northeast". Equal positions give "nearby".
        /// </summary>
        private static string GeneratedQuestDirection(ArenaWorldLocationDefinitionV02 origin,
            ArenaWorldLocationDefinitionV02 destination)
        {
            int dx = destination.WorldX - origin.WorldX;
            int dy = destination.WorldY - origin.WorldY;
            if (dx == 0 && dy == 0)
                return "nearby";
            string vertical = dy < 0 ? "north" : "south";
            string horizontal = dx < 0 ? "west" : "east";
            if (Math.Abs(dx) * 2 < Math.Abs(dy))
                return vertical;
            if (Math.Abs(dy) * 2 < Math.Abs(dx))
                return horizontal;
            return vertical + horizontal;
        }

        /// <summary>
        /// Uses the loaded package's display name up to the first em dash, trimmed, so "Crypt —
        /// Level 2" becomes "Crypt". The null-conditional chain returns the fallback when no
        /// generator or package is loaded or the name is blank.
        /// </summary>
        private string CurrentInteriorDisplayName(string fallback)
        {
            string name = MapLoader?.CurrentGenerator?.LoadedPackage?.Identity.DisplayName ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(name))
                return name.Split('—')[0].Trim();
            return fallback;
        }

        /// <summary>
        /// Resolves a quest item pickup along one of three paths, checked in order. An interaction
        /// carrying a semantic item id is matched to an active artifact-retrieval quest. Otherwise
        /// a Jewel of Fire anchor dispatches a fixed palace event. Anything else goes to the
        /// main-narrative anchor registry. The result is true only when the dispatched event comes
        /// back committed; a null dispatch result counts as false.
        /// </summary>
        bool HandleQuestItemAnchorInteraction(ArenaQuestAnchorProductInteractionV01 interaction)
        {
            // TryEnsureQuestNarrative must succeed before questNarrative is read below.
            if (game == null || interaction == null || !TryEnsureQuestNarrative())
                return false;
            var narrative = questNarrative;
            if (!string.IsNullOrWhiteSpace(interaction.SemanticItemId))
            {
                string locationId = game.Universal.WorldMap.CurrentLocationId;
                // Before the artifact map is acquired, the item must be the map item at the
                // primary destination and target map. Afterwards it must be the target item at the
                // secondary destination. SingleOrDefault throws if two active quests match the
                // same interaction.
                var artifact = game.Universal.Engines.QuestRuntime.QuestInstances.Values.SingleOrDefault(value =>
                    value.Family == ArenaQuestFamilyV01.ArtifactRetrieval &&
                    value.Lifecycle == ArenaQuestLifecycleV01.Active &&
                    ((!value.ArtifactMapAcquired && value.ArtifactMapItemId == interaction.SemanticItemId &&
                      value.DestinationLocationId == locationId && value.TargetMapId == interaction.MapId) ||
                     (value.ArtifactMapAcquired && value.TargetItemId == interaction.SemanticItemId &&
                      value.SecondaryDestinationLocationId == locationId &&
                      value.SecondaryTargetMapId == interaction.MapId)));
                if (artifact == null)
                {
                    Status = "ARTIFACT QUEST ITEM STABLE BINDING MISMATCH";
                    return false;
                }
                return DispatchQuestEvent(ArenaQuestEventKindV01.QuestItemPickedUp, questEvent =>
                {
                    questEvent.LocationId = locationId;
                    questEvent.MapId = interaction.MapId;
                    questEvent.LevelId = interaction.LevelId;
                    questEvent.QuestId = artifact.QuestInstanceId;
                    questEvent.ItemId = interaction.SemanticItemId;
                })?.Committed == true;
            }
            // The jewel event uses fixed location, map, level and item ids instead of the
            // interaction's own values.
            if (ArenaQuestPalaceMapCompilerV01.IsJewelOfFireAnchor(interaction.MapId, interaction.LevelId,
                    interaction.LevelIndex, interaction.CellX, interaction.CellY, interaction.SourceItemId,
                    interaction.SourceRecordId))
            {
                return DispatchQuestEvent(ArenaQuestEventKindV01.QuestJewelPickedUp, questEvent =>
                {
                    questEvent.LocationId = "ARENA-LOCATION-IMPERIAL-PALACE";
                    questEvent.MapId = "ARENA-MAP-QUEST-IMPERIAL-PALACE-V01";
                    questEvent.LevelId = "ARENA-MAP-QUEST-IMPERIAL-PALACE-V01:L003";
                    questEvent.ItemId = "FIREGEM.DFA#flat:47";
                })?.Committed == true;
            }
            var anchor = narrative.Registry.ResolveQuestAnchor(interaction.MapId, interaction.LevelIndex,
                interaction.CellX, interaction.CellY, interaction.SourceItemId);
            if (anchor == null)
            {
                Status = "QUEST ANCHOR AUTHORITY MISMATCH";
                return false;
            }
            // Single requires the anchor to belong to exactly one main stage, as either a support
            // or a main anchor; zero or several matches throw.
            var stage = narrative.Registry.MainStages.Single(value =>
                value.SupportQuestAnchors.Contains(anchor) || value.MainQuestAnchors.Contains(anchor));
            // A semantic item already held by the quest runtime reports success without
            // dispatching again, so repeated pickups do not emit duplicate events.
            if (game.Universal.Engines.QuestRuntime.QuestItems.ContainsKey(anchor.SemanticItemId))
                return true;
            // Support anchors report the stage's support location and main anchors report its main
            // location.
            bool support = stage.SupportQuestAnchors.Contains(anchor);
            return DispatchQuestEvent(ArenaQuestEventKindV01.QuestItemPickedUp, questEvent =>
            {
                questEvent.LocationId = support ? stage.SupportLocationId : stage.MainLocationId;
                questEvent.MapId = anchor.MapId;
                questEvent.LevelId = interaction.LevelId;
                questEvent.StageId = stage.StageId;
                questEvent.ItemId = anchor.SemanticItemId;
            })?.Committed == true;
        }

        /// <summary>
        /// Turns an interaction with a generated-quest actor into a quest event. It needs a quest
        /// id, actor id, map id and current location, plus a ready quest narrative.
        /// </summary>
        bool HandleQuestActorInteraction(ArenaQuestActorProductInteractionV01 interaction)
        {
            if (game == null || interaction == null || string.IsNullOrWhiteSpace(interaction.QuestId) ||
                string.IsNullOrWhiteSpace(interaction.SemanticActorId) ||
                string.IsNullOrWhiteSpace(interaction.MapId) ||
                string.IsNullOrWhiteSpace(game.Universal.WorldMap.CurrentLocationId))
                return false;
            if (!TryEnsureQuestNarrative())
                return false;
            // A kill target is accepted only when defeated. Talk and quest-item actors are
            // accepted only when not defeated. Every other objective kind is rejected.
            bool close = interaction.ObjectiveKind == ArenaGeneratedQuestObjectiveKindV01.KillTarget;
            if (close != interaction.Defeated ||
                (!close && interaction.ObjectiveKind is not ArenaGeneratedQuestObjectiveKindV01.Talk
                    and not ArenaGeneratedQuestObjectiveKindV01.QuestItem))
                return false;
            // Defeating a kill target promotes close presence; the other accepted kinds record
            // that the actor was talked to.
            var kind = close
                ? ArenaQuestEventKindV01.QuestClosePresencePromoted
                : ArenaQuestEventKindV01.QuestActorTalkedTo;
            return DispatchQuestEvent(kind, questEvent =>
            {
                questEvent.QuestId = interaction.QuestId;
                questEvent.ActorId = interaction.SemanticActorId;
                questEvent.LocationId = game.Universal.WorldMap.CurrentLocationId;
                questEvent.MapId = interaction.MapId;
            })?.Committed == true;
        }

        /// <summary>
        /// Draws the active quest cinematic when both a definition and the vanilla renderer exist.
        /// The tint is chosen by substring of the family: "RIA" is tested first, so a family
        /// containing both names takes the RIA tint. The frame and subtitle are both sampled at
        /// Time.realtimeSinceStartup, which Time.timeScale does not affect, so a paused simulation
        /// does not stall them.
        /// </summary>
        private void DrawQuestCinematic()
        {
            if (questNarrative?.ActiveDefinition == null || vanilla == null)
                return;
            Color32 tint = questNarrative.ActiveDefinition.Family.Contains("RIA", StringComparison.Ordinal)
                ? new Color32(0x69, 0xAE, 0xCF, 0xFF)
                : questNarrative.ActiveDefinition.Family.Contains("JAGAR", StringComparison.Ordinal)
                    ? new Color32(0xCF, 0x69, 0x69, 0xFF)
                    : new Color32(0xDF, 0xB0, 0x49, 0xFF);
            vanilla.ComposeQuestCinematic(questNarrative.ActiveSourceName,
                questNarrative.ActiveFrameAt(Time.realtimeSinceStartup),
                questNarrative.ActiveSubtitleAt(Time.realtimeSinceStartup), tint);
            vanilla.PresentCinematic();
        }

        /// <summary>
        /// Opens level-up handling only when no panel is open, the player is alive and no hostile
        /// is near. With no pending level-up it tries to begin one, but only when allowAdvance is
        /// set. A fresh advance shows the notice panel. An existing pending level-up opens the
        /// allocation panel directly. Vitals are refreshed from the RPG state on both paths.
        /// </summary>
        private void TryOpenPendingLevelUp(bool allowAdvance)
        {
            if (game == null || PlayableController == null || activePanel.Length != 0 ||
                !game.Dungeon.Player.Alive || PlayableController.HasHostileNearPlayer())
                return;
            ArenaLevelUpBeginResultV01 advance = null;
            if (game.Rpg.PendingLevelUp == null)
            {
                if (!allowAdvance)
                    return;
                advance = ArenaCharacterRuntimeV01.TryBeginLevelUp(game.Rpg, registry.Class(game.Rpg.ClassId));
                if (!advance.Advanced)
                    return;
            }
            if (advance?.Advanced == true)
            {
                // Falls back to an id built from display level and experience, for example
                // "LEVELUP:5:1200", when no pending transaction id exists.
                string transaction = game.Rpg.PendingLevelUp?.TransactionId ?? "LEVELUP:" +
                    game.Rpg.DisplayLevel + ":" + game.Rpg.Experience;
                EmitAttributeTrace("XP_THRESHOLD_CROSSED", "TryOpenPendingLevelUp", transaction,
                    game.Rpg.PendingLevelUp, null);
                if (game.Rpg.PendingLevelUp != null)
                    EmitAttributeTrace("LEVEL_UP_PENDING_CREATED", "TryOpenPendingLevelUp", transaction,
                        game.Rpg.PendingLevelUp, null);
                // The fanfare is tied to this transaction and session, with the retry time
                // cleared, before the first attempt to play it.
                pendingLevelUpFanfareTransactionId = transaction;
                pendingLevelUpFanfareSessionId = activeSessionId;
                pendingLevelUpFanfareRetryAt = 0;
                TryPlayPendingLevelUpFanfare();
                Status = "LEVEL ADVANCED — LEVEL " + game.Rpg.DisplayLevel;
            }
            PlayableController.RefreshCanonicalVitalsFromRpg();
            if (advance?.Advanced == true)
            {
                activeDescriptiveText = "You have gained a level of experience!";
                // An infinite expiry keeps the notice text on screen until something else replaces
                // it.
                activeDescriptiveTextExpiresAt = float.PositiveInfinity;
                activePanel = "LEVELUPNOTICE";
                // Each panel entry passes the current left-button state to the input helpers and
                // pauses the product simulation while the panel is open.
                classicInput.EnterState(Input.GetMouseButton(0));
                attackInputEdge.EnterBoundary(AttackInputHeld());
                ApplyProductSimulationPause(true);
                return;
            }
            if (game.Rpg.PendingLevelUp == null)
                return;
            OpenSourceLevelUpAllocation();
        }

        /// <summary>
        /// Falls through to FinishSourceLevelUp when no level-up is pending. Otherwise it binds the
        /// LEVELUP panel at the first attribute, pauses the simulation, and emits the UI-bound and
        /// render-fields traces against the pending transaction.
        /// </summary>
        private void OpenSourceLevelUpAllocation()
        {
            if (game?.Rpg.PendingLevelUp == null)
            {
                FinishSourceLevelUp();
                return;
            }
            activeAttributeIndex = 0;
            activePanel = "LEVELUP";
            classicInput.EnterState(Input.GetMouseButton(0));
            attackInputEdge.EnterBoundary(AttackInputHeld());
            ApplyProductSimulationPause(true);
            var pending = game.Rpg.PendingLevelUp;
            EmitAttributeTrace("LEVEL_UP_UI_BOUND", "OpenSourceLevelUpAllocation", pending.TransactionId,
                pending, game.Rpg);
            EmitAttributeTrace("LEVEL_UP_RENDER_FIELDS_CAPTURED", "OpenSourceLevelUpAllocation",
                pending.TransactionId, pending, game.Rpg);
        }

        /// <summary>
        /// Advances the start screens by real time spent in the current state; stateEntered is
        /// reset on every state change, so each threshold is measured from that state's own start.
        /// A direct cinematic sequence, when it handles the frame, takes precedence.
        /// </summary>
        private void UpdateVanillaSequence()
        {
            if (UpdateDirectCinematicSequenceV07())
                return;
            float elapsed = Time.realtimeSinceStartup - stateEntered;
            // Every intro state can be skipped straight to the main menu, either through the
            // SkipIntro setting or a skip press.
            if (ScreenState is ArenaGameStartScreenV01.VanillaOpening or
                ArenaGameStartScreenV01.VanillaOpeningAnimation or ArenaGameStartScreenV01.VanillaOpeningFadeOut or
                ArenaGameStartScreenV01.VanillaTitleFadeIn or ArenaGameStartScreenV01.VanillaTitleHold or
                ArenaGameStartScreenV01.VanillaTitleFadeOut or ArenaGameStartScreenV01.VanillaSaroQuote or
                ArenaGameStartScreenV01.VanillaScrollOpen or ArenaGameStartScreenV01.VanillaIntroPages or
                ArenaGameStartScreenV01.VanillaScrollClose)
            {
                if (settings.SkipIntro || CinematicSkipPressed())
                {
                    OpenMainMenu();
                    return;
                }
            }
            // None of the intro states are in RequiresSourceDialogClose, so each step applies at
            // once. The thresholds from VanillaOpening to the menu add up to about 69.4 seconds,
            // and each step fires on the first update past its threshold.
            switch (ScreenState)
            {
                case ArenaGameStartScreenV01.VanillaOpening when elapsed >= 0.1f:
                    SetClassicState(ArenaGameStartScreenV01.VanillaOpeningAnimation, "OPENING ANIMATION");
                    break;
                case ArenaGameStartScreenV01.VanillaOpeningAnimation when elapsed >= 10.792001f:
                    SetClassicState(ArenaGameStartScreenV01.VanillaOpeningFadeOut, "OPENING FADE TO BLACK");
                    break;
                case ArenaGameStartScreenV01.VanillaOpeningFadeOut when elapsed >= 1f:
                    SetClassicState(ArenaGameStartScreenV01.VanillaTitleFadeIn, "TITLE FADE IN");
                    break;
                case ArenaGameStartScreenV01.VanillaTitleFadeIn when elapsed >= 1f:
                    SetClassicState(ArenaGameStartScreenV01.VanillaTitleHold, "TITLE HOLD");
                    break;
                case ArenaGameStartScreenV01.VanillaTitleHold when elapsed >= 4f:
                    SetClassicState(ArenaGameStartScreenV01.VanillaTitleFadeOut, "TITLE FADE TO BLACK");
                    break;
                case ArenaGameStartScreenV01.VanillaTitleFadeOut when elapsed >= 1f:
                    SetClassicState(ArenaGameStartScreenV01.VanillaSaroQuote, "QUOTE");
                    break;
                case ArenaGameStartScreenV01.VanillaSaroQuote when elapsed >= 5f:
                    SetClassicState(ArenaGameStartScreenV01.VanillaScrollOpen, "HISTORICAL SCROLL OPEN");
                    break;
                case ArenaGameStartScreenV01.VanillaScrollOpen when elapsed >= 2.1f:
                    SetClassicState(ArenaGameStartScreenV01.VanillaIntroPages, "HISTORICAL PAGE SEQUENCE");
                    break;
                case ArenaGameStartScreenV01.VanillaIntroPages when elapsed >= 42.3f:
                    SetClassicState(ArenaGameStartScreenV01.VanillaScrollClose, "HISTORICAL SCROLL CLOSE");
                    break;
                case ArenaGameStartScreenV01.VanillaScrollClose when elapsed >= 2.1f:
                    OpenMainMenu();
                    break;
                case ArenaGameStartScreenV01.NewGameTransition when elapsed >= 2.1f:
                    SetClassicState(ArenaGameStartScreenV01.JaggerStory, "JAGAR THARN STORY");
                    break;
                case ArenaGameStartScreenV01.PickMethod when elapsed >= 2.1f:
                    SetClassicState(ArenaGameStartScreenV01.CharacterCreationMethodSelection, "CLASS METHOD SELECTION");
                    break;
                // This state and the next act on their first update, with no time condition.
                case ArenaGameStartScreenV01.CharacterCreationBackgroundIntro:
                    CommitPendingRace();
                    break;
                case ArenaGameStartScreenV01.BiographyAttributeComputation:
                    PrepareAttributes(ArenaGameStartScreenV01.PrimaryAttributes);
                    activeAttributeIndex = 0;
                    classicInput.EnterState(Input.GetMouseButton(0));
                    break;
                // The cinematic token must match the active session and character. If it does not,
                // the state is left unchanged, so the check runs again on later updates.
                case ArenaGameStartScreenV01.QuestCinematicComplete when elapsed >= 1f:
                    if (session.TryConsumeCinematic(activeSessionId, activeCharacterId,
                            ArenaGameStartCinematicActionV01.EnterImperialDungeons))
                    {
                        EmitLifecycleTrace("RIA_CINEMATIC_CONSUMED", null);
                        EnterGameplay();
                    }
                    else
                    {
                        Status = "STALE RIA COMPLETION REJECTED";
                    }
                    break;
            }
        }

        /// <summary>
        /// When the renderer exists, no close is already running, the state actually changes, and
        /// the current state owns a source dialog, the change is deferred. The target and status
        /// are stored for CompleteClassicDialogClose. In every other case the change applies
        /// immediately, including during a close already in progress.
        /// </summary>
        private void SetClassicState(ArenaGameStartScreenV01 next, string status)
        {
            if (vanilla != null && !classicDialogClosing &&
                (next != ScreenState) && RequiresSourceDialogClose(ScreenState))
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
        /// The questionnaire scroll resets only when entering that screen from a different one, not
        /// when it is re-entered from itself. Both stateEntered and introStarted restart from now,
        /// and this is what zeroes the elapsed time in UpdateVanillaSequence.
        /// </summary>
        private void SetClassicStateImmediate(ArenaGameStartScreenV01 next, string status)
        {
            if (next == ArenaGameStartScreenV01.CharacterCreationQuestionnaire &&
                ScreenState != ArenaGameStartScreenV01.CharacterCreationQuestionnaire)
                questionnaireScrollLine = 0;
            ScreenState = next;
            stateEntered = Time.realtimeSinceStartup;
            introStarted = stateEntered;
            Status = status;
            classicInput.EnterState(Input.GetMouseButton(0));
        }

        /// <summary>
        /// Reads the pending target and status before clearing the closing flag, then applies them
        /// through the immediate path so the change is not deferred a second time.
        /// </summary>
        private void CompleteClassicDialogClose()
        {
            var next = pendingClassicState;
            string status = pendingClassicStatus;
            classicDialogClosing = false;
            pendingClassicStatus = string.Empty;
            SetClassicStateImmediate(next, status);
        }

        /// <summary>
        /// Lists the screens whose dialog must finish closing before SetClassicState leaves them.
        /// </summary>
        public static bool RequiresSourceDialogClose(ArenaGameStartScreenV01 state)
        {
            return state is ArenaGameStartScreenV01.CharacterCreationMethodSelection
                or ArenaGameStartScreenV01.ClassSelection
                or ArenaGameStartScreenV01.CharacterCreationQuestionnaire
                or ArenaGameStartScreenV01.QuestionnaireSalutationSelections
                or ArenaGameStartScreenV01.CharacterGenderConfirmation
                or ArenaGameStartScreenV01.CharacterCreationRaceActivation
                or ArenaGameStartScreenV01.GuildChoiceQuestion
                or ArenaGameStartScreenV01.GuildChoiceOptions
                or ArenaGameStartScreenV01.Spellmaker
                or ArenaGameStartScreenV01.Rest
                or ArenaGameStartScreenV01.RestPresentation
                or ArenaGameStartScreenV01.Training
                or ArenaGameStartScreenV01.LockHealing
                or ArenaGameStartScreenV01.PrimaryAttributes
                or ArenaGameStartScreenV01.TavernSeatRental
                or ArenaGameStartScreenV01.TeleportalDestination;
        }

        /// <summary>
        /// Picks the question to draw. An in-range index is returned as is. During a closing
        /// dialog, an index one past the end shows the last question, so with 10 questions index 10
        /// renders 9. A count of zero or less, or any other index, throws.
        /// </summary>
        public static int QuestionnaireRenderIndex(int questionCount, int currentIndex, bool dialogClosing)
        {
            if (questionCount <= 0)
                throw new InvalidOperationException("QUESTIONNAIRE_RENDER_QUESTION_COUNT_REQUIRED");
            if (currentIndex >= 0 && currentIndex < questionCount)
                return currentIndex;
            if (dialogClosing && currentIndex == questionCount)
                return questionCount - 1;
            throw new InvalidOperationException("QUESTIONNAIRE_RENDER_INDEX_INVALID");
        }
    }
}
