/*
 * Runs the direct-cinematic sequences and draws the classic start screens: the application-startup
 * film, the new-game story, the prison vision, the main menu and the early character-creation
 * steps. Each update, the elapsed time of the shared cinematic clock is mapped to a timeline
 * segment. That segment decides which film frame or still texture is shown, and the screen state
 * is switched when the segment changes. The IMGUI draw methods read and write `ScreenState`,
 * `draft` and the race-dialog flags, and each step of character creation moves to the next by
 * assigning `ScreenState`.
 */
#nullable disable
using System;
using System.IO;
using System.Linq;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.UnityPrototype.DevRoom.MapImport;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.GameStart
{
    public sealed partial class ArenaGameStartShellV01 : MonoBehaviour, IArenaMapTransitionActivationSinkV01, IArenaWildernessGateActivationSinkV01
    {
        /// <summary>
        /// Returns true whenever a known sequence owner is set, even while that sequence is failed,
        /// still loading or waiting for music, so the frame counts as taken by the cinematic.
        /// Returns false only when there is no owner or the owner matches none of the three
        /// branches below.
        /// </summary>
        bool UpdateDirectCinematicSequenceV07()
        {
            if (directCinematicOwner == ArenaDirectCinematicSequenceOwnerV07.None)
            {
                return false;
            }
            // A failure halts all progress for every owner. The flag makes sure the status and the
            // error log are written once, not on every frame, while true is still returned.
            if (directCinematic.Failure != null)
            {
                if (!directCinematicFailureReported)
                {
                    directCinematicFailureReported = true;
                    Status = "DIRECT CINEMATIC BLOCKED: " + directCinematic.Failure.Message;
                    Debug.LogError(Status + "\n" + directCinematic.Failure);
                }
                return true;
            }
            // `realtimeSinceStartup` is not affected by `Time.timeScale`, so the timeline keeps
            // running even if game time is scaled or paused.
            double elapsed = Time.realtimeSinceStartup;
            if (directCinematicOwner == ArenaDirectCinematicSequenceOwnerV07.ApplicationStartup)
            {
                // Skipping is checked before `Ready`, so the intro can be left for the main menu
                // even while its frames are still loading.
                if (settings.SkipIntro || CinematicSkipPressed())
                {
                    OpenMainMenu();
                    return true;
                }
                if (!directCinematic.Ready)
                {
                    return true;
                }
                // Music preparation is tried only while the clock is stopped. Until it returns
                // true the frame is taken and the attempt is repeated next update, so the clock
                // never starts ahead of the music.
                if (!directCinematicClock.Running && !PrepareDirectCinematicPregameMusicV01())
                {
                    return true;
                }
                if (!directCinematicClock.Running)
                {
                    directCinematicClock.Start(elapsed);
                }
                // Pairs with the Quote case, which pauses the clock and begins the SCROLL family.
                // Once the active family reports SCROLL, the clock resumes from the current time,
                // so the time spent loading is not counted against the timeline.
                if (directCinematicClock.Paused && string.Equals(directCinematic.ActiveFamilyId, "SCROLL", StringComparison.Ordinal))
                {
                    directCinematicClock.SetPaused(false, elapsed);
                }
                // The timeline turns elapsed seconds into a segment plus a frame index and a
                // reverse flag. The segment is also stored so other code can read where startup
                // is.
                ArenaDirectCinematicStartupSnapshotV07 snapshot =
                    ArenaDirectCinematicTimelineV07.ApplicationStartupAt(
                        directCinematicClock.Elapsed(elapsed));
                directStartupSegment = snapshot.Segment;
                // Each case calls `SetClassicStateImmediate` only when the screen differs.
                // Entering a segment therefore changes state once, not on every frame the segment
                // lasts.
                switch (snapshot.Segment)
                {
                    case ArenaDirectCinematicStartupSegmentV07.Intro:
                        // The intro frames always play forward. The scroll open and close segments
                        // below pass the snapshot's reverse flag instead.
                        directCinematic.UploadVisibleFrame(snapshot.FrameIndex, false);
                        if (ScreenState != ArenaGameStartScreenV01.AnimatedIntro)
                        {
                            SetClassicStateImmediate(ArenaGameStartScreenV01.AnimatedIntro, "OPENING ANIMATION");
                        }
                        break;
                    case ArenaDirectCinematicStartupSegmentV07.IntroFadeToBlack:
                        if (ScreenState != ArenaGameStartScreenV01.IntroFadeOutIntro)
                        {
                            SetClassicStateImmediate(ArenaGameStartScreenV01.IntroFadeOutIntro, "OPENING FADE TO BLACK");
                        }
                        break;
                    case ArenaDirectCinematicStartupSegmentV07.TitleFadeIn:
                        // All three title segments ask for the same still. The helper fetches a
                        // texture only when the requested identity changes or no still is
                        // resident, so calling it every frame costs little.
                        RequireApplicationStartupStillV07(ArenaApplicationStartupStillV07.Title);
                        if (ScreenState != ArenaGameStartScreenV01.TitleFadeInTitle)
                        {
                            SetClassicStateImmediate(ArenaGameStartScreenV01.TitleFadeInTitle, "TITLE FADE IN");
                        }
                        break;
                    case ArenaDirectCinematicStartupSegmentV07.TitleHold:
                        RequireApplicationStartupStillV07(ArenaApplicationStartupStillV07.Title);
                        if (ScreenState != ArenaGameStartScreenV01.TitleStatic)
                        {
                            SetClassicStateImmediate(ArenaGameStartScreenV01.TitleStatic, "TITLE HOLD");
                        }
                        break;
                    case ArenaDirectCinematicStartupSegmentV07.TitleFadeToBlack:
                        RequireApplicationStartupStillV07(ArenaApplicationStartupStillV07.Title);
                        if (ScreenState != ArenaGameStartScreenV01.TitleFadeOutTitle)
                        {
                            SetClassicStateImmediate(ArenaGameStartScreenV01.TitleFadeOutTitle, "TITLE FADE TO BLACK");
                        }
                        break;
                    case ArenaDirectCinematicStartupSegmentV07.Quote:
                        RequireApplicationStartupStillV07(ArenaApplicationStartupStillV07.Quote);
                        if (ScreenState != ArenaGameStartScreenV01.QuoteScreen)
                        {
                            SetClassicStateImmediate(ArenaGameStartScreenV01.QuoteScreen, "QUOTE");
                        }
                        // On the first quote frame the clock is paused and the SCROLL family
                        // starts loading. The pause keeps the timeline on the quote until the
                        // check near the top of the method sees SCROLL active and resumes it.
                        if (!string.Equals(directCinematic.ActiveFamilyId, "SCROLL", StringComparison.Ordinal))
                        {
                            directCinematicClock.SetPaused(true, elapsed);
                            directCinematic.BeginFamily("SCROLL");
                        }
                        break;
                    case ArenaDirectCinematicStartupSegmentV07.HistoricalScrollOpen:
                        directCinematic.UploadVisibleFrame(snapshot.FrameIndex, snapshot.Reverse);
                        if (ScreenState != ArenaGameStartScreenV01.LoadingScrollOpen)
                        {
                            SetClassicStateImmediate(ArenaGameStartScreenV01.LoadingScrollOpen, "HISTORICAL SCROLL OPEN");
                        }
                        break;
                    case ArenaDirectCinematicStartupSegmentV07.HistoricalScroll01:
                    case ArenaDirectCinematicStartupSegmentV07.HistoricalScroll02:
                    case ArenaDirectCinematicStartupSegmentV07.HistoricalScroll03:
                        // The three page segments map one-to-one onto the Scroll01, Scroll02 and
                        // Scroll03 story stills through the chained conditional.
                        RequireNewGameStillV07(snapshot.Segment == ArenaDirectCinematicStartupSegmentV07.HistoricalScroll01 ? ArenaNewGameStoryStillV07.Scroll01 : snapshot.Segment == ArenaDirectCinematicStartupSegmentV07.HistoricalScroll02 ? ArenaNewGameStoryStillV07.Scroll02 : ArenaNewGameStoryStillV07.Scroll03);
                        if (ScreenState != ArenaGameStartScreenV01.HistoricalScrollRead)
                        {
                            SetClassicStateImmediate(ArenaGameStartScreenV01.HistoricalScrollRead, "HISTORICAL PAGE SEQUENCE");
                        }
                        break;
                    case ArenaDirectCinematicStartupSegmentV07.HistoricalScrollClose:
                        directCinematic.UploadVisibleFrame(snapshot.FrameIndex, snapshot.Reverse);
                        if (ScreenState != ArenaGameStartScreenV01.HistoricalScrollClosing)
                        {
                            SetClassicStateImmediate(ArenaGameStartScreenV01.HistoricalScrollClosing, "HISTORICAL SCROLL CLOSE");
                        }
                        break;
                    case ArenaDirectCinematicStartupSegmentV07.Complete:
                        OpenMainMenu();
                        break;
                }
                return true;
            }
            if (directCinematicOwner == ArenaDirectCinematicSequenceOwnerV07.NewGameStory)
            {
                // Unlike startup, a skip press here does not leave for a menu. It moves the clock
                // forward to the position that `ManualAdvanceNewGame` computes from the current
                // elapsed time.
                if (!directCinematic.Ready)
                {
                    return true;
                }
                if (!directCinematicClock.Running && !PrepareDirectCinematicPregameMusicV01())
                {
                    return true;
                }
                if (!directCinematicClock.Running)
                {
                    directCinematicClock.Start(elapsed);
                }
                if (CinematicSkipPressed())
                {
                    // The jump is applied before the snapshot is taken, so the same update already
                    // shows the segment that was advanced to.
                    directCinematicClock.AdvanceTo(ArenaDirectCinematicTimelineV07.ManualAdvanceNewGame(directCinematicClock.Elapsed(elapsed)), elapsed);
                }
                ArenaDirectCinematicNewGameSnapshotV07 snapshot =
                    ArenaDirectCinematicTimelineV07.NewGameStoryAt(
                        directCinematicClock.Elapsed(elapsed));
                directNewGameSegment = snapshot.Segment;
                switch (snapshot.Segment)
                {
                    case ArenaDirectCinematicNewGameSegmentV07.ScrollOpen:
                        directCinematic.UploadVisibleFrame(snapshot.FrameIndex, false);
                        if (ScreenState != ArenaGameStartScreenV01.NewGameScrollOpen)
                        {
                            SetClassicStateImmediate(ArenaGameStartScreenV01.NewGameScrollOpen, "NEW GAME SCROLL OPEN");
                        }
                        break;
                    case ArenaDirectCinematicNewGameSegmentV07.IntroSlide:
                        // The intro-slide still is chosen arithmetically as enum value 3 plus the
                        // frame index. For example, frame 0 gives value 3 and frame 2 gives value
                        // 5, so the slide stills must sit at consecutive enum values from 3
                        // upward.
                        RequireNewGameStillV07((ArenaNewGameStoryStillV07)(3 + snapshot.FrameIndex));
                        if (ScreenState != ArenaGameStartScreenV01.NewGameIntroductionSlide)
                        {
                            SetClassicStateImmediate(ArenaGameStartScreenV01.NewGameIntroductionSlide, "NEW GAME INTRODUCTION");
                        }
                        break;
                    case ArenaDirectCinematicNewGameSegmentV07.ScrollClose:
                        directCinematic.UploadVisibleFrame(snapshot.FrameIndex, snapshot.Reverse);
                        if (ScreenState != ArenaGameStartScreenV01.NewGameScrollClosing)
                        {
                            SetClassicStateImmediate(ArenaGameStartScreenV01.NewGameScrollClosing, "NEW GAME SCROLL CLOSE");
                        }
                        break;
                    case ArenaDirectCinematicNewGameSegmentV07.Complete:
                        // The cinematic is cancelled before moving on, and the class-method screen
                        // is entered through `SetClassicState` rather than the immediate variant
                        // used for the film segments.
                        CancelDirectCinematicV07();
                        SetClassicState(ArenaGameStartScreenV01.CharacterClass, "CLASS METHOD SELECTION");
                        break;
                }
                return true;
            }
            if (directCinematicOwner == ArenaDirectCinematicSequenceOwnerV07.GameStartPrisonVision)
            {
                if (!directCinematic.Ready)
                {
                    return true;
                }
                // Tried on every ready frame. The helper and its flag limit scheduling to one
                // time; the lambda hands the completion callback to `ScheduleRiaVoice`.
                TryScheduleDirectRiaAfterResidentFrameV07(
                    directCinematic.Ready,
                    directCinematic.FrameZeroResident,
                    callback => ScheduleRiaVoice(callback));
                if (ScreenState == ArenaGameStartScreenV01.PrisonVision)
                {
                    // The frame comes from the presentation time at 0.171 s per frame and wraps
                    // over 21 frames. For example, 1.0 s gives floor(5.85) = 5, and 3.6 s gives
                    // floor(21.05) = 21, and 21 % 21 = 0, so the animation starts again.
                    int visibleFrame = Mathf.FloorToInt((float)RiaPresentationElapsedSeconds() / 0.171f) % 21;
                    directCinematic.UploadVisibleFrame(visibleFrame, false);
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns false when the runtime rule declines, given readiness, frame-zero residency and
        /// the scheduled flag. Otherwise the flag is set before `schedule` runs, so a later call,
        /// or one made during `schedule`, cannot schedule the voice a second time. The callback
        /// receives a long from the scheduler.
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
            {
                return false;
            }
            directVisionVoiceScheduled = true;
            Status = "RIA AUDIO PREPARING:1400_00A";
            schedule(EnterPrisonVisionAfterFirstVoiceScheduled);
            return true;
        }

        /// <summary>
        /// Fetches a startup still only when `DirectStartupStillMustReplaceV07` requires it. A
        /// still that `classicUi` cannot supply throws `InvalidDataException` with the still's
        /// name, which is not caught here. The texture and its identity are assigned together only
        /// after a successful fetch.
        /// </summary>
        void RequireApplicationStartupStillV07(ArenaApplicationStartupStillV07 still)
        {
            if (!DirectStartupStillMustReplaceV07(
                    directStartupStillIdentity,
                    still,
                    directCinematicStill != null))
            {
                return;
            }
            if (!classicUi.TryGetApplicationStartupStillV07(still, out Texture2D texture))
            {
                throw new InvalidDataException($"DIRECT_CINEMATIC_STARTUP_STILL_MISSING:{still}");
            }
            directCinematicStill = texture;
            directStartupStillIdentity = still;
        }

        /// <summary>
        /// A replacement is needed when no texture is resident or the identities differ. A null
        /// resident identity compared with a requested value is always unequal under lifted
        /// nullable comparison, so the first request always loads.
        /// </summary>
        internal static bool DirectStartupStillMustReplaceV07(
            ArenaApplicationStartupStillV07? residentIdentity,
            ArenaApplicationStartupStillV07 requestedIdentity,
            bool residentTextureAvailable)
        {
            return !residentTextureAvailable || residentIdentity != requestedIdentity;
        }

        /// <summary>
        /// Unlike the startup helper, this keeps no identity, so it fetches and reassigns the
        /// texture on every call. A missing still throws `InvalidDataException` in the same way.
        /// </summary>
        void RequireNewGameStillV07(ArenaNewGameStoryStillV07 still)
        {
            if (!classicUi.TryGetNewGameStoryStillV07(still, out Texture2D texture))
            {
                throw new InvalidDataException($"DIRECT_CINEMATIC_NEW_GAME_STILL_MISSING:{still}");
            }
            directCinematicStill = texture;
        }

        /// <summary>
        /// Uses the same grouping as `DrawPrisonVision`, so a caller can line up subtitle blocks
        /// with the page that is drawn.
        /// </summary>
        public static int RiaSubtitleBlockAt(float elapsed)
        {
            return ArenaClassicUiResourcesV01.PrisonVisionGroupAt(elapsed);
        }

        void DrawIntro()
        {
            // The intro and the story screens measure time from `introStarted` in real time. The
            // prison vision uses the RIA presentation clock instead.
            classicUi.DrawApplicationIntro(Time.realtimeSinceStartup - introStarted);
            GUI.Label(new Rect(12, Screen.height - 30, Screen.width - 24, 22), "Press Escape to skip",
                headingStyle);
        }

        void DrawNewGameStory()
        {
            classicUi.DrawNewGameStory(Time.realtimeSinceStartup - introStarted);
            GUI.Label(new Rect(12, Screen.height - 30, Screen.width - 24, 22), "Press Escape to skip",
                headingStyle);
        }

        void DrawPrisonVision()
        {
            float elapsed = (float)RiaPresentationElapsedSeconds();
            classicUi.DrawPrisonVision(elapsed);
            // The `{NAME}` placeholder is filled with the live game's character name, or else the
            // draft's chosen name, or else "CHAMPION". The result is uppercased and replaced
            // ordinally before the text is split into subtitle pages.
            var vision = vanilla.SourceCinematicSubtitlePages(
                RiaVisionText.Replace("{NAME}",
                    (game?.CharacterName ?? draft?.Choice.Name ?? "CHAMPION")
                        .ToUpperInvariant(), StringComparison.Ordinal));
            // The clamp keeps the group index inside the page list when the elapsed time runs past
            // the last group. The list needs at least one page: with none, `Math.Clamp` would get
            // a maximum of -1, below the minimum of 0, and throw.
            int group = Math.Clamp(ArenaClassicUiResourcesV01.PrisonVisionGroupAt(elapsed),
                0, vision.Count - 1);
            var sub = ClassicLabel(4, TextAnchor.MiddleCenter);
            sub.fontStyle = FontStyle.Normal;
            sub.normal.textColor = new Color(.82f, .9f, 1f);
            // The subtitle band uses logical coordinates in a 320-wide layout, 32 units tall from
            // y=167, and `LogicalRect` scales it to the screen.
            GUI.Label(classicUi.LogicalRect(0, 167, 320, 32), vision[group], sub);
            GUI.Label(new Rect(12, Screen.height - 30, Screen.width - 24, 22),
                    "Press Escape to skip", headingStyle);
        }

        /// <summary>
        /// The load, new-game and quit buttons are invisible, since `GUIStyle.none` with empty
        /// content draws nothing. They are hit areas laid over the menu artwork. The N, L and C
        /// keys mirror new game, load and continue.
        /// </summary>
        void DrawClassicMainMenu()
        {
            classicUi.DrawFull("MENU");
            var hot = GUIStyle.none;
            if (GUI.Button(classicUi.LogicalRect(82, 52, 158, 35), GUIContent.none, hot))
            {
                mainMenuLoadVisible = true;
            }
            if (GUI.Button(classicUi.LogicalRect(82, 87, 158, 36), GUIContent.none, hot))
            {
                BeginNewGame();
            }
            if (GUI.Button(classicUi.LogicalRect(82, 123, 158, 32), GUIContent.none, hot))
            {
                Application.Quit();
            }
            // A negative slot means there is no compatible save, so both the CONTINUE button and
            // the C key are left out.
            int latest = LatestCompatibleSlot();
            if (latest >= 0 && GUI.Button(classicUi.LogicalRect(8, 174, 76, 18), "CONTINUE"))
            {
                selectedSaveSlot = latest;
                RequestLoadGame();
            }
            if (GUI.Button(classicUi.LogicalRect(236, 174, 76, 18), "SETTINGS"))
            {
                // When opened from the main menu, settings are marked to return to the menu rather
                // than to gameplay.
                settingsReturnToGameplay = false;
                ScreenState = ArenaGameStartScreenV01.Settings;
            }
            if (Input.GetKeyDown(KeyCode.N))
            {
                BeginNewGame();
            }
            if (Input.GetKeyDown(KeyCode.L))
            {
                mainMenuLoadVisible = true;
            }
            if (latest >= 0 && Input.GetKeyDown(KeyCode.C))
            {
                selectedSaveSlot = latest;
                RequestLoadGame();
            }
        }

        /// <summary>
        /// Nothing is drawn until the classic resources are ready. The race step gets the Tamriel
        /// map. The portrait, attribute, derived and confirmation steps get the character sheet for
        /// the draft's sex, race and portrait, and every other step falls back to the STARTGAM
        /// backdrop.
        /// </summary>
        void DrawClassicBackdrop()
        {
            if (!classicUi.Ready)
            {
                return;
            }
            if (ScreenState == ArenaGameStartScreenV01.CharacterTamriel)
            {
                classicUi.DrawFull("TAMRIEL");
                return;
            }
            if (draft != null && (ScreenState == ArenaGameStartScreenV01.CharacterPortrait
                                              || ScreenState == ArenaGameStartScreenV01.CharacterAttributes
                                              || ScreenState == ArenaGameStartScreenV01.CharacterDerived
                                              || ScreenState == ArenaGameStartScreenV01.CharacterConfirmation))
            {
                classicUi.DrawCharacterSheet(draft.Choice.SexVariant, draft.Choice.RaceId,
                    ParsePortrait(draft.Choice.PortraitId));
                return;
            }
            classicUi.DrawFull("STARTGAM");
        }

        void DrawClassicCharacterCreation()
        {
            // Reaching character creation without a draft returns to the main menu, so none of the
            // step screens below can run with a null draft.
            if (draft == null)
            {
                OpenMainMenu();
                return;
            }
            DrawClassicBackdrop();
            switch (ScreenState)
            {
                case ArenaGameStartScreenV01.CharacterName: DrawClassicName(); break;
                case ArenaGameStartScreenV01.CharacterTamriel: DrawClassicRace(); break;
                case ArenaGameStartScreenV01.CharacterSex: DrawClassicSex(); break;
                case ArenaGameStartScreenV01.CharacterPortrait: DrawClassicPortrait(); break;
                case ArenaGameStartScreenV01.CharacterClass: DrawClassicClassPath(); break;
                case ArenaGameStartScreenV01.CharacterQuestion: DrawClassicQuestionnaire(); break;
                case ArenaGameStartScreenV01.CharacterResult: DrawClassicQuestionnaireResult(); break;
                case ArenaGameStartScreenV01.CharacterDirectClass: DrawClassicDirectClass(); break;
                case ArenaGameStartScreenV01.CharacterAttributes: DrawClassicAttributes(); break;
                case ArenaGameStartScreenV01.CharacterDerived: DrawClassicDerived(); break;
                case ArenaGameStartScreenV01.CharacterConfirmation: DrawClassicConfirmation(); break;
            }
            // Validation messages are joined with bullets into one line and drawn after the step,
            // so the panel lies on top of that step's widgets.
            if (draft.ValidationMessages.Count > 0)
            {
                ClassicPanel(8, 174, 304, 18);
                GUI.Label(classicUi.LogicalRect(12, 177, 296, 12),
                    string.Join(" • ", draft.ValidationMessages),
                    ClassicLabel(5, TextAnchor.MiddleCenter, true));
            }
        }

        void DrawClassicName()
        {
            ClassicPanel(48, 62, 224, 78);
            GUI.Label(classicUi.LogicalRect(56, 69, 208, 18), "WHAT IS THY NAME?",
                ClassicLabel(7, TextAnchor.MiddleCenter, true));
            // The IMGUI text field is capped at 24 characters and writes straight back into the
            // draft every pass.
            draft.Choice.Name = GUI.TextField(classicUi.LogicalRect(70, 91, 180, 18),
                draft.Choice.Name, 24, ClassicTextField());
            if (ClassicButton(70, 116, 72, 16, "RETURN"))
            {
                OpenMainMenu();
            }
            // ACCEPT moves to sex selection only if `ValidateName` passes. The early return keeps
            // the status prompt below from running in the same pass.
            if (ClassicButton(178, 116, 72, 16, "ACCEPT") &&
                ArenaCharacterCreationRuntimeV01.ValidateName(draft.Choice.Name, out _))
            {
                ScreenState = ArenaGameStartScreenV01.CharacterSex;
                return;
            }
            // The prompt is set only during Repaint, so a blank name updates the status once per
            // frame and not for every input or layout event.
            if (Event.current.type == EventType.Repaint && string.IsNullOrWhiteSpace(draft.Choice.Name))
            {
                Status = "ENTER A NAME";
            }
        }

        void DrawClassicRace()
        {
            // The locals shadow the fields and throw when either is null. The race screen
            // therefore fails loudly instead of drawing with missing data.
            var registry = this.registry ??
                throw new InvalidOperationException("CLASSIC_RACE_REGISTRY_REQUIRED");
            var draft = this.draft ??
                throw new InvalidOperationException("CLASSIC_RACE_DRAFT_REQUIRED");
            // Province labels are indexed by race id, so race ids shown here must fall between 0
            // and 7.
            string[] source = { "HIGH ROCK", "HAMMERFELL", "SKYRIM", "MORROWIND", "SUMMURSET ISLE", "VALENWOOD", "ELSWeyR", "BLACK MARSH" };
            var pointer = Event.current;
            // When the pointer cannot be mapped into the logical screen, nothing counts as hovered
            // (-1).
            if (classicUi.TryScreenToLogical(pointer.mousePosition, out var point))
            {
                raceHoverId = classicUi.RaceAtLogicalPoint(point);
            }
            else
            {
                raceHoverId = -1;
            }
            // The highlight follows the hovered province and falls back to the race already chosen
            // when nothing is hovered.
            int displayed = raceHoverId >= 0 ? raceHoverId : draft.Choice.RaceId;
            classicUi.DrawRaceHighlight(displayed, Time.realtimeSinceStartup);
            // A left-button press on a province counts only while no dialog is open. It sets the
            // race and rebuilds the portrait id for that race, keeping the sex and portrait
            // number. `Use()` consumes the event so later controls in this pass do not react to it
            // too.
            if (!raceConfirmationPending && !raceDescriptionPending &&
                raceHoverId >= 0 && pointer.type == EventType.MouseDown &&
                pointer.button == 0)
            {
                int portrait = ParsePortrait(draft.Choice.PortraitId);
                draft.Choice.RaceId = raceHoverId;
                draft.Choice.PortraitId = ArenaCharacterCreationRuntimeV01.PortraitId(
                    raceHoverId, draft.Choice.SexVariant, portrait);
                raceConfirmationPending = true;
                pointer.Use();
            }
            // While a dialog is open, the text describes the race already chosen and not whatever
            // the pointer happens to hover.
            int reviewedRaceId = raceHoverId >= 0 && !raceConfirmationPending && !raceDescriptionPending
                ? raceHoverId : draft.Choice.RaceId;
            var reviewedRace = registry.Race(reviewedRaceId);
            // Baseline index 1 is used when `SexVariant` is true, which `DrawClassicSex` sets for
            // FEMALE, and index 0 for male.
            var reviewedVariant = reviewedRace.VariantBaselines[
                draft.Choice.SexVariant ? 1 : 0];
            // Picks the two highest baseline values, breaking ties by ordinal key order, then
            // uppercases them. For example, {str:50, agi:50, int:40} gives "AGI, STR".
            string reviewedFavorites = string.Join(", ",
                reviewedVariant.OrderByDescending(value => value.Value)
                    .ThenBy(value => value.Key, StringComparer.Ordinal)
                    .Take(2).Select(value => value.Key.ToUpperInvariant()));
            if (raceDescriptionPending)
            {
                DrawParchmentPanel(50, 72, 220, 56);
                GUI.Label(classicUi.LogicalRect(58, 78, 204, 38),
                    "THEN THOU WILT BE KNOWN AS " + draft.Choice.Name.ToUpperInvariant() +
                    ",\nTHE " +
                    registry.Class(draft.Choice.ClassId).OriginalName.ToUpperInvariant() +
                    " OF " + reviewedRace.OriginalName.ToUpperInvariant() +
                    ",\nWHO WOULDST CALL " + source[draft.Choice.RaceId] + " HOME.",
                    ParchmentLabel(4, TextAnchor.MiddleCenter));
                GUI.Label(classicUi.LogicalRect(58, 116, 204, 8), "CLICK TO CONTINUE",
                    ParchmentLabel(3, TextAnchor.MiddleCenter));
                // A click anywhere or Space closes the description and hands off to
                // `PrepareAttributes`, with the portrait step as the target screen.
                if (ConsumeSourceConfirmAnywhere() || Input.GetKeyDown(KeyCode.Space))
                {
                    raceDescriptionPending = false;
                    PrepareAttributes(ArenaGameStartScreenV01.CharacterPortrait);
                    pointer.Use();
                }
            }
            else if (raceConfirmationPending)
            {
                DrawParchmentPanel(50, 64, 220, 104);
                GUI.Label(classicUi.LogicalRect(58, 70, 204, 42),
                    "THOU HAST CHOSEN " + source[draft.Choice.RaceId] +
                    ",\nLAND OF THE " + reviewedRace.OriginalName.ToUpperInvariant() +
                    ".\nWOULDST THOU ACCEPT THIS AS THY HOME?",
                    ParchmentLabel(5, TextAnchor.MiddleCenter));
                // YES moves on to the description dialog. NO returns to browsing, but the race set
                // by the click stays in the draft.
                if (ParchmentButton(60, 115, 200, 19, "YES"))
                {
                    raceConfirmationPending = false;
                    raceDescriptionPending = true;
                }
                if (ParchmentButton(60, 138, 200, 19, "NO"))
                {
                    raceConfirmationPending = false;
                }
            }
            else
            {
                DrawParchmentPanel(50, 72, 220, 56);
                string prompt = raceHoverId >= 0
                    ? source[reviewedRaceId] + " — " + reviewedRace.OriginalName.ToUpperInvariant() +
                      "\nFAVORED: " + reviewedFavorites + "\nCLICK THE HIGHLIGHTED PROVINCE"
                    : "FROM WHERE DOST THOU HAIL,\n" + draft.Choice.Name.ToUpperInvariant() +
                      " THE " + registry.Class(draft.Choice.ClassId).OriginalName.ToUpperInvariant() + "?";
                GUI.Label(classicUi.LogicalRect(58, 78, 204, 40), prompt,
                    ParchmentLabel(4, TextAnchor.MiddleCenter));
                // BACK from browsing returns to the class-method step, matching the forward path
                // from class to race.
                if (ParchmentButton(8, 179, 40, 13, "BACK"))
                {
                    ScreenState = ArenaGameStartScreenV01.CharacterClass;
                }
            }
        }

        void DrawClassicSex()
        {
            ClassicPanel(62, 68, 196, 69);
            GUI.Label(classicUi.LogicalRect(68, 75, 184, 17), "CHOOSE THY SEX",
                ClassicLabel(7, TextAnchor.MiddleCenter, true));
            if (ClassicButton(74, 99, 76, 19, "MALE"))
            {
                SetSex(false);
            }
            if (ClassicButton(170, 99, 76, 19, "FEMALE"))
            {
                SetSex(true);
            }
            if (ClassicButton(74, 122, 76, 12, "BACK"))
            {
                ScreenState = ArenaGameStartScreenV01.CharacterName;
            }
            if (ClassicButton(170, 122, 76, 12, "CONTINUE"))
            {
                ScreenState = ArenaGameStartScreenV01.CharacterClass;
            }
        }

        /// <summary>
        /// The current portrait number is kept across the sex change. `Math.Max` substitutes race 0
        /// while no race is chosen (negative id), so `PortraitId` always gets a valid race.
        /// </summary>
        void SetSex(bool female)
        {
            int portrait = ParsePortrait(draft.Choice.PortraitId);
            draft.Choice.SexVariant = female;
            draft.Choice.PortraitId = ArenaCharacterCreationRuntimeV01.PortraitId(
                Math.Max(0, draft.Choice.RaceId), female, portrait);
        }

        void DrawClassicPortrait()
        {
            DrawClassicIdentity();
            // Clicking the left half of the face steps the portrait number down and clicking the
            // right half steps it up, wrapping within 0–9. For example, (0 + 9) % 10 = 9 and (9 +
            // 1) % 10 = 0. The id is rebuilt on every pass, even without a click.
            int portrait = ParsePortrait(draft.Choice.PortraitId);
            var face = classicUi.FaceRect(draft.Choice.SexVariant);
            if (GUI.Button(new Rect(face.x, face.y, face.width * .5f, face.height),
                    GUIContent.none, GUIStyle.none))
            {
                portrait = (portrait + 9) % 10;
            }
            if (GUI.Button(new Rect(face.x + face.width * .5f, face.y, face.width * .5f, face.height),
                    GUIContent.none, GUIStyle.none))
            {
                portrait = (portrait + 1) % 10;
            }
            draft.Choice.PortraitId = ArenaCharacterCreationRuntimeV01.PortraitId(
                draft.Choice.RaceId, draft.Choice.SexVariant, portrait);
            GUI.Label(classicUi.LogicalRect(183, 42, 129, 34),
                "CLICK LEFT OR RIGHT\nSIDE OF THE FACE",
                ClassicLabel(4, TextAnchor.MiddleCenter, true));
            if (ClassicButton(8, 177, 54, 15, "BACK"))
            {
                ScreenState = ArenaGameStartScreenV01.CharacterTamriel;
            }
            if (ClassicButton(258, 177, 54, 15, "DONE"))
            {
                ScreenState = ArenaGameStartScreenV01.CharacterAttributes;
            }
        }

        void DrawClassicClassPath()
        {
            ClassicPanel(43, 54, 234, 101);
            GUI.Label(classicUi.LogicalRect(50, 61, 220, 24),
                "HOW SHALL THY CLASS\nBE DETERMINED?",
                ClassicLabel(6, TextAnchor.MiddleCenter, true));
            if (ClassicButton(63, 93, 194, 20, "ANSWER QUESTIONS"))
            {
                // Choosing the questionnaire clears earlier answers and resets the question index,
                // so coming back here starts the quiz over.
                draft.Choice.ClassPath = ArenaCharacterCreationPathV01.Questionnaire;
                quizAnswers.Clear();
                quizIndex = 0;
                ScreenState = ArenaGameStartScreenV01.CharacterQuestion;
            }
            if (ClassicButton(63, 119, 194, 20, "SELECT FROM THE CLASS LIST"))
            {
                // Direct selection only records the path and opens the class list, leaving any
                // quiz state as it is.
                draft.Choice.ClassPath = ArenaCharacterCreationPathV01.DirectSelection;
                ScreenState = ArenaGameStartScreenV01.CharacterDirectClass;
            }
            if (ClassicButton(8, 177, 54, 15, "BACK"))
            {
                ScreenState = ArenaGameStartScreenV01.CharacterSex;
            }
        }
    }
}
