/*
 * Composes the game-start and character screens onto the shared compositor canvas. Most pages
 * first compose a source background, then reveal a parchment whose contents come from a callback
 * passed to DrawDitheredParchment, scaled by openProgress. Questionnaire drawing, hit testing, hit
 * regions and scroll limits all rebuild the layout from BuildQuestionnaireLayout with ARENAFNT, so
 * clicks line up with the drawn lines whenever the same scroll line is passed. The character sheet
 * draws portrait and labels first, then attributes and derived stats from the candidate RPG state.
 * TryPrepareGameplayPanel requests the frames that ComposePaperDoll later blits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TesArenaRemake.Foundation;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.RpgSystems;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.GameStart
{
    /// <summary>Native Arena input-driven pages, formats, inner layouts, and deterministic parchment animations.</summary>
    public sealed partial class ArenaClassicGameStartRendererV01 : IDisposable
    {
        /// <summary>
        /// Both tabs are redrawn on every call. The local label is highlighted when local is active
        /// or hovered, and the world label when local is inactive or world is hovered, so an active
        /// local tab with a hovered world tab highlights both labels.
        /// </summary>
        private void DrawMapTabs(bool localActive, bool localHovered, bool worldHovered)
        {
            ArenaClassicBitmapFontV01 font = Compositor.Font(DescriptiveViewportTextFontId); DrawMapTabParchment(MapLocalTabRectangle); DrawMapTabParchment(MapWorldTabRectangle); Compositor.Canvas.DrawCenteredText(font, "Local Map", Mathf.RoundToInt(MapLocalTabRectangle.center.x), MapLocalTabRectangle.y + 4, localActive || localHovered ? SheetChoice : ParchmentText, true); Compositor.Canvas.DrawCenteredText(font, "World Map", Mathf.RoundToInt(MapWorldTabRectangle.center.x), MapWorldTabRectangle.y + 4, !localActive || worldHovered ? SheetChoice : ParchmentText, true);
        }
        /// <summary>
        /// The fill goes first so the four one-pixel edges overwrite it: palette 251 on the top and
        /// left edges and 249 on the bottom and right, which gives a bevel. The corners where both
        /// kinds of edge meet take the later colour, 249.
        /// </summary>
        private void DrawMapTabParchment(RectInt bounds) { Compositor.Canvas.FillRect(bounds, Compositor.CharacterPaletteColor(250)); Compositor.Canvas.FillRect(new RectInt(bounds.x, bounds.y, bounds.width, 1), Compositor.CharacterPaletteColor(251)); Compositor.Canvas.FillRect(new RectInt(bounds.x, bounds.y, 1, bounds.height), Compositor.CharacterPaletteColor(251)); Compositor.Canvas.FillRect(new RectInt(bounds.x, bounds.yMax - 1, bounds.width, 1), Compositor.CharacterPaletteColor(249)); Compositor.Canvas.FillRect(new RectInt(bounds.xMax - 1, bounds.y, 1, bounds.height), Compositor.CharacterPaletteColor(249)); }
        /// <summary>
        /// Clears to transparent instead of composing a background, so the three rows, a header and
        /// two choices, sit over whatever the caller layers beneath.
        /// </summary>
        public void ComposeRestCampOptions()
        {
            Compositor.Canvas.Clear(Transparent); ArenaClassicBitmapFontV01 font = Compositor.Font("FONT_A"); DrawRestCampRow(RestCampHeaderRectangle, RestCampHeaderText, font); DrawRestCampRow(RestCampForAWhileRectangle, RestCampForAWhileText, font); DrawRestCampRow(RestUntilFullyHealedRectangle, RestUntilFullyHealedText, font);
        }
        /// <summary>
        /// The inner fill starts one pixel in and is width-3 wide, which leaves the last two
        /// columns for the edge colours, and its height of height-2 leaves the bottom row in the
        /// outer colour 112. For example, with x=10 and width=20 the inner covers x 11 to 27,
        /// column 28 gets 87 and column 29 gets 86 over the full height.
        /// </summary>
        private void DrawRestCampRow(RectInt rectangle, string text, ArenaClassicBitmapFontV01 font)
        {
            Color32 outer = Compositor.DefaultPaletteColor(112); Compositor.Canvas.FillRect(rectangle, outer); Compositor.Canvas.FillRect(new RectInt(rectangle.x + 1, rectangle.y + 1, rectangle.width - 3, rectangle.height - 2), Compositor.DefaultPaletteColor(110)); Compositor.Canvas.FillRect(new RectInt(rectangle.x + 1, rectangle.y + 1, rectangle.width - 3, 1), Compositor.DefaultPaletteColor(41)); Compositor.Canvas.FillRect(new RectInt(rectangle.xMax - 2, rectangle.y + 1, 1, rectangle.height - 2), Compositor.DefaultPaletteColor(87)); Compositor.Canvas.FillRect(new RectInt(rectangle.xMax - 1, rectangle.y, 1, rectangle.height), Compositor.DefaultPaletteColor(86));
            // Centres the text vertically with integer division: a row height of 13 and a font
            // height of 7 put the text at rectangle.y + 3, and an odd difference rounds toward the
            // top.
            int y = rectangle.y + (rectangle.height - font.Height) / 2; Compositor.Canvas.DrawCenteredPackedText(font, text, rectangle.x + rectangle.width / 2, y, SheetChoice, true);
        }
        /// <summary>
        /// The entered text is drawn as given with an underscore appended as the caret. Nothing
        /// here checks that it holds digits.
        /// </summary>
        public void ComposeRestDurationEntry(string enteredHours)
        {
            Compositor.Canvas.Clear(Transparent); DrawSourceDarkPattern(RestDurationModalRectangle); ArenaClassicBitmapFontV01 font = Compositor.Font("ARENAFNT"); Compositor.Canvas.DrawText(font, "How many hours do you wish to rest?", 56, 65, SheetChoice, true); Compositor.Canvas.DrawText(font, enteredHours + "_", 250, 73, SheetChoice, true);
        }
        public void ComposeClassMethod(float openProgress = 1f)
        {
            ComposeSource("STARTGAM"); DrawDitheredParchment(ClassMethodParchment, openProgress, () => { ArenaClassicBitmapFontV01 font = Compositor.Font("FONT_A"); Compositor.Canvas.DrawCenteredText(font, "How do you wish", 159, 71, ParchmentText, false); Compositor.Canvas.DrawCenteredText(font, "to select your class?", 159, 83, ParchmentText, false); Compositor.Canvas.DrawCenteredText(font, "Generate", 159, 115, ParchmentText, false); Compositor.Canvas.DrawCenteredText(font, "Select", 159, 155, ParchmentText, false); });
        }
        public void ComposeQuestionnaireInstructions(float openProgress = 1f)
        {
            ComposeSource("STARTGAM"); DrawDitheredParchment(QuestionnaireInstructionParchment, openProgress, () => { ArenaClassicBitmapFontV01 font = Compositor.Font("FONT_A"); const string text = "10 questions shall be asked that will\ndetermine the path of your destiny.\nThe scroll bars roll the parchment up\nor down. Use the 'A', 'B', or 'C' keys\nto answer the questions."; DrawCenteredLines(font, text, 159, 67, ParchmentText); });
        }
        public void ComposeQuestion(ArenaQuestionV01 question, float openProgress = 1f) { ComposeQuestion(question, 0, -1, openProgress); }
        public void ComposeQuestion(ArenaQuestionV01 question, int scrollLine, int hoveredAnswer, float openProgress = 1f)
        {
            // A line is highlighted only when hoveredAnswer is non-negative and equal to the
            // line's index, so a single hover lights every layout line that shares that index. The
            // scrollbar is drawn after the text.
            ComposeSource("STARTGAM"); DrawDitheredParchment(QuestionnaireParchment, openProgress, () => { ArenaClassicBitmapFontV01 font = Compositor.Font("ARENAFNT"); var layout = BuildQuestionnaireLayout(question, font, scrollLine); foreach ((string text, int x, int y, int line) in layout.Lines) DrawQuestionnaireLine(font, text, x, y, hoveredAnswer >= 0 && line == hoveredAnswer); DrawQuestionnaireScrollbar(scrollLine, layout.MaximumScrollLine, font); });
        }
        public int QuestionnaireAnswerAt(ArenaQuestionV01 question, Vector2Int logicalPoint) { return QuestionnaireAnswerAt(question, 0, logicalPoint); }
        /// <summary>
        /// Returns the index of the first answer rectangle in layout order that contains the point,
        /// or -1 when none does. The scroll line must match the one used for drawing, or the hit
        /// areas drift from the visible text.
        /// </summary>
        public int QuestionnaireAnswerAt(ArenaQuestionV01 question, int scrollLine, Vector2Int logicalPoint)
        {
            var layout = BuildQuestionnaireLayout(question, Compositor.Font("ARENAFNT"), scrollLine); foreach ((int line, RectInt hit) in layout.Answers) if (hit.Contains(logicalPoint)) return line; return -1;
        }
        public IReadOnlyList<RectInt> QuestionnaireAnswerHitRegions(ArenaQuestionV01 question) { return QuestionnaireAnswerHitRegions(question, 0); }
        /// <summary>
        /// An answer that spans several layout lines has several hit rectangles, and these are
        /// merged into one bounding box. For example, (10,20,50,8) and (10,28,30,8) combine to
        /// (10,20,50,16). An answer with no rectangle in the layout keeps a default RectInt. Every
        /// line index must be below question.Answers.Count, or the array access throws.
        /// </summary>
        public IReadOnlyList<RectInt> QuestionnaireAnswerHitRegions(ArenaQuestionV01 question, int scrollLine)
        { var layout = BuildQuestionnaireLayout(question, Compositor.Font("ARENAFNT"), scrollLine); RectInt[] regions = new RectInt[question.Answers.Count]; bool[] found = new bool[question.Answers.Count]; foreach ((int line, RectInt hit) in layout.Answers) { if (!found[line]) { regions[line] = hit; found[line] = true; continue; } RectInt combined = regions[line]; int left = Math.Min(combined.xMin, hit.xMin), top = Math.Min(combined.yMin, hit.yMin), right = Math.Max(combined.xMax, hit.xMax), bottom = Math.Max(combined.yMax, hit.yMax); regions[line] = new RectInt(left, top, right - left, bottom - top); } return regions; }
        /// <summary>
        /// Builds the layout with int.MaxValue as the scroll line and reads only MaximumScrollLine
        /// from it.
        /// </summary>
        public int QuestionnaireMaximumScrollLine(ArenaQuestionV01 question) { return BuildQuestionnaireLayout(question, Compositor.Font("ARENAFNT"), int.MaxValue).MaximumScrollLine; }
        /// <summary>
        /// The up rectangle is tested first, so if the two rectangles overlap the overlap scrolls
        /// up.
        /// </summary>
        public int QuestionnaireScrollDeltaAt(Vector2Int logicalPoint)
        { if (QuestionnaireScrollUpRectangle.Contains(logicalPoint)) return -1; if (QuestionnaireScrollDownRectangle.Contains(logicalPoint)) return 1; return 0; }
        public bool TryQuestionnaireScrollTargetAt(Vector2Int logicalPoint,int currentScrollLine,int maximumScrollLine,out int targetScrollLine)
        { int maximum = Math.Max(0,maximumScrollLine); int current = Math.Clamp(currentScrollLine,0,maximum); if (QuestionnaireScrollUpRectangle.Contains(logicalPoint)) { targetScrollLine = Math.Max(0,current-1); return true; } if (QuestionnaireScrollDownRectangle.Contains(logicalPoint)) { targetScrollLine = Math.Min(maximum,current+1); return true; } if (QuestionnaireScrollTrackRectangle.Contains(logicalPoint)) { if (maximum == 0) { targetScrollLine = 0; return true; } float ratio = (float)(logicalPoint.y-QuestionnaireScrollTrackRectangle.yMin)/Math.Max(1,QuestionnaireScrollTrackRectangle.height-1); targetScrollLine = Math.Clamp(Mathf.RoundToInt(Mathf.Clamp01(ratio)*maximum),0,maximum); return true; } targetScrollLine = current; return false; }
        /// <summary>
        /// The thumb is derived from this question's maximum scroll line and the number of ARENAFNT
        /// lines that fit, so it stays consistent with QuestionnaireMaximumScrollLine.
        /// </summary>
        public RectInt QuestionnaireScrollbarThumbRectangle(ArenaQuestionV01 question, int scrollLine)
        { ArenaClassicBitmapFontV01 font=Compositor.Font("ARENAFNT"); int maximum=QuestionnaireMaximumScrollLine(question); return QuestionnaireScrollbarThumbRectangle(scrollLine,maximum,QuestionnaireVisibleLineCount(font)); }
        /// <summary>
        /// Passing null selects the plain STARTGAM background instead of a question page.
        /// </summary>
        public void ComposeClassResultWithoutBackground(string className,float openProgress=1f) { ComposeClassResult(className,null,openProgress); }
        public void ComposeClassResult(string className, ArenaQuestionV01 backgroundQuestion, float openProgress = 1f)
        {
            if (backgroundQuestion == null) ComposeSource("STARTGAM"); else ComposeQuestion(backgroundQuestion,1f); DrawDitheredParchment(ClassResultParchment, openProgress, () => { ArenaClassicBitmapFontV01 font = Compositor.Font("FONT_A"); Compositor.Canvas.DrawCenteredText(font, "Thou wouldst survive", 159, 54, ParchmentText, false); Compositor.Canvas.DrawCenteredText(font, "longest as a " + className + ".", 159, 66, ParchmentText, false); Compositor.Canvas.DrawCenteredText(font, "Wilt thou accept this", 159, 78, ParchmentText, false); Compositor.Canvas.DrawCenteredText(font, "as thy destiny?", 159, 90, ParchmentText, false); Compositor.Canvas.DrawCenteredText(font, "Yes", 159, 125, ParchmentText, false); Compositor.Canvas.DrawCenteredText(font, "No", 159, 165, ParchmentText, false); });
        }
        /// <summary>
        /// Snapshots the canvas before drawing the popup, so DitherRevealFrom blends between the
        /// bare background and the finished popup within (55,9,200,123). Up to six classes are
        /// listed from firstVisible at 11-pixel steps, stopping at the end of the list. With
        /// firstVisible 4 and selected 6, the selected class sits on row 2 at y 67, drawn in
        /// yellow.
        /// </summary>
        public void ComposeDirectClass(IReadOnlyList<string> alphabeticalClasses, int firstVisible, int selected, float openProgress = 1f)
        {
            ComposeSource("STARTGAM"); Color32[] beforeDither = Compositor.Canvas.Snapshot(); Compositor.DrawCharacterCreationPaletteAsset(resources.First("POPUP2"), 55, 9, true); ArenaClassicBitmapFontV01 title = Compositor.Font("FONT_C"), font = Compositor.Font("FONT_A"); Compositor.Canvas.DrawText(title, "Choose thy class...", 89, 32, new Color32(211, 211, 211, 255), true); for (int row = 0; row < 6; row++) { int alphabetical = firstVisible + row; if (alphabetical >= alphabeticalClasses.Count) break; Color32 color = alphabetical == selected ? new Color32(255, 207, 0, 255) : ParchmentListText; Compositor.Canvas.DrawText(font, alphabeticalClasses[alphabetical], 84, 45 + row * 11, color, false); } Compositor.Canvas.DitherRevealFrom(beforeDither, Compositor.DitherThresholds, openProgress, new RectInt(55, 9, 200, 123));
        }
        /// <summary>
        /// The one-pixel caret is placed at x 61 plus the measured width of the name and spans the
        /// font height. It is drawn only when caretVisible is true, so any blinking is timed by the
        /// caller.
        /// </summary>
        public void ComposeName(string selectedClass, string name, bool caretVisible, float openProgress = 1f)
        {
            ComposeSource("STARTGAM"); DrawDitheredParchment(NameParchment, openProgress, () => { ArenaClassicBitmapFontV01 font = Compositor.Font("FONT_A"); Compositor.Canvas.DrawText(font, "What will be thy name, " + selectedClass + "?", 7, 82, ParchmentText, false); Compositor.Canvas.DrawText(font, name, 61, 101, ParchmentText, false); if (caretVisible) Compositor.Canvas.FillRect(new RectInt(61 + font.Measure(name), 101, 1, font.Height), ParchmentText); });
        }
        public void ComposeGender(float openProgress = 1f)
        {
            ComposeSource("STARTGAM"); DrawDitheredParchment(GenderParchment, openProgress, () => { ArenaClassicBitmapFontV01 font = Compositor.Font("FONT_A"); Compositor.Canvas.DrawCenteredText(font, "Choose thy gender...", SaveSlotCenterX, 74, ParchmentText, false); Compositor.Canvas.DrawCenteredText(font, "Male", SaveSlotCenterX, 114, ParchmentText, false); Compositor.Canvas.DrawCenteredText(font, "Female", SaveSlotCenterX, 154, ParchmentText, false); });
        }
        /// <summary>
        /// A negative hoveredRace draws the map with no mask. The pulse uses unscaled time, so it
        /// keeps animating when time scale is zero. PingPong(t*5, 1) sweeps 0 to 1 and back every
        /// 0.4 seconds, giving wave 0.74 to 1.0, alpha 43 to 58 and green 218 to 230.
        /// </summary>
        public void ComposeRaceMap(int hoveredRace)
        {
            ComposeSource("TAMRIEL"); if (hoveredRace >= 0) { float wave = 0.74f + 0.26f * Mathf.PingPong(Time.unscaledTime * 5f, 1f); byte alpha = (byte)Mathf.RoundToInt(58f * wave); byte green = (byte)Mathf.RoundToInt((0.72f + 0.18f * wave) * 255f); Compositor.Canvas.DrawRaceMask(Compositor.RaceMap, hoveredRace, new Color32(255, green, 41, alpha)); }
        }
        /// <summary>
        /// When either choice is given, the fixed confirmation parchment and a text box at
        /// (48,49,224,55) are used. Otherwise the parchment is sized from the message and the text
        /// is inset 12 pixels horizontally and 10 vertically. The race map underneath keeps
        /// frozenRaceId highlighted.
        /// </summary>
        public void ComposeRaceDialog(int frozenRaceId, string text, string leftChoice = null, string rightChoice = null, float openProgress = 1f)
        {
            ComposeRaceMap(frozenRaceId); bool choices = leftChoice != null || rightChoice != null; ArenaClassicBitmapFontV01 font = Compositor.Font("FONT_A"); RectInt bounds = choices ? RaceConfirmationParchment : SourceSizedMessageBounds(font, text); DrawDitheredParchment(bounds, openProgress, () => { RectInt textBounds = choices ? new RectInt(48, 49, 224, 55) : new RectInt(bounds.x + 12, bounds.y + 10, bounds.width - 24, bounds.height - 20); Compositor.Canvas.DrawWrappedCentered(font, text, textBounds, ParchmentText, false); if (leftChoice != null) Compositor.Canvas.DrawCenteredText(font, leftChoice, SaveSlotCenterX, 125, ParchmentText, false); if (rightChoice != null) Compositor.Canvas.DrawCenteredText(font, rightChoice, SaveSlotCenterX, 165, ParchmentText, false); });
        }
        /// <summary>
        /// Labels, attributes and derived stats are drawn in that order. String overrides in
        /// statDisplayOverride replace any computed text for their field.
        /// </summary>
        public void ComposeCharacterSheet(ArenaCharacterCreationDraftV01 draft, ArenaGlobalRpgRegistryV01 registry, bool showArrows, int activeAttribute = 0, IReadOnlyDictionary<ArenaAttributeIdV01, int> displayOverride = null, IReadOnlyDictionary<ArenaStatScreenFieldIdV01, string> statDisplayOverride = null, ArenaPaperDollCompositionV01 paperDoll = null)
        {
            // The race is clamped to 0..7, so an out-of-range id still reaches valid background
            // assets.
            lastStatDrawTrace.Clear(); int race = Math.Clamp(draft.Choice.RaceId, 0, 7); int portrait = ParsePortrait(draft.Choice.PortraitId);
            // Without a paper doll, the composite method blits CHARSTAT itself. With one, CHARSTAT
            // has to be blitted here, over the finished doll.
            if (paperDoll == null) ComposeCharacterComposite(draft.Choice.SexVariant, race, portrait); else { ComposePaperDoll(paperDoll); Compositor.Canvas.Blit(resources.First("CHARSTAT"), 0, 0, true); }
            // DrawDerived prefers a per-field override string and falls back to the computed text.
            // Name, race and class are drawn before the state check, so they appear even for a
            // draft with no candidate state.
            ArenaClassicBitmapFontV01 font = Compositor.Font("ARENAFNT"), statFont = Compositor.Font("CHARFNT"); void DrawDerived(ArenaStatScreenFieldIdV01 field,string fallback) { ArenaStatScreenFieldV01 contract = ArenaStatScreenFixedFieldRegistryV01.ById(field); DrawStatField(statFont,statDisplayOverride?.GetValueOrDefault(field) ?? fallback,contract); } Compositor.Canvas.DrawText(font, draft.Choice.Name, 10, 8, SheetText, false); Compositor.Canvas.DrawText(font, registry.Race(race).OriginalName, 10, 17, SheetText, false); Compositor.Canvas.DrawText(font, registry.Class(draft.Choice.ClassId).OriginalName, 10, 26, SheetText, false);
            // With no candidate state, the sheet ends after the three labels: no attributes, pool
            // or derived stats are drawn.
            if (draft.CandidateRpgState == null) return;
            // Both registries are validated before their rows and fields are used below.
            ArenaStatScreenFixedFieldRegistryV01.Validate(); ArenaAttributeNativeRowRegistryV03.Validate(registry.Attributes);
            // An attribute in the display override shows its override value. Otherwise the encoded
            // value is converted to a percent.
            foreach (ArenaAttributeNativeRowV03 row in ArenaAttributeNativeRowRegistryV03.Rows) { int value = displayOverride != null && displayOverride.TryGetValue(row.AttributeId, out int overrideValue) ? overrideValue : ArenaGlobalRpgMathV01.EncodedToPercentUnsigned((int)draft.CandidateRpgState.AttributesEncoded[row.StableId]); DrawStatField(statFont, statDisplayOverride?.GetValueOrDefault(ArenaStatScreenFixedFieldRegistryV01.ByAttribute(row.AttributeId).FieldId) ?? value.ToString(), ArenaStatScreenFixedFieldRegistryV01.ByAttribute(row.AttributeId)); }
            // The arrow graphic goes to the plus-control position of the active row, with
            // activeAttribute clamped to the valid row range. The bonus graphic and remaining
            // attribute pool are drawn whether or not arrows show.
            if (showArrows) { var activeRow = ArenaAttributeNativeRowRegistryV03.ByRow(Math.Clamp(activeAttribute,0,ArenaAttributeNativeRowRegistryV03.Rows.Count-1)); Compositor.Canvas.Blit(resources.First("UPDOWN"),activeRow.PlusControlRectangle.X,activeRow.PlusControlRectangle.Y, true); } Compositor.Canvas.Blit(resources.First("BONUS"), 45, 109, true); Compositor.Canvas.DrawText(font, draft.AttributePool.ToString(), 92, 113, SheetText, false);
            // The format "+#;-#;0" renders 5 as "+5", -3 as "-3" and 0 as "0". The heal modifier
            // from endurance fills both the DamageModifier and HealRate fields, and magicka shows
            // as current/maximum.
            ArenaGlobalRpgDerivedStatsV01 derived = draft.CandidateRpgState.Derived; ArenaGlobalRpgStateV01 state = draft.CandidateRpgState; byte willpower = state.AttributesEncoded["Willpower"], agility = state.AttributesEncoded["Agility"], endurance = state.AttributesEncoded["Endurance"], personality = state.AttributesEncoded["Personality"]; int healMod = ArenaDerivedStatPresentationV05.HealModifier(endurance); DrawDerived(ArenaStatScreenFieldIdV01.StrengthDamageModifier,derived.StrengthDamageAddend.ToString("+#;-#;0")); DrawDerived(ArenaStatScreenFieldIdV01.MaximumHealth,derived.MaximumHealth.ToString()); DrawDerived(ArenaStatScreenFieldIdV01.MaximumMagicka,$"{state.Magicka}/{derived.MaximumMagicka}"); DrawDerived(ArenaStatScreenFieldIdV01.MagicDefence,ArenaDerivedStatPresentationV05.MagicDefense(willpower).ToString("+#;-#;0")); DrawDerived(ArenaStatScreenFieldIdV01.ToHitChance,ArenaDerivedStatPresentationV05.ToHit(agility).ToString("+#;-#;0")); DrawDerived(ArenaStatScreenFieldIdV01.DefendChance,ArenaDerivedStatPresentationV05.ToDefend(agility).ToString("+#;-#;0")); DrawDerived(ArenaStatScreenFieldIdV01.DamageModifier,healMod.ToString("+#;-#;0")); DrawDerived(ArenaStatScreenFieldIdV01.HealRate,healMod.ToString("+#;-#;0")); DrawDerived(ArenaStatScreenFieldIdV01.Charisma,ArenaDerivedStatPresentationV05.Charisma(personality).ToString("+#;-#;0"));
            // Health, fatigue, gold, experience and level are right-aligned in 43-pixel boxes
            // starting at x 39.
            DrawRightAligned(font, $"{state.Health}/{derived.MaximumHealth}", new RectInt(39, 127, 43, 8), SheetText, false); DrawRightAligned(font, ArenaFatiguePresentationV01.CurrentAndMaximum(state.FatigueStored,derived.MaximumFatigueStored), new RectInt(39, 135, 43, 8), SheetText, false); DrawRightAligned(font, state.Gold.ToString(), new RectInt(39, 143, 43, 8), SheetText, false); DrawRightAligned(font, state.Experience.ToString(), new RectInt(39, 158, 43, 8), SheetText, false); DrawRightAligned(font, state.DisplayLevel.ToString(), new RectInt(39, 167, 43, 8), SheetText, false);
        }
        /// <summary>
        /// Race is clamped to 0..7 and portrait to 0..9. The background name pads the race to two
        /// digits, so a female race 3 loads "CHRBKF03". CHARSTAT goes on before the head, so the
        /// head frame is drawn over the stat panel.
        /// </summary>
        public void ComposeCharacterComposite(bool female, int raceId, int portraitIndex)
        { int race = Math.Clamp(raceId, 0, 7), portrait = Math.Clamp(portraitIndex, 0, 9); ComposeSource((female ? "CHRBKF" : "CHARBK") + race.ToString("D2")); Compositor.Canvas.Blit(resources.First("CHARSTAT"), 0, 0, true); Texture2D frame = resources.HeadFrame(female, race, portrait); Vector2Int origin = resources.HeadOrigin(female, race, portrait); Compositor.Canvas.Blit(frame, origin.x, origin.y, false); }
        /// <summary>
        /// Lists the frames and sources each panel needs and asks the resources to prepare them.
        /// Panels not named here return true with nothing prepared.
        /// </summary>
        public bool TryPrepareGameplayPanel(string panel, ArenaPaperDollCompositionV01 paperDoll)
        {
            // Both preparations run before their results are combined, so the palette is still
            // prepared when the frame fails.
            if (panel == "AUTOMAP") { bool framePrepared = resources.TryPrepareFrames(new[] { ("AUTOMAP", 0) }); bool palettePrepared = TryPrepareAutomapPalette(); return framePrepared && palettePrepared; }
            if (panel == "PAUSE") return resources.TryPrepareFrames(new[] { ("OP", 0) });
            if (panel == "SPELLMAKER") return resources.TryPrepareFrames(new[] { ("SPELLMKR", 0), ("CHARSPEL", 0) });
            if (panel != "INVENTORY" && panel != "USEITEM" && panel != "DROP" && panel != "SPELLBOOK") return true;
            // For a paper doll, the list mirrors what ComposePaperDoll blits: background, pants,
            // shirt, face frame at the clamped portrait index, then every layer frame. Face
            // sources use the race number without padding, unlike the backgrounds.
            List<(string source,int frame)> required = new List<(string source,int frame)> { ("EQUIP", 0) }; if (panel == "SPELLBOOK") required.Add(("CHARSPEL", 0)); if (paperDoll != null) {
                int race = Math.Clamp(paperDoll.RaceId, 0, 7); required.Add(((paperDoll.Female ? "CHRBKF" : "CHARBK") + race.ToString("D2"), 0)); required.Add((paperDoll.Female ? "FPANTS" : "MPANTS", 0)); required.Add((paperDoll.Female ? "FSSHIRT" : "MSSHIRT", 0)); required.Add(((paperDoll.Female ? "FACESF1" : "FACES1") + race.ToString(), Math.Clamp(paperDoll.PortraitIndex, 0, 9))); foreach (var layer in paperDoll.Layers) required.Add((layer.SourceName, layer.FrameIndex)); }
            return resources.TryPrepareFrames(required);
        }
        public void ComposePaperDoll(ArenaPaperDollCompositionV01 composition)
        {
            // Draw order sets overlap: background, pants, shirt, head, then layers in list order,
            // so each later layer covers the earlier ones.
            int race = Math.Clamp(composition.RaceId, 0, 7), portrait = Math.Clamp(composition.PortraitIndex, 0, 9); ComposeSource((composition.Female ? "CHRBKF" : "CHARBK") + race.ToString("D2")); Compositor.Canvas.Blit(resources.First(composition.Female ? "FPANTS" : "MPANTS"), 0, 0, false); Compositor.Canvas.Blit(resources.First(composition.Female ? "FSSHIRT" : "MSSHIRT"), 0, 0, false); Texture2D frame = resources.HeadFrame(composition.Female, race, portrait); Vector2Int origin = resources.HeadOrigin(composition.Female, race, portrait); Compositor.Canvas.Blit(frame, origin.x, origin.y, false); foreach (ArenaPaperDollLayerV01 layer in composition.Layers) Compositor.Canvas.Blit(resources.Frame(layer.SourceName, layer.FrameIndex), 0, 0, false);
        }

        /// <summary>
        /// The dark pattern is drawn inside the layer callback, so it is revealed together with the
        /// text. The text box is inset 10 pixels horizontally and 11 vertically from the modal.
        /// </summary>
        public void DrawStatisticsInstruction(string text,float openProgress=1f) { RectInt modal=new RectInt(36,62,248,76); DrawDitheredLayer(modal,openProgress,()=>{ DrawSourceDarkPattern(modal); Compositor.Canvas.DrawWrappedCentered(Compositor.Font("ARENAFNT"), text,new RectInt(46,73,228,52), SheetText, false); }); }
    }
}
