/*
 * Draws the classic character-creation screens with immediate-mode GUI: the race map and its two
 * follow-up dialogs, sex, portrait, the choice between questionnaire and class list, attribute
 * spending, the derived-stat preview and the final confirmation. Each Draw method runs once per
 * GUI event. It reads and edits the shared draft against the registry, and it moves the flow on
 * only by assigning ScreenState. Within the race screen, the raceConfirmationPending and
 * raceDescriptionPending flags step through the confirm and summary dialogs. All rectangles are
 * given in logical coordinates that classicUi.LogicalRect maps to the screen, and font sizes scale
 * from a 320-unit-wide logical layout.
 */
using System;
using System.Linq;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.RpgSystems;
using TesArenaRemake.UnityPrototype.DevRoom.MapImport;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.GameStart
{
    public sealed partial class ArenaGameStartShellV01 : MonoBehaviour,
        IArenaMapTransitionActivationSinkV01,
        IArenaWildernessGateActivationSinkV01
    {
        private void DrawClassicRace()
        {
            // Fails fast with a tagged exception instead of a null dereference if the screen is
            // drawn before the registry or draft exist.
            var registry = this.registry ?? throw new InvalidOperationException("CLASSIC_RACE_REGISTRY_REQUIRED");
            var draft = this.draft ?? throw new InvalidOperationException("CLASSIC_RACE_DRAFT_REQUIRED");
            // Indexed by race id, so any RaceId used below must be 0 through 7.
            var names = new[]
            {
                "HIGH ROCK", "HAMMERFELL", "SKYRIM", "MORROWIND",
                "SUMMURSET ISLE", "VALENWOOD", "ELSWeyR", "BLACK MARSH",
            };
            var current = Event.current;
            // Hover is recomputed on every event: -1 means the pointer is outside the viewport or
            // over no province.
            raceHoverId = classicUi.TryScreenToLogical(current.mousePosition, out var logical)
                ? classicUi.RaceAtLogicalPoint(logical)
                : -1;
            // The highlight follows the hovered province and falls back to the race already chosen
            // when nothing is hovered.
            var selected = raceHoverId >= 0 ? raceHoverId : draft.Choice.RaceId;
            classicUi.DrawRaceHighlight(selected, Time.realtimeSinceStartup);
            // A click picks a province only while neither dialog is open, so clicks on the YES/NO
            // buttons or the summary cannot re-pick a race underneath them.
            if (!raceConfirmationPending && !raceDescriptionPending &&
                raceHoverId >= 0 && current.type == EventType.MouseDown && current.button == 0)
            {
                // The current portrait number is parsed before RaceId changes, so the same face
                // index is kept for the new race and sex.
                var portrait = ParsePortrait(draft.Choice.PortraitId);
                draft.Choice.RaceId = raceHoverId;
                draft.Choice.PortraitId = ArenaCharacterCreationRuntimeV01.PortraitId(
                    raceHoverId, draft.Choice.SexVariant, portrait);
                raceConfirmationPending = true;
                // Consuming the MouseDown stops later controls in this same GUI pass from reacting
                // to the click that chose the race.
                current.Use();
            }

            var displayRace = raceHoverId >= 0 ? raceHoverId : draft.Choice.RaceId;
            var displayed = registry.Race(displayRace);
            var variant = draft.Choice.SexVariant ? 1 : 0;
            var baselines = displayed.VariantBaselines[variant];
            // Picks the two highest baseline attributes for the displayed race and sex, breaking
            // ties by ordinal key order. For example, {Strength 50, Agility 50, Speed 40} gives
            // "AGILITY, STRENGTH".
            var topAttributes = string.Join(", ", baselines
                .OrderByDescending(value => value.Value)
                .ThenBy(value => value.Key, StringComparer.Ordinal)
                .Take(2)
                .Select(value => value.Key.ToUpperInvariant()));
            // The summary dialog is checked before the confirm dialog because YES sets
            // raceDescriptionPending, so the summary shows from the next event on.
            if (raceDescriptionPending)
            {
                DrawParchmentPanel(50f, 72f, 220f, 56f);
                GUI.Label(classicUi.LogicalRect(58f, 78f, 204f, 38f),
                    "THEN THOU WILT BE KNOWN AS " + draft.Choice.Name.ToUpperInvariant() +
                    ",\nTHE " + registry.Class(draft.Choice.ClassId).OriginalName.ToUpperInvariant() +
                    " OF " + registry.Race(draft.Choice.RaceId).OriginalName.ToUpperInvariant() +
                    ",\nWHO WOULDST CALL " + names[draft.Choice.RaceId] + " HOME.",
                    ParchmentLabel(4, TextAnchor.MiddleCenter));
                GUI.Label(classicUi.LogicalRect(58f, 116f, 204f, 8f), "CLICK TO CONTINUE",
                    ParchmentLabel(3, TextAnchor.MiddleCenter));
                // Either a confirm click anywhere or Space closes the summary and hands off to
                // attribute preparation for the attributes screen.
                if (ConsumeSourceConfirmAnywhere() || Input.GetKeyDown(KeyCode.Space))
                {
                    raceDescriptionPending = false;
                    PrepareAttributes(ArenaGameStartScreenV01.CharacterCreationAttributes);
                    current.Use();
                }
                // Returning early keeps the default prompt and the BACK button hidden while a
                // dialog is up.
                return;
            }
            if (raceConfirmationPending)
            {
                DrawParchmentPanel(50f, 64f, 220f, 104f);
                GUI.Label(classicUi.LogicalRect(58f, 70f, 204f, 42f),
                    "THOU HAST CHOSEN " + names[draft.Choice.RaceId] + ",\nLAND OF THE " +
                    registry.Race(draft.Choice.RaceId).OriginalName.ToUpperInvariant() + ".\nWOULDST THOU ACCEPT THIS AS THY HOME?",
                    ParchmentLabel(5, TextAnchor.MiddleCenter));
                if (ParchmentButton(60f, 115f, 200f, 19f, "YES"))
                {
                    raceConfirmationPending = false;
                    // Moves from the question to the summary dialog without leaving the race
                    // screen.
                    raceDescriptionPending = true;
                }
                if (ParchmentButton(60f, 138f, 200f, 19f, "NO"))
                {
                    // NO only closes the dialog. The race already written to the draft stays until
                    // another province is clicked.
                    raceConfirmationPending = false;
                }
                return;
            }
            DrawParchmentPanel(50f, 72f, 220f, 56f);
            // While hovering, shows the province name, race and favored attributes. Otherwise it
            // asks the default question using the chosen name and class.
            var text = raceHoverId >= 0
                ? names[displayRace] + " — " + displayed.OriginalName.ToUpperInvariant() +
                  "\nFAVORED: " + topAttributes + "\nCLICK THE HIGHLIGHTED PROVINCE"
                : "FROM WHERE DOST THOU HAIL,\n" + draft.Choice.Name.ToUpperInvariant() + " THE " +
                  registry.Class(draft.Choice.ClassId).OriginalName.ToUpperInvariant() + "?";
            GUI.Label(classicUi.LogicalRect(58f, 78f, 204f, 40f), text,
                ParchmentLabel(4, TextAnchor.MiddleCenter));
            if (ParchmentButton(8f, 179f, 40f, 13f, "BACK"))
            {
                ScreenState = ArenaGameStartScreenV01.CharacterCreationClassPath;
            }
        }

        /// <summary>
        /// Lets the player pick male or female, and move back to race or on to the class-path
        /// screen.
        /// </summary>
        private void DrawClassicSex()
        {
            ClassicPanel(62f, 68f, 196f, 69f);
            GUI.Label(classicUi.LogicalRect(68f, 75f, 184f, 17f), "CHOOSE THY SEX",
                ClassicLabel(7, TextAnchor.MiddleCenter, true));
            if (ClassicButton(74f, 99f, 76f, 19f, "MALE"))
            {
                SetSex(false);
            }
            if (ClassicButton(170f, 99f, 76f, 19f, "FEMALE"))
            {
                SetSex(true);
            }
            if (ClassicButton(74f, 122f, 76f, 12f, "BACK"))
            {
                ScreenState = ArenaGameStartScreenV01.CharacterCreationRace;
            }
            if (ClassicButton(170f, 122f, 76f, 12f, "CONTINUE"))
            {
                ScreenState = ArenaGameStartScreenV01.CharacterCreationClassPath;
            }
        }

        /// <summary>
        /// Stores the sex flag and rebuilds PortraitId with the same face index. A negative RaceId
        /// is clamped to 0 for the portrait id only, not in the draft.
        /// </summary>
        private void SetSex(bool female)
        {
            var portrait = ParsePortrait(draft.Choice.PortraitId);
            draft.Choice.SexVariant = female;
            draft.Choice.PortraitId = ArenaCharacterCreationRuntimeV01.PortraitId(
                Math.Max(0, draft.Choice.RaceId), female, portrait);
        }

        /// <summary>
        /// The face rectangle is split into two halves that act as invisible buttons, the left
        /// stepping the face index back and the right stepping it forward.
        /// </summary>
        private void DrawClassicPortrait()
        {
            DrawClassicIdentity();
            var portrait = ParsePortrait(draft.Choice.PortraitId);
            var rect = classicUi.FaceRect(draft.Choice.SexVariant);
            if (GUI.Button(new Rect(rect.x, rect.y, rect.width * 0.5f, rect.height), GUIContent.none, GUIStyle.none))
            {
                // Adding 9 modulo 10 steps back with wrap-around in a ten-face range: 0 becomes 9,
                // and 4 becomes 3.
                portrait = (portrait + 9) % 10;
            }
            if (GUI.Button(new Rect(rect.x + rect.width * 0.5f, rect.y, rect.width * 0.5f, rect.height),
                GUIContent.none, GUIStyle.none))
            {
                // Steps forward with wrap-around: 9 becomes 0.
                portrait = (portrait + 1) % 10;
            }
            // PortraitId is rewritten on every event, even with no click, so it always matches the
            // current race, sex and face index.
            draft.Choice.PortraitId = ArenaCharacterCreationRuntimeV01.PortraitId(
                draft.Choice.RaceId, draft.Choice.SexVariant, portrait);
            GUI.Label(classicUi.LogicalRect(183f, 42f, 129f, 34f), "CLICK LEFT OR RIGHT\nSIDE OF THE FACE",
                ClassicLabel(4, TextAnchor.MiddleCenter, true));
            if (ClassicButton(8f, 177f, 54f, 15f, "BACK"))
            {
                ScreenState = ArenaGameStartScreenV01.CharacterCreationPreview;
            }
            if (ClassicButton(258f, 177f, 54f, 15f, "DONE"))
            {
                ScreenState = ArenaGameStartScreenV01.CharacterCreationName;
            }
        }

        /// <summary>
        /// Chooses how the class is decided and records that choice in the draft before moving to
        /// the matching screen.
        /// </summary>
        private void DrawClassicClassPath()
        {
            ClassicPanel(43f, 54f, 234f, 101f);
            GUI.Label(classicUi.LogicalRect(50f, 61f, 220f, 24f), "HOW SHALL THY CLASS\nBE DETERMINED?",
                ClassicLabel(6, TextAnchor.MiddleCenter, true));
            if (ClassicButton(63f, 93f, 194f, 20f, "ANSWER QUESTIONS"))
            {
                draft.Choice.ClassPath = ArenaCharacterCreationPathV01.AnswerQuestions;
                // Clears earlier answers and the index so the questionnaire always starts at
                // question 1.
                quizAnswers.Clear();
                quizIndex = 0;
                ScreenState = ArenaGameStartScreenV01.CharacterCreationQuestionnaire;
            }
            if (ClassicButton(63f, 119f, 194f, 20f, "SELECT FROM THE CLASS LIST"))
            {
                draft.Choice.ClassPath = ArenaCharacterCreationPathV01.SelectFromList;
                ScreenState = ArenaGameStartScreenV01.CharacterCreationClassChoice;
            }
            if (ClassicButton(8f, 177f, 54f, 15f, "BACK"))
            {
                ScreenState = ArenaGameStartScreenV01.CharacterCreationIdentityPreview;
            }
        }

        /// <summary>
        /// Shows one question at a time. quizIndex is both the position in questions and the count
        /// of answers given, and it must stay below the number of questions.
        /// </summary>
        private void DrawClassicQuestionnaire()
        {
            var question = questions[quizIndex];
            ClassicPanel(8f, 8f, 304f, 184f);
            GUI.Label(classicUi.LogicalRect(15f, 14f, 290f, 12f),
                $"QUESTION {quizIndex + 1} OF 10", ClassicLabel(6, TextAnchor.MiddleCenter, true));
            GUI.Label(classicUi.LogicalRect(18f, 31f, 284f, 47f), question.Prompt,
                ClassicLabel(5, TextAnchor.MiddleCenter, false));
            // Answer buttons share 88 logical units of height, capped at 22 each. With 3 answers
            // each is 22 tall at y 82, 107 and 132. With 5 answers each is 17.6 tall.
            var height = Math.Min(22f, 88f / Math.Max(1, question.Answers.Count));
            for (var index = 0; index < question.Answers.Count; index++)
            {
                var answer = question.Answers[index];
                if (ClassicButton(18f, 82f + index * (height + 3f), 284f, height, answer.Text, 4))
                {
                    // The answer's Label, not its display text, is what gets scored.
                    quizAnswers.Add(answer.Label);
                    quizIndex++;
                    // After the tenth answer, the first ten questions are scored against the
                    // recorded labels and class vectors, and the winning class id goes into the
                    // draft.
                    if (quizIndex == 10)
                    {
                        var score = Foundation.GameStart.ArenaQuestionnaireRuntimeV01.Score(
                            questions.Take(10).ToArray(), quizAnswers, classVectors);
                        draft.Choice.ClassId = score.ClassId;
                        ScreenState = ArenaGameStartScreenV01.CharacterCreationQuestionnaireResult;
                    }
                }
            }
            if (ClassicButton(18f, 174f, 54f, 13f, "BACK"))
            {
                // Before the first question, BACK steps back one question and pops its answer,
                // staying on this screen. Only at question 1 does it leave for the class-path
                // screen.
                if (quizIndex > 0)
                {
                    quizIndex--;
                    quizAnswers.RemoveAt(quizAnswers.Count - 1);
                    return;
                }
                ScreenState = ArenaGameStartScreenV01.CharacterCreationClassPath;
            }
        }

        /// <summary>
        /// Shows the class the questionnaire produced, with options to redo the quiz, accept it, or
        /// go back.
        /// </summary>
        private void DrawClassicQuestionnaireResult()
        {
            ClassicPanel(49f, 58f, 222f, 91f);
            GUI.Label(classicUi.LogicalRect(56f, 66f, 208f, 38f),
                "THY ANSWERS REVEAL:\n" + registry.Class(draft.Choice.ClassId).OriginalName.ToUpperInvariant(),
                ClassicLabel(7, TextAnchor.MiddleCenter, true));
            if (ClassicButton(62f, 117f, 92f, 19f, "ANSWER AGAIN"))
            {
                // Same reset as choosing the questionnaire path, so the retry starts clean.
                quizAnswers.Clear();
                quizIndex = 0;
                ScreenState = ArenaGameStartScreenV01.CharacterCreationQuestionnaire;
            }
            if (ClassicButton(166f, 117f, 92f, 19f, "ACCEPT CLASS"))
            {
                // Clears any leftover race confirmation flag before moving on to the preview
                // screen.
                raceConfirmationPending = false;
                ScreenState = ArenaGameStartScreenV01.CharacterCreationPreview;
            }
            if (ClassicButton(8f, 177f, 54f, 15f, "BACK"))
            {
                ScreenState = ArenaGameStartScreenV01.CharacterCreationClassPath;
            }
        }

        /// <summary>
        /// Lists every registry class in a three-column grid. A button's position in
        /// registry.Classes is used directly as the ClassId.
        /// </summary>
        private void DrawClassicDirectClass()
        {
            ClassicPanel(8f, 8f, 304f, 184f);
            GUI.Label(classicUi.LogicalRect(14f, 13f, 292f, 14f), "CHOOSE THY CLASS",
                ClassicLabel(7, TextAnchor.MiddleCenter, true));
            var names = registry.Classes.Select(value => value.OriginalName).ToArray();
            for (var index = 0; index < names.Length; index++)
            {
                // For index 4 this gives column 1 and row 1, so the button sits at x 114 and y 54.
                var column = index % 3;
                var row = index / 3;
                var selected = draft.Choice.ClassId == index;
                // The tint is saved and restored around each button so only the selected class is
                // drawn in gold.
                var previous = GUI.color;
                if (selected)
                {
                    GUI.color = new Color(1f, 0.84f, 0.25f, 1f);
                }
                if (ClassicButton(15 + column * 99, 34 + row * 20, 92f, 16f, names[index], 4))
                {
                    draft.Choice.ClassId = index;
                }
                GUI.color = previous;
            }
            if (ClassicButton(15f, 169f, 60f, 16f, "BACK"))
            {
                ScreenState = ArenaGameStartScreenV01.CharacterCreationClassPath;
            }
            if (ClassicButton(245f, 169f, 60f, 16f, "CHOOSE"))
            {
                raceConfirmationPending = false;
                ScreenState = ArenaGameStartScreenV01.CharacterCreationPreview;
            }
        }

        /// <summary>
        /// Attribute-spending screen. It draws nothing until a candidate RPG state has been
        /// generated.
        /// </summary>
        private void DrawClassicAttributes()
        {
            if (draft?.CandidateRpgState is null)
            {
                return;
            }
            DrawClassicIdentity();
            DrawClassicAttributeValues(showControls: true);
            var left = classicUi.First("BONUS");
            if (left != null)
            {
                GUI.DrawTexture(classicUi.LogicalRect(45f, 109f, 77f, 16f), left, ScaleMode.StretchToFill, true);
            }
            GUI.Label(classicUi.LogicalRect(103f, 112f, 18f, 9f), draft.AttributePool.ToString(),
                ClassicLabel(4, TextAnchor.MiddleRight, true));
            DrawClassicDerivedValues();
            // Disabling the GUI greys out DONE until every bonus point in the pool has been spent.
            // It is turned back on right away so REROLL and BACK stay usable.
            GUI.enabled = draft.AttributePool == 0;
            if (ClassicButton(7f, 178f, 50f, 14f, "DONE"))
            {
                ScreenState = ArenaGameStartScreenV01.CharacterCreationDerivedPreview;
            }
            GUI.enabled = true;
            if (ClassicButton(61f, 178f, 55f, 14f, "REROLL"))
            {
                // Rolls a new candidate on this same screen. The string argument tags the caller.
                GenerateCharacterCreationCandidate(reroll: true, "DrawClassicAttributes");
            }
            if (ClassicButton(120f, 178f, 44f, 14f, "BACK"))
            {
                ScreenState = ArenaGameStartScreenV01.CharacterCreationAttributes;
            }
        }

        /// <summary>
        /// Draws each attribute's value from the candidate state, and the plus/minus arrows when
        /// showControls is true.
        /// </summary>
        private void DrawClassicAttributeValues(bool showControls)
        {
            if (draft?.CandidateRpgState is null)
            {
                return;
            }
            // Checks the registry's attributes against the fixed row table before that table is
            // used to index the encoded attributes.
            ArenaAttributeNativeRowRegistryV03.Validate(registry.Attributes);
            foreach (var row in ArenaAttributeNativeRowRegistryV03.Rows)
            {
                var valueY = row.ValueRectangle.Y;
                // Values are stored encoded and shown as unsigned percentages.
                var percent = ArenaGlobalRpgMathV01.EncodedToPercentUnsigned(
                    draft.CandidateRpgState.AttributesEncoded[row.StableId]);
                GUI.Label(classicUi.LogicalRect(25f, valueY, 13f, 8f), percent.ToString(),
                    ClassicLabel(4, TextAnchor.MiddleRight, true));
                if (showControls)
                {
                    // An arrow is drawn pressed only for the row last clicked and only until
                    // attributePressedUntil, giving a short flash after each click.
                    classicUi.DrawAttributeArrows(
                        row.SourceRowIndex,
                        attributePressedIndex == row.SourceRowIndex &&
                        Time.realtimeSinceStartup < attributePressedUntil);
                }
            }
            if (showControls)
            {
                // Clicks are handled after the arrows are drawn, so a change shows from the next
                // event.
                HandleClassicAttributeArrowClick();
            }
        }

        /// <summary>
        /// Read-only preview of attributes and derived values, with a prompt to accept them or roll
        /// again.
        /// </summary>
        private void DrawClassicDerived()
        {
            if (draft?.CandidateRpgState is null)
            {
                return;
            }
            DrawClassicIdentity();
            DrawClassicAttributeValues(showControls: false);
            DrawClassicDerivedValues();
            DrawParchmentPanel(176f, 137f, 136f, 52f);
            GUI.Label(classicUi.LogicalRect(182f, 141f, 124f, 22f),
                "ART THOU SATISFIED\nWITH THESE ATTRIBUTES?",
                ParchmentLabel(4, TextAnchor.MiddleCenter));
            if (ParchmentButton(184f, 166f, 50f, 15f, "REROLL"))
            {
                // Rolls a new candidate and then switches to the name screen.
                GenerateCharacterCreationCandidate(reroll: true, "DrawClassicDerived");
                ScreenState = ArenaGameStartScreenV01.CharacterCreationName;
            }
            if (ParchmentButton(252f, 166f, 50f, 15f, "YES"))
            {
                ScreenState = ArenaGameStartScreenV01.CharacterCreationConfirm;
            }
            if (ClassicButton(7f, 178f, 45f, 14f, "BACK"))
            {
                ScreenState = ArenaGameStartScreenV01.CharacterCreationName;
            }
        }

        /// <summary>
        /// Final summary with name, race, class and level 1. BEGIN commits the character and starts
        /// the opening sequence.
        /// </summary>
        private void DrawClassicConfirmation()
        {
            if (draft?.CandidateRpgState is null)
            {
                return;
            }
            DrawClassicIdentity();
            DrawClassicAttributeValues(showControls: false);
            DrawClassicDerivedValues();
            ClassicPanel(174f, 86f, 138f, 106f);
            GUI.Label(classicUi.LogicalRect(181f, 92f, 124f, 55f),
                draft.Choice.Name.ToUpperInvariant() + "\n" +
                registry.Race(draft.Choice.RaceId).OriginalName.ToUpperInvariant() + "\n" +
                registry.Class(draft.Choice.ClassId).OriginalName.ToUpperInvariant() + "\nLEVEL 1",
                ClassicLabel(6, TextAnchor.UpperCenter, true));
            if (ClassicButton(181f, 153f, 56f, 17f, "BACK"))
            {
                ScreenState = ArenaGameStartScreenV01.CharacterCreationDerivedPreview;
            }
            if (ClassicButton(246f, 153f, 59f, 17f, "BEGIN"))
            {
                try
                {
                    // Confirmed is set before committing. If either the commit or
                    // BeginPrisonVision throws, the flag is reset and the message is shown as
                    // Status, leaving the player on this screen.
                    draft.Confirmed = true;
                    CommitCharacterCreation("DrawClassicConfirmation");
                    BeginPrisonVision();
                }
                catch (Exception exception)
                {
                    draft.Confirmed = false;
                    Status = "NEW GAME BLOCKED: " + exception.Message;
                }
            }
        }

        /// <summary>
        /// Draws name, race and class in the top-left corner, 9 logical units apart. Callers draw
        /// it first so it sits under the rest of the screen.
        /// </summary>
        private void DrawClassicIdentity()
        {
            if (draft is null)
            {
                return;
            }
            GUI.Label(classicUi.LogicalRect(4f, 1f, 164f, 9f), draft.Choice.Name,
                ClassicLabel(4, TextAnchor.MiddleLeft));
            GUI.Label(classicUi.LogicalRect(4f, 10f, 164f, 9f),
                registry.Race(draft.Choice.RaceId).OriginalName,
                ClassicLabel(4, TextAnchor.MiddleLeft));
            GUI.Label(classicUi.LogicalRect(4f, 19f, 164f, 9f),
                registry.Class(draft.Choice.ClassId).OriginalName,
                ClassicLabel(4, TextAnchor.MiddleLeft));
        }

        /// <summary>
        /// Fills the derived-stat fields of the character sheet from the candidate state.
        /// </summary>
        private void DrawClassicDerivedValues()
        {
            if (draft?.CandidateRpgState is null)
            {
                return;
            }
            var state = draft.CandidateRpgState;
            var derived = state.Derived;
            var style = ClassicLabel(4, TextAnchor.MiddleRight, true);
            GUI.Label(classicUi.LogicalRect(66f, 48f, 19f, 8f),
                derived.StrengthDamageAddend.ToString("+#;-#;0"), style);
            GUI.Label(classicUi.LogicalRect(139f, 48f, 25f, 8f), derived.MaximumHealth.ToString(), style);
            GUI.Label(classicUi.LogicalRect(28f, 130f, 37f, 8f),
                $"{state.Health}/{derived.MaximumHealth}", style);
            GUI.Label(classicUi.LogicalRect(28f, 140f, 37f, 8f),
                ArenaFatiguePresentationV01.CurrentAndMaximum(state.FatigueStored, derived.MaximumFatigueStored), style);
            GUI.Label(classicUi.LogicalRect(28f, 150f, 37f, 8f), state.Gold.ToString(), style);
            GUI.Label(classicUi.LogicalRect(35f, 161f, 30f, 8f), state.Experience.ToString(), style);
            GUI.Label(classicUi.LogicalRect(28f, 171f, 37f, 8f), state.DisplayLevel.ToString(), style);
        }

        /// <summary>
        /// Turns a left click on an attribute arrow into a change of one point in that attribute.
        /// </summary>
        private void HandleClassicAttributeArrowClick()
        {
            var current = Event.current;
            if (current.type != EventType.MouseDown || current.button != 0 || draft?.CandidateRpgState is null)
            {
                return;
            }
            if (!classicUi.TryScreenToLogical(current.mousePosition, out var logical))
            {
                return;
            }
            // The logical point is floored to whole units so it can be tested against the integer
            // control rectangles.
            var point = Vector2Int.FloorToInt(logical);
            // Takes the first row whose plus rectangle or optional minus rectangle holds the
            // point. A row without a minus rectangle can only be raised.
            var row = ArenaAttributeNativeRowRegistryV03.Rows.FirstOrDefault(candidate =>
                Native(candidate.PlusControlRectangle).Contains(point) ||
                candidate.MinusControlRectangle is { } minus && Native(minus).Contains(point));
            if (row is null)
            {
                return;
            }
            // Plus is tested first, so a point inside both rectangles counts as +1.
            var direction = Native(row.PlusControlRectangle).Contains(point) ? 1 : -1;
            ApplyCharacterCreationAttribute(row.AttributeId, direction, "HandleClassicAttributeArrowClick");
            attributePressedIndex = row.SourceRowIndex;
            // Lets the pressed arrow flash for 0.12 seconds of real time. Real time is used, so
            // the flash does not depend on game time scaling.
            attributePressedUntil = Time.realtimeSinceStartup + 0.12f;
            // Marks the click as used so no other control handles it in this pass.
            current.Use();
        }

        /// <summary>
        /// Fills the area with the white texture tinted to a parchment color, then draws a
        /// dark-tinted box over it as the frame.
        /// </summary>
        private void DrawParchmentPanel(float x, float y, float width, float height)
        {
            var previous = GUI.color;
            GUI.color = new Color(0.80f, 0.68f, 0.43f, 0.98f);
            GUI.DrawTexture(classicUi.LogicalRect(x, y, width, height), Texture2D.whiteTexture,
                ScaleMode.StretchToFill);
            GUI.color = new Color(0.17f, 0.10f, 0.04f, 1f);
            GUI.Box(classicUi.LogicalRect(x, y, width, height), GUIContent.none);
            // Restores the caller's tint so later drawing is not colored by the panel.
            GUI.color = previous;
        }

        /// <summary>
        /// A classic label with dark brown text, for legible text on parchment panels.
        /// </summary>
        private GUIStyle ParchmentLabel(int logicalFontSize, TextAnchor anchor)
        {
            var style = ClassicLabel(logicalFontSize, anchor);
            style.normal.textColor = new Color(0.13f, 0.07f, 0.025f);
            return style;
        }

        /// <summary>
        /// A button styled for parchment dialogs at a fixed logical font size of 5, with brown text
        /// that turns red on hover.
        /// </summary>
        private bool ParchmentButton(float x, float y, float width, float height, string text)
        {
            var style = new GUIStyle(GUI.skin.button)
            {
                fontSize = ClassicFontSize(5),
                alignment = TextAnchor.MiddleCenter,
                fontStyle = FontStyle.Bold,
            };
            style.normal.textColor = new Color(0.13f, 0.07f, 0.025f);
            style.hover.textColor = new Color(0.65f, 0.12f, 0.03f);
            return GUI.Button(classicUi.LogicalRect(x, y, width, height), text, style);
        }

        /// <summary>
        /// Dark, mostly opaque box behind the classic screens. The caller's tint is restored
        /// afterward.
        /// </summary>
        private void ClassicPanel(float x, float y, float width, float height)
        {
            var previous = GUI.color;
            GUI.color = new Color(0.02f, 0.025f, 0.04f, 0.88f);
            GUI.Box(classicUi.LogicalRect(x, y, width, height), GUIContent.none);
            GUI.color = previous;
        }

        /// <summary>
        /// Builds a new gold-text, word-wrapped button style on each call, with white text on
        /// hover, and reports whether the button was clicked in this event.
        /// </summary>
        private bool ClassicButton(float x, float y, float width, float height, string text, int logicalFontSize = 5)
        {
            var style = new GUIStyle(GUI.skin.button)
            {
                fontSize = ClassicFontSize(logicalFontSize),
                alignment = TextAnchor.MiddleCenter,
                wordWrap = true,
                fontStyle = FontStyle.Bold,
            };
            style.normal.textColor = new Color(1f, 0.82f, 0.24f);
            style.hover.textColor = Color.white;
            return GUI.Button(classicUi.LogicalRect(x, y, width, height), text, style);
        }

        /// <summary>
        /// Bold, word-wrapped label style. It is gold when requested, otherwise white.
        /// </summary>
        private GUIStyle ClassicLabel(int logicalFontSize, TextAnchor anchor, bool gold = false)
        {
            return new GUIStyle(GUI.skin.label)
            {
                fontSize = ClassicFontSize(logicalFontSize),
                alignment = anchor,
                wordWrap = true,
                fontStyle = FontStyle.Bold,
                normal = { textColor = gold ? new Color(1f, 0.82f, 0.24f) : Color.white },
            };
        }

        private GUIStyle ClassicTextField()
        {
            return new GUIStyle(GUI.skin.textField)
            {
                fontSize = ClassicFontSize(7),
                alignment = TextAnchor.MiddleCenter,
                fontStyle = FontStyle.Bold,
            };
        }

        /// <summary>
        /// Scales a logical pixel size by viewport width over 320 and never returns less than 10.
        /// At width 1280, size 5 becomes 20. At width 320, size 5 would be 5 and is raised to 10.
        /// </summary>
        private int ClassicFontSize(int logicalPixels)
        {
            return Math.Max(10, Mathf.RoundToInt(logicalPixels * classicUi.Viewport().width / 320f));
        }
    }
}
