/*
 * Drives several modal panels of the game-start shell: riddle answers that open doors, paged quest
 * dialogue with choices, level-up and Oghma Infinium attribute allocation, and the inventory,
 * use-item, drop and spellbook lists. Each Draw method first composes its frame through vanilla,
 * then reads input in a fixed priority order and returns after the first input it handles. The
 * panels share selectedInventoryRow, activeAttributeIndex, sourceDialoguePage and activePanel. The
 * open paths shown pause the product simulation and re-enter classicInput with the current mouse
 * state, and the level-up finish and Oghma commit paths unpause it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.ItemRuntime;
using TesArenaRemake.Foundation.RpgSystems;
using TesArenaRemake.UnityPrototype.DevRoom.MapImport;

namespace TesArenaRemake.UnityPrototype.GameStart
{
    /// <summary>
    /// The starting dungeon controller remains the gameplay owner and this
    /// component composes presentation, input, and quest adapters around that
    /// same controller.
    /// </summary>
    public sealed partial class ArenaGameStartShellV01 : MonoBehaviour, IArenaMapTransitionActivationSinkV01, IArenaWildernessGateActivationSinkV01
    {
        /// <summary>
        /// Applies the current riddle answer to three door stores: the generated map, the canonical
        /// persistent map and the playable controller's door state. The first loop checks that
        /// every door id in the chosen branch exists in the generator before anything is written,
        /// so a missing binding throws with no door changed.
        /// </summary>
        private void CommitSourceRiddleAnswer()
        {
            // With no riddle, no game or no generated map, the answer is dropped without any state
            // change.
            if (activeDescriptiveRiddle == null || game == null ||
                MapLoader?.CurrentGenerator == null)
            {
                return;
            }
            // AnswerIsCorrect picks which list is checked: CorrectDoorIds for a right answer,
            // WrongDoorIds otherwise.
            foreach (string doorId in
                 ArenaDescriptiveTextRuntimeV01.AnswerIsCorrect(
                     activeDescriptiveRiddle,
                     descriptiveRiddleAnswer)
                     ? activeDescriptiveRiddle.CorrectDoorIds
                     : activeDescriptiveRiddle.WrongDoorIds)
            {
                // Array.IndexOf returns -1 for an id that is not present, which counts here as a
                // missing binding.
                if (Array.IndexOf(MapLoader.CurrentGenerator.DoorIds, doorId) < 0)
                    throw new InvalidOperationException(
                        "DESCRIPTIVE_RIDDLE_DOOR_BINDING_MISSING:" + doorId);
            }
            ArenaPersistentMapStateV01 canonicalMap =
                game.Universal.WorldRuntime.RequireCurrent();
            ArenaDescriptiveRiddleResultV02 result =
                ArenaDescriptiveTextRuntimeV01.CommitRiddleAnswer(
                    activeDescriptiveRiddle,
                    canonicalMap,
                    descriptiveRiddleAnswer);
            // Set only when at least one door actually goes from closed to open in the generator.
            // It decides below whether the canonical map counts as mutated.
            bool liveStateChanged = false;
            foreach (string doorId in result.DoorIds)
            {
                int index = Array.IndexOf(
                    MapLoader.CurrentGenerator.DoorIds, doorId);
                if (index < 0)
                    throw new InvalidOperationException(
                        "DESCRIPTIVE_RIDDLE_DOOR_BINDING_MISSING:" + doorId);
                // Read before SetDoorOpen so it reflects the door's state before this commit.
                if (!MapLoader.CurrentGenerator.IsDoorOpen(index))
                    liveStateChanged = true;
                MapLoader.CurrentGenerator.SetDoorOpen(index, true);
                canonicalMap.DoorOpenById[doorId] = true;
                // The controller's copy is matched by StableDoorId. A door absent there is
                // skipped, and SingleOrDefault throws if two doors share the id.
                var door = PlayableController?.State.Doors.SingleOrDefault(
                    value => value.StableDoorId == doorId);
                if (door != null)
                {
                    door.Open = true;
                    door.Locked = false;
                }
            }
            // The sequence rises by at most one per commit. If the result reports no first correct
            // commit and every listed door was already open, the sequence stays the same.
            if (result.FirstCorrectCommit || liveStateChanged)
                canonicalMap.MutationSequence++;
            descriptiveRiddleCorrect = result.Correct;
            descriptiveRiddleResponse = result.Response;
            // The response is shown from its first page with a fresh text reveal.
            sourceDialoguePage = 0;
            RestartSourceDialogueReveal();
        }

        /// <summary>
        /// Clears riddle state to empty strings rather than null, so the answer and response can be
        /// concatenated or displayed without null checks.
        /// </summary>
        private void ResetDescriptiveRiddle()
        {
            activeDescriptiveRiddle = null;
            descriptiveRiddleAnswer = "";
            descriptiveRiddleResponse = "";
            descriptiveRiddleCorrect = false;
        }

        /// <summary>
        /// Renders the active quest dialogue and handles its input. Before the choices are shown,
        /// input pages through the text. Afterwards, keys and clicks select or commit a choice.
        /// </summary>
        private void DrawSourceQuestDialogue()
        {
            if (activeQuestDialogue == null || vanilla == null)
            {
                CloseSourcePanel();
                return;
            }
            IReadOnlyList<string> choices = activeQuestDialogue.Choices;
            // selectedInventoryRow doubles as the highlighted choice. With no choices it is
            // clamped to 0.
            selectedInventoryRow = Math.Clamp(selectedInventoryRow, 0, Math.Max(0, choices.Count - 1));
            string questText = ArenaQuestNarrativeProductRuntimeV01.ResolvePlayerTokens(
                activeQuestDialogue.Text,
                game?.CharacterName ?? "");
            IReadOnlyList<string> pages = vanilla.SourceDialoguePages(questText);
            // Math.Clamp requires pages.Count of at least one, so SourceDialoguePages must return
            // at least one page here.
            sourceDialoguePage = Math.Clamp(sourceDialoguePage, 0, pages.Count - 1);
            string page = pages[sourceDialoguePage];
            // The seed joins the event id, page index, choices-visible flag and page text. Each
            // distinct page or choice-list state therefore yields a distinct key for
            // SourceDialogueOpenProgress.
            string revealSeed =
                "QUEST|" + activeQuestDialogue.EventId + "|" + sourceDialoguePage + "|" +
                sourceQuestDialogueChoicesVisible + "|" + page;
            float textProgress = SourceDialogueOpenProgress(revealSeed);
            vanilla.ComposeQuestDialogue(
                activeQuestDialogue.SpeakerName,
                page,
                choices,
                selectedInventoryRow,
                sourceQuestDialogueChoicesVisible,
                textProgress);

            // Back comes from the menu-back input or a right click (pointer button 1). If the
            // binding defines no back choice, the panel closes without dispatching any quest
            // event.
            if (ConsumeSourceMenuBack() ||
                TryConsumeSourcePointer(1, out Vector2Int _))
            {
                ArenaQuestDialogueChoiceV01 backChoice =
                    ArenaGeneratedQuestProductBindingV01.BackChoice(activeQuestDialogue);
                if (backChoice == ArenaQuestDialogueChoiceV01.None)
                {
                    CloseSourcePanel();
                    return;
                }
                CommitQuestDialogueChoice(backChoice);
                return;
            }
            // While the text is still paging, only Interact or a left click does anything. Any
            // other input leaves the page unchanged.
            if (!sourceQuestDialogueChoicesVisible)
            {
                if (!(IntentDown(ArenaInputIntentV01.Interact) ||
                      TryConsumeSourcePointer(
                          0,
                          out Vector2Int _)))
                    return;
                // Example: with 3 pages, a press on page 1 moves to page 2. On page 2 the test 3 <
                // 3 fails, so the choices are handled instead.
                if (sourceDialoguePage + 1 < pages.Count)
                {
                    sourceDialoguePage++;
                    RestartSourceDialogueReveal();
                    return;
                }
                /* A single answer is committed directly after the full dialogue
                 * text; otherwise the choice list is shown. */
                if (choices.Count == 1)
                    CommitQuestDialogueChoice(
                        ArenaGeneratedQuestProductBindingV01.ChoiceAt(
                            activeQuestDialogue,
                            0));
                else
                {
                    sourceQuestDialogueChoicesVisible = true;
                    selectedInventoryRow = 0;
                    RestartSourceDialogueReveal();
                }
                return;
            }

            // Vertical navigation moves the highlight and clamps it to the choice range. Example:
            // with 3 choices, the last row is 2.
            int delta = ConsumeSourceMenuNavigation(horizontal: false);
            if (delta != 0)
                selectedInventoryRow = Math.Clamp(
                    selectedInventoryRow + delta,
                    0,
                    Math.Max(0, choices.Count - 1));
            // Interact commits the highlighted choice. With an empty choice list nothing is
            // committed.
            if (IntentDown(ArenaInputIntentV01.Interact) && choices.Count != 0)
            {
                CommitQuestDialogueChoice(
                    ArenaGeneratedQuestProductBindingV01.ChoiceAt(
                        activeQuestDialogue,
                        selectedInventoryRow));
                return;
            }
            // A left click commits the first choice whose rectangle contains the pointer. A click
            // outside every choice is consumed and ignored.
            if (TryConsumeSourcePointer(
                    0,
                    out Vector2Int pointer))
            {
                for (int index = 0; index < choices.Count; index++)
                {
                    if (vanilla.QuestDialogueChoiceRectangle(
                            choices,
                            index).Contains(pointer))
                    {
                        CommitQuestDialogueChoice(
                            ArenaGeneratedQuestProductBindingV01.ChoiceAt(
                                activeQuestDialogue,
                                index));
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Makes the request the active dialogue, starts on the first row, and resets the dialogue
        /// reveal. Input state is re-entered with whether the left mouse button is held, and the
        /// simulation is paused while the dialogue is up.
        /// </summary>
        private void OpenQuestDialogue(ArenaQuestDialogueRequestV01 request)
        {
            activeQuestDialogue = request;
            activePanel = "QUESTDIALOGUE";
            selectedInventoryRow = 0;
            ResetSourceDialoguePresentation();
            classicInput.EnterState(
                Input.GetMouseButton(0));
            ApplyProductSimulationPause(true);
        }
        /// <summary>
        /// Clears and closes the dialogue before dispatching the choice. A second call with no
        /// active request returns at the null check and dispatches nothing.
        /// </summary>
        private void CommitQuestDialogueChoice(
            ArenaQuestDialogueChoiceV01 choice)
        {
            // Kept in a local because activeQuestDialogue is nulled next, and the dispatch lambda
            // still needs the quest and stage ids.
            ArenaQuestDialogueRequestV01 request = activeQuestDialogue;
            if (request == null)
                return;
            activeQuestDialogue = null;
            ResetSourceDialoguePresentation();
            CloseSourcePanel();
            ArenaQuestTransactionResultV01 result =
                DispatchQuestEvent(
                    ArenaQuestEventKindV01.DialogueChoice,
                    questEvent =>
                    {
                        questEvent.QuestId = request.QuestId;
                        questEvent.StageId = request.StageId;
                        questEvent.DialogueChoice = choice;
                    });
            // A null result leaves Status unchanged.
            if (result != null)
                Status = "QUEST DIALOGUE — " + result.Code;
        }

        /* The native attribute panel owns the transient level allocation until
         * "Done" commits it; the shared level-up computation remains in
         * Foundation. */
        private void DrawSourceLevelUp()
        {
            // With no pending allocation the panel finishes at once, which also unpauses the
            // simulation.
            ArenaLevelUpAllocationStateV01 allocation = game?.Rpg.PendingLevelUp;
            if (allocation == null)
            {
                FinishSourceLevelUp();
                return;
            }
            // The sheet is composed from the live game.Rpg with the remaining points as the pool.
            // Points applied by ApplySourceLevelUpPoint show up on the next frame.
            var preview = new ArenaCharacterCreationDraftV01
            {
                Choice = new ArenaCharacterCreationChoiceV01
                {
                    Name = game.CharacterName,
                    RaceId = game.Rpg.RaceId,
                    ClassId = game.Rpg.ClassId,
                    SexVariant = game.SexVariant,
                    PortraitId = game.PortraitId
                },
                CandidateRpgState = game.Rpg,
                AttributePool = allocation.RemainingPoints
            };
            vanilla.ComposeCharacterSheet(
                preview,
                registry,
                pickingStarting: true,
                activeAttributeIndex,
                activeAttributeOverride: null,
                activeDerivedStatRow: null,
                CurrentPaperDoll());

            // Event.current is Unity's IMGUI event, so this method runs inside the GUI pass.
            // Handled keys call Use() so later GUI code does not see them again.
            Event current = Event.current;
            int navigation = ConsumeSourceMenuNavigation(horizontal: false);
            if (navigation != 0)
            {
                // Keeps the active row within the native attribute rows. Example: with 8 rows the
                // index stays in 0..7.
                activeAttributeIndex = Math.Clamp(
                    activeAttributeIndex + navigation,
                    0,
                    ArenaAttributeNativeRowRegistryV03.Rows.Count - 1);
                return;
            }
            if (current.type == EventType.KeyDown &&
                (current.keyCode == KeyCode.RightArrow ||
                 current.keyCode == KeyCode.KeypadPlus))
            {
                current.Use();
                ApplySourceLevelUpPoint(1);
                return;
            }
            if (current.type == EventType.KeyDown &&
                (current.keyCode == KeyCode.LeftArrow ||
                 current.keyCode == KeyCode.KeypadMinus))
            {
                current.Use();
                ApplySourceLevelUpPoint(-1);
                return;
            }
            // Escape is consumed but does not close the panel. A pending level-up can only be left
            // through a successful commit.
            if (current.type == EventType.KeyDown &&
                current.keyCode == KeyCode.Escape)
            {
                current.Use();
                Status = "Distribute every bonus point, then select Done to commit.";
                return;
            }
            if (!TryConsumeSourcePointer(
                    0,
                    out Vector2Int pointer))
                return;
            // RectInt.Contains covers x 15..35 and y 179..191. This Done area is checked before
            // the adjustment arrows and row selection.
            if (new RectInt(15, 179, 21, 13).Contains(pointer))
            {
                CommitSourceLevelUp();
                return;
            }
            // A nonzero delta means the click hit a plus or minus control of the active row, which
            // takes priority over selecting another row.
            int adjustment = ArenaAttributeNativeRowRegistryV03
                .AdjustmentDeltaAt(activeAttributeIndex, pointer.x, pointer.y);
            if (adjustment != 0)
            {
                ApplySourceLevelUpPoint(adjustment);
                return;
            }
            // A negative row means the click hit no selectable row, so the selection stays.
            int row = ArenaAttributeNativeRowRegistryV03.SelectableRowAt(
                pointer.x, pointer.y);
            if (row >= 0)
                activeAttributeIndex = row;
        }

        /// <summary>
        /// Adds or removes one point on the active row's attribute through the shared Foundation
        /// computation, passing the class definition. Vitals are refreshed only when the change was
        /// applied, so shown vitals follow the adjusted attributes.
        /// </summary>
        private void ApplySourceLevelUpPoint(int delta)
        {
            if (game == null)
                return;
            ArenaAttributeNativeRowV03 row =
                ArenaAttributeNativeRowRegistryV03.ByRow(activeAttributeIndex);
            ArenaLevelUpAdjustmentResultV01 result =
                ArenaCharacterRuntimeV01.AdjustPendingLevelUp(
                    game.Rpg,
                    registry.Class(game.Rpg.ClassId),
                    row.AttributeId,
                    delta);
            if (!result.Applied)
                return;
            PlayableController?.RefreshCanonicalVitalsFromRpg();
            if (result.Completed)
                Status = "All bonus points distributed. Select Done to commit.";
        }

        private void CommitSourceLevelUp()
        {
            if (game == null)
                return;
            // Read before the commit call so the trace can still report the allocation that was
            // committed.
            ArenaLevelUpAllocationStateV01 allocation = game.Rpg.PendingLevelUp;
            ArenaLevelUpCommitResultV01 result =
                ArenaCharacterRuntimeV01.CommitPendingLevelUp(game.Rpg);
            if (!result.Committed)
            {
                // Only LEVEL_UP_POINTS_REMAINING gets its own message. Any other failure code is
                // reported as nothing pending.
                Status = result.Code == "LEVEL_UP_POINTS_REMAINING"
                    ? "You must distribute all your bonus points."
                    : "No level-up allocation is pending.";
                return;
            }
            // The fallback covers a null allocation or a null TransactionId. Example: display
            // level 5 with 12000 experience gives "LEVELUP-COMMIT:5:12000".
            string transactionId = allocation?.TransactionId ??
                "LEVELUP-COMMIT:" + game.Rpg.DisplayLevel + ":" + game.Rpg.Experience;
            EmitAttributeTrace(
                "LEVEL_UP_COMMITTED",
                "CommitSourceLevelUp",
                transactionId,
                allocation,
                game.Rpg);
            FinishSourceLevelUp();
        }

        /// <summary>
        /// Closes the panel and clears any descriptive text with its expiry. Both input trackers
        /// are re-entered with the current held states, vitals are refreshed, and the simulation is
        /// unpaused.
        /// </summary>
        private void FinishSourceLevelUp()
        {
            activePanel = "";
            activeDescriptiveText = "";
            activeDescriptiveTextExpiresAt = 0f;
            classicInput.EnterState(
                Input.GetMouseButton(0));
            attackInputEdge.EnterBoundary(AttackInputHeld());
            PlayableController?.RefreshCanonicalVitalsFromRpg();
            ApplyProductSimulationPause(false);
            Status = game == null
                ? "LEVEL UP COMPLETE"
                : "LEVEL " + game.Rpg.DisplayLevel + " — ATTRIBUTES COMMITTED";
        }

        /// <summary>
        /// Does nothing unless an Oghma allocation is pending. Otherwise it starts on the first
        /// attribute row and pauses the simulation.
        /// </summary>
        private void OpenSourceOghmaAllocation()
        {
            if (game?.Rpg.PendingOghmaAllocation == null)
                return;
            activeAttributeIndex = 0;
            activePanel = "OGHMA";
            classicInput.EnterState(
                Input.GetMouseButton(0));
            attackInputEdge.EnterBoundary(AttackInputHeld());
            ApplyProductSimulationPause(true);
            Status = "OGHMA INFINIUM — DISTRIBUTE EVERY POINT";
        }

        /// <summary>
        /// Mirrors DrawSourceLevelUp, except that it shows draft attributes and adds a keyboard
        /// commit. With no pending allocation it closes the panel.
        /// </summary>
        private void DrawSourceOghmaAllocation()
        {
            ArenaOghmaAllocationStateV01 allocation =
                game?.Rpg.PendingOghmaAllocation;
            if (allocation == null)
            {
                CloseSourcePanel();
                return;
            }
            /* Present the pending attributes without committing them; commit
             * remains an explicit action. */
            var previewState = ArenaGlobalRpgPersistenceV01.Load(
                ArenaGlobalRpgPersistenceV01.Save(game.Rpg));
            previewState.AttributesEncoded = new Dictionary<string, byte>(
                allocation.DraftAttributesEncoded,
                StringComparer.Ordinal);
            var preview = new ArenaCharacterCreationDraftV01
            {
                Choice = new ArenaCharacterCreationChoiceV01
                {
                    Name = game.CharacterName,
                    RaceId = game.Rpg.RaceId,
                    ClassId = game.Rpg.ClassId,
                    SexVariant = game.SexVariant,
                    PortraitId = game.PortraitId
                },
                CandidateRpgState = previewState,
                AttributePool = allocation.RemainingPoints
            };
            vanilla.ComposeCharacterSheet(
                preview,
                registry,
                pickingStarting: true,
                activeAttributeIndex,
                activeAttributeOverride: null,
                activeDerivedStatRow: null,
                CurrentPaperDoll());
            Event current = Event.current;
            int navigation = ConsumeSourceMenuNavigation(horizontal: false);
            if (navigation != 0)
            {
                activeAttributeIndex = Math.Clamp(
                    activeAttributeIndex + navigation,
                    0,
                    ArenaAttributeNativeRowRegistryV03.Rows.Count - 1);
                return;
            }
            if (current.type == EventType.KeyDown &&
                (current.keyCode == KeyCode.RightArrow ||
                 current.keyCode == KeyCode.KeypadPlus))
            {
                current.Use();
                ApplySourceOghmaPoint(1);
                return;
            }
            if (current.type == EventType.KeyDown &&
                (current.keyCode == KeyCode.LeftArrow ||
                 current.keyCode == KeyCode.KeypadMinus))
            {
                current.Use();
                ApplySourceOghmaPoint(-1);
                return;
            }
            if (current.type == EventType.KeyDown &&
                current.keyCode == KeyCode.Escape)
            {
                current.Use();
                // Escape is consumed and only explains the rule; the panel stays open.
                Status = "The Oghma Infinium must be completed; distribute every point.";
                return;
            }
            // Enter commits only when no points remain. A click on Done commits regardless and
            // lets CommitOghma report any remaining points.
            if (current.type == EventType.KeyDown &&
                (current.keyCode == KeyCode.Return ||
                 current.keyCode == KeyCode.KeypadEnter) &&
                allocation.RemainingPoints == 0)
            {
                current.Use();
                CommitSourceOghma();
                return;
            }
            if (!TryConsumeSourcePointer(
                    0,
                    out Vector2Int pointer))
                return;
            // Same Done area as the level-up panel: x 15..35, y 179..191.
            if (new RectInt(15, 179, 21, 13).Contains(pointer))
            {
                CommitSourceOghma();
                return;
            }
            int adjustment =
                ArenaAttributeNativeRowRegistryV03.AdjustmentDeltaAt(
                    activeAttributeIndex,
                    pointer.x,
                    pointer.y);
            if (adjustment != 0)
            {
                ApplySourceOghmaPoint(adjustment);
                return;
            }
            int row = ArenaAttributeNativeRowRegistryV03.SelectableRowAt(
                pointer.x, pointer.y);
            if (row >= 0)
                activeAttributeIndex = row;
        }

        /// <summary>
        /// Adjusts the draft for the active row's attribute. The status hint appears only when the
        /// result reports the distribution complete.
        /// </summary>
        private void ApplySourceOghmaPoint(int delta)
        {
            if (game == null)
                return;
            ArenaAttributeNativeRowV03 row =
                ArenaAttributeNativeRowRegistryV03.ByRow(activeAttributeIndex);
            var result =
                ArenaArtifactInventoryUseRuntimeV01.AdjustOghma(
                    game.Rpg,
                    row.AttributeId,
                    delta);
            if (result.Completed)
                Status = "All Oghma points distributed. Select Done to commit.";
        }

        /// <summary>
        /// On success it closes the panel, keeps the inventory selection in range, refreshes
        /// vitals, unpauses and posts a system message. On failure the panel stays open with a
        /// status explaining why.
        /// </summary>
        private void CommitSourceOghma()
        {
            if (game == null)
                return;
            ArenaOghmaCommitResultV01 result = ArenaArtifactInventoryUseRuntimeV01.CommitOghma(
                game.Rpg,
                registry.Class(game.Rpg.ClassId));
            if (!result.Committed)
            {
                Status = result.Code == "OGHMA_POINTS_REMAINING"
                    ? "You must distribute all Oghma points."
                    : "No Oghma allocation is pending.";
                return;
            }
            activePanel = "";
            // With no controller the bound is 0. Example: with 4 inventory items, the row is
            // clamped to 0..3.
            selectedInventoryRow = Math.Clamp(
                selectedInventoryRow,
                0,
                Math.Max(0, PlayableController?.CanonicalInventory.Count - 1 ?? 0));
            PlayableController?.RefreshCanonicalVitalsFromRpg();
            ApplyProductSimulationPause(false);
            AddMessage(
                "The Oghma Infinium has increased your attributes.",
                ArenaPlayerMessageTypeV03.SourceSystem);
        }

        /// <summary>
        /// Lists depend on the mode. USEITEM shows only selectable use items, SPELLBOOK shows known
        /// spells with their casting cost at the stored level, and the other modes list the full
        /// canonical inventory. Game state is required, and it throws without it.
        /// </summary>
        private void DrawSourceInventory(string mode)
        {
            var activeGame = game ?? throw new InvalidOperationException(
                "SOURCE_INVENTORY_GAME_STATE_REQUIRED");
            var items = PlayableController?.CanonicalInventory
                ?? Array.Empty<ArenaItemInstanceV01>();
            var selectedItems = mode == "USEITEM"
                ? items.Where(item => IsSelectableUseItem(
                        itemCatalog.Require(item.ItemDefinitionId),
                        item,
                        PlayableController?.State.ItemRuntime.Equipment
                            .IsEquipped(item.ItemInstanceId) == true))
                    .ToArray()
                : items;
            var spells = mode == "SPELLBOOK"
                ? ArenaSpellmakerRuntimeV01.KnownSpells(registry, activeGame.Rpg)
                : Array.Empty<ArenaSpellDefinitionV01>();
            IReadOnlyList<ArenaClassicInventoryLineV02> rows = mode == "SPELLBOOK"
                ? spells.Select(spell => new ArenaClassicInventoryLineV02(
                    spell.OriginalName + "  " +
                    ArenaGlobalRpgMathV01.CastingCost(
                        spell.StoredPointCost,
                        activeGame.Rpg.StoredLevel),
                    ArenaClassicGameStartRendererV01.SheetText)).ToArray()
                : selectedItems.Select(ItemPresentationLine).ToArray();
            // Clamped against the rows actually shown, so switching to a shorter list cannot leave
            // the selection past its end.
            selectedInventoryRow = Math.Clamp(
                selectedInventoryRow,
                0,
                Math.Max(0, rows.Count - 1));
            // Info precedence: empty when there are no rows, then any inspected-item text, then a
            // hint for the mode. Only INVENTORY falls through to the selected item's category,
            // where selectedItems equals the full list, so the index is valid.
            string info = rows.Count == 0
                ? ""
                : (string.IsNullOrWhiteSpace(selectedItemInformation)
                    ? mode == "SPELLBOOK"
                        ? "Known Spell"
                        : mode == "DROP"
                            ? "Choose an item to drop"
                            : mode == "USEITEM"
                                ? "Choose a magic item to use"
                                : CanonicalItemCategory(
                                    selectedItems[selectedInventoryRow])
                    : selectedItemInformation);
            vanilla.ComposeInventory(
                rows,
                selectedInventoryRow,
                mode,
                info,
                CurrentPaperDoll(),
                displayedCharacterLevel: activeGame.Rpg.DisplayLevel,
                displayedGold: activeGame.Rpg.Gold);
            // Back closes the panel before any navigation or selection is read.
            if (ConsumeSourceMenuBack())
            {
                CloseSourcePanel();
                return;
            }

            int delta = ConsumeSourceMenuNavigation(horizontal: false);
            if (delta != 0)
                selectedInventoryRow = Math.Clamp(
                    selectedInventoryRow + delta,
                    0,
                    Math.Max(0, rows.Count - 1));
            // Interact acts on the highlighted row through the mode's handler. USEITEM passes the
            // filtered list because the row index refers to it.
            if (IntentDown(ArenaInputIntentV01.Interact) && rows.Count != 0)
            {
                if (mode == "INVENTORY")
                    UseOrEquipSelectedCanonicalItem();
                else if (mode == "USEITEM")
                    UseSelectedCanonicalItem(selectedItems);
                else if (mode == "DROP")
                    DropSelectedCanonicalItem();
                else if (mode == "SPELLBOOK")
                {
                    selectedSpellIndex = selectedInventoryRow;
                    ReadySelectedSpell(spells[selectedSpellIndex].OriginalId, true);
                }
            }
            // A right click only inspects: it selects the clicked item and shows its information,
            // and never in SPELLBOOK. It returns either way, so a right click never reaches the
            // left-click handling.
            if (TryConsumeSourcePointer(
                    1,
                    out Vector2Int rightPointer))
            {
                var rightList = ArenaClassicGameStartRendererV01.InventoryListRectangle;
                if (rightList.Contains(rightPointer) &&
                    selectedItems.Count != 0 &&
                    mode != "SPELLBOOK")
                {
                    selectedInventoryRow = InventoryRowAt(
                        rightPointer,
                        selectedItems.Count);
                    selectedItemInformation = CanonicalItemInformation(
                        selectedItems[selectedInventoryRow]);
                }
                return;
            }
            if (!TryConsumeSourcePointer(
                    0,
                    out Vector2Int pointer))
                return;
            var upScrollRectangle = ArenaClassicGameStartRendererV01.InventoryScrollUpRectangle;
            var downScrollRectangle = ArenaClassicGameStartRendererV01.InventoryScrollDownRectangle;
            var listRectangle = ArenaClassicGameStartRendererV01.InventoryListRectangle;
            // The scroll buttons move one row, clamped. Example: with 0 rows, both stay at 0.
            if (upScrollRectangle.Contains(pointer))
            {
                selectedInventoryRow = Math.Max(0, selectedInventoryRow - 1);
            }
            else if (downScrollRectangle.Contains(pointer))
            {
                selectedInventoryRow = Math.Min(
                    Math.Max(0, rows.Count - 1),
                    selectedInventoryRow + 1);
            }
            else if (listRectangle.Contains(pointer) && rows.Count != 0)
            {
                // A left click on the list selects and acts at once. It clears inspected text so
                // the mode hint or category shows again.
                selectedInventoryRow = InventoryRowAt(pointer, rows.Count);
                selectedItemInformation = "";
                if (mode == "INVENTORY")
                    UseOrEquipSelectedCanonicalItem();
                else if (mode == "USEITEM")
                    UseSelectedCanonicalItem(selectedItems);
                else if (mode == "DROP")
                    DropSelectedCanonicalItem();
                else if (mode == "SPELLBOOK")
                {
                    selectedSpellIndex = selectedInventoryRow;
                    ReadySelectedSpell(spells[selectedSpellIndex].OriginalId, true);
                }
            }
            else if (new RectInt(0, 180, 57, 20).Contains(pointer))
            {
                CloseSourcePanel();
            }
            else if (new RectInt(57, 180, 57, 20).Contains(pointer))
                SwitchSourcePanel("SPELLBOOK");
            else if (new RectInt(114, 180, 57, 20).Contains(pointer))
                SwitchSourcePanel("DROP");
        }
    }
}
