/*
 * Drives five modal panels, one GUI pass at a time: citizen dialogue, the typed descriptive
 * riddle, quest dialogue, the level-up attribute spend and the Oghma attribute allocation. Each
 * Draw method first has the vanilla renderer compose the frame from current state, then consumes
 * at most one input (back, pointer, confirm, navigation or typed key) and returns once it has
 * handled it. The panels share fields: activePanel names the open panel, selectedInventoryRow
 * serves as the choice cursor, and sourceDialoguePage is the page index, reset through
 * ResetSourceDialoguePresentation or RestartSourceDialogueReveal. The level-up and Oghma panels
 * refuse Escape, and simulation pause lifts only after a successful commit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.Population;
using TesArenaRemake.Foundation.RpgSystems;
using TesArenaRemake.Foundation.ItemRuntime;
using TesArenaRemake.UnityPrototype.ItemRuntime;
using TesArenaRemake.Foundation.PlayableRuntime;
using TesArenaRemake.UnityPrototype.DevRoom;
using TesArenaRemake.UnityPrototype.DevRoom.MapImport;
using TesArenaRemake.UnityPrototype.WorldRuntime;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.GameStart;

public sealed partial class ArenaGameStartShellV01 : MonoBehaviour, IArenaMapTransitionActivationSinkV01, IArenaWildernessGateActivationSinkV01
{
/// <summary>
/// In the RumorInspection stage the text is split into pages, and confirm or a left click only
/// pages forward. In every other stage the text is one page, and the player moves a cursor over the
/// choices, confirms one or clicks one.
/// </summary>
private void DrawSourceCitizenDialogue()
{
if (PlayableController == null || string.IsNullOrWhiteSpace(PlayableController.ActiveCitizenDialogue) ||
    string.IsNullOrWhiteSpace(PlayableController.ActiveCitizenDialogueName)) { CloseSourceCitizenDialoguePanel(); return; }
var choices = PlayableController.ActiveCitizenDialogueChoices;
// Keeps the cursor inside the current choice list, for example 5 with 3 choices becomes 2. With no
// choices, Math.Max holds the upper bound at 0, so the cursor becomes 0.
selectedInventoryRow = Math.Clamp(selectedInventoryRow, 0, Math.Max(0, choices.Count - 1));
var stage = PlayableController.ActiveCitizenConversationStage;
var dialoguePages = stage == ArenaCitizenConversationStageV01.RumorInspection
    ? vanilla.SourceDialoguePages(PlayableController.ActiveCitizenDialogue)
    : new[] { PlayableController.ActiveCitizenDialogue };
// A page index left over from earlier text is pulled back into this text's page range.
sourceDialoguePage = Math.Clamp(sourceDialoguePage, 0, dialoguePages.Count - 1);
var dialogue = dialoguePages[sourceDialoguePage];
// The progress is looked up by a key built from stage, page index and page text, so a change in
// any of them yields a different key.
var revealProgress = SourceDialogueOpenProgress($"CITIZEN|{stage}|{sourceDialoguePage}|{dialogue}");
vanilla.ComposeCitizenDialogue(PlayableController.ActiveCitizenDialogueName, dialogue, stage, choices, selectedInventoryRow, revealProgress);
// Keyboard back and right click behave the same: the conversation steps back one stage, or the
// panel closes when the controller reports it could not go back. The cursor resets because the
// earlier stage has a different choice list.
if (ConsumeSourceMenuBack())
{
    var wentBack = PlayableController.BackCitizenDialogue();
    selectedInventoryRow = 0;
    ResetSourceDialoguePresentation();
    if (!wentBack) CloseSourceCitizenDialoguePanel();
    return;
}
if (TryConsumeSourcePointer(1, out var backPointer))
{
    var wentBack = PlayableController.BackCitizenDialogue();
    selectedInventoryRow = 0;
    ResetSourceDialoguePresentation();
    if (!wentBack) CloseSourceCitizenDialoguePanel();
    return;
}
// Navigation is ignored while inspecting rumors; only confirm or a left click is read.
if (stage == ArenaCitizenConversationStageV01.RumorInspection)
{
    if (!IntentDown(ArenaInputIntentV01.Confirm) && !TryConsumeSourcePointer(0, out _)) return;
    if (sourceDialoguePage + 1 < dialoguePages.Count)
    {
        sourceDialoguePage++;
        RestartSourceDialogueReveal();
        return;
    }
    // After the last page the first choice, if any, is taken automatically. The conversation stage
    // may then differ from the stage captured above, so it is re-read below.
    if (choices.Count != 0) PlayableController.SelectCitizenDialogueChoice(0);
    selectedInventoryRow = 0; ResetSourceDialoguePresentation();
    // Returning to the Choices stage ends the panel only when it was opened as "DIALOGUE". Other
    // hosts, such as the service panel, keep it open.
    if (ShouldCloseCitizenPanelAfterSelection(activePanel, PlayableController.ActiveCitizenConversationStage))
    {
        CloseSourceCitizenDialoguePanel();
    }
    return;
}
var moved = ConsumeSourceMenuNavigation();
// Navigation moves the cursor and clamps it to the list, so it does not wrap.
if (moved != 0) selectedInventoryRow = Math.Clamp(selectedInventoryRow + moved, 0, Math.Max(0, choices.Count - 1));
// Confirm commits the highlighted choice and does nothing when there are no choices.
if (IntentDown(ArenaInputIntentV01.Confirm) && choices.Count != 0) { PlayableController.SelectCitizenDialogueChoice(selectedInventoryRow); selectedInventoryRow = 0; ResetSourceDialoguePresentation();
        if (ShouldCloseCitizenPanelAfterSelection(activePanel, PlayableController.ActiveCitizenConversationStage))
        {
            CloseSourceCitizenDialoguePanel();
        }
        return; }
if (!TryConsumeSourcePointer(0, out var point)) return;
// The page rectangle is tested before any choice rectangle. A click in its left half scrolls back
// six from the first visible choice, and a click in the right half scrolls forward six. For
// example, with first visible 6, left gives 0 and right gives 12, clamped to count minus 1.
var page = vanilla.CitizenDialoguePageRectangle(dialogue, choices);
if (page.Contains(point))
{
    var first = ArenaClassicGameStartRendererV01.CitizenDialogueFirstVisibleChoice(choices.Count, selectedInventoryRow);
    var direction = point.x < page.x + page.width / 2 ? -1 : 1;
    selectedInventoryRow = Math.Clamp(first + direction * 6, 0, Math.Max(0, choices.Count - 1));
    return;
}
// Choice rectangles depend on the current cursor, so the hit test uses the same scroll position
// that was just drawn.
for (var index = 0; index < choices.Count; index++)
    if (vanilla.CitizenDialogueChoiceRectangle(dialogue, choices, index, selectedInventoryRow).Contains(point))
    {
        PlayableController.SelectCitizenDialogueChoice(index); selectedInventoryRow = 0; ResetSourceDialoguePresentation();
        if (ShouldCloseCitizenPanelAfterSelection(activePanel, PlayableController.ActiveCitizenConversationStage))
        {
            CloseSourceCitizenDialoguePanel();
        }
        return;
    }
}

/// <summary>
/// When citizen dialogue runs inside a tavern's InnRumors service stage, closing ends only the
/// controller's dialogue and returns the service menu to Root. Any other host closes the whole
/// panel.
/// </summary>
private void CloseSourceCitizenDialoguePanel()
{
    if (activePanel == "SERVICE" && activeServiceMenuStage == ArenaSourceServiceMenuStageV01.InnRumors && PlayableController?.ActiveService?.Family == ArenaServiceFamilyV01.Tavern)
    {
        PlayableController.CloseCitizenDialogue();
        SetSourceServiceMenuStage(ArenaSourceServiceMenuStageV01.Root);
        return;
    }
    CloseSourcePanel();
}

/// <summary>
/// Compares the panel id ordinally, so "dialogue" in lower case returns false.
/// </summary>
public static bool ShouldCloseCitizenPanelAfterSelection(
    string activePanelId,
    ArenaCitizenConversationStageV01 conversationStage)
{
    return string.Equals(activePanelId, "DIALOGUE", StringComparison.Ordinal) &&
        conversationStage == ArenaCitizenConversationStageV01.Choices;
}

/// <summary>
/// Shows the riddle text in pages and adds the typed answer, with a trailing underscore, to the
/// final page. After a commit it shows the response text instead. A missing riddle, game or
/// renderer resets the riddle and closes the panel.
/// </summary>
private void DrawSourceDescriptiveRiddle()
{
if (activeDescriptiveRiddle == null || game == null || vanilla == null)
{
    ResetDescriptiveRiddle();
    CloseSourcePanel();
    return;
}
// Whether the riddle is answered is inferred only from a non-empty response string, which
// CommitSourceRiddleAnswer sets.
var answered = descriptiveRiddleResponse.Length != 0;
var displayedText = answered ? descriptiveRiddleResponse : activeDescriptiveRiddle.Text;
var pages = vanilla.SourceDialoguePages(displayedText);
sourceDialoguePage = Math.Clamp(sourceDialoguePage, 0, pages.Count - 1);
var finalPage = sourceDialoguePage == pages.Count - 1;
var visiblePage = pages[sourceDialoguePage];
if (!answered && finalPage)
    visiblePage = $"{visiblePage}\n\n> {descriptiveRiddleAnswer}_";
// Always one "Continue" entry with choices hidden. The reveal key includes the answered flag and
// the page text, so each typed character changes the key.
vanilla.ComposeQuestDialogue(
    "RIDDLE",
    visiblePage,
    new[] { "Continue" },
    0,
    false,
    SourceDialogueOpenProgress($"RIDDLE|{activeDescriptiveRiddle.EventId}|{answered}|{sourceDialoguePage}|{visiblePage}"));
// Escape is read from the raw GUI event and consumed with Use, then the riddle is abandoned
// without committing.
var keyboard = Event.current;
if (keyboard.type == EventType.KeyDown && keyboard.keyCode == KeyCode.Escape)
{
    keyboard.Use();
    ResetDescriptiveRiddle();
    CloseSourcePanel();
    return;
}
var pointerAdvance = TryConsumeSourcePointer(0, out _);
var keyboardAdvance = (keyboard.type == EventType.KeyDown &&
    (keyboard.keyCode == KeyCode.Return || keyboard.keyCode == KeyCode.KeypadEnter)) || IntentDown(ArenaInputIntentV01.Confirm);
// Advancing is allowed on any page but the final unanswered one. On that page, Enter instead falls
// through to commit the typed answer below.
if ((pointerAdvance || keyboardAdvance) && (!finalPage || answered))
{
    if (keyboardAdvance)
        keyboard.Use();
    if (!finalPage)
    {
        sourceDialoguePage++;
        RestartSourceDialogueReveal();
    }
    else if (descriptiveRiddleCorrect)
    {
        ResetDescriptiveRiddle();
        CloseSourcePanel();
    }
    else
    {
        descriptiveRiddleAnswer = string.Empty;
        descriptiveRiddleResponse = string.Empty;
        sourceDialoguePage = int.MaxValue;
        RestartSourceDialogueReveal();
    }
    return;
}
// Typing is accepted only on the final page of an unanswered riddle and only on KeyDown events.
if (answered || !finalPage || keyboard.type != EventType.KeyDown)
    return;
if (keyboardAdvance)
{
    keyboard.Use();
    CommitSourceRiddleAnswer();
}
else if (keyboard.keyCode == KeyCode.Backspace)
{
    // Backspace drops the last character with the range [..^1], and is still consumed on an empty
    // answer.
    if (descriptiveRiddleAnswer.Length != 0)
        descriptiveRiddleAnswer = descriptiveRiddleAnswer[..^1];
    keyboard.Use();
}
else if (keyboard.character != default(char) && !char.IsControl(keyboard.character) && descriptiveRiddleAnswer.Length < 80)
{
    // Only non-control characters are added, and only while the answer is under 80 characters, so
    // it never exceeds 80. Keys with no character, such as arrows, are left unconsumed.
    descriptiveRiddleAnswer += keyboard.character;
    keyboard.Use();
}
}

/// <summary>
/// Every door id of the chosen branch is checked against the current generator before any state
/// changes, so a missing binding throws with nothing opened. Without a game, a riddle or a current
/// generator, the method returns silently.
/// </summary>
private void CommitSourceRiddleAnswer()
{
if (activeDescriptiveRiddle == null || game == null || MapLoader?.CurrentGenerator == null)
    return;
var correct = ArenaDescriptiveTextRuntimeV01.AnswerIsCorrect(activeDescriptiveRiddle, descriptiveRiddleAnswer);
// Only the active commit branch must be fully bound. Validating the inactive branch would reject
// legal one-way content where an intentionally wrong answer fails closed.
foreach (var authoredDoorId in correct ? activeDescriptiveRiddle.CorrectDoorIds : activeDescriptiveRiddle.WrongDoorIds)
if (Array.IndexOf(MapLoader.CurrentGenerator.DoorIds, authoredDoorId) < 0)
    throw new InvalidOperationException($"DESCRIPTIVE_RIDDLE_DOOR_BINDING_MISSING:{authoredDoorId}");
var state = game.Universal.WorldRuntime.RequireCurrent();
var result = ArenaDescriptiveTextRuntimeV01.CommitRiddleAnswer(activeDescriptiveRiddle, state, descriptiveRiddleAnswer);
var mutationChanged = false;
// Each door in the commit result is opened in three places: the generator, the world state's
// DoorOpenById map and the matching runtime door, which is also unlocked.
foreach (var doorId in result.DoorIds)
{
    var doorIndex = Array.IndexOf(MapLoader.CurrentGenerator.DoorIds, doorId);
    if (doorIndex < 0)
        throw new InvalidOperationException($"DESCRIPTIVE_RIDDLE_DOOR_BINDING_MISSING:{doorId}");
    // Only a door that was closed counts as a change. Re-opening an already open door does not
    // count.
    if (!MapLoader.CurrentGenerator.IsDoorOpen(doorIndex))
        mutationChanged = true;
    MapLoader.CurrentGenerator.SetDoorOpen(doorIndex, true);
    state.DoorOpenById[doorId] = true;
    if (PlayableController != null)
    {
        // SingleOrDefault skips a missing runtime door but throws if two runtime doors share the
        // stable id.
        var runtimeDoor = PlayableController.State.Doors.SingleOrDefault(value => value.StableDoorId == doorId);
        if (runtimeDoor != null) { runtimeDoor.Open = true; runtimeDoor.Locked = false; }
    }
}
// The sequence rises at most once per commit. For example, if both result doors were already open
// and this is not the first correct commit, it stays unchanged.
if (result.FirstCorrectCommit || mutationChanged)
    state.MutationSequence++;
descriptiveRiddleCorrect = result.Correct;
descriptiveRiddleResponse = result.Response;
// The response starts from its first page.
sourceDialoguePage = 0;
RestartSourceDialogueReveal();
}

/// <summary>
/// Leaves sourceDialoguePage untouched; callers that close the panel or restart the reveal handle
/// paging.
/// </summary>
private void ResetDescriptiveRiddle()
{
activeDescriptiveRiddle = null;
descriptiveRiddleAnswer = string.Empty;
descriptiveRiddleResponse = string.Empty;
descriptiveRiddleCorrect = false;
}

/// <summary>
/// Works in two phases. While choices are hidden, input only pages through the text. On the last
/// page a single choice commits at once, and otherwise the choice list appears. Player tokens in
/// the text are filled with the character name, or with an empty string when there is no game.
/// </summary>
private void DrawSourceQuestDialogue()
{
    if (activeQuestDialogue == null || vanilla == null)
    {
        CloseSourcePanel();
        return;
    }
    var choices = activeQuestDialogue.Choices;
    selectedInventoryRow = Math.Clamp(selectedInventoryRow, 0, Math.Max(0, choices.Count - 1));
    var playerName = game?.CharacterName ?? string.Empty;
    var resolvedDialogueText = ArenaQuestNarrativeProductRuntimeV01.ResolvePlayerTokens(activeQuestDialogue.Text, playerName);
    var pages = vanilla.SourceDialoguePages(resolvedDialogueText);
    sourceDialoguePage = Math.Clamp(sourceDialoguePage, 0, pages.Count - 1);
    var pageText = pages[sourceDialoguePage];
    // The choices-visible flag is part of the reveal key, so showing the list gives a different
    // key from the last text page.
    var revealProgress = SourceDialogueOpenProgress(
        $"QUEST|{activeQuestDialogue.EventId}|{sourceDialoguePage}|" +
        $"{sourceQuestDialogueChoicesVisible}|{pageText}");
    vanilla.ComposeQuestDialogue(
        activeQuestDialogue.SpeakerName,
        pageText,
        choices,
        selectedInventoryRow,
        sourceQuestDialogueChoicesVisible,
        revealProgress);

    if (ConsumeSourceMenuBack() || TryConsumeSourcePointer(1, out _))
    {
        // Back maps to the request's own back choice when it has one, which is committed like a
        // normal selection. Otherwise the panel closes with no quest event.
        var backChoice = ArenaGeneratedQuestProductBindingV01.BackChoice(activeQuestDialogue);
        if (backChoice == ArenaQuestDialogueChoiceV01.None)
            CloseSourcePanel();
        else
            CommitQuestDialogueChoice(backChoice);
        return;
    }
    // Confirm is honored at most once per frame. OpenQuestDialogue stamps the frame it opened on,
    // so the confirm that opened the dialogue cannot also advance it.
    var advanceRequested = IntentDown(ArenaInputIntentV01.Confirm) &&
        sourceQuestDialogueConfirmFrame != Time.frameCount;
    if (advanceRequested)
        sourceQuestDialogueConfirmFrame = Time.frameCount;

    if (!sourceQuestDialogueChoicesVisible)
    {
        if (!(advanceRequested || TryConsumeSourcePointer(0, out _)))
            return;
        if (sourceDialoguePage + 1 < pages.Count)
        {
            sourceDialoguePage++;
            RestartSourceDialogueReveal();
        }
        else if (choices.Count == 1)
        {
            // With zero choices the list is still shown, but confirm and clicks then find nothing,
            // so back or right click is the only way out.
            CommitQuestDialogueChoice(ArenaGeneratedQuestProductBindingV01.ChoiceAt(activeQuestDialogue, 0));
        }
        else
        {
            sourceQuestDialogueChoicesVisible = true;
            selectedInventoryRow = 0;
            RestartSourceDialogueReveal();
        }
        return;
    }

    var moved = ConsumeSourceMenuNavigation();
    if (moved != 0)
        selectedInventoryRow = Math.Clamp(selectedInventoryRow + moved, 0, Math.Max(0, choices.Count - 1));
    if (advanceRequested && choices.Count != 0)
    {
        CommitQuestDialogueChoice(ArenaGeneratedQuestProductBindingV01.ChoiceAt(activeQuestDialogue, selectedInventoryRow));
        return;
    }
    if (!TryConsumeSourcePointer(0, out var point))
        return;
    // Clicks are hit-tested against each choice rectangle in order, and the first match is
    // committed.
    for (var index = 0; index < choices.Count; index++)
        if (vanilla.QuestDialogueChoiceRectangle(choices, index).Contains(point))
        {
            CommitQuestDialogueChoice(ArenaGeneratedQuestProductBindingV01.ChoiceAt(activeQuestDialogue, index));
            return;
        }
}

/// <summary>
/// Resets the cursor and page presentation, enters the classic input state with the current
/// left-button state and pauses the simulation.
/// </summary>
private void OpenQuestDialogue(ArenaQuestDialogueRequestV01 request)
{
    activeQuestDialogue = request;
    activePanel = "QUESTDIALOGUE";
    selectedInventoryRow = 0;
    ResetSourceDialoguePresentation();
    sourceQuestDialogueConfirmFrame = Time.frameCount;
    classicInput.EnterState(Input.GetMouseButton(0));
    ApplyProductSimulationPause(true);
}

/// <summary>
/// The request is cleared and the panel closed before the event is dispatched. If the dispatch
/// opens another quest dialogue, that new request is therefore not wiped afterward. A second commit
/// with no request does nothing.
/// </summary>
private void CommitQuestDialogueChoice(ArenaQuestDialogueChoiceV01 choice)
{
    var request = activeQuestDialogue;
    if (request == null) return;
    activeQuestDialogue = null; ResetSourceDialoguePresentation(); CloseSourcePanel();
    var result = DispatchQuestEvent(ArenaQuestEventKindV01.SourceSelectionAccepted, questEvent =>
    {
        questEvent.QuestId = request.QuestId;
        questEvent.StageId = request.StageId;
        questEvent.DialogueChoice = choice;
    });
    // Status reports the dispatch result code only when a result is returned.
    if (result != null) Status = $"QUEST DIALOGUE — {result.Code}";
}

/// <summary>
/// Reuses the character-creation sheet with the live RPG state as candidate and the allocation's
/// remaining points as the pool. Arrows or keypad plus and minus spend points, clicks pick rows or
/// adjust them, and Escape is refused. Unlike the Oghma panel, Enter does not commit; only the
/// fixed click rectangle does.
/// </summary>
private void DrawSourceLevelUp()
{
var allocation = game?.Rpg.PendingLevelUp;
// With no pending allocation the level-up is finished, which closes the panel and unpauses the
// simulation.
if (allocation == null) { FinishSourceLevelUp(); return; }
var draft = new ArenaCharacterCreationDraftV01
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
vanilla.ComposeCharacterSheet(draft, registry, true, activeAttributeIndex, paperDoll: CurrentPaperDoll());
var sheetEvent = Event.current;
var moved = ConsumeSourceMenuNavigation();
if (moved != 0)
{
    // The row index is clamped to the registry's row count, so it does not wrap.
    activeAttributeIndex = Math.Clamp(activeAttributeIndex + moved, 0, ArenaAttributeNativeRowRegistryV03.Rows.Count - 1);
    return;
}
if (sheetEvent.type == EventType.KeyDown)
{
    if (sheetEvent.keyCode == KeyCode.RightArrow || sheetEvent.keyCode == KeyCode.KeypadPlus)
    {
        sheetEvent.Use();
        ApplySourceLevelUpPoint(1);
        return;
    }
    if (sheetEvent.keyCode == KeyCode.LeftArrow || sheetEvent.keyCode == KeyCode.KeypadMinus)
    {
        sheetEvent.Use();
        ApplySourceLevelUpPoint(-1);
        return;
    }
    if (sheetEvent.keyCode == KeyCode.Escape)
    {
        // The source cannot leave this mandatory spend state until all points are placed.
        sheetEvent.Use();
        Status = "Distribute every bonus point, then select Done to commit.";
        return;
    }
}
if (!TryConsumeSourcePointer(0, out var point)) return;
// A click inside this fixed rectangle requests the commit, and the commit itself refuses while
// points remain.
if (new RectInt(15, 179, 21, 13).Contains(point))
{
    CommitSourceLevelUp();
    return;
}
// A non-zero delta means the click landed on an adjustment control of the active row. Otherwise
// the click may select another row, and a negative result means no row.
var delta = ArenaAttributeNativeRowRegistryV03.AdjustmentDeltaAt(activeAttributeIndex, point.x, point.y);
if (delta != 0)
{
    ApplySourceLevelUpPoint(delta);
    return;
}
var selectedRow = ArenaAttributeNativeRowRegistryV03.SelectableRowAt(point.x, point.y);
if (selectedRow >= 0) activeAttributeIndex = selectedRow;
}

/// <summary>
/// Adjusts the pending allocation for the active row's attribute under the character's class.
/// Vitals derived from the RPG state are refreshed after every applied change, and a change that is
/// not applied does nothing.
/// </summary>
private void ApplySourceLevelUpPoint(int delta)
{
if (game == null) return;
var selected = ArenaAttributeNativeRowRegistryV03.ByRow(activeAttributeIndex);
var result = ArenaCharacterRuntimeV01.AdjustPendingLevelUp(game.Rpg, registry.Class(game.Rpg.ClassId), selected.AttributeId, delta);
if (!result.Applied) return;
PlayableController?.RefreshCanonicalVitalsFromRpg();
if (result.Completed) Status = "All bonus points distributed. Select Done to commit.";
}

/// <summary>
/// Maps failure codes to messages: "LEVEL_UP_POINTS_REMAINING" gets the distribute-all message, and
/// any other code reports that no allocation is pending.
/// </summary>
private void CommitSourceLevelUp()
{
    if (game == null) return;
    // The allocation is read before the commit call, so the trace receives it as it was before
    // committing.
    var allocation = game.Rpg.PendingLevelUp;
    var result = ArenaCharacterRuntimeV01.CommitPendingLevelUp(game.Rpg);
    if (!result.Committed)
    {
        Status = result.Code == "LEVEL_UP_POINTS_REMAINING"
            ? "You must distribute all your bonus points."
            : "No level-up allocation is pending.";
        return;
    }
    // Without an allocation the id is built from the state after the commit, for example level 5
    // with 1200 experience gives "LEVELUP-COMMIT:5:1200".
    var transactionId = allocation?.TransactionId ??
        $"LEVELUP-COMMIT:{game.Rpg.DisplayLevel}:{game.Rpg.Experience}";
    EmitAttributeTrace("LEVEL_UP_COMMITTED", "CommitSourceLevelUp", transactionId, allocation, game.Rpg);
    FinishSourceLevelUp();
}

/// <summary>
/// Clears the panel and any descriptive text, re-enters the input states with the currently held
/// mouse and attack buttons, refreshes vitals and unpauses the simulation.
/// </summary>
private void FinishSourceLevelUp()
{
    activePanel = "";
    activeDescriptiveText = "";
    activeDescriptiveTextExpiresAt = 0f;
    classicInput.EnterState(Input.GetMouseButton(0));
    attackInputEdge.EnterBoundary(AttackInputHeld());
    PlayableController?.RefreshCanonicalVitalsFromRpg();
    ApplyProductSimulationPause(false);
    Status = game == null ? "LEVEL UP COMPLETE" : $"LEVEL {game.Rpg.DisplayLevel} — ATTRIBUTES COMMITTED";
}

/// <summary>
/// Opens only when an Oghma allocation is pending, starting on the first attribute row with the
/// simulation paused.
/// </summary>
private void OpenSourceOghmaAllocation()
{
    if (game?.Rpg.PendingOghmaAllocation == null) return;
    activeAttributeIndex = 0;
    activePanel = "OGHMA";
    classicInput.EnterState(Input.GetMouseButton(0));
    attackInputEdge.EnterBoundary(AttackInputHeld());
    ApplyProductSimulationPause(true);
    Status = "OGHMA INFINIUM — DISTRIBUTE EVERY POINT";
}

/// <summary>
/// Same controls as the level-up sheet, but Enter also commits once no points remain.
/// </summary>
private void DrawSourceOghmaAllocation()
{
    var allocation = game?.Rpg.PendingOghmaAllocation;
    if (allocation == null)
    {
        CloseSourcePanel();
        return;
    }
    // The sheet shows a projection built from a Save and Load round trip of the live state. Its
    // encoded attributes are replaced with a new dictionary of the draft values, so the draft
    // values are what the sheet displays.
    var rpgProjection = ArenaGlobalRpgPersistenceV01.Load(ArenaGlobalRpgPersistenceV01.Save(game.Rpg));
    rpgProjection.AttributesEncoded = new Dictionary<string, byte>(
        allocation.DraftAttributesEncoded,
        StringComparer.Ordinal);
    var draft = new ArenaCharacterCreationDraftV01
    {
        Choice = new ArenaCharacterCreationChoiceV01
        {
            Name = game.CharacterName,
            RaceId = game.Rpg.RaceId,
            ClassId = game.Rpg.ClassId,
            SexVariant = game.SexVariant,
            PortraitId = game.PortraitId
        },
        CandidateRpgState = rpgProjection,
        AttributePool = allocation.RemainingPoints
    };
    vanilla.ComposeCharacterSheet(
        draft,
        registry,
        true,
        activeAttributeIndex,
        paperDoll: CurrentPaperDoll());
    var sheetEvent = Event.current;
    var moved = ConsumeSourceMenuNavigation();
    if (moved != 0)
    {
        activeAttributeIndex = Math.Clamp(activeAttributeIndex + moved, 0, ArenaAttributeNativeRowRegistryV03.Rows.Count - 1);
        return;
    }
    if (sheetEvent.type == EventType.KeyDown)
    {
        if (sheetEvent.keyCode == KeyCode.RightArrow || sheetEvent.keyCode == KeyCode.KeypadPlus)
        {
            sheetEvent.Use();
            ApplySourceOghmaPoint(1);
            return;
        }
        if (sheetEvent.keyCode == KeyCode.LeftArrow || sheetEvent.keyCode == KeyCode.KeypadMinus)
        {
            sheetEvent.Use();
            ApplySourceOghmaPoint(-1);
            return;
        }
        if (sheetEvent.keyCode == KeyCode.Escape)
        {
            sheetEvent.Use();
            Status = "The Oghma Infinium must be completed; distribute every point.";
            return;
        }
        // Enter commits only at zero remaining points; otherwise the key is ignored.
        if ((sheetEvent.keyCode == KeyCode.Return || sheetEvent.keyCode == KeyCode.KeypadEnter) &&
            allocation.RemainingPoints == 0)
        {
            sheetEvent.Use();
            CommitSourceOghma();
            return;
        }
    }
    if (!TryConsumeSourcePointer(0, out var point))
        return;
    if (new RectInt(15, 179, 21, 13).Contains(point))
    {
        CommitSourceOghma();
        return;
    }
    var delta = ArenaAttributeNativeRowRegistryV03.AdjustmentDeltaAt(activeAttributeIndex, point.x, point.y);
    if (delta != 0)
    {
        ApplySourceOghmaPoint(delta);
        return;
    }
    var selectedRow = ArenaAttributeNativeRowRegistryV03.SelectableRowAt(point.x, point.y);
    if (selectedRow >= 0)
        activeAttributeIndex = selectedRow;
}

/// <summary>
/// Vitals are not refreshed per point here; CommitSourceOghma refreshes them after a successful
/// commit.
/// </summary>
private void ApplySourceOghmaPoint(int delta)
{
    if (game == null) return;
    var selected = ArenaAttributeNativeRowRegistryV03.ByRow(activeAttributeIndex);
    var result = ArenaArtifactInventoryUseRuntimeV01.AdjustOghma(game.Rpg, selected.AttributeId, delta);
    if (result.Completed)
        Status = "All Oghma points distributed. Select Done to commit.";
}

/// <summary>
/// Commits against the character's class. The code "OGHMA_POINTS_REMAINING" gets the distribute-all
/// message, and any other failure reports that nothing is pending.
/// </summary>
private void CommitSourceOghma()
{
    if (game == null) return;
    var result = ArenaArtifactInventoryUseRuntimeV01.CommitOghma(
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
    // The shared cursor is clamped to the current inventory, for example 4 items give at most 3. A
    // missing controller or an empty inventory gives 0.
    selectedInventoryRow = Math.Clamp(
        selectedInventoryRow,
        0,
        Math.Max(0, PlayableController?.CanonicalInventory.Count - 1 ?? 0));
    PlayableController?.RefreshCanonicalVitalsFromRpg();
    ApplyProductSimulationPause(false);
    AddMessage(
        "The Oghma Infinium has increased your attributes.",
        ArenaPlayerMessageTypeV03.System);
}
}
