/*
 * Handles input for the classic new-game flow: importing an original Arena DOS save into a native
 * save slot, and the character creation screens from class method through questionnaire or direct
 * class pick, name, sex, race map, province dialogs, race narrative and the attributes
 * instruction. Each handler reads Event.current and, on a recognised key or click, stores choices
 * in draft.Choice and moves on with SetClassicState. Shared fields carry state between screens:
 * the discovered DOS slots and selection, quiz progress, the direct-class scroll window, race
 * hover and the frozen dialog race. For the race steps, raceFlow.State decides which screen comes
 * next.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using TesArenaRemake.UnityPrototype.DevRoom;
using TesArenaRemake.UnityPrototype.DevRoom.MapImport;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.ItemRuntime;
using TesArenaRemake.Foundation.RpgSystems;
using TesArenaRemake.UnityPrototype.ItemRuntime;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.GameStart
{
    public sealed partial class ArenaGameStartShellV01 : MonoBehaviour,
        IArenaMapTransitionActivationSinkV01,
        IArenaWildernessGateActivationSinkV01
    {
        /// <summary>
        /// Rebuilds the slot list and ten labels numbered from 1, then overwrites each discovered
        /// slot's label with the stored name and level. For example, slot index 2 with StoredLevel
        /// 4 reads "3. Name  L5". Any exception in discovery or reading is logged and shown, and
        /// the menu stays hidden.
        /// </summary>
        private void OpenDosImportMenu()
        {
            try
            {
                // Clearing before AddRange keeps a reopened menu from showing slots from an
                // earlier scan.
                dosImportSlots.Clear();
                dosImportSlots.AddRange(ArenaDosSaveReaderV01.DiscoverSlots(ArenaDirectSourceRuntimeV01.ExternalSourceRoot));
                // When nothing is found the menu stays hidden, and selectedDosImportSlot keeps its
                // previous value.
                if (dosImportSlots.Count == 0)
                {
                    ShowPersistenceError("No complete original Arena save slots were found in the installation selected by the pointer.");
                    return;
                }
                dosImportSlotLabels = Enumerable.Range(0, 10).Select(value => string.Format("{0}. Empty", value + 1)).ToArray();
                foreach (int slot in dosImportSlots)
                {
                    ArenaDosSaveSlotV01 parsed = ArenaDosSaveReaderV01.ReadSlot(ArenaDirectSourceRuntimeV01.ExternalSourceRoot, slot);
                    dosImportSlotLabels[slot] = string.Format("{0}. {1}  L{2}", slot + 1, parsed.Player.Name, parsed.Player.StoredLevel + 1);
                }
                selectedDosImportSlot = dosImportSlots[0];
                dosImportMenuVisible = true;
            }
            catch (Exception exception)
            {
                Debug.LogError("DOS_SAVE_IMPORT_SCAN_FAILED\n" + exception);
                ShowPersistenceError("Could not read original Arena saves.\n" + exception.Message);
            }
        }

        /// <summary>
        /// Checks run in order and each match returns, so one event does one thing:
        /// Escape/Backspace closes, Up/Down cycles, Enter imports, a slot click selects, and then
        /// the import and cancel buttons are tested.
        /// </summary>
        private void HandleDosImportMenuInput()
        {
            Event current = Event.current;
            if (current.type == EventType.KeyDown && (current.keyCode == KeyCode.Escape || current.keyCode == KeyCode.Backspace))
            {
                current.Use();
                dosImportMenuVisible = false;
                return;
            }
            if (current.type == EventType.KeyDown && (current.keyCode == KeyCode.UpArrow || current.keyCode == KeyCode.DownArrow))
            {
                // IndexOf returns -1 for a selection not in the list, and Math.Max turns that into
                // index 0.
                int index = Math.Max(0, dosImportSlots.IndexOf(selectedDosImportSlot));
                int delta = current.keyCode == KeyCode.UpArrow ? -1 : 1;
                // Count is added before the modulo so the index never goes negative. With three
                // slots at index 0, Up gives (0 - 1 + 3) % 3 = 2, the last slot.
                index = (index + delta + dosImportSlots.Count) % dosImportSlots.Count;
                selectedDosImportSlot = dosImportSlots[index];
                current.Use();
                return;
            }
            if (current.type == EventType.KeyDown && (current.keyCode == KeyCode.Return || current.keyCode == KeyCode.KeypadEnter))
            {
                current.Use();
                RequestDosSaveImport();
                return;
            }
            // Only discovered slots react to clicks; labels left as "Empty" are ignored.
            for (int slot = 0; slot < 10; slot++)
                if (dosImportSlots.Contains(slot) && vanilla.Click(ArenaClassicGameStartRendererV01.SaveSlotRectangle(slot), classicInput))
                {
                    selectedDosImportSlot = slot;
                    return;
                }
            if (vanilla.Click(new RectInt(219, 169, 40, 24), classicInput)) { RequestDosSaveImport(); return; }
            if (vanilla.Click(new RectInt(261, 169, 54, 24), classicInput)) dosImportMenuVisible = false;
        }

        /// <summary>
        /// The import is queued as a loading operation with a label rather than run inside the
        /// input handler.
        /// </summary>
        private void RequestDosSaveImport()
        {
            QueueLoadingOperation("Importing original Arena save", ImportDosSave);
        }

        /// <summary>
        /// The conversion is checked before anything touches disk: it is serialized, then loaded
        /// back. A document that fails to parse throws into the catch block, so no slot file is
        /// written.
        /// </summary>
        private void ImportDosSave()
        {
            try
            {
                if (!dosImportSlots.Contains(selectedDosImportSlot))
                    throw new InvalidOperationException("DOS_SAVE_IMPORT_SLOT_NOT_SELECTED");
                // If the selected native slot already has a file, the lowest slot 0-9 without one
                // is used instead. DefaultIfEmpty(-1) makes First return -1 when all ten exist.
                // For example, with slots 0, 1 and the selected slot 3 occupied, the result is 2.
                int destinationSlot = File.Exists(SlotPath(selectedSaveSlot))
                    ? Enumerable.First(Enumerable.Range(0, 10).Where(slot => !File.Exists(SlotPath(slot))).DefaultIfEmpty(-1))
                    : selectedSaveSlot;
                if (destinationSlot < 0)
                    throw new InvalidOperationException("All native save slots are occupied. Free a slot before importing.");
                var sourceSlot = ArenaDosSaveReaderV01.ReadSlot(ArenaDirectSourceRuntimeV01.ExternalSourceRoot, selectedDosImportSlot);
                // The settlement source index is passed only for world mode 4 without a pending
                // return to the wilderness; otherwise the converter gets null.
                var importSettlementSource = sourceSlot.PlayerData.WorldMode == 4
                    && !sourceSlot.PlayerData.ReturnToWilderness
                    ? ArenaDirectSourceRuntimeV01.SettlementSourceIndex
                    : null;
                var runtime = ArenaDosSaveConverterV01.Convert(
                    sourceSlot, registry, loadouts, settings, itemCatalog, travelLocations, questNarrative?.Registry, importSettlementSource);
                var state = runtime.State;
                string document = ArenaGameStartPersistenceV01.Save(state, 0, DateTimeOffset.UtcNow);
                // The round-trip Load result is discarded; only its success or exception matters
                // here.
                ArenaGameStartPersistenceV01.Load(document);
                // The selection is moved to the destination before writing, so the slot just
                // written is the one selected when LoadGame runs.
                selectedSaveSlot = destinationSlot;
                ArenaNativeFileRecoveryV01.WriteAtomic(SlotPath(destinationSlot), document);
                // Cached metadata for this slot is dropped because it described the slot before
                // the import.
                saveSlotMetadata.Remove(destinationSlot);
                dosImportMenuVisible = false;
                // Slot numbers are logged zero-based and padded to two digits.
                Debug.Log(string.Format("DOS_SAVE_IMPORT_COMMITTED:source={0:00};destination={1:00}", selectedDosImportSlot, destinationSlot));
                LoadGame();
            }
            catch (Exception exception)
            {
                Debug.LogError("DOS_SAVE_IMPORT_FAILED\n" + exception);
                ShowPersistenceError("Could not import this original Arena save.\n" + exception.Message);
            }
        }

        /// <summary>
        /// Cancel is checked first and ends the handler. The upper button starts the questionnaire
        /// path and the lower button starts direct selection.
        /// </summary>
        private void HandleSourceClassMethodInput()
        {
            if (draft == null || CancelSourceClassCreation()) return;
            if (vanilla.Click(new RectInt(72, 103, 175, 35), classicInput))
            {
                draft.Choice.ClassPath = ArenaCharacterCreationPathV01.Generated;
                // Answers and position are reset so a second trip through this screen starts the
                // quiz from the first question.
                quizAnswers.Clear(); quizIndex = 0;
                // The generator is rebuilt from the draft's GenerationSeed on every entry rather
                // than continuing an earlier sequence.
                var rng = new ArenaRpgRngV01(draft.Choice.GenerationSeed);
                selectedQuestions = ArenaQuestionnaireRuntimeV01.SelectQuestions(questions, rng);
                SetClassicState(ArenaGameStartScreenV01.ClassMethodGeneratedInstruction, "QUESTIONNAIRE INSTRUCTIONS");
            }
            else if (vanilla.Click(new RectInt(72, 143, 175, 35), classicInput))
            {
                draft.Choice.ClassPath = ArenaCharacterCreationPathV01.Direct;
                // Direct selection opens scrolled to the top with nothing selected; -1 marks no
                // selection for the list handler.
                directClassFirstVisible = 0;
                directClassSelected = -1;
                SetClassicState(ArenaGameStartScreenV01.DirectClassSelection, "DIRECT CLASS SELECTION");
            }
        }

        /// <summary>
        /// Returns true when a back action or source pointer button 1 is consumed. It then discards
        /// the draft and opens the main menu, so callers must return at once.
        /// </summary>
        private bool CancelSourceClassCreation()
        {
            if (!ConsumeSourceMenuBack() && !TryConsumeSourcePointer(1, out Vector2Int _)) return false;
            draft = null;
            OpenMainMenu();
            return true;
        }

        /// <summary>
        /// A left click counts only if the classic input layer yields the pointer-down. Return and
        /// Space also advance here, but KeypadEnter does not.
        /// </summary>
        private void HandleQuestionnaireInstructionInput()
        {
            Event current = Event.current;
            if ((current.type == EventType.MouseDown && current.button == 0 && classicInput.TryConsumePointerDown())
                || (current.type == EventType.KeyDown && (current.keyCode == KeyCode.Return || current.keyCode == KeyCode.Space)))
            {
                current.Use();
                SetClassicState(ArenaGameStartScreenV01.Questionnaire, "QUESTIONNAIRE");
            }
        }

        /// <summary>
        /// Order matters: wheel scrolling, then keyboard scrolling, then an answer by letter or
        /// click. Within clicks, the scroll targets are tested before answer areas. The scroll line
        /// is always clamped to 0..maximum for the current question.
        /// </summary>
        private void HandleSourceQuestionInput()
        {
            Event current = Event.current;
            ArenaQuestionV01 question = selectedQuestions[quizIndex];
            int maximum = vanilla.QuestionnaireMaximumScrollLine(question);
            if (current.type == EventType.ScrollWheel)
            {
                // Only the sign of the wheel delta is used, so each event moves exactly one line.
                int direction = current.delta.y > 0f ? 1 : current.delta.y < 0f ? -1 : 0;
                if (direction != 0)
                {
                    questionnaireScrollLine = Math.Clamp(questionnaireScrollLine + direction, 0, maximum);
                    current.Use(); return;
                }
            }
            if (current.type == EventType.KeyDown)
            {
                // Page keys move eight lines, Home and End jump to the ends, and any other key
                // leaves the line unchanged.
                int next = current.keyCode == KeyCode.UpArrow ? questionnaireScrollLine - 1
                    : current.keyCode == KeyCode.DownArrow ? questionnaireScrollLine + 1
                    : current.keyCode == KeyCode.PageUp ? questionnaireScrollLine - 8
                    : current.keyCode == KeyCode.PageDown ? questionnaireScrollLine + 8
                    : current.keyCode == KeyCode.Home ? 0
                    : current.keyCode == KeyCode.End ? maximum : questionnaireScrollLine;
                if (next != questionnaireScrollLine || current.keyCode == KeyCode.Home || current.keyCode == KeyCode.End)
                {
                    questionnaireScrollLine = Math.Clamp(next, 0, maximum); current.Use(); return;
                }
            }
            int answer = current.type == EventType.KeyDown
                ? current.keyCode == KeyCode.A ? 0
                : current.keyCode == KeyCode.B ? 1
                : current.keyCode == KeyCode.C ? 2 : -1
                : -1;
            // A click is considered only when no letter key produced an answer.
            if (answer < 0 && current.type == EventType.MouseDown && current.button == 0 && vanilla.TryPointer(out Vector2Int point))
            {
                if (vanilla.TryQuestionnaireScrollTargetAt(point, questionnaireScrollLine, maximum, out int scrolled))
                {
                    // If the pointer-down cannot be consumed, the scroll click is dropped without
                    // using the event.
                    if (!classicInput.TryConsumePointerDown()) return;
                    questionnaireScrollLine = scrolled; current.Use(); return;
                }
                answer = vanilla.QuestionnaireAnswerAt(question, questionnaireScrollLine, point);
                // A click on an answer is discarded unless its pointer-down is consumed.
                if (answer >= 0 && !classicInput.TryConsumePointerDown()) answer = -1;
            }
            // Out-of-range answers are ignored; pressing C on a question with two answers does
            // nothing.
            if (answer < 0 || answer >= question.Answers.Count) return;
            current.Use();
            // The answer's label is recorded rather than its index, and scoring receives these
            // labels.
            quizAnswers.Add(question.Answers[answer].Label);
            quizIndex++;
            questionnaireScrollLine = 0;
            // Scoring happens after exactly ten answers; selectedQuestions is indexed by quizIndex
            // until then.
            if (quizIndex == 10)
            {
                var score = ArenaQuestionnaireRuntimeV01.Score(selectedQuestions, quizAnswers, classVectors);
                draft.Choice.ClassId = score.ClassId;
                SetClassicState(ArenaGameStartScreenV01.QuestionnaireResult, "GENERATED CLASS RESULT");
            }
        }

        private void HandleSourceClassConfirmationInput()
        {
            // The upper button continues to name entry and the lower button returns to the class
            // method choice.
            if (vanilla.Click(new RectInt(55, 111, 210, 44), classicInput))
                SetClassicState(ArenaGameStartScreenV01.NameEntry, "NAME ENTRY");
            else if (vanilla.Click(new RectInt(55, 156, 210, 44), classicInput))
                SetClassicState(ArenaGameStartScreenV01.ClassMethod, "CLASS METHOD SELECTION");
        }

        /// <summary>
        /// Classes are sorted by OriginalName with ordinal comparison. With pixelation on,
        /// openProgress ramps from 0 to 1 over 0.65 s after stateEntered; 0.325 s in gives 0.5.
        /// Without pixelation it is always 1.
        /// </summary>
        private void ComposeSourceDirectClass()
        {
            var classes = registry.Classes.Select((value, id) => (id, name: value.OriginalName)).OrderBy(value => value.name, StringComparer.Ordinal).ToArray();
            float openProgress = settings.PixelationEnabled ? Mathf.Clamp01((Time.realtimeSinceStartup - stateEntered) / 0.65f) : 1f;
            vanilla.ComposeDirectClass(classes.Select(value => value.name).ToArray(), directClassFirstVisible, directClassSelected, openProgress);
        }

        private void HandleSourceDirectClassInput()
        {
            if (draft == null || CancelSourceClassCreation()) return;
            // This ordering must match ComposeSourceDirectClass so that a displayed row maps to
            // the right registry id.
            var classes = registry.Classes.Select((value, id) => (id, name: value.OriginalName)).OrderBy(value => value.name, StringComparer.Ordinal).ToArray();
            Event current = Event.current;
            int move = ConsumeSourceMenuNavigation(false);
            if (move != 0 && classes.Length > 0)
            {
                // The first move from no selection picks the first class (down) or the last (up).
                // Later moves wrap around the list.
                directClassSelected = directClassSelected < 0 ? (move > 0 ? 0 : classes.Length - 1)
                    : (directClassSelected + move + classes.Length) % classes.Length;
                draft.Choice.ClassId = classes[directClassSelected].id;
                // Keeps the selection inside the six-row window. Selecting index 7 while row 1 is
                // first visible gives 7 >= 7, so the window starts at 2 and shows rows 2 to 7.
                if (directClassSelected < directClassFirstVisible) directClassFirstVisible = directClassSelected;
                else if (directClassSelected >= directClassFirstVisible + 6) directClassFirstVisible = directClassSelected - 5;
                return;
            }
            // Enter confirms only when a valid row is selected. If not, the arrow buttons and row
            // clicks below are tested instead.
            if (current.type == EventType.KeyDown && (current.keyCode == KeyCode.Return || current.keyCode == KeyCode.KeypadEnter)
                && directClassSelected >= 0 && directClassSelected < classes.Length)
            {
                current.Use(); draft.Choice.ClassId = classes[directClassSelected].id;
                SetClassicState(ArenaGameStartScreenV01.DirectClassConfirmation, "CLASS CONFIRMATION");
            }
            else if (vanilla.Click(new RectInt(60, 15, LauncherResolutionRowsPerPage, LauncherResolutionRowsPerPage), classicInput))
                directClassFirstVisible = Math.Max(0, directClassFirstVisible - 1);
            else if (vanilla.Click(new RectInt(60, 110, LauncherResolutionRowsPerPage, LauncherResolutionRowsPerPage), classicInput))
                directClassFirstVisible = Math.Min(classes.Length - 6, directClassFirstVisible + 1);
            else if (current.type == EventType.MouseDown && current.button == 0 && vanilla.TryPointer(out Vector2Int point) && new RectInt(84, 45, 150, 66).Contains(point))
            {
                // Rows are 11 pixels tall starting at y 45. y = 70 gives 25 / 11 = 2, the third
                // visible row. The clamp caps the result at the sixth row.
                int visible = Math.Clamp((point.y - 45) / 11, 0, 5);
                int selected = directClassFirstVisible + visible;
                // A click on an empty row past the end of the list is ignored.
                if (selected < classes.Length)
                {
                    if (!classicInput.TryConsumePointerDown()) return;
                    current.Use(); directClassSelected = selected; draft.Choice.ClassId = classes[selected].id;
                    SetClassicState(ArenaGameStartScreenV01.DirectClassConfirmation, "CLASS CONFIRMATION");
                }
            }
        }

        /// <summary>
        /// Backspace removes the last character. Enter validates the name and either advances or
        /// shows the error in Status. Other keys append an allowed character while the name is
        /// under 25 characters.
        /// </summary>
        private void HandleSourceNameInput(Event current)
        {
            if (draft == null || current.type != EventType.KeyDown) return;
            if (current.keyCode == KeyCode.Backspace && draft.Choice.Name.Length > 0) draft.Choice.Name = draft.Choice.Name[..^1];
            else if (current.keyCode == KeyCode.Return || current.keyCode == KeyCode.KeypadEnter)
            {
                if (ArenaCharacterCreationRuntimeV01.ValidateName(draft.Choice.Name, out string error)) SetClassicState(ArenaGameStartScreenV01.GenderSelection, "GENDER SELECTION");
                else Status = error;
            }
            else if (draft.Choice.Name.Length < 25 && ArenaCharacterCreationRuntimeV01.IsNameCharacter(current.character)) draft.Choice.Name += current.character;
            else return;
            // Only handled keys reach this line; the earlier return leaves other keys unused for
            // other handlers.
            current.Use();
        }

        private void HandleSourceGenderInput()
        {
            // The upper button calls SetSex(false) and the lower calls SetSex(true); both continue
            // to the race map.
            if (vanilla.Click(new RectInt(72, 103, 175, 35), classicInput)) { SetSex(false); SetClassicState(ArenaGameStartScreenV01.RaceSelection, "RACE MAP SELECTION"); }
            else if (vanilla.Click(new RectInt(72, 143, 175, 35), classicInput)) { SetSex(true); SetClassicState(ArenaGameStartScreenV01.RaceSelection, "RACE MAP SELECTION"); }
        }

        /// <summary>
        /// Hover tracks the keyboard or the mouse. Once a key picks a race, small mouse jitter does
        /// not take hover back.
        /// </summary>
        private void HandleSourceRaceHover()
        {
            // Away from the race map, keyboard mode and any hover are cleared.
            if (ScreenState != ArenaGameStartScreenV01.RaceSelection)
            {
                keyboardRaceSelection = false;
                raceFlow.UpdateHover(-1);
                return;
            }
            Event current = Event.current;
            if (current.type == EventType.KeyDown)
            {
                int step = current.keyCode == KeyCode.Tab ? (current.shift ? -1 : 1)
                    : current.keyCode == KeyCode.UpArrow || current.keyCode == KeyCode.LeftArrow ? -1
                    : current.keyCode == KeyCode.DownArrow || current.keyCode == KeyCode.RightArrow ? 1 : 0;
                if (step != 0)
                {
                    // Hover wraps over eight races, so Shift+Tab from 0 gives (0 - 1 + 8) % 8 = 7.
                    // From no hover, the first press picks 0 in either direction.
                    raceHoverId = raceHoverId < 0 ? 0 : (raceHoverId + step + 8) % 8;
                    keyboardRaceSelection = true;
                    // The mouse position is recorded so the later check can tell real movement
                    // from a stationary pointer.
                    keyboardRaceMouseOrigin = Input.mousePosition;
                    raceFlow.UpdateHover(raceHoverId);
                    current.Use();
                    return;
                }
            }
            // A real pointer movement returns control to the mouse. Keyboard hover stays after input stops.
            if (keyboardRaceSelection && current.type != EventType.MouseDown
                && (Input.mousePosition - keyboardRaceMouseOrigin).sqrMagnitude < 1f)
                return;
            // Mouse hover comes from the race map lookup. Without a pointer position it is -1.
            keyboardRaceSelection = false;
            raceHoverId = vanilla.TryPointer(out Vector2Int point) ? vanilla.Compositor.RaceMap.RaceAt(point.x, point.y) : -1;
            raceFlow.UpdateHover(raceHoverId);
        }

        /// <summary>
        /// Enter, keypad Enter, Space or a consumed left click activates the hovered race. A draft,
        /// a hovered race and a successful SelectHoveredRace are all required.
        /// </summary>
        private void HandleSourceRaceInput()
        {
            Event current = Event.current;
            bool activate = current.type == EventType.KeyDown
                && (current.keyCode == KeyCode.Return || current.keyCode == KeyCode.KeypadEnter || current.keyCode == KeyCode.Space);
            if (draft == null || raceHoverId < 0 || (!activate && (current.type != EventType.MouseDown || current.button != 0)))
                return;
            if (!activate && !classicInput.TryConsumePointerDown()) return;
            if (!raceFlow.SelectHoveredRace()) return;
            // The pending race is frozen so the province and narrative dialogs keep showing it
            // even if hover changes underneath.
            raceDialogFrozenId = raceFlow.PendingRaceId;
            Event.current.Use();
            SetClassicState(raceFlow.State, "RACE PROVINCE INFORMATION");
        }

        private void ComposeRaceProvinceInformation(float openProgress)
        {
            // The province name and race plural are indexed by the frozen race id.
            vanilla.ComposeRaceDialog(raceDialogFrozenId,
                "Thou hast chosen " + ProvinceNames[raceDialogFrozenId] + ",\nland of the " + RacePlurals[raceDialogFrozenId] + ".",
                null, null, openProgress);
        }

        private void HandleRaceProvinceInformationInput()
        {
            // Nothing happens unless an advance input is consumed. The screen changes only when
            // raceFlow reports that the information step advanced.
            if (!TryConsumeClassicAdvance()) return;
            if (raceFlow.AdvanceInformation())
                SetClassicState(raceFlow.State, "RACE PROVINCE CONFIRMATION");
        }

        private void ComposeProvinceConfirmation(float openProgress)
        {
            vanilla.ComposeRaceDialog(raceDialogFrozenId,
                "Thou hast chosen " + ProvinceNames[raceDialogFrozenId] + ",\nland of the " + RacePlurals[raceDialogFrozenId] + ".\nWouldst thou accept this\nas thy home?",
                "Yes", "No", openProgress);
        }

        private void HandleProvinceConfirmationInput()
        {
            Event current = Event.current;
            bool acceptedByKeyboard = current.type == EventType.KeyDown && current.keyCode == KeyCode.Y;
            bool rejectedByKeyboard = current.type == EventType.KeyDown && current.keyCode == KeyCode.N;
            // Y or the upper button accepts. The event is used explicitly only for the keyboard
            // case.
            if (acceptedByKeyboard || vanilla.Click(new RectInt(35, 111, 250, 44), classicInput))
            {
                if (acceptedByKeyboard) current.Use();
                if (raceFlow.ChooseProvince(true)) SetClassicState(raceFlow.State, "RACE LORE");
            }
            else if (rejectedByKeyboard || vanilla.Click(new RectInt(35, 156, 250, 44), classicInput))
            {
                if (rejectedByKeyboard) current.Use();
                // On rejection the hover is cleared so the map reopens with nothing highlighted.
                raceHoverId = -1;
                if (raceFlow.ChooseProvince(false)) SetClassicState(raceFlow.State, "RACE MAP SELECTION");
            }
        }

        private void ComposeRaceNarrative(float openProgress)
        {
            // Throws if the registry or draft is missing, because the texts need the class name
            // and character name.
            var classes = registry ?? throw new InvalidOperationException("CLASSIC_RACE_REGISTRY_REQUIRED");
            var selected = draft ?? throw new InvalidOperationException("CLASSIC_RACE_DRAFT_REQUIRED");
            string className = classes.Class(selected.Choice.ClassId).OriginalName;
            string recommendation = ClassRecommendation(selected.Choice.ClassId);
            // RaceMessage shows the lore text and ClassRecommendation shows the attribute advice.
            // Any other state shows the farewell text.
            string text = ScreenState == ArenaGameStartScreenV01.RaceMessage
                ? SourceRaceLoreText(className, selected.Choice.Name, ProvinceNames[raceDialogFrozenId], RacePlurals[raceDialogFrozenId])
                : ScreenState == ArenaGameStartScreenV01.ClassRecommendation
                ? "Thy body and mind must be\n" + recommendation + "\nif thou art to succeed\nas a " + className + "."
                : "Go ye now in peace.\nLet thy fate be written\nin the Elder Scrolls...";
            vanilla.ComposeRaceDialog(raceDialogFrozenId, text, null, null, openProgress);
        }

        /// <summary>
        /// The text always ends with "his home", whatever sex was chosen.
        /// </summary>
        public static string SourceRaceLoreText(string className, string characterName, string province, string racePlural)
        {
            return "Then thou wilt be known as the " + className + "\n"
                + characterName + ", who wouldst call "
                + province + ",\nland of the " + racePlural + ", his home.";
        }

        /// <summary>
        /// Looks up an 18-entry phrase table by class id. Out-of-range ids are clamped, so -1 uses
        /// the first entry and 30 uses the last.
        /// </summary>
        private static string ClassRecommendation(int classId)
        {
            string[] values =
            {
                "intelligent and willful", "strong and intelligent", "quick and intelligent",
                "intelligent and agile", "intelligent and willful", "agile and intelligent",
                "intelligent and personable", "agile and quick", "strong and intelligent",
                "agile and quick", "agile and intelligent", "strong and agile",
                "agile and hardy", "strong and agile", "strong and intelligent",
                "strong and hardy", "strong and hardy", "strong and willful"
            };
            return values[Math.Clamp(classId, 0, values.Length - 1)];
        }

        private void HandleRaceNarrativeInput()
        {
            if (!TryConsumeClassicAdvance()) return;
            var previous = raceFlow.State;
            // The screen changes only when the narrative advanced and raceFlow actually moved to a
            // new state. The title then follows the new state.
            if (!raceFlow.AdvanceNarrative() || raceFlow.State == previous) return;
            SetClassicState(raceFlow.State, raceFlow.State == ArenaGameStartScreenV01.ClassRecommendation ? "RACE CLASS GUIDANCE"
                : raceFlow.State == ArenaGameStartScreenV01.RaceFinalMessage ? "RACE FINAL MESSAGE" : "RACE COMMIT");
        }

        private void CommitPendingRace()
        {
            if (draft == null || !raceFlow.Commit()) return;
            // The old portrait variant is parsed before PortraitId is overwritten, so the variant
            // carries into the id built for the committed race and sex.
            int portraitVariant = ParsePortrait(draft.Choice.PortraitId);
            draft.Choice.RaceId = raceFlow.CommittedRaceId;
            draft.Choice.PortraitId = ArenaCharacterCreationRuntimeV01.PortraitId(raceFlow.CommittedRaceId, draft.Choice.SexVariant, portraitVariant);
            SetClassicState(raceFlow.State, "RACE TO ATTRIBUTES");
        }

        /// <summary>
        /// A left click counts only if the pointer-down is consumed. Return, keypad Enter and Space
        /// count directly. Any input that counts is used.
        /// </summary>
        private bool TryConsumeClassicAdvance()
        {
            Event current = Event.current;
            if ((current.type == EventType.MouseDown && current.button == 0))
            {
                if (!classicInput.TryConsumePointerDown()) return false;
                current.Use();
                return true;
            }
            if (current.type == EventType.KeyDown
                && (current.keyCode == KeyCode.Return || current.keyCode == KeyCode.KeypadEnter || current.keyCode == KeyCode.Space))
            {
                current.Use();
                return true;
            }
            return false;
        }

        private void HandleAttributesInstructionInput()
        {
            Event current = Event.current;
            // Same pattern as the questionnaire instruction: a consumed left click, Return or
            // Space opens bonus point allocation.
            if ((current.type == EventType.MouseDown && current.button == 0 && classicInput.TryConsumePointerDown())
                || (current.type == EventType.KeyDown && (current.keyCode == KeyCode.Return || current.keyCode == KeyCode.Space)))
            {
                current.Use();
                SetClassicState(ArenaGameStartScreenV01.AttributesAllocation, "BONUS POINT ALLOCATION");
            }
        }
    }
}
