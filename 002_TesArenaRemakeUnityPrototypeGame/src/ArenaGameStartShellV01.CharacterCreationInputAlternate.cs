/*
 * Drives the classic character-creation screens of the game start shell, from the main and load
 * menus through class choice, questionnaire, name, gender, race dialogs, attributes, appearance
 * and the final commit, and then starts or cancels direct cinematics. Most handlers read Unity's
 * Event.current, hit-test fixed rectangles through vanilla.Click or vanilla.TryPointer, and move
 * on by calling SetClassicState with a screen value and a title constant. Mouse presses are
 * claimed through classicInput.TryConsumePointerDown so one press acts only once. The handlers
 * share the draft being built, the quiz fields, the direct-class scroll fields and
 * activeAttributeIndex. The race screens hand each step to raceFlow and then mirror
 * raceFlow.State.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.RpgSystems;
using TesArenaRemake.UnityPrototype.DevRoom.MapImport;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.GameStart
{
    public sealed partial class ArenaGameStartShellV01 : MonoBehaviour, IArenaMapTransitionActivationSinkV01, IArenaWildernessGateActivationSinkV01
    {
        /// <summary>
        /// Number of class rows the direct list shows at once. It bounds both the clicked row index
        /// and the furthest scroll position; for example, with 18 classes the first visible row can
        /// go up to 12.
        /// </summary>
        private const int DirectClassVisibleRows = 6;
        /// <summary>
        /// Each title constant is passed with its screen as the second argument of SetClassicState.
        /// </summary>
        private const string ClassMethodScreenTitle = "CLASS METHOD SELECTION";
        private const string DirectClassSelectionTitle = "DIRECT CLASS SELECTION";
        private const string QuestionnaireInstructionTitle = "QUESTIONNAIRE INSTRUCTIONS";
        private const string QuestionnaireScreenTitle = "QUESTIONNAIRE";
        private const string QuestionnaireResultTitle = "GENERATED CLASS RESULT";
        private const string ClassConfirmationTitle = "CLASS CONFIRMATION";
        private const string NameEntryScreenTitle = "NAME ENTRY";
        private const string GenderScreenTitle = "GENDER SELECTION";
        private const string RaceMapScreenTitle = "RACE MAP SELECTION";
        private const string RaceNarrativeTitle = "RACE PROVINCE INFORMATION";
        private const string RaceConfirmationTitle = "RACE PROVINCE CONFIRMATION";
        private const string RaceLoreTitle = "RACE LORE";
        private const string RaceClassGuidanceTitle = "RACE CLASS GUIDANCE";
        private const string RaceFinalMessageTitle = "RACE FINAL MESSAGE";
        private const string RaceCommitTitle = "RACE COMMIT";
        private const string RaceToAttributesTitle = "RACE TO ATTRIBUTES";
        private const string AttributesScreenTitle = "ATTRIBUTE GENERATION";
        private const string AttributeBonusInstructionTitle = "BONUS POINT ALLOCATION";
        private const string StatisticsReviewTitle = "SAVE OR REROLL STATISTICS";
        private const string AppearanceInstructionTitle = "APPEARANCE INSTRUCTIONS";
        private const string AppearanceScreenTitle = "APPEARANCE SELECTION";
        private const string FinalCommitTitle = "FINAL CHARACTER COMMIT";
        private void HandleSourceMainMenuInput()
        {
            // Three stacked buttons tested in an else-if chain, so at most one acts per event: the
            // top one opens the load panel, the middle one starts a new game and the bottom one
            // quits.
            if (vanilla.Click(new RectInt(82, 45, 158, 38), classicInput)) mainMenuLoadVisible = true; else if (vanilla.Click(new RectInt(82, 87, 158, 39), classicInput)) BeginNewGame(); else if (vanilla.Click(new RectInt(82, 139, 158, 38), classicInput)) Application.Quit();
        }
        private string[] ClassicLoadSlotLabels()
        {
            // One label for each of the ten save slots, indexes 0 to 9.
            return Enumerable.Range(0, 10).Select(SourceSlotLabel).ToArray();
        }
        private void HandleSourceLoadMenuInput()
        {
            // Escape or Backspace closes the panel. Up and Down wrap around the ten slots: from 0,
            // (0+10-1)%10 gives 9, and from 9, (9+1)%10 gives 0. Enter asks to load the selected
            // slot. Clicking a slot only selects it, the lower-left button loads and the
            // lower-right one closes. Each key branch calls Use and returns, so one event does one
            // thing.
            Event current=Event.current; if(current.type==EventType.KeyDown&&(current.keyCode==KeyCode.Escape||current.keyCode==KeyCode.Backspace)){current.Use(); mainMenuLoadVisible=false; return;} if(current.type==EventType.KeyDown&&current.keyCode==KeyCode.UpArrow){current.Use(); selectedSaveSlot=(selectedSaveSlot+10-1)%10; return;} if(current.type==EventType.KeyDown&&current.keyCode==KeyCode.DownArrow){current.Use(); selectedSaveSlot=(selectedSaveSlot+1)%10; return;} if(current.type==EventType.KeyDown&&(current.keyCode==KeyCode.Return||current.keyCode==KeyCode.KeypadEnter)){current.Use(); RequestLoadGame(); return;} for(int index=0;index<10;index++)if(vanilla.Click(ArenaClassicGameStartRendererV01.SaveSlotRectangle(index),classicInput)){selectedSaveSlot=index; return;} if(vanilla.Click(new RectInt(219,169,40,24),classicInput))RequestLoadGame(); else if(vanilla.Click(new RectInt(261,169,54,24),classicInput))mainMenuLoadVisible=false;
        }
        // r[impl game_start.character.classic_method_dialog]
        private void HandleSourceClassMethodInput()
        {
            if (draft == null)
                return;
            // The upper button picks the questionnaire path and the lower one picks the direct
            // class list.
            if (vanilla.Click(new RectInt(72, 103, 175, 35), classicInput))
            {
                draft.Choice.ClassPath = ArenaCharacterCreationPathV01.Questionnaire;
                // Clearing the answers and the index matters on re-entry, because "No" on class
                // confirmation returns to this dialog.
                quizAnswers.Clear();
                quizIndex = 0;
                // A new generator is built from the draft's GenerationSeed on each press and then
                // used to pick this run's question set.
                var rng = new ArenaRpgRngV01(draft.Choice.GenerationSeed);
                selectedQuestions = ArenaQuestionnaireRuntimeV01.SelectQuestions(questions, rng);
                SetClassicState(ArenaGameStartScreenV01.QuestionnaireInstructions, QuestionnaireInstructionTitle);
            }
            else if (vanilla.Click(new RectInt(72, 143, 175, 35), classicInput))
            {
                draft.Choice.ClassPath = ArenaCharacterCreationPathV01.DirectSelection;
                // The direct list opens scrolled to the top, with -1 meaning no row is
                // highlighted.
                directClassFirstVisible = 0;
                directClassSelected = -1;
                SetClassicState(ArenaGameStartScreenV01.DirectClassSelection, DirectClassSelectionTitle);
            }
        }
        // r[impl game_start.character.questionnaire_instructions]
        // r[impl game_start.screen.sequence_guards]
        private void HandleQuestionnaireInstructionInput()
        {
            Event current = Event.current;
            // Short-circuiting means TryConsumePointerDown is called only for a left mouse press.
            // Keypad Enter is not accepted here, unlike in TryConsumeClassicAdvance.
            bool primary = current.type == EventType.MouseDown && current.button == 0 && classicInput.TryConsumePointerDown();
            bool advanced = current.type == EventType.KeyDown &&
                current.keyCode is KeyCode.Return or KeyCode.Space;
            if (!primary && !advanced)
                return;
            current.Use();
            SetClassicState(ArenaGameStartScreenV01.Questionnaire, QuestionnaireScreenTitle);
        }
        // r[impl game_start.character.questionnaire]
        private void HandleSourceQuestionInput()
        {
            Event current = Event.current;
            // quizIndex stays in 0..9 on this screen, because reaching 10 switches to the result
            // screen. selectedQuestions must therefore hold at least ten questions.
            ArenaQuestionV01 question = selectedQuestions[quizIndex];
            // Upper bound for every scroll change below.
            int maximumScrollLine = vanilla.QuestionnaireMaximumScrollLine(question);
            if (current.type == EventType.ScrollWheel)
            {
                // Only the sign of the wheel delta counts, so each wheel event moves one line
                // whatever its size.
                int direction = current.delta.y > 0 ? 1 : current.delta.y < 0 ? -1 : 0;
                if (direction != 0)
                {
                    questionnaireScrollLine = Math.Clamp(
                        questionnaireScrollLine + direction,
                        0,
                        maximumScrollLine);
                    current.Use();
                    return;
                }
            }
            if (current.type == EventType.KeyDown)
            {
                // Arrows move one line, Page keys move eight, and Home and End jump to the ends.
                // Any other key leaves the value unchanged.
                int requestedScroll = current.keyCode switch
                {
                    KeyCode.UpArrow => questionnaireScrollLine - 1,
                    KeyCode.DownArrow => questionnaireScrollLine + 1,
                    KeyCode.PageUp => questionnaireScrollLine - 8,
                    KeyCode.PageDown => questionnaireScrollLine + 8,
                    KeyCode.Home => 0,
                    KeyCode.End => maximumScrollLine,
                    _ => questionnaireScrollLine
                };
                if (requestedScroll != questionnaireScrollLine ||
                    current.keyCode is KeyCode.Home or KeyCode.End)
                {
                    questionnaireScrollLine = Math.Clamp(
                        requestedScroll,
                        0,
                        maximumScrollLine);
                    current.Use();
                    return;
                }
            }
            int selected = -1;
            // Letter keys A, B and C choose answers 0, 1 and 2.
            if (current.type == EventType.KeyDown)
                selected = current.keyCode switch
                {
                    KeyCode.A => 0,
                    KeyCode.B => 1,
                    KeyCode.C => 2,
                    _ => -1
                };
            // Clicks are hit-tested only when no letter key already chose an answer.
            if (selected < 0 && current.type == EventType.MouseDown &&
                current.button == 0 && vanilla.TryPointer(out Vector2Int pointer))
            {
                // A click on a scroll target sets the scroll line directly and ends the event
                // instead of counting as an answer.
                if (vanilla.TryQuestionnaireScrollTargetAt(
                    pointer,
                    questionnaireScrollLine,
                    maximumScrollLine,
                    out int requestedScrollLine))
                {
                    // If classicInput has already consumed this press, the event is left
                    // untouched.
                    if (!classicInput.TryConsumePointerDown())
                        return;
                    questionnaireScrollLine = requestedScrollLine;
                    current.Use();
                    return;
                }
                // The answer hit-test depends on the current scroll line, because scrolling moves
                // the answer rows.
                selected = vanilla.QuestionnaireAnswerAt(
                    question,
                    questionnaireScrollLine,
                    pointer);
                // A hit is dropped when the press was already consumed.
                if (selected >= 0 && !classicInput.TryConsumePointerDown())
                    selected = -1;
            }
            // This check also covers keys. For example, C on a question with two answers gives 2,
            // which is out of range, so nothing happens.
            if (selected < 0 || selected >= question.Answers.Count)
                return;
            current.Use();
            // The answer's label is stored, not its index, and Score later reads these labels.
            quizAnswers.Add(question.Answers[selected].Label);
            quizIndex++;
            // Each new question starts scrolled to the top.
            questionnaireScrollLine = 0;
            // After the tenth answer, the questions, labels and class vectors are scored and the
            // resulting class id is written into the draft.
            if (quizIndex == 10)
            {
                // r[impl game_start.character.questionnaire_guidance]
                ArenaQuestionnaireScoreV01 score = ArenaQuestionnaireRuntimeV01.Score(
                    selectedQuestions,
                    quizAnswers,
                    classVectors);
                draft.Choice.ClassId = score.ClassId;
                SetClassicState(
                    ArenaGameStartScreenV01.QuestionnaireResult,
                    QuestionnaireResultTitle);
            }
        }
        // r[impl game_start.character.class_confirmation]
        private void HandleSourceClassConfirmationInput()
        {
            // The upper button accepts the class and moves to name entry. The lower one returns to
            // the class method dialog, where either choice resets its own path's state.
            if (vanilla.Click(new RectInt(55, 111, 210, 44), classicInput))
                SetClassicState(ArenaGameStartScreenV01.NameEntry, NameEntryScreenTitle);
            else if (vanilla.Click(new RectInt(55, 156, 210, 44), classicInput))
                SetClassicState(ArenaGameStartScreenV01.ClassMethodDialog, ClassMethodScreenTitle);
        }
        private void ComposeSourceDirectClass()
        {
            // Each class is paired with its registry index before sorting by OriginalName in
            // ordinal order, so a sorted row can be mapped back to its id. The dialog opening
            // ramps from 0 to 1 over 0.65 seconds after stateEntered; for example, 0.325 s gives
            // 0.5.
            var classes = registry.Classes.Select((value,id)=>(id,name:value.OriginalName)).OrderBy(value=>value.name,StringComparer.Ordinal).ToArray();
            float openProgress=Mathf.Clamp01((Time.realtimeSinceStartup-stateEntered)/0.65f);
            vanilla.ComposeDirectClass(classes.Select(value=>value.name).ToArray(),directClassFirstVisible,directClassSelected,openProgress);
        }
        // r[impl game_start.character.direct_class]
        private void HandleSourceDirectClassInput()
        {
            // This sort must match ComposeSourceDirectClass so that a clicked row is the same row
            // that was drawn.
            var classes = registry.Classes.Select((value, id) => (id, name: value.OriginalName))
                .OrderBy(value => value.name, StringComparer.Ordinal).ToArray();
            // The up arrow scrolls back one row, down to a floor of 0. The down arrow scrolls
            // forward one row, up to a cap of the class count minus the visible rows.
            if (vanilla.Click(new RectInt(60, 15, 12, 12), classicInput))
                directClassFirstVisible = Math.Max(0, directClassFirstVisible - 1);
            else if (vanilla.Click(new RectInt(60, 110, 12, 12), classicInput))
                directClassFirstVisible = Math.Min(
                    classes.Length - DirectClassVisibleRows,
                    directClassFirstVisible + 1);
            else if (Event.current.type == EventType.MouseDown && Event.current.button == 0 &&
                     vanilla.TryPointer(out Vector2Int pointer))
            {
                // A 66-pixel-high list made of six rows of 11 pixels each, starting at y = 45.
                RectInt list = new RectInt(84, 45, 150, 66);
                if (list.Contains(pointer))
                {
                    // The row comes from the vertical offset. For example, y = 78 gives (78-45)/11
                    // = 3. The clamp keeps the result within the six visible rows.
                    int visibleRow = Math.Clamp((pointer.y - 45) / 11, 0, DirectClassVisibleRows - 1);
                    int selected = directClassFirstVisible + visibleRow;
                    // Rows below the end of a short list are ignored.
                    if (selected < classes.Length)
                    {
                        if (!classicInput.TryConsumePointerDown())
                            return;
                        Event.current.Use();
                        directClassSelected = selected;
                        // The registry index is stored, not the sorted position.
                        draft.Choice.ClassId = classes[selected].id;
                        SetClassicState(
                            ArenaGameStartScreenV01.ClassConfirmation,
                            ClassConfirmationTitle);
                    }
                }
            }
        }
        // r[impl game_start.character.name_entry]
        private void HandleSourceNameInput()
        {
            // Only key presses are handled here.
            if (draft == null || Event.current.type != EventType.KeyDown) return;
            Event e = Event.current;
            // Backspace removes the last character when the name is not empty.
            if (e.keyCode == KeyCode.Backspace && draft.Choice.Name.Length > 0) draft.Choice.Name = draft.Choice.Name[..^1];
            else if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter)
            {
                // Enter moves on only when ValidateName accepts the name. Otherwise its message is
                // shown in Status and the screen stays.
                if (ArenaCharacterCreationRuntimeV01.ValidateName(draft.Choice.Name, out string message))
                    SetClassicState(ArenaGameStartScreenV01.GenderSelection, GenderScreenTitle);
                else
                    Status = message;
            }
            else if (draft.Choice.Name.Length < 25 &&
                     (e.character == ' ' || char.IsLetter(e.character)))
                draft.Choice.Name += e.character;
            else return;
            // Keys that match no branch return before this line and stay unconsumed.
            e.Use();
        }
        // r[impl game_start.character.sex_province]
        private void HandleSourceGenderInput()
        {
            // The upper button calls SetSex(false) and the lower one SetSex(true). Both continue
            // to the race map.
            if (vanilla.Click(new RectInt(72, 103, 175, 35), classicInput))
            {
                SetSex(false);
                SetClassicState(ArenaGameStartScreenV01.RaceMapSelection, RaceMapScreenTitle);
            }
            else if (vanilla.Click(new RectInt(72, 143, 175, 35), classicInput))
            {
                SetSex(true);
                SetClassicState(ArenaGameStartScreenV01.RaceMapSelection, RaceMapScreenTitle);
            }
        }
        // r[impl game_start.character.intent_machine]
        private void HandleSourceRaceHover()
        {
            // Away from the race map, raceFlow receives -1 as the hover.
            if (ScreenState != ArenaGameStartScreenV01.RaceMapSelection)
            {
                raceFlow.UpdateHover(-1);
                return;
            }

            // With no pointer position the hover is -1. Otherwise it is the race the race map
            // reports under the pointer.
            raceHoverId = vanilla.TryPointer(out Vector2Int p)
                ? vanilla.Compositor.RaceMap.RaceAt(p.x, p.y)
                : -1;
            raceFlow.UpdateHover(raceHoverId);
        }

        // r[impl game_start.character.intent_machine]
        private void HandleSourceRaceInput()
        {
            // A race click needs a hovered race and a left mouse press.
            if (draft == null || raceHoverId < 0 || Event.current.type != EventType.MouseDown || Event.current.button != 0)
                return;
            if (!classicInput.TryConsumePointerDown())
                return;
            // raceFlow can refuse the selection, and by then the press has already been consumed.
            if (!raceFlow.SelectHoveredRace())
                return;
            // The pending race id is frozen so the dialogs below keep indexing ProvinceNames and
            // RacePlurals with the chosen race, whatever the hover does later.
            raceDialogFrozenId = raceFlow.PendingRaceId;
            Event.current.Use();
            // The next screen comes from raceFlow.State rather than a fixed value.
            SetClassicState(raceFlow.State, RaceNarrativeTitle);
        }

        // r[impl game_start.screen.classic_state]
        private void ComposeRaceProvinceInformation(float openProgress)
        {
            // Null button labels give a dialog with text only.
            vanilla.ComposeRaceDialog(raceDialogFrozenId, $"Thou hast chosen {ProvinceNames[raceDialogFrozenId]},\nland of the {RacePlurals[raceDialogFrozenId]}.", null, null, openProgress);
        }

        private void HandleRaceProvinceInformationInput()
        {
            if (!TryConsumeClassicAdvance())
                return;
            // raceFlow decides whether the information step may advance. If it does not, the
            // screen stays.
            if (raceFlow.AdvanceInformation())
                SetClassicState(raceFlow.State, RaceConfirmationTitle);
        }

        private void ComposeProvinceConfirmation(float openProgress)
        {
            // Same text as the information dialog, plus the question and the Yes and No buttons.
            vanilla.ComposeRaceDialog(raceDialogFrozenId, $"Thou hast chosen {ProvinceNames[raceDialogFrozenId]},\nland of the {RacePlurals[raceDialogFrozenId]}.\nWouldst thou accept this\nas thy home?", "Yes", "No", openProgress);
        }

        private void HandleProvinceConfirmationInput()
        {
            Event keyboard = Event.current;
            // The Y and N keys mirror the two buttons. Because of the || short-circuit, Click is
            // not evaluated when the key already matched.
            bool keyboardYes = keyboard.type == EventType.KeyDown && keyboard.keyCode == KeyCode.Y;
            bool keyboardNo = keyboard.type == EventType.KeyDown && keyboard.keyCode == KeyCode.N;
            if (keyboardYes || vanilla.Click(new RectInt(35, 111, 250, 44), classicInput))
            {
                if (keyboardYes)
                    keyboard.Use();
                if (raceFlow.ChooseProvince(true))
                    SetClassicState(raceFlow.State, RaceLoreTitle);
            }
            else if (keyboardNo || vanilla.Click(new RectInt(35, 156, 250, 44), classicInput))
            {
                if (keyboardNo)
                    keyboard.Use();
                // Declining clears the stored hover so the map does not act on a stale race before
                // the next hover update.
                raceHoverId = -1;
                if (raceFlow.ChooseProvince(false))
                    SetClassicState(raceFlow.State, RaceMapScreenTitle);
            }
        }

        private void ComposeRaceNarrative(float openProgress)
        {
            // Both the registry and the draft are required. If either is missing, this throws with
            // the given code.
            ArenaGlobalRpgRegistryV01 dataRegistry = registry ?? throw new InvalidOperationException(
                "CLASSIC_RACE_REGISTRY_REQUIRED");
            ArenaCharacterCreationDraftV01 currentDraft = draft ?? throw new InvalidOperationException(
                "CLASSIC_RACE_DRAFT_REQUIRED");
            string className = dataRegistry.Class(currentDraft.Choice.ClassId).OriginalName;
            string recommendation = ClassRecommendation(currentDraft.Choice.ClassId);
            // ScreenState picks the text: lore, class guidance, or the closing message for any
            // other state.
            string text = ScreenState switch
            {
                ArenaGameStartScreenV01.RaceLore => SourceRaceLoreText(className, currentDraft.Choice.Name, ProvinceNames[raceDialogFrozenId], RacePlurals[raceDialogFrozenId]),
                ArenaGameStartScreenV01.RaceClassGuidance => $"Thy body and mind must be\n{recommendation}\nif thou art to succeed\nas a {className}.",
                _ => "Go ye now in peace.\nLet thy fate be written\nin the Elder Scrolls...",
            };
            vanilla.ComposeRaceDialog(raceDialogFrozenId, text, null, null, openProgress);
        }

        /// <summary>
        /// Builds the three-line lore text from the class, name, province and race plural.
        /// </summary>
        public static string SourceRaceLoreText(
            string className,
            string characterName,
            string province,
            string racePlural) =>
            $"Then thou wilt be known as the {className}\n" +
            $"{characterName}, who wouldst call {province},\n" +
            $"land of the {racePlural}, his home.";

        /// <summary>
        /// Looks up a recommendation phrase by class id. The clamp maps out-of-range ids to an end
        /// entry; for example, -1 gives "intelligent and willful" and 30 gives "strong and
        /// willful".
        /// </summary>
        private static string ClassRecommendation(int classId)
        {
            string[] values =
            {
                "intelligent and willful", "strong and intelligent", "quick and intelligent",
                "intelligent and agile", "intelligent and willful", "agile and intelligent",
                "intelligent and personable", "agile and quick", "strong and intelligent", "agile and quick",
                "agile and intelligent", "strong and agile", "agile and hardy", "strong and agile",
                "strong and intelligent", "strong and hardy", "strong and hardy", "strong and willful"
            };
            return values[Math.Clamp(classId, 0, values.Length - 1)];
        }

        private void HandleRaceNarrativeInput()
        {
            if (!TryConsumeClassicAdvance())
                return;
            ArenaGameStartScreenV01 previous = raceFlow.State;
            // Nothing changes unless raceFlow advances and its state actually differs from before.
            if (!raceFlow.AdvanceNarrative() || raceFlow.State == previous)
                return;
            // Any state other than guidance or the final message takes the commit title.
            string title = raceFlow.State switch
            {
                ArenaGameStartScreenV01.RaceClassGuidance => RaceClassGuidanceTitle,
                ArenaGameStartScreenV01.RaceFinalMessage => RaceFinalMessageTitle,
                _ => RaceCommitTitle
            };
            SetClassicState(raceFlow.State, title);
        }

        private void CommitPendingRace()
        {
            // raceFlow must accept the commit first.
            if (draft == null || !raceFlow.Commit()) return;
            // The current portrait index is read before the race changes, so the new race's
            // portrait id keeps the same index.
            int portrait = ParsePortrait(draft.Choice.PortraitId);
            draft.Choice.RaceId = raceFlow.CommittedRaceId;
            draft.Choice.PortraitId = ArenaCharacterCreationRuntimeV01.PortraitId(raceFlow.CommittedRaceId, draft.Choice.SexVariant, portrait);
            SetClassicState(raceFlow.State, RaceToAttributesTitle);
        }

        /// <summary>
        /// Returns true for a left press that classicInput has not yet consumed, or for Return,
        /// KeypadEnter or Space. The event is used in either case. It returns false for anything
        /// else, including a press that was already consumed.
        /// </summary>
        private bool TryConsumeClassicAdvance()
        {
            Event current = Event.current;
            if (current.type == EventType.MouseDown && current.button == 0)
            {
                if (!classicInput.TryConsumePointerDown())
                    return false;
                current.Use();
                return true;
            }
            if (current.type == EventType.KeyDown &&
                current.keyCode is KeyCode.Return or KeyCode.KeypadEnter or KeyCode.Space)
            {
                current.Use();
                return true;
            }
            return false;
        }

        private void HandleAttributesInstructionInput()
        {
            Event current = Event.current;
            // Same advance rule as the questionnaire instructions: a left press or Return or
            // Space, but not KeypadEnter.
            bool primary = current.type == EventType.MouseDown && current.button == 0 && classicInput.TryConsumePointerDown();
            bool advanced = current.type == EventType.KeyDown && current.keyCode is KeyCode.Return or KeyCode.Space;
            if (!primary && !advanced) return;
            current.Use();
            SetClassicState(ArenaGameStartScreenV01.AttributeBonusAllocation, AttributeBonusInstructionTitle);
        }

        // r[impl game_start.character.native_row_machine]
        private void HandleSourceAttributeInput()
        {
            // Needs a candidate RPG state and a left press with a known pointer position.
            if (draft?.CandidateRpgState == null || Event.current.type != EventType.MouseDown ||
                Event.current.button != 0 || !vanilla.TryPointer(out Vector2Int pointer))
                return;
            // The attribute list is validated against the native row table on every click, before
            // any row lookup.
            ArenaAttributeNativeRowRegistryV03.Validate(registry.Attributes);
            ArenaAttributeNativeRowV03 activeRow =
                ArenaAttributeNativeRowRegistryV03.ByRow(activeAttributeIndex);
            // A nonzero delta means the pointer is on an adjuster of the active row, so that row's
            // attribute changes by the delta.
            int delta = ArenaAttributeNativeRowRegistryV03.AdjustmentDeltaAt(
                activeAttributeIndex, pointer.x, pointer.y);
            if (delta != 0)
            {
                if (!classicInput.TryConsumePointerDown())
                    return;
                ApplyCharacterCreationAttribute(
                    activeRow.AttributeId,
                    delta,
                    "HandleSourceAttributeInput");
                Event.current.Use();
                return;
            }
            // Otherwise a click on a row makes that row active.
            int selectableRow = ArenaAttributeNativeRowRegistryV03.SelectableRowAt(
                pointer.x, pointer.y);
            if (selectableRow >= 0)
            {
                if (!classicInput.TryConsumePointerDown())
                    return;
                activeAttributeIndex = selectableRow;
                Event.current.Use();
                return;
            }
            // The done button is accepted only once the bonus pool is exactly zero. Otherwise
            // Status asks for the rest to be spent.
            if (new RectInt(15, 179, 21, 13).Contains(pointer))
            {
                if (!classicInput.TryConsumePointerDown())
                    return;
                Event.current.Use();
                if (draft.AttributePool == 0)
                    SetClassicState(ArenaGameStartScreenV01.StatisticsReview, StatisticsReviewTitle);
                else
                    Status = "You must distribute all your bonus points.";
            }
        }

        private void HandleStatisticsChoiceInput()
        {
            // The upper button keeps the statistics and goes to appearance. The lower one rerolls
            // the candidate, resets the active row to the first and returns to attribute
            // generation.
            if (vanilla.Click(new RectInt(95, 91, 130, 17), classicInput)) SetClassicState(ArenaGameStartScreenV01.AppearanceInstruction, AppearanceInstructionTitle);
            else if (vanilla.Click(new RectInt(95, 111, 130, 17), classicInput))
            {
                GenerateCharacterCreationCandidate(true, "HandleStatisticsChoiceInput");
                activeAttributeIndex = 0;
                SetClassicState(ArenaGameStartScreenV01.AttributeGeneration, AttributesScreenTitle);
            }
        }

        private void HandleAppearanceInstructionInput()
        {
            Event current = Event.current;
            bool primary = current.type == EventType.MouseDown && current.button == 0 && classicInput.TryConsumePointerDown();
            bool advanced = current.type == EventType.KeyDown && current.keyCode is KeyCode.Return or KeyCode.Space;
            if (!primary && !advanced) return;
            current.Use();
            SetClassicState(ArenaGameStartScreenV01.AppearanceSelection, AppearanceScreenTitle);
        }

        // r[impl game_start.character.appearance]
        private void HandleSourceAppearanceInput()
        {
            if (draft == null || Event.current.type != EventType.MouseDown || Event.current.button != 0 || !vanilla.TryPointer(out Vector2Int p))
                return;
            // The press is claimed before hit-testing, so a click outside every button still
            // consumes it, though the event itself is not used.
            if (!classicInput.TryConsumePointerDown())
                return;
            int portrait = ParsePortrait(draft.Choice.PortraitId);
            RectInt up = new RectInt(218, 4, 36, 52), down = new RectInt(254, 4, 36, 52), ok = new RectInt(15, 179, 21, 13);
            // Portrait indexes wrap within 0..9: up from 0 gives (0+9)%10 = 9, and down from 9
            // gives 0.
            if (up.Contains(p)) portrait = (portrait + 9) % 10;
            else if (down.Contains(p)) portrait = (portrait + 1) % 10;
            else if (ok.Contains(p))
            {
                Event.current.Use();
                CommitSourceCharacter();
                return;
            }
            else return;
            // The portrait id is rebuilt from the race, the sex variant and the new index.
            draft.Choice.PortraitId = ArenaCharacterCreationRuntimeV01.PortraitId(draft.Choice.RaceId, draft.Choice.SexVariant, portrait);
            Event.current.Use();
        }

        private void CommitSourceCharacter()
        {
            if (draft == null)
                return;
            try
            {
                // Confirmed is set before the commit. If any step in this block throws, it is
                // reset and the message is shown as NEW GAME BLOCKED. The final screen and the
                // vision start only after CommitCharacterCreation returns without throwing.
                draft.Confirmed = true;
                CommitCharacterCreation(nameof(CommitSourceCharacter));
                // r[impl game_start.character.source_moment]
                SetClassicState(ArenaGameStartScreenV01.FinalCommit, FinalCommitTitle);
                // r[impl game_start.character.commit_policy]
                // r[impl game_start.vision.runtime_video]
                BeginPrisonVision();
            }
            catch (Exception exception)
            {
                draft.Confirmed = false;
                Status = "NEW GAME BLOCKED: " + exception.Message;
            }
        }

        private void ComposeSourceRia(float elapsed)
        {
            // The name comes from the running game first, then from the draft, then from
            // "Champion".
            string characterName = game?.CharacterName ?? draft?.Choice.Name ?? "Champion";
            IReadOnlyList<string> subtitles = vanilla.SourceCinematicSubtitlePages(
                RiaVisionText.Replace("{NAME}", characterName,
                    StringComparison.Ordinal));
            // The subtitle page is chosen by elapsed time and clamped to the pages that exist.
            int subtitle = Math.Clamp(RiaSubtitleBlockAt(elapsed),
                0, subtitles.Count - 1);
            // Vision frames are drawn only while the VISION family is active and has a texture.
            // Otherwise the screen is black.
            if (directCinematic.ActiveFamilyId == "VISION" && directCinematic.Texture != null)
                vanilla.ComposeGameStartPrisonVisionV07(directCinematic.Texture, subtitles[subtitle]);
            else vanilla.ComposeBlack();
        }

        private void BeginDirectCinematicSequenceV07(
            ArenaDirectCinematicSequenceOwnerV07 owner,
            string familyId,
            string status)
        {
            // Resets the cinematic clock, stills, voice and failure flags, and both segment
            // cursors before starting the family. The screen switches immediately, and the result
            // of preparing music is ignored.
            directCinematicOwner = owner;
            directCinematicClock.Reset();
            directCinematicStill = null;
            directStartupStillIdentity = null;
            directVisionVoiceScheduled = false;
            directCinematicFailureReported = false;
            directStartupSegment = ArenaDirectCinematicStartupSegmentV07.Intro;
            directNewGameSegment = ArenaDirectCinematicNewGameSegmentV07.ScrollOpen;
            directCinematic.BeginFamily(familyId);
            SetClassicStateImmediate(
                ArenaGameStartScreenV01.DirectCinematic,
                status);
            PrepareDirectCinematicPregameMusicV01();
        }

        private bool PrepareDirectCinematicPregameMusicV01()
        {
            // Reports success when there is no audio or its registry is not bound. Startup
            // succeeds at once if the intro is skipped; otherwise it prepares IntroAnims music.
            // The new-game story prepares PrisonVision music, and any other owner succeeds.
            if (originalAudio == null || !originalAudio.RegistryBound)
                return true;
            if (directCinematicOwner == ArenaDirectCinematicSequenceOwnerV07.ApplicationStartup)
            {
                return settings.SkipIntro ||
                    originalAudio.PreparePregameMusic(ArenaGameStartScreenV01.IntroAnims);
            }
            return directCinematicOwner != ArenaDirectCinematicSequenceOwnerV07.NewGameStory ||
                originalAudio.PreparePregameMusic(ArenaGameStartScreenV01.PrisonVision);
        }

        private void CancelDirectCinematicV07()
        {
            // Stops the cinematic on the main thread and clears the same fields
            // BeginDirectCinematicSequenceV07 resets, apart from the segment cursors and the
            // screen state.
            directCinematic.CancelMainThread();
            directCinematicOwner = ArenaDirectCinematicSequenceOwnerV07.None;
            directCinematicClock.Reset();
            directCinematicStill = null;
            directStartupStillIdentity = null;
            directVisionVoiceScheduled = false;
            directCinematicFailureReported = false;
        }
    }
}
