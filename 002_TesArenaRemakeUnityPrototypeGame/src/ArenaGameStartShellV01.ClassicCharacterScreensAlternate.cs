/*
 * Draws the immediate-mode GUI screens of character creation and the main menu for a partial
 * MonoBehaviour. The character screens are the class questionnaire and its result, direct class
 * choice, attribute allocation, the derived-value review and the final confirmation. Each Draw
 * method runs on every GUI pass and reads the shared draft, registry and classicUi. It moves the
 * flow only by assigning ScreenState, so the next pass draws a different screen. Positions are
 * logical coordinates mapped by classicUi.LogicalRect, and font sizes scale from logical sizes
 * through ClassicFontSize.
 */
using System;
using System.Linq;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.RpgSystems;
using TesArenaRemake.UnityPrototype.DevRoom.MapImport;
using UnityEngine;
namespace TesArenaRemake.UnityPrototype.GameStart { public sealed partial class ArenaGameStartShellV01 : MonoBehaviour, IArenaMapTransitionActivationSinkV01, IArenaWildernessGateActivationSinkV01 {
        private void DrawClassicQuestionnaire()
        {
            // questions is indexed by quizIndex, so quizIndex must stay below its count; the state
            // change at ten answers keeps this screen from drawing past that.
            ArenaQuestionV01 question = questions[quizIndex]; ClassicPanel(8f, 8f, 304f, 184f);
            // The total shown is fixed at 10, whatever the length of questions.
            GUI.Label(classicUi.LogicalRect(15f, 14f, 290f, 12f), string.Format("QUESTION {0} OF {1}", quizIndex + 1, 10), ClassicLabel(6, TextAnchor.MiddleCenter, true));
            GUI.Label(classicUi.LogicalRect(18f, 31f, 284f, 47f), question.Prompt, ClassicLabel(5, TextAnchor.MiddleCenter, false));
            // Answer rows share 88 logical pixels and are capped at 22 each: 4 answers give 22
            // each, at y 82, 107, 132 and 157; 5 answers give 17.6 each. Max(1, ...) avoids
            // dividing by zero when a question has no answers.
            float answerHeight = Math.Min(22f, 88f / Math.Max(1, question.Answers.Count));
            for (int index = 0; index < question.Answers.Count; index++)
            {
                ArenaQuestionAnswerV01 answer = question.Answers[index];
                if (ClassicButton(18f, 82f + index * (answerHeight + 3f), 284f, answerHeight, answer.Text, 4))
                { quizAnswers.Add(answer.Label); quizIndex++;
                    // On the tenth answer, only the first ten questions are scored against the
                    // recorded labels. The resulting class becomes the draft's choice and the
                    // result screen follows.
                    if (quizIndex == 10) { ArenaQuestionnaireScoreV01 score = ArenaQuestionnaireRuntimeV01.Score(questions.Take(10).ToArray(), quizAnswers, classVectors); draft.Choice.ClassId = score.ClassId; ScreenState = ArenaGameStartScreenV01.CharacterQuestionnaireResult; }
                }
            }
            // BACK undoes the last answer so the list and the index stay in step. On the first
            // question it leaves the quiz for ClassMethod.
            if (ClassicButton(18f, 174f, 54f, 13f, "BACK", 5)) { if (quizIndex > 0) { quizIndex--; quizAnswers.RemoveAt(quizAnswers.Count - 1); } else ScreenState = ArenaGameStartScreenV01.ClassMethod; }
        }
        private void DrawClassicQuestionnaireResult()
        {
            ClassicPanel(49f, 58f, 222f, 91f); GUI.Label(classicUi.LogicalRect(56f, 66f, 208f, 38f), "THY ANSWERS REVEAL:\n" + registry.Class(draft.Choice.ClassId).OriginalName.ToUpperInvariant(), ClassicLabel(7, TextAnchor.MiddleCenter, true));
            // Clearing both the answers and the index restarts the quiz at question 1.
            if (ClassicButton(62f, 117f, 92f, 19f, "ANSWER AGAIN", 5)) { quizAnswers.Clear(); quizIndex = 0; ScreenState = ArenaGameStartScreenV01.CharacterQuestionnaire; }
            // Both accept paths, here and in DrawClassicDirectClass, clear raceConfirmationPending
            // before showing ClassConfirmation.
            if (ClassicButton(166f, 117f, 92f, 19f, "ACCEPT CLASS", 5)) { raceConfirmationPending = false; ScreenState = ArenaGameStartScreenV01.ClassConfirmation; }
            if (ClassicButton(8f, 177f, 54f, 15f, "BACK", 5)) ScreenState = ArenaGameStartScreenV01.ClassMethod;
        }
        private void DrawClassicDirectClass()
        {
            ClassicPanel(8f, 8f, 304f, 184f); GUI.Label(classicUi.LogicalRect(14f, 13f, 292f, 14f), "CHOOSE THY CLASS", ClassicLabel(7, TextAnchor.MiddleCenter, true));
            string[] names = registry.Classes.Select(value => value.OriginalName).ToArray();
            // The grid is three columns 99 apart with rows 20 apart, and the class id is the
            // position in registry.Classes. For example, index 7 is column 1, row 2, which puts
            // the button at x 114, y 74. The gold tint marks the current choice, and restoring
            // GUI.color keeps it off the other buttons.
            for (int index = 0; index < names.Length; index++) { int column = index % 3; int row = index / 3; bool selected = draft.Choice.ClassId == index; Color previous = GUI.color; if (selected) GUI.color = new Color(1f, .84f, .25f, 1f); if (ClassicButton(15 + column * 99, 34 + row * 20, 92f, 16f, names[index], 4)) draft.Choice.ClassId = index; GUI.color = previous; }
            if (ClassicButton(15f, 169f, 60f, 16f, "BACK", 5)) ScreenState = ArenaGameStartScreenV01.ClassMethod;
            if (ClassicButton(245f, 169f, 60f, 16f, "CHOOSE", 5)) { raceConfirmationPending = false; ScreenState = ArenaGameStartScreenV01.ClassConfirmation; }
        }
        private void DrawClassicAttributes()
        {
            // The attribute screens draw nothing until a candidate RPG state has been generated.
            if (draft?.CandidateRpgState == null) return;
            DrawClassicIdentity(); DrawClassicAttributeValues(true);
            // If the BONUS texture is missing, only the remaining pool number is drawn.
            Texture2D bonusBox = classicUi.First("BONUS"); if (bonusBox != null) GUI.DrawTexture(classicUi.LogicalRect(45f, 109f, 77f, 16f), bonusBox, ScaleMode.StretchToFill, true);
            GUI.Label(classicUi.LogicalRect(103f, 112f, 18f, 9f), draft.AttributePool.ToString(), ClassicLabel(4, TextAnchor.MiddleRight, true));
            DrawClassicDerivedValues();
            // DONE stays disabled until the pool is spent down to exactly 0. GUI.enabled is reset
            // right after so the following buttons stay clickable.
            GUI.enabled = draft.AttributePool == 0; if (ClassicButton(7f, 178f, 50f, 14f, "DONE", 5)) ScreenState = ArenaGameStartScreenV01.CharacterDerived; GUI.enabled = true;
            // BACK returns to the questionnaire result even when the class was picked directly.
            if (ClassicButton(61f, 178f, 55f, 14f, "REROLL", 5)) GenerateCharacterCreationCandidate(true, nameof(DrawClassicAttributes)); if (ClassicButton(120f, 178f, 44f, 14f, "BACK", 5)) ScreenState = ArenaGameStartScreenV01.CharacterQuestionnaireResult;
        }
        private void DrawClassicAttributeValues(bool showControls)
        {
            if (draft?.CandidateRpgState == null) return;
            // The row table is validated against the registry's attributes on every pass, before
            // any row is read.
            ArenaAttributeNativeRowRegistryV03.Validate(registry.Attributes);
            foreach (var row in ArenaAttributeNativeRowRegistryV03.Rows)
            {
                // Values are read by StableId from the encoded attribute array and shown as
                // unsigned percentages.
                float rowY = row.ValueRectangle.Y; int percent = ArenaGlobalRpgMathV01.EncodedToPercentUnsigned((int)draft.CandidateRpgState.AttributesEncoded[row.StableId]);
                GUI.Label(classicUi.LogicalRect(25f, rowY, 13f, 8f), percent.ToString(), ClassicLabel(4, TextAnchor.MiddleRight, true));
                // An arrow pair is drawn pressed for 0.12 seconds of real time after a click,
                // using the index and deadline set in HandleClassicAttributeArrowClick.
                if (showControls) classicUi.DrawAttributeArrows(row.SourceRowIndex, attributePressedIndex == row.SourceRowIndex && Time.realtimeSinceStartup < attributePressedUntil);
            }
            // Clicks are handled after the rows are drawn, so a change shows on the next pass.
            if (showControls) HandleClassicAttributeArrowClick();
        }
        private void DrawClassicDerived()
        {
            if (draft?.CandidateRpgState == null) return; DrawClassicIdentity(); DrawClassicAttributeValues(false);
            DrawClassicDerivedValues();
            DrawParchmentPanel(176f, 137f, 136f, 52f); GUI.Label(classicUi.LogicalRect(182f, 141f, 124f, 22f), "ART THOU SATISFIED\nWITH THESE ATTRIBUTES?", ParchmentLabel(4, TextAnchor.MiddleCenter));
            // Rerolling returns to the attribute screen so the new bonus pool can be spent.
            if (ParchmentButton(184f, 166f, 50f, 15f, "REROLL")) { GenerateCharacterCreationCandidate(true, nameof(DrawClassicDerived)); ScreenState = ArenaGameStartScreenV01.CharacterAttributes; }
            if (ParchmentButton(252f, 166f, 50f, 15f, "YES")) ScreenState = ArenaGameStartScreenV01.CharacterConfirmation;
            if (ClassicButton(7f, 178f, 45f, 14f, "BACK", 5)) ScreenState = ArenaGameStartScreenV01.CharacterAttributes;
        }
        private void DrawClassicConfirmation()
        {
            if (draft?.CandidateRpgState == null) return; DrawClassicIdentity(); DrawClassicAttributeValues(false); DrawClassicDerivedValues();
            ClassicPanel(174f, 86f, 138f, 106f); GUI.Label(classicUi.LogicalRect(181f, 92f, 124f, 55f), draft.Choice.Name.ToUpperInvariant() + "\n" + registry.Race(draft.Choice.RaceId).OriginalName.ToUpperInvariant() + "\n" + registry.Class(draft.Choice.ClassId).OriginalName.ToUpperInvariant() + "\nLEVEL 1", ClassicLabel(6, TextAnchor.UpperCenter, true));
            if (ClassicButton(181f, 153f, 56f, 17f, "BACK", 5)) ScreenState = ArenaGameStartScreenV01.CharacterDerived;
            if (ClassicButton(246f, 153f, 59f, 17f, "BEGIN", 5)) {
                // Confirmed is set before committing. If either the commit or BeginPrisonVision
                // throws, the flag is cleared and the error appears in Status, and the screen does
                // not change.
                try { draft.Confirmed = true; CommitCharacterCreation(nameof(DrawClassicConfirmation)); BeginPrisonVision(); }
                catch (Exception error) { draft.Confirmed = false; Status = "NEW GAME BLOCKED: " + error.Message; }
            }
        }
        private void DrawClassicIdentity()
        {
            if (draft == null) return;
            GUI.Label(classicUi.LogicalRect(4f, 1f, 164f, 9f), draft.Choice.Name, ClassicLabel(4, TextAnchor.MiddleLeft, false));
            GUI.Label(classicUi.LogicalRect(4f, 10f, 164f, 9f), registry.Race(draft.Choice.RaceId).OriginalName, ClassicLabel(4, TextAnchor.MiddleLeft, false));
            GUI.Label(classicUi.LogicalRect(4f, 19f, 164f, 9f), registry.Class(draft.Choice.ClassId).OriginalName, ClassicLabel(4, TextAnchor.MiddleLeft, false));
        }
        private void DrawClassicDerivedValues()
        {
            if (draft?.CandidateRpgState == null) return;
            var state = draft.CandidateRpgState;
            var derived = state.Derived;
            GUIStyle value = ClassicLabel(4, TextAnchor.MiddleRight, true);
            // The custom format shows a sign on non-zero values: 3 becomes "+3", -2 becomes "-2"
            // and 0 becomes "0".
            GUI.Label(classicUi.LogicalRect(66f,48f,19f,8f),derived.StrengthDamageAddend.ToString("+#;-#;0"),value);
            GUI.Label(classicUi.LogicalRect(139f,48f,25f,8f),derived.MaximumHealth.ToString(),value);
            GUI.Label(classicUi.LogicalRect(28f,130f,37f,8f),$"{state.Health}/{derived.MaximumHealth}",value);
            // Fatigue text comes from the presentation helper rather than the raw stored numbers.
            GUI.Label(classicUi.LogicalRect(28f,140f,37f,8f),ArenaFatiguePresentationV01.CurrentAndMaximum(state.FatigueStored,derived.MaximumFatigueStored),value);
            GUI.Label(classicUi.LogicalRect(28f,150f,37f,8f),state.Gold.ToString(),value);
            GUI.Label(classicUi.LogicalRect(35f,161f,30f,8f),state.Experience.ToString(),value);
            GUI.Label(classicUi.LogicalRect(28f,171f,37f,8f),state.DisplayLevel.ToString(),value);
        }
        /// <summary>
        /// Only a left-button MouseDown with a candidate state counts, and the position must map
        /// into the logical viewport. The floored logical point selects the first row whose plus
        /// rectangle, or optional minus rectangle, contains it. A hit on plus adds 1 and anything
        /// else subtracts 1, so plus wins where the two rectangles overlap. Use() consumes the
        /// event so other controls in the same pass do not also react.
        /// </summary>
        private void HandleClassicAttributeArrowClick() { Event current = Event.current; if (current.type!=EventType.MouseDown|current.button!=0||draft?.CandidateRpgState==null) return; if (!classicUi.TryScreenToLogical(current.mousePosition,out Vector2 point)) return; Vector2Int p=Vector2Int.FloorToInt(point); var row=ArenaAttributeNativeRowRegistryV03.Rows.FirstOrDefault(candidate=>Native(candidate.PlusControlRectangle).Contains(p) || (candidate.MinusControlRectangle.HasValue&&Native(candidate.MinusControlRectangle.Value).Contains(p))); if (row==null) return; int direction=Native(row.PlusControlRectangle).Contains(p)?1:-1; ApplyCharacterCreationAttribute(row.AttributeId,direction,nameof(HandleClassicAttributeArrowClick)); attributePressedIndex=row.SourceRowIndex; attributePressedUntil=Time.realtimeSinceStartup+.12f; current.Use(); }
        /// <summary>
        /// Fills the area with a tinted white texture, draws a dark outline box over it, and then
        /// restores GUI.color.
        /// </summary>
        private void DrawParchmentPanel(float x,float y,float width,float height){Color previous=GUI.color;GUI.color=new Color(.8f,.68f,.43f,.98f);GUI.DrawTexture(classicUi.LogicalRect(x,y,width,height),Texture2D.whiteTexture);GUI.color=new Color(.17f,.1f,.04f,1);GUI.Box(classicUi.LogicalRect(x,y,width,height),GUIContent.none);GUI.color=previous;}
        private GUIStyle ParchmentLabel(int logicalFontSize,TextAnchor anchor){GUIStyle style=ClassicLabel(logicalFontSize,anchor,false);style.normal.textColor=new Color(.13f,.07f,.025f);return style;}
        /// <summary>
        /// A new style is built on each call, with dark text that turns red on hover.
        /// </summary>
        private bool ParchmentButton(float x,float y,float width,float height,string text){GUIStyle style=new GUIStyle(GUI.skin.button){fontSize=ClassicFontSize(5),alignment=TextAnchor.MiddleCenter,fontStyle=FontStyle.Bold};style.normal.textColor=new Color(.13f,.07f,.025f);style.hover.textColor=new Color(.65f,.12f,.03f);return GUI.Button(classicUi.LogicalRect(x,y,width,height),text,style);}
        /// <summary>
        /// A dark translucent box is tinted through GUI.color, and the previous color is restored
        /// afterwards.
        /// </summary>
        private void ClassicPanel(float x, float y, float width, float height) { Color old=GUI.color; GUI.color=new Color(.02f,.025f,.04f,.88f); GUI.Box(classicUi.LogicalRect(x,y,width,height),GUIContent.none); GUI.color=old; }
        private bool ClassicButton(float x, float y, float width, float height, string text, int logicalFontSize = 5) { GUIStyle st=new GUIStyle(GUI.skin.button){fontSize=ClassicFontSize(logicalFontSize),alignment=TextAnchor.MiddleCenter,wordWrap=true, fontStyle=FontStyle.Bold}; st.normal.textColor=new Color(1,.82f,.24f); st.hover.textColor=Color.white; return GUI.Button(classicUi.LogicalRect(x,y,width,height),text,st); }
        private GUIStyle ClassicLabel(int logicalFontSize, TextAnchor anchor, bool gold) => new GUIStyle(GUI.skin.label) { fontSize=ClassicFontSize(logicalFontSize),alignment=anchor,wordWrap=true,fontStyle=FontStyle.Bold,normal={textColor=gold?new Color(1,.82f,.24f):Color.white}};
        private GUIStyle ClassicTextField() => new GUIStyle(GUI.skin.textField){fontSize=ClassicFontSize(7),alignment=TextAnchor.MiddleCenter, fontStyle=FontStyle.Bold};
        /// <summary>
        /// Font size scales with a 320-wide logical screen and never drops below 10. Logical size 5
        /// at a width of 1280 gives 20, at 640 gives 10, and at 320 gives 5, which is raised to 10.
        /// </summary>
        private int ClassicFontSize(int logicalPixels){ Rect viewport=classicUi.Viewport(); return Math.Max(10,Mathf.RoundToInt(logicalPixels*viewport.width/320f)); }
        private void DrawMainMenu()
{
    GUILayout.Label("THE ELDER SCROLLS: ARENA", titleStyle);
    GUILayout.Space(24f);
    // The load view only lists slot labels and returns early, so the normal menu buttons are
    // hidden until BACK is pressed.
    if (mainMenuLoadVisible)
    {
        foreach (string label in ClassicLoadSlotLabels()) GUILayout.Label(label);
        if (GUILayout.Button("BACK", GUILayout.Height(42f))) mainMenuLoadVisible = false;
        return;
    }
    if (GUILayout.Button("NEW GAME", GUILayout.Height(48f))) BeginNewGame();
    // A negative slot means there is no compatible save, which disables CONTINUE. GUI.enabled is
    // reset straight after so the other buttons stay usable.
    int latestCompatibleSlot = LatestCompatibleSlot();
    GUI.enabled = latestCompatibleSlot >= 0;
    if (GUILayout.Button("CONTINUE", GUILayout.Height(48f))) { selectedSaveSlot = latestCompatibleSlot; RequestLoadGame(); }
    GUI.enabled = true;
    if (GUILayout.Button("LOAD GAME", GUILayout.Height(48f))) mainMenuLoadVisible = true;
    // The flag is cleared because settings is opened here from the menu rather than from gameplay.
    if (GUILayout.Button("SETTINGS", GUILayout.Height(48f))) { settingsReturnToGameplay = false; ScreenState = ArenaGameStartScreenV01.Settings; }
    if (GUILayout.Button("QUIT", GUILayout.Height(48f))) Application.Quit();
    // An authority status line appears only when loadoutBlocker holds text.
    if (loadoutBlocker.Length != 0) GUILayout.Label("Authority status: " + loadoutBlocker, wrapStyle);
}} }
