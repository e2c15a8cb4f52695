/*
 * Handles the classic character-creation input steps (attribute distribution, the statistics
 * choice, portrait selection), commits the finished character, and drives three direct cinematic
 * sequences: application startup, new-game story and the prison vision. A sequence starts in
 * BeginDirectCinematicSequenceV07, which records an owner and resets the shared clock, still,
 * voice and failure fields. On each call, UpdateDirectCinematicSequenceV07 turns elapsed clock
 * time into a timeline segment, uploads a frame or a required still, and moves ScreenState. A skip
 * or the Complete segment then hands control to the main menu or to class selection.
 * CancelDirectCinematicV07 clears the same shared fields so Update stops claiming the frame. The
 * remaining methods draw IMGUI screens for the intro, story, vision subtitles, main menu, creation
 * backdrop and name entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using UnityEngine;
using TesArenaRemake.Foundation.RpgSystems;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.UnityPrototype.DevRoom.MapImport;
using TesArenaRemake.UnityPrototype.ItemRuntime;
using TesArenaRemake.UnityPrototype.DevRoom;
namespace TesArenaRemake.UnityPrototype.GameStart
{
    public sealed partial class ArenaGameStartShellV01 : MonoBehaviour
        , IArenaMapTransitionActivationSinkV01
        , IArenaWildernessGateActivationSinkV01
    {
        /// <summary>
        /// Reads Event.current once and acts on at most one input per call, in priority order: menu
        /// navigation, left/right adjustment keys, Enter, then left-click targets. It does nothing
        /// until a draft with a candidate RPG state exists.
        /// </summary>
        private void HandleSourceAttributeInput()
        {
            if (draft?.CandidateRpgState == null) return;
            // Registry validation runs on every call, before Rows or ByRow are used.
            ArenaAttributeNativeRowRegistryV03.Validate(registry.Attributes);
            var input = Event.current;
            int menu = ConsumeSourceMenuNavigation(false);
            if (menu != 0)
            {
                // Clamped to the row range, so moving up from row 0 stays on 0 and moving down
                // from the last row stays there; the return keeps a navigation event from also
                // being read as a key or click.
                activeAttributeIndex = Math.Clamp(activeAttributeIndex + menu, 0, ArenaAttributeNativeRowRegistryV03.Rows.Count - 1);
                return;
            }
            var row = ArenaAttributeNativeRowRegistryV03.ByRow(activeAttributeIndex);
            if (input.type == EventType.KeyDown)
            {
                // Left arrow or keypad minus gives -1, right arrow or keypad plus gives +1, and
                // any other key gives 0.
                int keyboard = input.keyCode == KeyCode.LeftArrow || input.keyCode == KeyCode.KeypadMinus ? -1
                    : input.keyCode == KeyCode.RightArrow || input.keyCode == KeyCode.KeypadPlus ? 1 : 0;
                if (keyboard != 0)
                {
                    // The event is consumed first so that other IMGUI handlers in the same pass
                    // ignore it.
                    input.Use();
                    ApplyCharacterCreationAttribute(row.AttributeId, keyboard, nameof(HandleSourceAttributeInput));
                    return;
                }
            }
            if (input.type == EventType.KeyDown && (input.keyCode == KeyCode.Return || input.keyCode == KeyCode.KeypadEnter))
            {
                input.Use();
                // Moving on to derived statistics needs an attribute pool of exactly zero;
                // otherwise only Status changes and the screen stays.
                if (draft.AttributePool == 0) SetClassicState(ArenaGameStartScreenV01.DerivedStatistics, "SAVE OR REROLL STATISTICS");
                else Status = "You must distribute all your bonus points.";
                return;
            }
            // The mouse path needs a left-button press that vanilla.TryPointer can map to a
            // logical point; the check order is adjustment arrows, then row selection, then the
            // accept box.
            if (input.type != EventType.MouseDown || input.button != 0 || !vanilla.TryPointer(out var point)) return;
            int delta = ArenaAttributeNativeRowRegistryV03.AdjustmentDeltaAt(activeAttributeIndex, point.x, point.y);
            if (delta != 0)
            {
                // If TryConsumePointerDown refuses the press, the method returns without calling
                // Use, so the event is left for others.
                if (!classicInput.TryConsumePointerDown()) return;
                ApplyCharacterCreationAttribute(row.AttributeId, delta, nameof(HandleSourceAttributeInput));
                input.Use(); return;
            }
            int selected = ArenaAttributeNativeRowRegistryV03.SelectableRowAt(point.x, point.y);
            if (selected >= 0)
            {
                if (!classicInput.TryConsumePointerDown()) return;
                activeAttributeIndex = selected;
                input.Use(); return;
            }
            // RectInt.Contains excludes the max edge, so this box covers x 15–35 and y 179–191;
            // the same box commits the character on the appearance screen.
            if (new RectInt(15,179,21,13).Contains(point))
            {
                if (!classicInput.TryConsumePointerDown()) return;
                input.Use();
                if (draft.AttributePool == 0) SetClassicState(ArenaGameStartScreenV01.DerivedStatistics, "SAVE OR REROLL STATISTICS");
                else Status = "You must distribute all your bonus points.";
            }
        }
        /// <summary>
        /// The upper 130x17 box keeps the current candidate and moves to appearance instructions.
        /// The lower box regenerates the candidate, resets the active row to 0 and goes back to
        /// attribute generation.
        /// </summary>
        private void HandleStatisticsChoiceInput()
        {
            if (vanilla.Click(new RectInt(95,91,130,17), classicInput)) { SetClassicState(ArenaGameStartScreenV01.AppearanceInstructions, "APPEARANCE INSTRUCTIONS"); return; }
            if (vanilla.Click(new RectInt(95,111,130,17), classicInput))
            {
                GenerateCharacterCreationCandidate(true, nameof(HandleStatisticsChoiceInput));
                activeAttributeIndex = 0;
                SetClassicState(ArenaGameStartScreenV01.AttributeGeneration, "ATTRIBUTE GENERATION");
            }
        }
        private void HandleAppearanceInstructionInput()
        {
            var input=Event.current;
            // Because of short-circuiting, TryConsumePointerDown is only called for a left-button
            // press; Return or Space advance without consulting it.
            if ((input.type==EventType.MouseDown&&input.button==0&&classicInput.TryConsumePointerDown())
                || (input.type==EventType.KeyDown&&(input.keyCode==KeyCode.Return||input.keyCode==KeyCode.Space)))
            {
                input.Use(); SetClassicState(ArenaGameStartScreenV01.AppearanceSelection, "APPEARANCE SELECTION");
            }
        }
        private void HandleSourceAppearanceInput()
        {
            // Arrow clicks wrap the portrait index through 0..9: the left box gives (0+9)%10 = 9
            // and the right box gives (9+1)%10 = 0.
            if (draft==null) return; int portrait=ParsePortrait(draft.Choice.PortraitId);
            if (vanilla.Click(new RectInt(218,4,36,52), classicInput)) portrait=(portrait+9)%10;
            else if (vanilla.Click(new RectInt(254,4,36,52), classicInput)) portrait=(portrait+1)%10;
            else if (vanilla.Click(new RectInt(15,179,21,13), classicInput)) { CommitSourceCharacter(); return; }
            else return;
            // The stored id is rebuilt from race, sex variant and the new index, rather than
            // edited in place.
            draft.Choice.PortraitId=ArenaCharacterCreationRuntimeV01.PortraitId(draft.Choice.RaceId,draft.Choice.SexVariant,portrait);
        }
        private void CommitSourceCharacter()
        {
            if (draft==null) return;
            // Confirmed is set before CommitCharacterCreation. If that call, the state change or
            // BeginPrisonVision throws, only Confirmed and Status are reset; steps that completed
            // before the throw are kept.
            try { draft.Confirmed=true; CommitCharacterCreation(nameof(CommitSourceCharacter)); SetClassicState(ArenaGameStartScreenV01.FinalConfirmation,"FINAL CHARACTER COMMIT"); BeginPrisonVision(); }
            catch(Exception exception){ draft.Confirmed=false; Status="NEW GAME BLOCKED: "+exception.Message; }
        }
        private void ComposeSourceRia(float elapsed)
        {
            // The name falls back from the running game's character, to the draft's chosen name,
            // to "Champion", and replaces {NAME} with ordinal matching before paging.
            string name = game?.CharacterName ?? draft?.Choice.Name ?? "Champion";
            IReadOnlyList<string> subtitlePages = vanilla.SourceCinematicSubtitlePages(RiaVisionText.Replace("{NAME}", name, StringComparison.Ordinal));
            // The page comes from the same grouping function DrawPrisonVision uses, clamped to the
            // last page once elapsed time runs past the subtitles.
            int pageIndex = Math.Clamp(RiaSubtitleBlockAt(elapsed), 0, subtitlePages.Count - 1);
            // The vision frame is composed only while the VISION family is active and has a
            // texture; in every other case the screen is black.
            if (directCinematic.ActiveFamilyId == "VISION"
                && directCinematic.Texture != null)
            {
                vanilla.ComposeGameStartPrisonVisionV07(directCinematic.Texture, subtitlePages[pageIndex]);
                return;
            }
            vanilla.ComposeBlack();
        }
        private void BeginDirectCinematicSequenceV07(
            ArenaDirectCinematicSequenceOwnerV07 owner,
            string familyId,
            string status)
        {
            // Every per-sequence field is reset before BeginFamily, so a still, voice-scheduled
            // flag or failure report left by an earlier sequence cannot carry over.
            directCinematicOwner = owner;
            directCinematicClock.Reset();
            directCinematicStill = null;
            directStartupStillIdentity = null;
            directVisionVoiceScheduled = false;
            directCinematicFailureReported = false;
            directStartupSegment = ArenaDirectCinematicStartupSegmentV07.Intro;
            directNewGameSegment = ArenaDirectCinematicNewGameSegmentV07.ScrollOpen;
            directCinematic.BeginFamily(familyId);
            // Loading is shown immediately; the timeline clock does not start until Update sees
            // the family Ready and music prepared.
            SetClassicStateImmediate(ArenaGameStartScreenV01.DirectCinematicLoading, status);

            // This call's result is ignored here; Update calls it again and waits for true before
            // starting the clock.
            PrepareDirectCinematicPregameMusicV01();
        }
        private bool PrepareDirectCinematicPregameMusicV01()
        {
            // Without a bound audio registry, it returns true so cinematics run silently instead
            // of waiting.
            if (originalAudio == null || !originalAudio.RegistryBound) return true;
            // Startup returns true at once when the intro is skipped; otherwise, like the new-game
            // story, it returns whatever PreparePregameMusic reports for that opening screen. A
            // false holds the sequence at time zero.
            if (directCinematicOwner == ArenaDirectCinematicSequenceOwnerV07.ApplicationStartup)
                return settings.SkipIntro || originalAudio.PreparePregameMusic(ArenaGameStartScreenV01.OpeningAnimation);
            if (directCinematicOwner == ArenaDirectCinematicSequenceOwnerV07.NewGameStory)
                return originalAudio.PreparePregameMusic(ArenaGameStartScreenV01.NewGameScrollOpen);
            return true;
        }

        private void CancelDirectCinematicV07()
        {
            // Resetting the owner to None makes the next Update return false. Unlike Begin, this
            // leaves the segment fields unchanged.
            directCinematic.CancelMainThread();
            directCinematicOwner = ArenaDirectCinematicSequenceOwnerV07.None;
            directCinematicClock.Reset();
            directCinematicStill = null;
            directStartupStillIdentity = null;
            directVisionVoiceScheduled = false;
            directCinematicFailureReported = false;
        }

        /// <summary>
        /// Returns true whenever an owned sequence consumed this update, even while it is loading,
        /// stalled or skipping. It returns false only when there is no owner or the owner is
        /// unrecognised.
        /// </summary>
        private bool UpdateDirectCinematicSequenceV07()
        {
            if (directCinematicOwner == ArenaDirectCinematicSequenceOwnerV07.None)
                return false;
            if (directCinematic.Failure != null)
            {
                // A failure is logged once, but the method keeps returning true, so the sequence
                // stays stalled on this screen without advancing.
                if (!directCinematicFailureReported)
                {
                    directCinematicFailureReported = true;
                    Status = "DIRECT CINEMATIC BLOCKED: " + directCinematic.Failure.Message;
                    Debug.LogError(Status + "\n" + directCinematic.Failure);
                }
                return true;
            }

            // Real time since startup is used, so Time.timeScale does not slow or pause the
            // cinematic clock.
            double now = Time.realtimeSinceStartup;
            if (directCinematicOwner == ArenaDirectCinematicSequenceOwnerV07.ApplicationStartup)
            {
                // Skip is checked before Ready so the intro can be skipped while its family is
                // still loading.
                if (settings.SkipIntro || CinematicSkipPressed())
                {
                    OpenMainMenu();
                    return true;
                }
                if (!directCinematic.Ready) return true;
                if (!directCinematicClock.Running && !PrepareDirectCinematicPregameMusicV01()) return true;
                if (!directCinematicClock.Running) directCinematicClock.Start(now);
                // The Quote segment pauses the clock while the SCROLL family loads. Because the
                // Ready check comes first, it resumes on a later update once that family is Ready
                // and reports SCROLL.
                if (directCinematicClock.Paused
                    && string.Equals(directCinematic.ActiveFamilyId,
                        "SCROLL",
                        StringComparison.Ordinal))
                {
                    directCinematicClock.SetPaused(false, now);
                }

                ArenaDirectCinematicStartupSnapshotV07 startup =
                    ArenaDirectCinematicTimelineV07.ApplicationStartupAt(directCinematicClock.Elapsed(now));
                directStartupSegment = startup.Segment;
                // Each case calls SetClassicStateImmediate only when ScreenState differs, so the
                // transition happens once on entry to a segment, not on every update.
                switch (startup.Segment)
                {
                    case ArenaDirectCinematicStartupSegmentV07.Intro:
                        directCinematic.UploadVisibleFrame(startup.FrameIndex, false);
                        if (ScreenState != ArenaGameStartScreenV01.OpeningAnimation)
                            SetClassicStateImmediate(ArenaGameStartScreenV01.OpeningAnimation, "OPENING ANIMATION");
                        break;
                    case ArenaDirectCinematicStartupSegmentV07.IntroFadeToBlack:
                        if (ScreenState != ArenaGameStartScreenV01.OpeningFadeToBlack)
                            SetClassicStateImmediate(ArenaGameStartScreenV01.OpeningFadeToBlack, "OPENING FADE TO BLACK");
                        break;
                    case ArenaDirectCinematicStartupSegmentV07.TitleFadeIn:
                        // The title still is fetched only when the resident identity or texture
                        // changes, so TitleFadeIn, TitleHold and TitleFadeToBlack share one
                        // lookup.
                        RequireApplicationStartupStillV07(ArenaApplicationStartupStillV07.Title);
                        if (ScreenState != ArenaGameStartScreenV01.TitleFadeIn)
                            SetClassicStateImmediate(ArenaGameStartScreenV01.TitleFadeIn, "TITLE FADE IN");
                        break;
                    case ArenaDirectCinematicStartupSegmentV07.TitleHold:
                        RequireApplicationStartupStillV07(ArenaApplicationStartupStillV07.Title);
                        if (ScreenState != ArenaGameStartScreenV01.TitleHold)
                            SetClassicStateImmediate(ArenaGameStartScreenV01.TitleHold, "TITLE HOLD");
                        break;
                    case ArenaDirectCinematicStartupSegmentV07.TitleFadeToBlack:
                        RequireApplicationStartupStillV07(ArenaApplicationStartupStillV07.Title);
                        if (ScreenState != ArenaGameStartScreenV01.TitleFadeToBlack)
                            SetClassicStateImmediate(ArenaGameStartScreenV01.TitleFadeToBlack, "TITLE FADE TO BLACK");
                        break;
                    case ArenaDirectCinematicStartupSegmentV07.Quote:
                        RequireApplicationStartupStillV07(ArenaApplicationStartupStillV07.Quote);
                        if (ScreenState != ArenaGameStartScreenV01.Quote)
                            SetClassicStateImmediate(ArenaGameStartScreenV01.Quote, "QUOTE");
                        // Pausing here keeps the quote on screen until the SCROLL family is ready,
                        // since elapsed time cannot reach the historical scroll segments while
                        // paused.
                        if (!string.Equals(directCinematic.ActiveFamilyId,
                                "SCROLL",
                                StringComparison.Ordinal))
                        {
                            directCinematicClock.SetPaused(true, now);
                            directCinematic.BeginFamily("SCROLL");
                        }
                        break;
                    case ArenaDirectCinematicStartupSegmentV07.HistoricalScrollOpen:
                        // The timeline's Reverse flag is passed through with the frame index for
                        // the scroll open and close animations.
                        directCinematic.UploadVisibleFrame(startup.FrameIndex, startup.Reverse);
                        if (ScreenState != ArenaGameStartScreenV01.HistoricalScrollOpen)
                            SetClassicStateImmediate(ArenaGameStartScreenV01.HistoricalScrollOpen, "HISTORICAL SCROLL OPEN");
                        break;
                    case ArenaDirectCinematicStartupSegmentV07.HistoricalScroll01:
                    case ArenaDirectCinematicStartupSegmentV07.HistoricalScroll02:
                    case ArenaDirectCinematicStartupSegmentV07.HistoricalScroll03:
                        // The default arm can only be HistoricalScroll03 here, because the case
                        // labels admit just these three segments.
                        RequireNewGameStillV07(startup.Segment switch
                        {
                            ArenaDirectCinematicStartupSegmentV07.HistoricalScroll01 => ArenaNewGameStoryStillV07.Scroll01,
                            ArenaDirectCinematicStartupSegmentV07.HistoricalScroll02 => ArenaNewGameStoryStillV07.Scroll02,
                            _ => ArenaNewGameStoryStillV07.Scroll03,
                        });
                        if (ScreenState != ArenaGameStartScreenV01.HistoricalScrollPageSequence)
                            SetClassicStateImmediate(ArenaGameStartScreenV01.HistoricalScrollPageSequence, "HISTORICAL PAGE SEQUENCE");
                        break;
                    case ArenaDirectCinematicStartupSegmentV07.HistoricalScrollClose:
                        directCinematic.UploadVisibleFrame(startup.FrameIndex, startup.Reverse);
                        if (ScreenState != ArenaGameStartScreenV01.HistoricalScrollClose)
                            SetClassicStateImmediate(ArenaGameStartScreenV01.HistoricalScrollClose, "HISTORICAL SCROLL CLOSE");
                        break;
                    case ArenaDirectCinematicStartupSegmentV07.Complete:
                        OpenMainMenu();
                        break;
                }
                return true;
            }
            if (directCinematicOwner == ArenaDirectCinematicSequenceOwnerV07.NewGameStory)
            {
                // Skipping the story ends in the same place as Complete: the cinematic is
                // cancelled and class path selection opens.
                if (CinematicSkipPressed())
                {
                    CancelDirectCinematicV07();
                    SetClassicState(ArenaGameStartScreenV01.ClassPathSelection, "CLASS METHOD SELECTION");
                    return true;
                }
                if (!directCinematic.Ready) return true;
                if (!directCinematicClock.Running && !PrepareDirectCinematicPregameMusicV01()) return true;
                if (!directCinematicClock.Running) directCinematicClock.Start(now);
                ArenaDirectCinematicNewGameSnapshotV07 snapshot =
                    ArenaDirectCinematicTimelineV07.NewGameStoryAt(directCinematicClock.Elapsed(now));
                directNewGameSegment = snapshot.Segment;
                switch (snapshot.Segment)
                {
                    case ArenaDirectCinematicNewGameSegmentV07.ScrollOpen:
                        directCinematic.UploadVisibleFrame(snapshot.FrameIndex, false);
                        if (ScreenState != ArenaGameStartScreenV01.NewGameScrollOpen)
                            SetClassicStateImmediate(ArenaGameStartScreenV01.NewGameScrollOpen, "NEW GAME SCROLL OPEN");
                        break;
                    case ArenaDirectCinematicNewGameSegmentV07.IntroSlide:
                        // This relies on the intro-slide stills being consecutive enum values that
                        // start at Intro01. For example, FrameIndex 2 selects Intro01 + 2.
                        RequireNewGameStillV07((ArenaNewGameStoryStillV07)((int)ArenaNewGameStoryStillV07.Intro01 + snapshot.FrameIndex));
                        if (ScreenState != ArenaGameStartScreenV01.NewGameIntroduction)
                            SetClassicStateImmediate(ArenaGameStartScreenV01.NewGameIntroduction, "NEW GAME INTRODUCTION");
                        break;
                    case ArenaDirectCinematicNewGameSegmentV07.ScrollClose:
                        directCinematic.UploadVisibleFrame(snapshot.FrameIndex, snapshot.Reverse);
                        if (ScreenState != ArenaGameStartScreenV01.NewGameScrollClose)
                            SetClassicStateImmediate(ArenaGameStartScreenV01.NewGameScrollClose, "NEW GAME SCROLL CLOSE");
                        break;
                    case ArenaDirectCinematicNewGameSegmentV07.Complete:
                        CancelDirectCinematicV07();
                        SetClassicState(ArenaGameStartScreenV01.ClassPathSelection, "CLASS METHOD SELECTION");
                        break;
                }
                return true;
            }
            if (directCinematicOwner == ArenaDirectCinematicSequenceOwnerV07.GameStartPrisonVision)
            {
                // The voice is stopped before the cancel, and the state goes to the fade-to-black
                // screen rather than straight on.
                if (CinematicSkipPressed())
                {
                    StopRiaVoice();
                    CancelDirectCinematicV07();
                    SetClassicState(ArenaGameStartScreenV01.GameStartPrisonVisionFadeToBlack, "RIA FADE TO BLACK");
                    return true;
                }
                if (!directCinematic.Ready) return true;
                // This is attempted on every update; the scheduled flag inside guarantees the
                // voice is scheduled at most once per sequence.
                TryScheduleDirectRiaAfterResidentFrameV07(
                    directCinematic.Ready,
                    directCinematic.FrameZeroResident,
                    callback => ScheduleRiaVoice(callback));
                if (ScreenState == ArenaGameStartScreenV01.GameStartPrisonVision)
                {
                    // Frames loop over 21 images at 0.171 s each, a cycle of about 3.59 s; for
                    // example, 3.6 s gives floor(21.05) = 21, and 21 % 21 = 0. Frames upload only
                    // once ScreenState is GameStartPrisonVision.
                    int frame = Mathf.FloorToInt((float)RiaPresentationElapsedSeconds() / 0.171f) % 21;
                    directCinematic.UploadVisibleFrame(frame, false);
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// The scheduling action is injected, so the once-only logic can run without a real audio
        /// call. It returns true only on the call that actually schedules.
        /// </summary>
        internal bool TryScheduleDirectRiaAfterResidentFrameV07(
            bool familyReady,
            bool frameZeroResident,
            Action<Action<long>> schedule)
        {
            if (!ArenaDirectCinematicFamilyRuntimeV07.ShouldScheduleRiaVoiceV07(
                    familyReady,
                    frameZeroResident,
                    directVisionVoiceScheduled))
                return false;

            // The flag is set before schedule runs, so a reentrant or later call will not schedule
            // the voice twice.
            directVisionVoiceScheduled = true;
            Status = "RIA AUDIO PREPARING:1400_00A";
            // The callback passed to schedule is what moves the presentation into the prison
            // vision once the first voice is scheduled.
            schedule(EnterPrisonVisionAfterFirstVoiceScheduled);
            return true;
        }

        private void RequireApplicationStartupStillV07(ArenaApplicationStartupStillV07 still)
        {
            // The still is kept when the same identity is already resident with a texture.
            if (!DirectStartupStillMustReplaceV07(directStartupStillIdentity, still, directCinematicStill != null))
                return;
            // A missing still throws, and that exception propagates out of
            // UpdateDirectCinematicSequenceV07.
            if (!classicUi.TryGetApplicationStartupStillV07(still, out var texture))
                throw new InvalidDataException("DIRECT_CINEMATIC_STARTUP_STILL_MISSING:" + still);
            directCinematicStill = texture;
            directStartupStillIdentity = still;
        }

        /// <summary>
        /// Examples: (Title, Title, true) keeps the still; (null, Title, true), (Title, Quote,
        /// true) and (Title, Title, false) all replace it.
        /// </summary>
        internal static bool DirectStartupStillMustReplaceV07(
            ArenaApplicationStartupStillV07? residentIdentity,
            ArenaApplicationStartupStillV07 requestedIdentity,
            bool residentTextureAvailable)
            => !residentTextureAvailable || residentIdentity != requestedIdentity;

        /// <summary>
        /// Unlike startup stills, new-game stills are looked up on every call and do not touch
        /// directStartupStillIdentity.
        /// </summary>
        private void RequireNewGameStillV07(ArenaNewGameStoryStillV07 still)
        {
            if (!classicUi.TryGetNewGameStoryStillV07(still, out var texture))
                throw new InvalidDataException("DIRECT_CINEMATIC_NEW_GAME_STILL_MISSING:" + still);
            directCinematicStill = texture;
        }

        /// <summary>
        /// This shares PrisonVisionGroupAt with DrawPrisonVision, so both paths pick the same
        /// subtitle page for the same elapsed time.
        /// </summary>
        public static int RiaSubtitleBlockAt(float elapsed) => ArenaClassicUiResourcesV01.PrisonVisionGroupAt(elapsed);
        private void DrawIntro()
        {
            // Time is measured from introStarted in real time, the same origin DrawNewGameStory
            // uses.
            float intro = Time.realtimeSinceStartup - introStarted;
            classicUi.DrawApplicationIntro(intro);
            GUI.Label(new Rect(12, Screen.height - 30, Screen.width - 24, 22), "Press Escape to skip", headingStyle);
        }
        private void DrawNewGameStory()
        {
            float seconds = Time.realtimeSinceStartup - introStarted;
            classicUi.DrawNewGameStory(seconds);
            GUI.Label(new Rect(12, Screen.height - 30, Screen.width - 24, 22), "Press Escape to skip", headingStyle);
        }
        private void DrawPrisonVision()
        {
            float visionSeconds = (float)RiaPresentationElapsedSeconds();
            classicUi.DrawPrisonVision(visionSeconds);
            // This path upper-cases the name, and its fallback is "CHAMPION", unlike the
            // mixed-case name ComposeSourceRia substitutes.
            string actor = game?.CharacterName ?? draft?.Choice.Name ?? "CHAMPION";
            IReadOnlyList<string> groups = vanilla.SourceCinematicSubtitlePages(RiaVisionText.Replace("{NAME}", actor.ToUpperInvariant(), StringComparison.Ordinal));
            int group = Math.Clamp(ArenaClassicUiResourcesV01.PrisonVisionGroupAt(visionSeconds), 0, groups.Count - 1);
            GUIStyle visionText = ClassicLabel(4, TextAnchor.MiddleCenter, false);
            visionText.fontStyle = FontStyle.Normal;
            visionText.normal.textColor = new Color(.82f, .90f, 1f);
            // The subtitle fills the logical strip at y 167–199 across the full 320-unit width, in
            // a pale blue normal-weight label.
            GUI.Label(classicUi.LogicalRect(0, 167, 320, 32), groups[group], visionText);
            GUI.Label(new Rect(12, Screen.height - 30, Screen.width - 24, 22), "Press Escape to skip", headingStyle);
        }
        private void DrawClassicMainMenu()
        {
            classicUi.DrawFull("MENU");
            GUIStyle hit = GUIStyle.none;
            // The three menu entries are invisible buttons laid over the backdrop art: load, new
            // game and quit, stacked top to bottom.
            if (GUI.Button(classicUi.LogicalRect(82,52,158,35), GUIContent.none, hit)) mainMenuLoadVisible=true;
            if (GUI.Button(classicUi.LogicalRect(82,87,158,36), GUIContent.none, hit)) BeginNewGame();
            if (GUI.Button(classicUi.LogicalRect(82,123,158,32), GUIContent.none, hit)) Application.Quit();
            // CONTINUE, by button or the C key, appears only when LatestCompatibleSlot returns a
            // slot of 0 or more; it selects that slot before requesting the load.
            int slot=LatestCompatibleSlot();
            if (slot>=0 && GUI.Button(classicUi.LogicalRect(8,174,76,18),"CONTINUE")) { selectedSaveSlot=slot; RequestLoadGame(); }
            // settingsReturnToGameplay is cleared before the launcher resolution screen opens from
            // the menu.
            if (GUI.Button(classicUi.LogicalRect(236,174,76,18),"SETTINGS")) { settingsReturnToGameplay=false; ScreenState=ArenaGameStartScreenV01.LauncherResolution; }
            // The N and L keys duplicate the new-game and load buttons.
            if (Input.GetKeyDown(KeyCode.N)) BeginNewGame();
            if (Input.GetKeyDown(KeyCode.L)) mainMenuLoadVisible=true;
            if (slot>=0 && Input.GetKeyDown(KeyCode.C)) { selectedSaveSlot=slot; RequestLoadGame(); }
        }
        private void DrawClassicBackdrop()
        {
            // Nothing is drawn until the classic UI resources report Ready.
            if (!classicUi.Ready) return;
            if (ScreenState==ArenaGameStartScreenV01.RaceSelection) { classicUi.DrawFull("TAMRIEL"); return; }
            // The character sheet backdrop needs a draft and one of the four sheet screens; every
            // other screen falls through to STARTGAM.
            if (draft!=null && (ScreenState is ArenaGameStartScreenV01.AppearanceSelection or ArenaGameStartScreenV01.AttributeGeneration or ArenaGameStartScreenV01.DerivedStatistics or ArenaGameStartScreenV01.FinalConfirmation))
            { classicUi.DrawCharacterSheet(draft.Choice.SexVariant,draft.Choice.RaceId,ParsePortrait(draft.Choice.PortraitId)); return; }
            classicUi.DrawFull("STARTGAM");
        }
        private void DrawClassicCharacterCreation()
        {
            // Without a draft, this returns to the main menu instead of drawing creation screens.
            if (draft==null) { OpenMainMenu(); return; }
            DrawClassicBackdrop();
            switch(ScreenState)
            {
                case ArenaGameStartScreenV01.CharacterName: DrawClassicName(); break;
                case ArenaGameStartScreenV01.RaceSelection: DrawClassicRace(); break;
                case ArenaGameStartScreenV01.SexSelection: DrawClassicSex(); break;
                case ArenaGameStartScreenV01.AppearanceSelection: DrawClassicPortrait(); break;
                case ArenaGameStartScreenV01.ClassPathSelection: DrawClassicClassPath(); break;
                case ArenaGameStartScreenV01.ClassQuestionnaire: DrawClassicQuestionnaire(); break;
                case ArenaGameStartScreenV01.ClassQuestionnaireResult: DrawClassicQuestionnaireResult(); break;
                case ArenaGameStartScreenV01.DirectClassSelection: DrawClassicDirectClass(); break;
                case ArenaGameStartScreenV01.AttributeGeneration: DrawClassicAttributes(); break;
                case ArenaGameStartScreenV01.DerivedStatistics: DrawClassicDerived(); break;
                case ArenaGameStartScreenV01.FinalConfirmation: DrawClassicConfirmation(); break;
            }
            // Any validation messages are joined with bullets into one line in the bottom strip,
            // over whatever screen was drawn.
            if (draft.ValidationMessages.Count>0) { ClassicPanel(8,174,304,18); GUI.Label(classicUi.LogicalRect(12,177,296,12),string.Join(" • ",draft.ValidationMessages),ClassicLabel(5,TextAnchor.MiddleCenter,true)); }
        }
        private void DrawClassicName()
        {
            ClassicPanel(48,62,224,78); GUI.Label(classicUi.LogicalRect(56,69,208,18),"WHAT IS THY NAME?",ClassicLabel(7,TextAnchor.MiddleCenter,true));
            // The text field limits the name to 24 characters and writes back into the draft on
            // every GUI pass.
            draft.Choice.Name=GUI.TextField(classicUi.LogicalRect(70,91,180,18),draft.Choice.Name,24,ClassicTextField());
            if (ClassicButton(70,116,72,16,"RETURN",5)) OpenMainMenu();
            // ACCEPT advances to sex selection only when ValidateName passes. The else branch also
            // runs after an invalid ACCEPT, setting Status only during Repaint when the name is
            // blank.
            if (ClassicButton(178,116,72,16,"ACCEPT",5) && ArenaCharacterCreationRuntimeV01.ValidateName(draft.Choice.Name,out _)) ScreenState=ArenaGameStartScreenV01.SexSelection;
            else if(Event.current.type==EventType.Repaint && string.IsNullOrWhiteSpace(draft.Choice.Name)) Status="ENTER A NAME";
        }
    }
}
