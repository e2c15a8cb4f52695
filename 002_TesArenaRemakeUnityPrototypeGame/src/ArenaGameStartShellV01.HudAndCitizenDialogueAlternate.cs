/*
 * Draws the in-game side of the start shell on each IMGUI pass: the character confirmation screen,
 * the gameplay HUD in classic or modern layout, and whichever named panel the string field
 * activePanel holds. DrawGameplay builds the HUD, sends classic HUD clicks to HandleHudAction and
 * then calls DrawPanel, which dispatches on the panel id and presents the result through vanilla.
 * Panels share fields such as selectedInventoryRow, sourceDialoguePage and activeDescriptiveText,
 * and usually leave through CloseSourcePanel. Holiday notices open through the entry-notice popup,
 * which also pauses the simulation. Static helpers compute the modern HUD scale and layout and map
 * HUD actions to tooltips and panel ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using TesArenaRemake.UnityPrototype.DevRoom;
using TesArenaRemake.Foundation.RpgSystems;
using TesArenaRemake.UnityPrototype.WorldRuntime;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.PlayableRuntime;
using TesArenaRemake.Foundation;
using TesArenaRemake.Foundation.Population;
using TesArenaRemake.UnityPrototype.DevRoom.MapImport;

namespace TesArenaRemake.UnityPrototype.GameStart
{
    public sealed partial class ArenaGameStartShellV01 : MonoBehaviour, IArenaMapTransitionActivationSinkV01,
        IArenaWildernessGateActivationSinkV01
    {
        /// <summary>
        /// Shows the chosen name, race, class, level and portrait. BEGIN confirms the draft,
        /// commits character creation and starts the prison vision.
        /// </summary>
        void DrawConfirmation()
        {
            // Nothing is drawn until a candidate RPG state exists; a null draft also returns here
            // through the null-conditional.
            if (draft?.CandidateRpgState == null) return;
            GUILayout.Label(draft.Choice.Name + "\n" + registry.Race(draft.Choice.RaceId).OriginalName
                + " " + registry.Class(draft.Choice.ClassId).OriginalName + "\nLevel 1\nPortrait " + draft.Choice.PortraitId, titleStyle);
            if (GUILayout.Button("BEGIN", new GUILayoutOption[] { GUILayout.Height(58) }))
            {
                try
                {
                    // Confirmed is set before the commit. If the commit or BeginPrisonVision
                    // throws, the catch clears it again so the draft can be retried, and the error
                    // text goes to Status.
                    draft.Confirmed = true; CommitCharacterCreation("DrawConfirmation");
                    BeginPrisonVision();
                }
                catch (Exception error)
                {
                    draft.Confirmed = false;
                    Status = "NEW GAME BLOCKED: " + error.Message;
                }
            }
            // The back control is drawn on every pass, whether or not BEGIN was pressed.
            Back(ArenaGameStartScreenV01.Confirmation);
        }

        /// <summary>Returns the declared, deterministic HUD multiplier for a drawable surface.</summary>
        public static float ModernHudEffectiveScale(int screenWidth, int screenHeight, float requestedScale)
        {
            // Both dimensions must be positive, because they are divided below to get the fit
            // limits.
            if (screenWidth <= 0) throw new ArgumentOutOfRangeException(nameof(screenWidth));
            if (screenHeight <= 0) throw new ArgumentOutOfRangeException(nameof(screenHeight));
            // The request is clamped to 0.75–2.5 and then limited so that a 764×130 block fits the
            // screen, with a floor of 0.5. For example, 1920×1080 with 3.0 gives min(2.5, 2.51,
            // 8.3) = 2.5; 640×480 with 1.0 gives 640/764 ≈ 0.838; 300×200 gives 0.39, which the
            // floor raises to 0.5.
            float requested = Mathf.Clamp(requestedScale, 0.75f, 2.5f);
            float fitWidth = screenWidth / 764f;
            float fitHeight = screenHeight / 130f;
            return Mathf.Max(0.5f, Mathf.Min(requested, fitWidth, fitHeight));
        }

        /// <summary>Positions modern HUD vitals from the bottom-left in GUI coordinates.</summary>
        public static Rect ModernHudVitalsRectangle(int screenWidth, int screenHeight, float requestedScale)
        {
            float scale = ModernHudEffectiveScale(screenWidth, screenHeight, requestedScale);
            // The vitals box is 340×82 scaled, 14 scaled units from the left, with its bottom edge
            // 26 scaled units above the screen bottom. At scale 1 on a 720-pixel screen it is (14,
            // 612, 340, 82).
            return new Rect(14 * scale, screenHeight - 108 * scale, 340 * scale, 82 * scale);
        }

        /// <summary>Positions render-only recent messages from the bottom-right in GUI coordinates.</summary>
        public static Rect ModernHudMessagesRectangle(int screenWidth, int screenHeight, float requestedScale)
        {
            float scale = ModernHudEffectiveScale(screenWidth, screenHeight, requestedScale);
            // The messages box is 396×104 scaled, with 14 scaled units of right margin and its
            // bottom edge 26 scaled units above the screen bottom. At 1280×720 and scale 1 it is
            // (870, 590, 396, 104).
            return new Rect(screenWidth - 410 * scale, screenHeight - 130 * scale, 396 * scale, 104 * scale);
        }

        /// <summary>
        /// Draws the gameplay frame in this order: Escape handling, HUD composition, viewmodel,
        /// then the modern or classic HUD with its click handling, the optional development guide,
        /// and finally any open panel. It returns at once without a game or a vanilla renderer.
        /// </summary>
        void DrawGameplay()
        {
            if (game == null || vanilla == null) return;
            // Escape goes to HandleGameplayEscape unless the death or level-up panels are open.
            // The event is consumed so later GUI code in this pass does not see it.
            if (Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Escape
                && activePanel is not "DEATH" and not "LEVELUPNOTICE" and not "LEVELUP")
            {
                HandleGameplayEscape(Input.GetKeyDown(KeyCode.Escape), Time.frameCount);
                Event.current.Use();
            }
            ArenaHudProjectionV01 hud = ArenaHudRuntimeV01.Project(game, messages);
            bool sex = game.SexVariant;
            int portrait = ParsePortrait(game.PortraitId);
            var gameplayPolicy = ArenaGameplayInputStateMachineV03.Policy(gameplayInputState);
            /* Source-owned renderer performs live geometry; never keep stale hit rectangles across
               resolution changes. */
            var gameplay = GameplayPresentation();
            // The result decides whether the classic HUD takes pointer input, based on the HUD and
            // control profiles, whether a panel is open, whether a rest sequence runs, and the
            // input policy. It gates the tooltip and every HUD click below.
            bool gameplayHudInputCaptured = ArenaGameplayHudInputRuntimeV01.CanUseClassicHud(
                settings.HudProfile, settings.ControlProfile, activePanel.Length != 0,
                activeRestSequence != null, gameplayPolicy);
            // The tooltip is cleared whenever input is not captured or the pointer is off the HUD,
            // so an old tooltip is never passed to ComposeHud.
            if (gameplayHudInputCaptured && vanilla.TryGameplayHudPointer(gameplay, out Vector2Int hudPointer))
                hudTooltip = HudTooltip(ArenaClassicGameStartRendererV01.HudActionAt(hudPointer));
            else hudTooltip = "";
            bool wetPresentation = gameplayAdapter?.WetPresentationActive ?? false;
            // The wet frame is only asked for while wet presentation is active; otherwise frame 0
            // is passed.
            int wetFrame = wetPresentation ? gameplayAdapter.WetPresentationFrameAt(Time.unscaledTime) : 0;
            /* The view camera supplies HUD pitch and field of view; without one a level
               60-degree view is assumed. */
            Camera hudCamera = OperatorController?.ViewCamera;
            // DeltaAngle maps the Euler x angle from 0–360 into −180..180, so a stored 350°
            // becomes a pitch of −10°.
            float hudPitch = hudCamera == null ? 0f : Mathf.DeltaAngle(0f, hudCamera.transform.localEulerAngles.x);
            float hudFov = hudCamera == null ? 60f : hudCamera.fieldOfView;
            // While the level-up notice is the active panel, the descriptive text is passed as
            // empty, so the HUD does not repeat the popup's message. The fronter flag is true only
            // when the interaction mode is FronterEncounter.
            vanilla.ComposeHud(game.CharacterName, sex, game.Rpg.RaceId, portrait, hud.Health, hud.MaximumHealth,
                hud.Fatigue, hud.MaximumFatigue, hud.Magicka, hud.MaximumMagicka, game.Dungeon.Player.FacingHeading,
                messages, hudTooltip, hudMessageScrollOffset, game.Universal.Engines.InteractionMode.Mode == ArenaInteractionModeV01.FronterEncounter,
                activePanel == "LEVELUPNOTICE" ? "" : activeDescriptiveText, restElapsedMessage, wetPresentation, wetFrame,
                PlayableController?.CurrentGameplayStatus());
            ArenaFirstPersonViewmodelRuntime viewmodel = PlayableController?.Viewmodel;
            // The viewmodel gets the HUD profile, UI scale and panel-open flag before it draws
            // into the HUD on this pass.
            viewmodel?.ConfigurePresentation(settings.HudProfile, settings.UiScale, activePanel.Length != 0);
            viewmodel?.ConfigureAppearance(game.SexVariant, game.Rpg.RaceId);
            if (viewmodel == null) { }
            else viewmodel.DrawInHud();
            if (settings.HudProfile == ArenaHudProfileV01.Modern)
            {
                // The font is 12 scaled by the modern HUD scale, with a minimum of 10. A scale of
                // 0.75 gives 9, which is raised to 10; a scale of 2.5 gives 30.
                float modernScale = ModernHudEffectiveScale(Screen.width, Screen.height, settings.ModernTextScale);
                GUIStyle tinyBlackBox = new GUIStyle(GUI.skin.box)
                {
                    fontSize = Math.Max(10,
                        Mathf.RoundToInt(12 * modernScale)),
                    wordWrap = true
                };
                vanilla.PresentModernMinimalHud(gameplay, settings.UiScale, hudPitch, hudFov);
                // The box and its font both come from ModernTextScale, so they grow together.
                // Every message is shown, joined with newlines.
                GUI.Box(ModernHudMessagesRectangle(Screen.width, Screen.height, settings.ModernTextScale),
                    string.Join("\n", messages), tinyBlackBox);
            }
            else
            {
                // A right click on the Automap area opens the world map instead of the automap
                // panel. It acts only if classicInput still grants the pointer press, and the
                // event is then consumed.
                if (gameplayHudInputCaptured && Event.current.type == EventType.MouseDown
                    && Event.current.button == 1 && vanilla.TryGameplayHudPointer(
                        gameplay, out Vector2Int clockPointer)
                    && ArenaClassicGameStartRendererV01.HudActionAt(clockPointer) == ArenaClassicHudActionV01.Automap
                    && classicInput.TryConsumePointerDown()) { Event.current.Use(); TryOpenWorldMap(); }

                // A left click on the HUD resolves to an action. Clicks that land on no action are
                // neither consumed nor handled.
                if (gameplayHudInputCaptured && Event.current.type == EventType.MouseDown
                    && Event.current.button == 0
                    && vanilla.TryGameplayHudPointer(gameplay, out Vector2Int actionPointer))
                {
                    ArenaClassicHudActionV01 action = ArenaClassicGameStartRendererV01.HudActionAt(actionPointer);
                    if (action != ArenaClassicHudActionV01.None && classicInput.TryConsumePointerDown())
                    {
                        Event.current.Use();
                        HandleHudAction(action);
                    }
                }
                /* Only the classic mouse profile, with no panel open, draws the classic cursor frame. */
                Texture2D sourceHandAtlas = null;
                // Without a playable controller or viewmodel, the atlas stays null.
                if (activePanel.Length == 0 && settings.ControlProfile == ArenaControlProfileV01.ClassicMouse)
                    sourceHandAtlas = PlayableController?.Viewmodel?.ClassicCursorFrame(classicDirectionalArrowFrame);
                vanilla.PresentHud(gameplayHudInputCaptured, gameplay, sourceHandAtlas, classicDirectionalArrowFrame,
                    hudPitch, hudFov);
            }

            // The key guide is drawn only outside the production profile, and only while the guide
            // is set to visible.
            if (!ProductionProfile && DevelopmentGuideVisible) GUI.Box(new Rect(12, 12, 890, 58),
                "F1 HIDE GUIDE • WASD MOVE • RMB LOOK • LMB ATTACK • MMB CAST • E INTERACT • Q READY"
                + " • I INVENTORY • K SPELLBOOK • C CHARACTER • TAB MAP • J JOURNAL • R REST"
                + " • F5 SAVE • F9 LOAD");
            // The panel is drawn after the HUD in the same pass, so it layers on top of it.
            if (activePanel.Length != 0) DrawPanel();
        }

        /// <summary>
        /// Runs a classic HUD action. Inventory opens USEITEM rather than INVENTORY, and the two
        /// scroll actions change only hudMessageScrollOffset. Any action not listed is ignored.
        /// </summary>
        void HandleHudAction(ArenaClassicHudActionV01 action)
        {
            switch (action)
            {
                case ArenaClassicHudActionV01.Character:
                case ArenaClassicHudActionV01.Status:
                    // Only Character and Status reach SourcePanelForHudAction, the two values it
                    // maps without throwing.
                    TogglePanel(SourcePanelForHudAction(action)); break;
                case ArenaClassicHudActionV01.ReadySheath: ToggleReadyOrDismissSpell(); break;
                case ArenaClassicHudActionV01.Automap: TogglePanel("AUTOMAP"); break;
                case ArenaClassicHudActionV01.Steal: ToggleStealMode(); break;
                case ArenaClassicHudActionV01.Spellbook: TogglePanel("SPELLBOOK"); break;
                case ArenaClassicHudActionV01.Journal: TogglePanel("JOURNAL"); break;
                case ArenaClassicHudActionV01.Inventory: TogglePanel("USEITEM"); break;
                case ArenaClassicHudActionV01.Rest: TogglePanel("REST"); break;
                case ArenaClassicHudActionV01.MessageScrollUp:
                    // Scrolling up raises the offset, capped at one less than the message count,
                    // or 0 when there are no messages. With 5 messages the offset stops at 4;
                    // scrolling down stops at 0.
                    hudMessageScrollOffset = Math.Min(Math.Max(0, messages.Count - 1), hudMessageScrollOffset + 1); break;
                case ArenaClassicHudActionV01.MessageScrollDown: hudMessageScrollOffset = Math.Max(0, hudMessageScrollOffset - 1); break;
            }
        }

        /// <summary>
        /// Returns the label for each HUD action, or an empty string for None and anything
        /// unmapped, which ComposeHud then receives as no tooltip.
        /// </summary>
        public static string HudTooltip(ArenaClassicHudActionV01 action) => action switch
        {
            ArenaClassicHudActionV01.Character => "Character Sheet",
            ArenaClassicHudActionV01.ReadySheath => "Draw/Sheathe Weapon",
            ArenaClassicHudActionV01.Automap => "Automap",
            ArenaClassicHudActionV01.Steal => "Steal",
            ArenaClassicHudActionV01.Status => "Status",
            ArenaClassicHudActionV01.Spellbook => "Spells",
            ArenaClassicHudActionV01.Journal => "Logbook",
            ArenaClassicHudActionV01.Inventory => "Use Item",
            ArenaClassicHudActionV01.Rest => "Camp",
            ArenaClassicHudActionV01.MessageScrollUp => "Older messages",
            ArenaClassicHudActionV01.MessageScrollDown => "Newer messages",
            _ => ""
        };

        /// <summary>
        /// Maps only Character and Status to panel ids; any other action throws.
        /// </summary>
        public static string SourcePanelForHudAction(ArenaClassicHudActionV01 action) => action switch
        {
            ArenaClassicHudActionV01.Character => "CHARACTER",
            ArenaClassicHudActionV01.Status => "STATUS",
            _ => throw new ArgumentOutOfRangeException(nameof(action))
        };

        /// <summary>
        /// DEATH and PAUSE are handled before the switch. Cases that break fall through to the
        /// final Present. Overlay panels return early and present the overlay only if the draw left
        /// the same panel open, because drawing can close or switch the panel.
        /// </summary>
        void DrawPanel()
        {
            if (game == null || vanilla == null) return;
            if (activePanel == "DEATH") { DrawSourceEarlyDungeonDeath(); return; }

            if (activePanel == "PAUSE") { DrawClassicPause(); return; }
            switch (activePanel)
            {
                case "INVENTORY": DrawSourceInventory("INVENTORY"); break;
                case "USEITEM": DrawSourceInventory("USEITEM"); break;
                case "SPELLBOOK": DrawSourceInventory("SPELLBOOK"); break;
                case "DROP": DrawSourceInventory("DROP"); break;
                case "CONTAINER":
                    DrawSourceContainer();
                    // Checked again because DrawSourceContainer can change activePanel during the
                    // pass.
                    if (activePanel == "CONTAINER") vanilla.PresentGameplayOverlay(true);
                    return;
                case "SERVICE":
                    DrawSourceService();
                    if (activePanel == "SERVICE")
                    {
                        /* Some service frames draw over the gameplay view; the rest publish their own panel. */
                        if (sourceServiceFrameUsesGameplayOverlay) vanilla.PresentGameplayOverlay(true);
                        else vanilla.Present(true);
                    }
                    return;
                case "SPELLMAKER": DrawSourceSpellmaker(); break;
                case "DIALOGUE":
                    DrawSourceCitizenDialogue();
                    if (activePanel == "DIALOGUE") vanilla.PresentGameplayOverlay(true);
                    return;
                case "QUESTDIALOGUE":
                    DrawSourceQuestDialogue();
                    if (activePanel == "QUESTDIALOGUE") vanilla.PresentGameplayOverlay(true);
                    return;
                case "RIDDLE":
                    DrawSourceDescriptiveRiddle();
                    if (activePanel == "RIDDLE") vanilla.PresentGameplayOverlay(true);
                    return;
                case "CHARACTER": DrawSourceCharacterStatus(); break;
                // STATUS, LEVELUPNOTICE, ENTRYNOTICE and STORYINTRO return without the final
                // Present. The two notice routines in this file present the gameplay overlay
                // themselves.
                case "STATUS": DrawSourcePlayerStatus(); return;
                case "LEVELUPNOTICE": DrawSourceLevelUpNotice(); return;
                case "ENTRYNOTICE": DrawSourceBuildingNotice(); return;
                case "LEVELUP": DrawSourceLevelUp(); break;
                case "OGHMA": DrawSourceOghmaAllocation(); break;
                case "AUTOMAP": DrawSourceAutomap(); break;
                case "STORYINTRO": DrawStoryLocationIntro(); return;
                // The world map presents through its own path, not through Present or the overlay.
                case "WORLDMAP": DrawSourceWorldMap(); vanilla.PresentWorldMap(); return;
                case "JOURNAL": DrawSourceJournal(); break;
                case "REST":
                    DrawSourceRest();
                    // While rest duration entry is active, the overlay is presented with false.
                    if (activePanel == "REST") vanilla.PresentGameplayOverlay(!restDurationEntryActive);
                    return;
                case "SAVELOAD": DrawSourceSaveLoad(); break;
                // An unknown panel id clears the panel and releases the simulation pause, so an
                // invalid id cannot leave the game frozen behind an empty panel.
                default:
                    activePanel = "";
                    ApplyProductSimulationPause(false);
                    return;
            }
            vanilla.Present(true);
        }

        /// <summary>Opens the entry notice panel with the given text and pauses the simulation.</summary>
        void ShowSourceBuildingNotice(string text)
        {
            // Blank or whitespace text throws before any state changes.
            if (string.IsNullOrWhiteSpace(text))
                throw new ArgumentException("A source building notice requires text.", nameof(text));
            sourceBuildingNoticeText = text;
            // Recording the opening frame lets DrawSourceBuildingNotice ignore input on that same
            // frame, so the input that opened the notice cannot also close it.
            sourceBuildingNoticeOpenedFrame = Time.frameCount;
            SwitchSourcePanel("ENTRYNOTICE");
            ApplyProductSimulationPause(true);
        }

        /// <summary>
        /// Returns true only on the call that actually opens a holiday notice; every guard that
        /// fails returns false without side effects, except the map-change counter.
        /// </summary>
        bool TryOpenSourceHolidayNotice()
        {
            // A notice may open only when nothing else is showing or queued: no panel, descriptive
            // text, rest message, pending cinematic or pending text request.
            if (game == null || PlayableController == null || activePanel.Length != 0
                || activeDescriptiveText.Length != 0 || restElapsedMessage.Length != 0
                || game.Universal.Engines.QuestRuntime.Cinematics.Pending.Count != 0
                || game.Universal.Engines.QuestRuntime.PendingTextRequests.Count != 0)
                return false;
            var package = MapLoader?.CurrentGenerator?.LoadedPackage;
            if (package == null) return false;
            /* Let a newly loaded map render a few frames before a holiday notice may open. */
            if (!string.Equals(holidayNoticeMapId, package.Identity.MapId, StringComparison.Ordinal))
            {
                holidayNoticeMapId = package.Identity.MapId;
                // The counter starts at 1 on the first call for a new map, and calls 2 and 3 still
                // return false. The fourth consecutive call for the same map is the first that can
                // go on.
                holidayNoticeRenderedFrames = 1;
                return false;
            }
            holidayNoticeRenderedFrames++;
            if (holidayNoticeRenderedFrames <= 3) return false;
            // Only city, town and village map families can show a holiday notice.
            switch (package.Identity.MapFamily)
            {
                case "SETTLEMENT_CITY": case "SETTLEMENT_TOWN": case "SETTLEMENT_VILLAGE": break;
                default: return false;
            }
            long worldMinutes = game.Universal.WorldMap.WorldMinutes;
            var holiday = ArenaOriginalHolidayRuntimeV01.At(worldMinutes);
            // A null holiday means no holiday falls on the current world minute.
            if (holiday == null) return false;
            // The notice id is derived from the world minutes and the holiday, and a presented id
            // is never shown again.
            string noticeId = ArenaOriginalHolidayRuntimeV01.NoticeEventId(worldMinutes, holiday);
            ArenaQuestRuntimeStateV01 quest = game.Universal.Engines.QuestRuntime;
            if (quest.PresentedTextEventIds.Contains(noticeId)) return false;
            var current = travelLocations.Require(game.Universal.WorldMap.CurrentLocationId);
            // The current location must not be the bootstrap location, must have a province index
            // from 0 to 7, and must have a source name.
            if (current.IsBootstrapLocation || current.ProvinceIndex is < 0 or > 7
                || string.IsNullOrWhiteSpace(current.SourceName)) return false;
            var province = travelLocations.RequireProvince(current.ProvinceId);
            var palace = ArenaPalaceRegistryV01.Build(travelLocations).Require(current.LocationId);
            string settlementKind = current.LocationClass switch
            {
                ArenaWorldLocationClassV02.City => "city",
                ArenaWorldLocationClassV02.Town => "town",
                ArenaWorldLocationClassV02.Village => "village",
                _ => throw new InvalidOperationException("HOLIDAY_NOTICE_SETTLEMENT_CLASS_REQUIRED")
            };
            string notice = ArenaOriginalHolidayRuntimeV01.ResolveNotice(holiday, current.SourceName,
                settlementKind, province.SourceName, palace.RulerTitle,
                PlayableController.ResolveHolidayTempleName(worldMinutes));
            // Adding the id marks the notice as presented; the notice is shown only if the add
            // succeeds.
            if (!quest.PresentedTextEventIds.Add(noticeId)) return false;
            ShowSourceBuildingNotice(notice);
            Status = "HOLIDAY NOTICE — " + holiday.Name.ToUpperInvariant();
            return true;
        }

        /// <summary>Draws the entry notice and closes it on any key, confirm or right click after its first frame.</summary>
        void DrawSourceBuildingNotice()
        {
            // The popup is composed and presented on every pass while the panel is open.
            vanilla.ComposeStatusPopUp(sourceBuildingNoticeText);
            vanilla.PresentGameplayOverlay(true);
            if (Time.frameCount == sourceBuildingNoticeOpenedFrame) return;
            Event evt = Event.current;
            // Any key with a real key code counts, as do menu confirm anywhere, a right click and
            // the InteractLeft intent.
            bool confirmed = (evt.type == EventType.KeyDown && evt.keyCode != KeyCode.None)
                || ConsumeSourceConfirmAnywhere()
                || TryConsumeSourcePointer(1, out _)
                || IntentDown(ArenaInputIntentV01.InteractLeft);
            if (!confirmed) return;
            // Only mouse and key events are consumed; a confirmation from an intent closes the
            // notice without using the event.
            if (evt.type is EventType.MouseDown or EventType.KeyDown) evt.Use();
            CloseSourcePanel();
        }

        /// <summary>Shows the level-up popup; acknowledging it opens the level-up allocation.</summary>
        void DrawSourceLevelUpNotice()
        {
            vanilla.ComposeStatusPopUp("You have gained a level of experience!");
            vanilla.PresentGameplayOverlay(true);
            Event evt = Event.current;
            // Unlike the entry notice, only Space is accepted among plain keys, and there is no
            // guard for the opening frame.
            bool confirmed = ConsumeSourceConfirmAnywhere()
                || TryConsumeSourcePointer(1, out _) || IntentDown(ArenaInputIntentV01.InteractLeft)
                || evt.type == EventType.KeyDown && evt.keyCode == KeyCode.Space;
            if (!confirmed) return;
            if (evt.type is EventType.MouseDown or EventType.KeyDown) evt.Use();
            AcknowledgeSourceLevelUpNotice();
        }

        /// <summary>
        /// Closes the level-up notice by handing off to the level-up allocation.
        /// </summary>
        void AcknowledgeSourceLevelUpNotice()
        {
            // Has no effect unless the level-up notice is the active panel.
            if (activePanel != "LEVELUPNOTICE") return;
            // The descriptive text is cleared only if it is exactly the level-up message, so any
            // other text stays on screen.
            if (string.Equals(activeDescriptiveText, "You have gained a level of experience!",
                StringComparison.Ordinal))
            { activeDescriptiveText = ""; activeDescriptiveTextExpiresAt = 0f; }
            OpenSourceLevelUpAllocation();
        }

        /// <summary>
        /// Draws the active citizen conversation and handles back, page advance, choice navigation,
        /// paging and choice clicks. After any action it returns at once so that only one input is
        /// handled per pass.
        /// </summary>
        void DrawSourceCitizenDialogue()
        {
            // The panel closes if there is no controller, or if the dialogue text or speaker name
            // is blank.
            if (PlayableController == null || string.IsNullOrWhiteSpace(PlayableController.ActiveCitizenDialogue)
                || string.IsNullOrWhiteSpace(PlayableController.ActiveCitizenDialogueName))
            { CloseSourcePanel(); return; }
            var choices = PlayableController.ActiveCitizenDialogueChoices;
            // The selection is clamped to the choice range, and becomes 0 when there are no
            // choices.
            selectedInventoryRow = Math.Clamp(selectedInventoryRow, 0, Math.Max(0, choices.Count - 1));
            var stage = PlayableController.ActiveCitizenConversationStage;
            // Only the outcome stage is split into pages; every other stage shows its text as a
            // single page.
            var pages = stage == ArenaCitizenConversationStageV01.OutcomeForm
                ? vanilla.SourceDialoguePages(PlayableController.ActiveCitizenDialogue)
                : (IReadOnlyList<string>)new[] { PlayableController.ActiveCitizenDialogue };
            sourceDialoguePage = Math.Clamp(sourceDialoguePage, 0, pages.Count - 1);
            string pageBody = pages[sourceDialoguePage];
            // The key combines stage, page index and page text, so each distinct page gets its own
            // key.
            float sourceDialogueProgress = SourceDialogueOpenProgress("CITIZEN|" + stage + "|" + sourceDialoguePage + "|" + pageBody);
            vanilla.ComposeCitizenDialogue(PlayableController.ActiveCitizenDialogueName, pageBody, stage, choices,
                selectedInventoryRow, sourceDialogueProgress);
            if (ConsumeSourceMenuBack())
            {
                // The menu-back input and a right click both step the conversation back. If
                // BackCitizenDialogue returns false, the panel closes.
                bool returns = PlayableController.BackCitizenDialogue();
                selectedInventoryRow = 0;
                ResetSourceDialoguePresentation();
                if (!returns) CloseSourcePanel();
                return;
            }
            if (TryConsumeSourcePointer(1, out _))
            {
                bool returns = PlayableController.BackCitizenDialogue();
                selectedInventoryRow = 0;
                ResetSourceDialoguePresentation();
                if (!returns) CloseSourcePanel();
                return;
            }
            if (stage == ArenaCitizenConversationStageV01.OutcomeForm)
            {
                /* Outcome text pages advance one at a time; after the last page the first
                   choice is taken. */
                bool advance = IntentDown(ArenaInputIntentV01.Confirm) || TryConsumeSourcePointer(0, out _);
                if (!advance) return;
                if (sourceDialoguePage + 1 < pages.Count)
                {
                    sourceDialoguePage++;
                    RestartSourceDialogueReveal();
                    return;
                }
                // With no choices nothing is selected, but the presentation still resets and the
                // close check still runs.
                if (choices.Count != 0) PlayableController.SelectCitizenDialogueChoice(0);
                selectedInventoryRow = 0;
                ResetSourceDialoguePresentation();
                if (ShouldCloseCitizenPanelAfterSelection(activePanel, PlayableController.ActiveCitizenConversationStage)) CloseSourcePanel();
                return;
            }
            // Menu navigation moves the selection by the returned step, clamped to the choice
            // range.
            int move = ConsumeSourceMenuNavigation(false);
            if (move != 0)
                selectedInventoryRow = Math.Clamp(selectedInventoryRow + move, 0, Math.Max(0, choices.Count - 1));
            if (IntentDown(ArenaInputIntentV01.Confirm) && choices.Count != 0)
            {
                PlayableController.SelectCitizenDialogueChoice(selectedInventoryRow);
                selectedInventoryRow = 0;
                ResetSourceDialoguePresentation();
                if (ShouldCloseCitizenPanelAfterSelection(activePanel, PlayableController.ActiveCitizenConversationStage)) CloseSourcePanel();
                return;
            }
            // A left click inside the page area pages the list: the left half moves back six from
            // the first visible choice and the right half moves forward six. For example, with the
            // first visible choice at 6, a left-half click gives 0 and a right-half click gives
            // 12, clamped to the last choice.
            if (!TryConsumeSourcePointer(0, out var point)) return;
            var page = vanilla.CitizenDialoguePageRectangle(pageBody, choices);
            if (page.Contains(point))
            {
                int visible = ArenaClassicGameStartRendererV01.CitizenDialogueFirstVisibleChoice(choices.Count,
                    selectedInventoryRow);
                int direction = point.x < page.x + page.width / 2 ? -1 : 1;
                selectedInventoryRow = Math.Clamp(visible + direction * 6, 0, Math.Max(0, choices.Count - 1));
                return;
            }
            // Otherwise, a click on a choice rectangle selects that choice directly.
            for (int index = 0; index < choices.Count; index++)
            {
                if (vanilla.CitizenDialogueChoiceRectangle(pageBody, choices, index, selectedInventoryRow).Contains(point))
                {
                    PlayableController.SelectCitizenDialogueChoice(index);
                    selectedInventoryRow = 0;
                    ResetSourceDialoguePresentation();
                    if (ShouldCloseCitizenPanelAfterSelection(activePanel, PlayableController.ActiveCitizenConversationStage)) CloseSourcePanel();
                    return;
                }
            }
        }

        /// <summary>A citizen dialogue panel closes once the conversation is back at its root stage.</summary>
        public static bool ShouldCloseCitizenPanelAfterSelection(string activePanelId,
            ArenaCitizenConversationStageV01 conversationStage)
            => string.Equals(activePanelId, "DIALOGUE", StringComparison.Ordinal)
                && conversationStage == ArenaCitizenConversationStageV01.Root;

        /// <summary>Shows a riddle, takes a typed answer and closes on Escape or after a correct answer.</summary>
        void DrawSourceDescriptiveRiddle()
        {
            if (activeDescriptiveRiddle == null || game == null || vanilla == null)
            { ResetDescriptiveRiddle(); CloseSourcePanel(); return; }
            /* On the last page of the riddle text the typed answer and a cursor follow the text. */
            bool wrong = descriptiveRiddleResponse.Length != 0;
            // A non-empty response replaces the riddle text. While it shows, no answer line is
            // drawn, and a click or submit on its last page either closes the riddle or restarts
            // entry, depending on descriptiveRiddleCorrect.
            string shown = wrong ? descriptiveRiddleResponse : activeDescriptiveRiddle.Text;
            var pages = vanilla.SourceDialoguePages(shown);
            sourceDialoguePage = Math.Clamp(sourceDialoguePage, 0, pages.Count - 1);
            bool lastPage = sourceDialoguePage == pages.Count - 1;
            string body = pages[sourceDialoguePage];
            if (!wrong && lastPage) body += "\n\n> " + descriptiveRiddleAnswer + "_";
            vanilla.ComposeQuestDialogue("RIDDLE", body, new[] { "Continue" }, 0, false,
                SourceDialogueOpenProgress("RIDDLE|" + activeDescriptiveRiddle.EventId + "|"
                    + wrong + "|" + sourceDialoguePage + "|" + body));
            Event evt = Event.current;
            // Escape closes the riddle at any point and resets its state.
            if (evt.type == EventType.KeyDown && evt.keyCode == KeyCode.Escape)
            { evt.Use(); ResetDescriptiveRiddle(); CloseSourcePanel(); return; }
            // Submit means Return or keypad Enter on a key-down event, or the Confirm intent. The
            // pointer is consumed even when the click is not acted on.
            bool clicked = TryConsumeSourcePointer(0, out _), submit = evt.type == EventType.KeyDown
                && evt.keyCode is KeyCode.Return or KeyCode.KeypadEnter || IntentDown(ArenaInputIntentV01.Confirm);
            // On the riddle's answer page, clicks and submits do nothing here and fall through to
            // answer entry.
            if ((clicked || submit) && (!lastPage || wrong))
            {
                if (submit) evt.Use();
                /* Earlier pages advance. After a correct answer the riddle closes; after a wrong
                   one the entry starts again with an empty answer. */
                if (!lastPage) { sourceDialoguePage++; RestartSourceDialogueReveal(); return; }
                if (descriptiveRiddleCorrect) { ResetDescriptiveRiddle(); CloseSourcePanel(); return; }
                // Setting the page to int.MaxValue makes the next pass clamp to the last page,
                // where answer entry is drawn.
                descriptiveRiddleAnswer = ""; descriptiveRiddleResponse = ""; sourceDialoguePage = int.MaxValue;
                RestartSourceDialogueReveal();
                return;
            }
            // Typing is handled only for key-down events on the last riddle page while no response
            // is showing.
            if (wrong || !lastPage || evt.type != EventType.KeyDown) return;
            if (submit) { evt.Use(); CommitSourceRiddleAnswer(); return; }
            if (evt.keyCode == KeyCode.Backspace)
            { if (descriptiveRiddleAnswer.Length != 0) descriptiveRiddleAnswer = descriptiveRiddleAnswer[..^1]; evt.Use(); return; }
            char ch = evt.character;
            // Control characters are ignored, and the answer is capped at 80 characters.
            if (!char.IsControl(ch) && descriptiveRiddleAnswer.Length < 80)
            { descriptiveRiddleAnswer += ch.ToString(); evt.Use(); }
        }
    }
}
