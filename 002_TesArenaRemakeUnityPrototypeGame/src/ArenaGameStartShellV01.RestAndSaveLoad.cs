/*
 * Runs the in-game rest and save/load panels from IMGUI events, along with the shared helpers that
 * switch and close panels, time the dialogue reveal and build item display names. Resting has two
 * stages. DrawSourceRest picks a mode and an hour count, and ExecuteSourceRest starts a sequence
 * on PlayableController. UpdateSourceRestSequence then advances that sequence one step every third
 * presentation cycle, carrying world time, effects, weather and the clock forward. The save/load
 * panel shows ten slots and can open an overwrite prompt or a typed "delete" confirmation.
 * CloseSourcePanel clears every modal flag, including the rest and save ones, and lifts the
 * simulation pause.
 */
using System;
using System.IO;
using System.Linq;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.ItemRuntime;
using TesArenaRemake.Foundation.PlayableRuntime;
using TesArenaRemake.Foundation.RpgSystems;
using TesArenaRemake.UnityPrototype.DevRoom.MapImport;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.GameStart;

public sealed partial class ArenaGameStartShellV01 : MonoBehaviour, IArenaMapTransitionActivationSinkV01, IArenaWildernessGateActivationSinkV01
{
    /// <summary>
    /// Called for every GUI event while the rest panel is open. It has two modes, chosen by
    /// restDurationEntryActive: typing an hour count, or picking a camp option. In both modes the
    /// mapped MenuBack and MenuConfirm intents are checked before raw mouse and key events.
    /// </summary>
    private void DrawSourceRest()
    {
        if (restDurationEntryActive)
        {
            // The prompt is composed with the current digits on every event, before any input is
            // read, so it shows the entry as it stood when the event arrived.
            vanilla.ComposeRestDurationEntry(restDurationEntry);
            Event keyboard = Event.current;
            if (IntentDown(ArenaInputIntentV01.MenuBack))
            {
                CancelSourceRestDurationEntry();
                return;
            }
            if (IntentDown(ArenaInputIntentV01.MenuConfirm))
            {
                // When the entry does not parse, it is cleared so the player can type again, and
                // the prompt stays open.
                if (ArenaRestDurationSequenceV01.TryParseSourceEntry(restDurationEntry, out int controllerHours))
                {
                    restHours = controllerHours;
                    // Setting the option to 0 before ExecuteSourceRest makes that call choose Wait
                    // mode, using the hours just parsed.
                    selectedRestOption = 0;
                    restDurationEntryActive = false;
                    restDurationEntry = "";
                    ExecuteSourceRest();
                }
                else restDurationEntry = "";
                return;
            }
            // A right click (button 1) cancels the entry, just as Escape does.
            if (keyboard.type == EventType.MouseDown && keyboard.button == 1)
            {
                keyboard.Use();
                CancelSourceRestDurationEntry();
                return;
            }
            // Only key-down events get past this point. Other event types return here without
            // being used.
            if (keyboard.type != EventType.KeyDown) return;
            if (keyboard.keyCode == KeyCode.Escape)
            {
                keyboard.Use();
                CancelSourceRestDurationEntry();
            }
            else if (keyboard.keyCode == KeyCode.Backspace)
            {
                // Backspace removes the last typed digit. On an empty entry it does nothing,
                // though the key is still used.
                if (restDurationEntry.Length > 0) restDurationEntry = restDurationEntry[..^1];
                keyboard.Use();
            }
            else if (keyboard.keyCode is KeyCode.Return or KeyCode.KeypadEnter)
            {
                // Return and KeypadEnter repeat the MenuConfirm path: they parse, then rest or
                // clear the entry.
                if (ArenaRestDurationSequenceV01.TryParseSourceEntry(restDurationEntry, out int hours))
                {
                    restHours = hours; selectedRestOption = 0; restDurationEntryActive = false; restDurationEntry = "";
                    ExecuteSourceRest();
                }
                else restDurationEntry = "";
                keyboard.Use();
            }
            else if (keyboard.character is >= '0' and <= '9' && restDurationEntry.Length < 2)
            {
                restDurationEntry += keyboard.character.ToString(); keyboard.Use();
            }
            return;
        }

        // Option menu: row 0 opens hour entry, and row 1 rests at once in Spell mode using the
        // current restHours.
        vanilla.ComposeRestCampOptions();
        Event input = Event.current;
        if (IntentDown(ArenaInputIntentV01.MenuBack))
        {
            CloseSourcePanel();
            return;
        }
        if (IntentDown(ArenaInputIntentV01.MenuConfirm))
        {
            if (selectedRestOption == 0) BeginRestDurationEntry(); else ExecuteSourceRest();
            return;
        }
        if (input.type == EventType.MouseDown && input.button == 1)
        {
            input.Use(); CloseSourcePanel(); return;
        }
        if (input.type == EventType.KeyDown)
        {
            if (input.keyCode == KeyCode.Escape)
            {
                input.Use(); CloseSourcePanel(); return;
            }
            if (input.keyCode is KeyCode.Return or KeyCode.KeypadEnter)
            {
                input.Use();
                if (selectedRestOption == 0) BeginRestDurationEntry();
                else ExecuteSourceRest();
                return;
            }
        }
        // Only a nonzero step is applied, and the row is clamped to 0..1. For example, row 1 with
        // step +1 stays at 1.
        if (ConsumeSourceMenuNavigation() is var rowStep and not 0)
        {
            selectedRestOption = Math.Clamp(selectedRestOption + rowStep, 0, 1);
            return;
        }
        // A click maps to a row through RestCampOptionAt. Any value other than 0 or 1 is ignored,
        // but the click has already been consumed.
        if (!TryConsumeSourcePointer(out Vector2Int restPoint)) return;
        int row = ArenaClassicGameStartRendererV01.RestCampOptionAt(restPoint);
        if (row == 0)
        {
            selectedRestOption = 0; BeginRestDurationEntry();
        }
        else if (row == 1)
        {
            selectedRestOption = 1; ExecuteSourceRest();
        }
    }

    private void BeginRestDurationEntry()
    {
        restDurationEntryActive = true;
        restDurationEntry = "";
    }

    private void CancelSourceRestDurationEntry()
    {
        restDurationEntryActive = false;
        restDurationEntry = "";
    }

    /// <summary>
    /// Returns without acting unless both the controller and the game exist. The world time is
    /// mirrored into the dungeon before BeginRest, and game.Dungeon is reassigned from the
    /// controller state afterward so both hold the same state.
    /// </summary>
    private void ExecuteSourceRest()
    {
        if (PlayableController == null || game == null) return;
        ArenaRestModeV02 mode = selectedRestOption == 1 ? ArenaRestModeV02.Spell : ArenaRestModeV02.Wait;
        ArenaCanonicalWorldTimeV01.MirrorUniversalToDungeon(game);
        ArenaRestCampSequenceV01 sequence = PlayableController.BeginRest(registry, game.Rpg, mode, restHours);
        game.Dungeon = PlayableController.State;
        // A sequence can finish inside BeginRest. In that case its result is reported, unless it
        // was an ambush, and the panel closes with no timed presentation.
        if (sequence.IsComplete)
        {
            ArenaRestCampResultV02 sequenceResult = sequence.Result ?? throw new InvalidOperationException("REST_SEQUENCE_RESULT_MISSING");
            if (sequenceResult.Outcome != ArenaRestOutcomeV02.Ambushed)
                AddMessage(sequenceResult.Message, ArenaPlayerMessageTypeV03.GameplayState);
            CloseSourcePanel();
            return;
        }
        // CloseSourcePanel ends with ApplyProductSimulationPause(false). The pause request
        // therefore has to come after it, as it does below, or the rest would run unpaused.
        CloseSourcePanel();
        activeRestSequence = sequence;
        restPresentationCycle = 0;
        // The first presentation cycle is due one interval from now, and the counter starts at
        // zero.
        restNextPresentationAt = Time.realtimeSinceStartup + SourceRestPresentationCycleSeconds;
        restElapsedMessage = SourceElapsedRestMessage(0);
        restElapsedMessageExpiresAt = 0f;
        ApplyProductSimulationPause(true);
        Status = "RESTING — 0 HOURS PASSED";
    }

    /// <summary>
    /// Returns false only when no rest is active; otherwise it returns true. Once a sequence is
    /// active, a missing controller or game throws. Each SourceRestPresentationCycleSeconds
    /// interval adds one to the cycle count, and the third interval resets it and advances the rest
    /// once. For example, intervals 1 and 2 return early, and interval 3 calls AdvanceRest.
    /// </summary>
    private bool UpdateSourceRestSequence()
    {
        ArenaRestCampSequenceV01? sequence = activeRestSequence;
        if (sequence == null) return false;
        if (PlayableController == null || game == null)
            throw new InvalidOperationException("ACTIVE_REST_PRODUCT_RUNTIME_MISSING");
        if (Time.realtimeSinceStartup < restNextPresentationAt) return true;
        restPresentationCycle++;
        restNextPresentationAt = Time.realtimeSinceStartup + SourceRestPresentationCycleSeconds;
        if (restPresentationCycle < 3) return true;
        restPresentationCycle = 0;
        // World minutes are captured before the step so that day effects and weather receive the
        // exact span the hour covered.
        long worldBeforeStep = game.Universal.WorldMap.WorldMinutes;
        ArenaRestCampStepV01 step = PlayableController.AdvanceRest(sequence);
        game.Dungeon = PlayableController.State;
        // When an hour passes, spell effects advance by one hour and the rest time is committed.
        // Class day effects and weather are then applied across the before and after minutes, and
        // the map loader, if present, receives a freshly projected clock. CommitRestTime has to
        // run first, because the later calls read WorldMinutes as the end of the span.
        if (step.AdvancedHour)
        {
            PlayableController.AdvanceActorSpellEffects(ArenaRealTimeModelV01.MinutesPerHour);
            ArenaCanonicalWorldTimeV01.CommitRestTime(game);
            PlayableController.AdvanceClassDayEffects(worldBeforeStep, game.Universal.WorldMap.WorldMinutes);
            ArenaOriginalWeatherRuntimeV01.AdvanceAcrossTime(
                game.Universal.WorldMap, game.Rpg, worldBeforeStep, game.Universal.WorldMap.WorldMinutes);
            ArenaWorldClockProjectionV02 restClock =
                ArenaWorldClockProductProjectionV02.Project(
                    game.Universal.Engines, game.Universal.WorldMap, travelLocations, travelTerrain);
            MapLoader?.ApplyWorldClockPresentation(restClock);
        }
        restElapsedMessage = SourceElapsedRestMessage(step.CompletedHours);
        // The status text is pluralised: 1 gives "1 HOUR PASSED", and 2 gives "2 HOURS PASSED".
        Status = "RESTING — " + step.CompletedHours + " HOUR" + (step.CompletedHours == 1 ? "" : "S") + " PASSED";
        if (!step.SequenceComplete) return true;
        ArenaRestCampResultV02 result = step.Result ?? throw new InvalidOperationException("REST_SEQUENCE_RESULT_MISSING");
        // On completion the sequence and timers are cleared. The elapsed message expires one
        // interval later, so the final count stays on screen briefly.
        activeRestSequence = null;
        restPresentationCycle = 0;
        restNextPresentationAt = 0f;
        restElapsedMessageExpiresAt = Time.realtimeSinceStartup + SourceRestPresentationCycleSeconds;
        // Corpse outcomes send a quest event instead of a message. An ambush gets neither, and
        // every other outcome gets a gameplay message. The status is set to the result message in
        // all cases.
        if (result.Outcome == ArenaRestOutcomeV02.CorpseFound || result.Outcome == ArenaRestOutcomeV02.CorpseRaised)
            DispatchQuestEvent(ArenaQuestEventKindV01.CorpseRestInterrupted);
        else if (result.Outcome != ArenaRestOutcomeV02.Ambushed)
            AddMessage(result.Message, ArenaPlayerMessageTypeV03.GameplayState);
        ApplyProductSimulationPause(false);
        Status = result.Message;
        return true;
    }

    /// <summary>
    /// Singular only at exactly 1. For example, 0 gives "0 hours passed..." and 1 gives "1 hour
    /// passed...".
    /// </summary>
    private static string SourceElapsedRestMessage(int completedHours)
        => completedHours == 1
            ? "1 hour passed..."
            : completedHours + " hours passed...";

    /// <summary>
    /// Keyboard menu targets are registered only while no delete confirmation is open: No then Yes
    /// during an overwrite prompt, otherwise the four action buttons. The slot index is clamped to
    /// 0..9 on every draw, before composing. While a delete confirmation is open, all input goes to
    /// HandleDeleteSaveConfirmationInput.
    /// </summary>
    private void DrawSourceSaveLoad()
    {
        if (!deleteSavePending)
        {
            if (overwritePending)
            {
                vanilla.RegisterKeyboardMenuTarget(ArenaClassicGameStartRendererV01.SaveOverwriteNoRectangle);
                vanilla.RegisterKeyboardMenuTarget(ArenaClassicGameStartRendererV01.SaveOverwriteYesRectangle);
            }
            else
            {
                vanilla.RegisterKeyboardMenuTarget(ArenaClassicGameStartRendererV01.SaveActionSaveRectangle);
                vanilla.RegisterKeyboardMenuTarget(ArenaClassicGameStartRendererV01.SaveActionLoadRectangle);
                vanilla.RegisterKeyboardMenuTarget(ArenaClassicGameStartRendererV01.SaveActionDeleteRectangle);
                vanilla.RegisterKeyboardMenuTarget(ArenaClassicGameStartRendererV01.SaveActionExitRectangle);
            }
        }
        string[] labels = Enumerable.Range(0, 10).Select(SourceSlotLabel).ToArray();
        selectedSaveSlot = Math.Clamp(selectedSaveSlot, 0, 9);
        vanilla.ComposeSaveLoad(
            labels, selectedSaveSlot, overwritePending, deleteSavePending,
            deleteSaveConfirmation, deleteSaveRejected);
        if (deleteSavePending)
        {
            HandleDeleteSaveConfirmationInput();
            return;
        }
        // Diagnostic for mouse-down events during the overwrite prompt. It logs the button,
        // whether the point mapped, the point and the slot, and the event is then still handled by
        // the code below.
        if (overwritePending && Event.current.type == EventType.MouseDown)
        {
            bool mapped = vanilla.TryPointer(out Vector2Int confirmationPoint);
            Debug.Log(
                "SAVE_OVERWRITE_POINTER:button="
                + Event.current.button
                + ";mapped="
                + mapped
                + ";point="
                + confirmationPoint
                + ";slot="
                + selectedSaveSlot);
        }
        // Back first dismisses an open overwrite prompt. Only a back with no prompt open closes
        // the panel.
        if (ConsumeSourceMenuBack())
        {
            if (overwritePending) overwritePending = false;
            else CloseSourcePanel();
            return;
        }
        // Navigation is ignored while the overwrite prompt is open, so the slot being confirmed
        // cannot change underneath it.
        if (ConsumeSourceMenuNavigation() is var step and not 0 && !overwritePending)
        {
            selectedSaveSlot = Math.Clamp(selectedSaveSlot + step, 0, 9);
        }
        // While the overwrite prompt is open, MenuConfirm saves to the selected slot without
        // asking again.
        if (overwritePending && IntentDown(ArenaInputIntentV01.MenuConfirm))
        {
            SaveGame();
            return;
        }
        if (!TryConsumeSourcePointer(out Vector2Int point)) return;
        // With the prompt open, Yes saves and No cancels. A click anywhere else is consumed and
        // ignored.
        if (overwritePending)
        {
            if (ArenaClassicGameStartRendererV01.SaveOverwriteYesRectangle.Contains(point))
                SaveGame();
            else if (ArenaClassicGameStartRendererV01.SaveOverwriteNoRectangle.Contains(point))
                overwritePending = false;
            return;
        }
        // Clicking a slot only selects it. The Save, Load and Delete actions all act on
        // selectedSaveSlot.
        for (int slot = 0; slot < 10; slot++)
            if (ArenaClassicGameStartRendererV01.SaveSlotRectangle(slot).Contains(point))
            {
                selectedSaveSlot = slot;
                return;
            }
        if (ArenaClassicGameStartRendererV01.SaveActionSaveRectangle.Contains(point))
        {
            // Ask before replacing any occupied slot.
            if (File.Exists(SlotPath(selectedSaveSlot))) { overwritePending = true; return; }
            SaveGame();
        }
        else if (ArenaClassicGameStartRendererV01.SaveActionLoadRectangle.Contains(point))
            RequestLoadGame();
        else if (ArenaClassicGameStartRendererV01.SaveActionDeleteRectangle.Contains(point))
            BeginDeleteSaveConfirmation();
        else if (ArenaClassicGameStartRendererV01.SaveActionExitRectangle.Contains(point))
            CloseSourcePanel();
    }

    private void BeginDeleteSaveConfirmation()
    {
        // Require the slot file or its replace backup; never open a
        // destructive confirmation for an empty slot.
        string path = SlotPath(selectedSaveSlot);
        if (!File.Exists(path) && !File.Exists(ArenaNativeFileRecoveryV01.BackupPath(path)))
        {
            Status = $"SAVE SLOT {selectedSaveSlot:D2} IS EMPTY";
            return;
        }
        // Clears any overwrite prompt so the two confirmations are never open together, and starts
        // the typed confirmation empty and not rejected.
        overwritePending = false;
        deleteSavePending = true;
        deleteSaveRejected = false;
        deleteSaveConfirmation = "";
    }

    /// <summary>
    /// Skips a frame in which controller-driven text entry has just confirmed or backed out, so
    /// that the same press is not read here a second time as Enter or Escape.
    /// </summary>
    private void HandleDeleteSaveConfirmationInput()
    {
        if (controllerTextEntryInputFrame == Time.frameCount
            && controllerTextEntryInitiatedByController
            && (controllerTextEntryConfirmFrame == Time.frameCount
                || controllerTextEntryBackFrame == Time.frameCount))
            return;
        Event input = Event.current;
        // Only key-down events are handled. Anything else returns without being used.
        if (input.type != EventType.KeyDown)
            return;
        if (input.keyCode == KeyCode.Escape)
        {
            ResetDeleteSaveConfirmation();
            input.Use();
            return;
        }
        if (input.keyCode is KeyCode.Return or KeyCode.KeypadEnter)
        {
            CommitDeleteSave();
            input.Use();
            return;
        }
        if (input.keyCode == KeyCode.Backspace)
        {
            if (deleteSaveConfirmation.Length > 0)
                deleteSaveConfirmation = deleteSaveConfirmation[..^1];
            deleteSaveRejected = false;
            input.Use();
            return;
        }
        // Only printable ASCII (32..126) is accepted, lowercased, up to six characters. For
        // example, typing "DELETE" stores "delete". A seventh character is ignored and not used.
        if (input.character < 32 || input.character > 126 || deleteSaveConfirmation.Length >= 6)
            return;
        deleteSaveConfirmation += char.ToLowerInvariant(input.character);
        deleteSaveRejected = false;
        input.Use();
    }

    private void CommitDeleteSave()
    {
        // The comparison ignores case. On a mismatch the entry is marked rejected and cleared, and
        // the status tells the player what to type.
        if (!string.Equals(deleteSaveConfirmation, "delete", StringComparison.OrdinalIgnoreCase))
        {
            deleteSaveRejected = true;
            deleteSaveConfirmation = "";
            Status = "TYPE DELETE TO CONFIRM";
            return;
        }
        string path = SlotPath(selectedSaveSlot);
        Debug.Log("NATIVE_SAVE_DELETE_REQUEST:slot=" + selectedSaveSlot);
        try
        {
            // The slot's metadata entry is removed only after Delete returns. On failure the error
            // is logged, the prompt is closed and the metadata is left as it was.
            ArenaNativeFileRecoveryV01.Delete(path);
            saveSlotMetadata.Remove(selectedSaveSlot);
            ResetDeleteSaveConfirmation();
            Status = $"SAVE SLOT {selectedSaveSlot:D2} DELETED";
            Debug.Log("NATIVE_SAVE_DELETE_COMMITTED:slot=" + selectedSaveSlot);
        }
        catch (Exception exception)
        {
            Debug.LogError("NATIVE_SAVE_DELETE_FAILED:slot=" + selectedSaveSlot + "\n" + exception);
            ResetDeleteSaveConfirmation();
            ShowPersistenceError("Could not delete the selected save.\n" + exception.Message);
        }
    }

    private void ResetDeleteSaveConfirmation()
    {
        deleteSavePending = false;
        deleteSaveRejected = false;
        deleteSaveConfirmation = "";
    }

    /// <summary>
    /// The parameterless form checks the left button (0).
    /// </summary>
    private bool TryConsumeSourcePointer(out Vector2Int point) =>
        TryConsumeSourcePointer(0, out point);

    private bool TryConsumeSourcePointer(int button, out Vector2Int point)
    {
        // Without a renderer, there is no hit: the method returns false with the point (-1,-1).
        if (vanilla == null) { point = new Vector2Int(-1, -1); return false; }
        return vanilla.TryConsumePointerDown(button, classicInput, out point);
    }

    /// <summary>
    /// The click is consumed whether or not it falls inside the region. The method returns true
    /// only when it does.
    /// </summary>
    private bool TryConsumeSourcePointerIn(RectInt region)
        => TryConsumeSourcePointer(out Vector2Int point) && region.Contains(point);

    /// <summary>
    /// The pointer is tried first. If it consumes a click, the short-circuit means the MenuConfirm
    /// intent is not queried on that call.
    /// </summary>
    private bool ConsumeSourceConfirmAnywhere()
        => TryConsumeSourcePointer(0, out _) || IntentDown(ArenaInputIntentV01.MenuConfirm);

    /// <summary>
    /// Clears panel-local state when switching panels. Automap annotation is cancelled when
    /// entering or leaving the automap, and entering it drops the cached projection. The inventory
    /// row, item text and dialogue reveal are reset. The input state is re-entered with whether the
    /// left button is held right now.
    /// </summary>
    private void SwitchSourcePanel(string panel)
    {
        ResetSourceSpellbookModal();
        if (activePanel == "AUTOMAP" || panel == "AUTOMAP") CancelAutomapAnnotation(true);
        activePanel = panel;
        if (panel == "AUTOMAP") currentAutomapProjection = null;
        selectedInventoryRow = 0;
        selectedItemInformation = "";
        ResetSourceDialoguePresentation();
        classicInput.EnterState(Input.GetMouseButton(0));
    }

    /// <summary>
    /// Shared exit for every panel. It resets the spellbook, service, spellmaker, dialogue, notice,
    /// save, delete, rest, journal and automap state, closes any open container, service or citizen
    /// dialogue, and finally lifts the simulation pause.
    /// </summary>
    private void CloseSourcePanel()
    {
        ResetSourceSpellbookModal();
        ResetSourceServicePurchaseConfirmation(true);
        ResetSourceServiceNegotiation();
        ResetSourceServiceMenu(null);
        ResetSourceSpellmaker();
        PlayableController?.CloseActiveContainer();
        PlayableController?.CloseActiveService();
        PlayableController?.CloseCitizenDialogue();
        activeQuestDialogue = null;
        activePanel = "";
        sourceBuildingNoticeText = "";
        sourceBuildingNoticePages.Clear();
        sourceBuildingNoticeOpenedFrame = -1;
        ResetSourceDialoguePresentation();
        overwritePending = false;
        ResetDeleteSaveConfirmation();
        selectedRestOption = 0;
        restDurationEntryActive = false;
        restDurationEntry = "";
        journalPageIndex = 0;
        CancelAutomapAnnotation(true);
        classicInput.EnterState(Input.GetMouseButton(0));
        ApplyProductSimulationPause(false);
    }

    /// <summary>
    /// Returns reveal progress from 0 to 1 over 0.65 seconds, measured from the first call with the
    /// current key. For example, 0.325 seconds gives 0.5. A new key restarts the timer, and with
    /// pixelation off the result is 1 at once.
    /// </summary>
    private float SourceDialogueOpenProgress(string key)
    {
        if (!settings.PixelationEnabled) return 1f;
        if (!string.Equals(sourceDialoguePresentationKey, key,
            StringComparison.Ordinal))
        {
            sourceDialoguePresentationKey = key; sourceDialoguePresentationStarted = Time.realtimeSinceStartup;
        }
        return Mathf.Clamp01((Time.realtimeSinceStartup - sourceDialoguePresentationStarted)
            / 0.65f);
    }

    /// <summary>
    /// The start time is reset here. The next progress call with a key different from the stored
    /// one restamps it.
    /// </summary>
    private void RestartSourceDialogueReveal()
    {
        sourceDialoguePresentationKey = "";
        sourceDialoguePresentationStarted = Time.realtimeSinceStartup;
    }

    private void ResetSourceDialoguePresentation()
    {
        sourceDialoguePage = 0;
        sourceQuestDialogueChoicesVisible = false;
        RestartSourceDialogueReveal();
    }

    /// <summary>
    /// Spaces become underscores and the text is uppercased before matching. For example, "mages
    /// guild" becomes "MAGES_GUILD" and matches MAGES. The checks run in order MAGES, TEMPLE,
    /// RULER/PALACE, and no match gives "".
    /// </summary>
    private static string QuestRole(string semanticRole)
    {
        string normalized = semanticRole.Replace(' ', '_').ToUpperInvariant();
        if (normalized.Contains("MAGES", StringComparison.Ordinal)
            || normalized == "MAGE_SERVICE_NPC_ANCHOR") return "MAGES_GUILD";
        if (normalized.Contains("TEMPLE", StringComparison.Ordinal)) return "TEMPLE";
        if (normalized.Contains("RULER", StringComparison.Ordinal)
            || normalized.Contains("PALACE", StringComparison.Ordinal)) return "RULER";
        return "";
    }
    /// <summary>
    /// Uppercases the text and turns every character that is not a letter or digit into '_'. For
    /// example, "Fighters' Guild" becomes "FIGHTERS__GUILD".
    /// </summary>
    private static string QuestSlug(string value)
        => new(value.ToUpperInvariant().Select(ch => char.IsLetterOrDigit(ch) ? ch : '_').ToArray());

    /// <summary>
    /// The selected row is clamped into the item list. Unequipping also clears the player's weapon
    /// id when it matches this item. Equipping goes through Equip, which reports refusal with a
    /// message, and a successful weapon equip also sets the player's weapon.
    /// </summary>
    private void EquipOrUnequipSelectedItem()
    {
        if (game == null || game.Rpg.Items.Count == 0) return;
        var item = game.Rpg.Items[Math.Clamp(selectedInventoryRow, 0, game.Rpg.Items.Count - 1)];
        string itemName = SourceItemDisplayName(item);
        if (item.Equipped)
        {
            item.Equipped = false;
            if (game.Dungeon.Player.EquippedWeaponId == item.ItemId) game.Dungeon.Player.EquippedWeaponId = "";
            AddMessage(itemName + " unequipped.", ArenaPlayerMessageTypeV03.GameplayState);
        }
        else if (ArenaEquipmentRuntimeV01.Equip(registry, game.Rpg, item, out string message))
        {
            if (item.OriginalCategory == ArenaRpgItemCategoryV01.Weapon) game.Dungeon.Player.EquipWeapon(item.ItemId);
            AddMessage(itemName + " equipped.", ArenaPlayerMessageTypeV03.GameplayState);
        }
        else AddMessage(message, ArenaPlayerMessageTypeV03.GameplayState);
    }

    private string SourceItemLine(ArenaRpgItemStateV01 item)
    {
        // Zero maximum condition or zero charges leaves those parts out. For example, an equipped
        // item at 30/40 with 5 charges gives "*Name 30/40 Ch 5".
        string condition = item.MaximumCondition == 0 ? "" : $" {item.CurrentCondition}/{item.MaximumCondition}";
        string charge = item.Charges == 0 ? "" : $" Ch {item.Charges}";
        return (item.Equipped ? "*" : " ") + SourceItemDisplayName(item) + condition + charge;
    }

    private string SourceItemDisplayName(ArenaRpgItemStateV01 item)
    {
        // Names are resolved in this order: artifact, weapon by type id, shield by type, then an
        // optional quality prefix on a category word. SingleOrDefault throws if the registry holds
        // more than one matching entry.
        if (item.ArtifactId is byte artifactId) return registry.Artifact(artifactId).OriginalName;
        if (item.OriginalCategory == ArenaRpgItemCategoryV01.Weapon)
            return registry.Weapons.SingleOrDefault(value => value.OriginalId == item.OriginalTypeId)?.OriginalName ?? "Weapon";
        if (item.ShieldType is byte type) return registry.Shields.SingleOrDefault(value => value.OriginalType == type)?.OriginalName ?? "Shield";
        string quality = item.ExplicitQualityId is byte q ? registry.Quality(q).OriginalName + " " : "";
        return item.OriginalCategory switch { ArenaRpgItemCategoryV01.Armor => quality + "Armor", ArenaRpgItemCategoryV01.Potion => "Potion", _ => "Item" };
    }
    /// <summary>
    /// Two-handed weapons are labelled heavy and all others light. Armor that has a shield type is
    /// labelled a shield.
    /// </summary>
    private static string SourceItemCategory(ArenaRpgItemStateV01 item) => item.OriginalCategory switch
    {
        ArenaRpgItemCategoryV01.Weapon => item.Hands == 2 ? "Heavy Weapon" : "Light Weapon",
        ArenaRpgItemCategoryV01.Armor => item.ShieldType is null ? "Armor" : "Shield",
        ArenaRpgItemCategoryV01.Potion => "Potion",
        _ => "Item"
    };

    /// <summary>
    /// A blank id or a missing game gives "Hands". An id not found among the items gives "Weapon".
    /// </summary>
    private string SourceWeaponDisplayName(string itemId)
        => string.IsNullOrWhiteSpace(itemId) || game == null ? "Hands"
            : game.Rpg.Items.FirstOrDefault(value => value.ItemId == itemId) is { } item ? SourceItemDisplayName(item) : "Weapon";

    private static string EnemyImpactMessageFor(string actorDisplayName) =>
        string.IsNullOrWhiteSpace(actorDisplayName)
            ? "Your foe strikes you."
            : actorDisplayName + " strikes you.";

    /// <summary>
    /// The definition id is the trimmed text after the first colon, so "X: abc" gives "abc". The
    /// method returns "" for a blank status, a missing catalog, no colon, nothing after the colon
    /// or an unknown id. It prefers the last inventory instance with that definition and falls back
    /// to the definition's SourceName.
    /// </summary>
    private string ResolvePickedUpItemDisplayName(string status)
    {
        if (string.IsNullOrWhiteSpace(status) || itemCatalog == null) return "";

        int colon = status.IndexOf(':');
        string itemId = colon < 0 || colon + 1 >= status.Length
            ? ""
            : status[(colon + 1)..].Trim();
        if (itemId.Length == 0) return "";

        var definition = itemCatalog.Definitions.FirstOrDefault(value =>
            string.Equals(value.ItemDefinitionId, itemId, StringComparison.Ordinal));
        if (definition == null) return "";

        if (game != null)
        {
            var instance = game.Dungeon.ItemRuntime.Inventory.Items.LastOrDefault(value =>
                string.Equals(value.ItemDefinitionId, itemId, StringComparison.Ordinal));
            if (instance != null)
                return ArenaSourceItemPresentationV01.DisplayName(instance, definition);
        }

        return definition.SourceName;
    }
}
