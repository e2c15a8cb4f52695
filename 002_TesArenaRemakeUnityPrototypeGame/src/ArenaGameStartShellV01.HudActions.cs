/*
 * Builds the enhanced HUD's item, spell and favorites quick-menu lists and its local minimap
 * projection, both throttled to rebuild at most every quarter second of unscaled time. It turns
 * classic HUD button actions into panel toggles and message scrolling, and DrawPanel routes
 * drawing and presentation by the current activePanel name. It also shows paged building notices,
 * including a one-time holiday announcement in settlements, and the level-up notice. Damage
 * feedback works in two steps: ObserveOriginalDamagePresentation records a health drop and opens a
 * 0.16 s window, and ApplyOriginalDamagePresentation reads that window to offset the camera
 * projection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using TesArenaRemake.Foundation;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.ItemRuntime;
using TesArenaRemake.Foundation.RpgSystems;
using TesArenaRemake.UnityPrototype.DevRoom.MapImport;
using TesArenaRemake.UnityPrototype.WorldRuntime;
namespace TesArenaRemake.UnityPrototype.GameStart
{
    /// <summary>Mounts one original normal-new-character journey onto the real dungeon entry without changing frontier map or runtime code.</summary>
    public sealed partial class ArenaGameStartShellV01 : MonoBehaviour, IArenaMapTransitionActivationSinkV01, IArenaWildernessGateActivationSinkV01
    {
        /// <summary>
        /// Section 0 holds inventory items, 1 known spells and 2 the favorites of both; the
        /// selection in each section follows the same entry by identity across rebuilds instead of
        /// staying at the same index.
        /// </summary>
        void RefreshEnhancedQuickMenu()
        {
            // Unscaled time keeps the throttle running while the game's time scale is paused.
            if (game == null || Time.unscaledTime < enhancedHudRefreshAt) return;
            var items = new List<ArenaEnhancedHudEntryV01>(); var spells = new List<ArenaEnhancedHudEntryV01>();
            foreach (var item in PlayableController?.CanonicalInventory ?? Array.Empty<ArenaItemInstanceV01>())
            {
                var definition = itemCatalog.Require(item.ItemDefinitionId);
                bool equipped = PlayableController?.State.ItemRuntime.Equipment.IsEquipped(item.ItemInstanceId) ?? false;
                // The last flag marks the entry usable when the item can be equipped or activated
                // as a magic item from the inventory; "E" is the equipped marker.
                items.Add(new ArenaEnhancedHudEntryV01(item.ItemInstanceId, null, CanonicalItemLine(item), equipped ? "E" : "", game.Rpg.FavoriteItemInstanceIds.Contains(item.ItemInstanceId), equipped, definition.IsEquippable || ShouldActivateMagicItemFromInventory(definition, item)));
            }
            foreach (var spell in ArenaSpellmakerRuntimeV01.KnownSpells(registry, game.Rpg))
            {
                // The displayed cost is the stored point cost scaled by the stored level, and the
                // spell counts as castable only while it is no higher than current Magicka.
                int cost = ArenaGlobalRpgMathV01.CastingCost(spell.StoredPointCost, game.Rpg.StoredLevel);
                spells.Add(new ArenaEnhancedHudEntryV01("", spell.OriginalId, spell.OriginalName, cost.ToString(System.Globalization.CultureInfo.InvariantCulture), game.Rpg.FavoriteSpellIds.Contains(spell.OriginalId), game.SelectedSpellId == spell.OriginalId, cost <= game.Rpg.Magicka));
            }
            // The favorites section keeps all favorite items first, then favorite spells, because
            // it is built from the concatenation in that order.
            var lists = new IReadOnlyList<ArenaEnhancedHudEntryV01>[] { items, spells, items.Concat(spells).Where(entry => entry.Favorite).ToArray() };
            for (int section = 0; section < lists.Length; section++)
            {
                int selected = enhancedHudSelection[section];
                // The unsigned cast rejects negative and too-large indexes in one comparison: -1
                // becomes 4294967295, which is never below a list count.
                var previous = (uint)selected < (uint)enhancedHudEntries[section].Count ? enhancedHudEntries[section][selected] : null;
                // Items carry a null spell id and spells an empty instance id, so comparing both
                // fields never matches an item entry against a spell entry.
                if (previous != null) for (int entry = 0; entry < lists[section].Count; entry++) if (lists[section][entry].ItemInstanceId == previous.ItemInstanceId && lists[section][entry].SpellId == previous.SpellId) { selected = entry; break; }
                // An empty list clamps the selection to 0; with 5 entries a previous selection of
                // 7 becomes 4.
                enhancedHudEntries[section] = lists[section]; enhancedHudSelection[section] = Math.Clamp(selected, 0, Math.Max(0, lists[section].Count - 1));
            }
            enhancedHudRefreshAt = Time.unscaledTime + .25f;
        }

        /// <summary>
        /// A spell id selects the spell path, otherwise the item instance id is used; unknown
        /// spells or items no longer carried are ignored without a message.
        /// </summary>
        void ToggleQuickFavorite(string itemInstanceId, byte? spellId)
        {
            if (game == null) return; bool added; string label;
            if (spellId is { } id)
            {
                var spell = ArenaSpellmakerRuntimeV01.KnownSpells(registry, game.Rpg).FirstOrDefault(value => value.OriginalId == id);
                // The result of Add doubles as the toggle: false means the id was already a
                // favorite, so it is removed instead.
                if (spell == null) return; label = spell.OriginalName; added = game.Rpg.FavoriteSpellIds.Add(id); if (!added) game.Rpg.FavoriteSpellIds.Remove(id);
            }
            else
            {
                var item = PlayableController?.CanonicalInventory.FirstOrDefault(value => value.ItemInstanceId == itemInstanceId);
                if (item == null) return; label = CanonicalItemLine(item); added = !game.Rpg.FavoriteItemInstanceIds.Contains(itemInstanceId); if (added) game.Rpg.FavoriteItemInstanceIds.Add(itemInstanceId); else game.Rpg.FavoriteItemInstanceIds.Remove(itemInstanceId);
            }
            // Zeroing the refresh time makes the next RefreshEnhancedQuickMenu rebuild at once, so
            // the favorite star shows without waiting for the throttle.
            enhancedHudRefreshAt = 0f; AddMessage(label + (added ? " added to favorites." : " removed from favorites."));
        }
        void RefreshEnhancedHudMap(ArenaGameplayPresentationGeometryV01 presentation)
        {
            // The minimap is cleared unless a game, an automap package and a loaded map package
            // exist and the world runtime holds an active loaded map.
            if (game == null || currentAutomapPackage == null || MapLoader?.CurrentGenerator?.LoadedPackage is not { } package || game.Universal.WorldRuntime.Lifecycle != ArenaProductionMapLifecycleV01.ActiveAuthorityLoaded) { enhancedHudMap = null; return; }
            // All three map sources must name the automap's map; a mismatch clears the minimap
            // rather than projecting one map's data onto another.
            var automap = game.Automap; var state = game.Universal.WorldRuntime.RequireCurrent(); if (package.Identity.MapId != automap.MapId || currentAutomapPackage.MapId != automap.MapId || state.MapId != automap.MapId) { enhancedHudMap = null; return; }
            int playerX = ArenaCoordinateBridgeV01.ArenaUnitsToCell(automap.PlayerLocation.X), playerY = ArenaCoordinateBridgeV01.ArenaUnitsToCell(automap.PlayerLocation.Y);
            // The radius follows the panel width in columns with a floor of 15: 80 columns give
            // (83 / 4) + 1 = 21, while 40 columns give 11 and are raised to 15.
            int radius = Math.Max(15, (ArenaClassicGameStartRendererV01.EnhancedPanelColumns(presentation, presentation.EnhancedMapRect) + 3) / 4 + 1);
            // A full rebuild is forced by a level change, a different package, state or automap
            // package object, or a new radius.
            bool rebuild = enhancedHudMap == null || enhancedHudMap.LevelId != automap.LevelId || !ReferenceEquals(enhancedHudMapSource, package) || !ReferenceEquals(enhancedHudMapState, state) || !ReferenceEquals(enhancedHudMapPackage, currentAutomapPackage) || enhancedHudMapRadius != radius;
            // Since && binds tighter than ||, this returns when nothing changed (same player cell,
            // mutation sequence and explored count) or when only those changed but the
            // quarter-second throttle has not expired.
            if (!rebuild && enhancedHudMap.PlayerCellX == playerX && enhancedHudMap.PlayerCellY == playerY && enhancedHudMapMutation == state.MutationSequence && enhancedHudMapRevealCount == state.ExploredCellIds.Count || !rebuild && Time.unscaledTime < enhancedHudMapRefreshAt) return;
            enhancedHudMap = ArenaGenericAutomapTopologyV02.Project(package, currentAutomapPackage, automap.LevelId, state, automap.PlayerLocation.X, automap.PlayerLocation.Y, automap.PlayerFacing, 0f, 0f, 1f, null, radius);
            // These cached values feed the rebuild and unchanged checks on the next call.
            enhancedHudMapSource = package; enhancedHudMapState = state; enhancedHudMapPackage = currentAutomapPackage; enhancedHudMapRadius = radius; enhancedHudMapMutation = state.MutationSequence; enhancedHudMapRevealCount = state.ExploredCellIds.Count; enhancedHudMapRefreshAt = Time.unscaledTime + .25f;
        }

        /// <summary>
        /// Returns an empty string when both settings are off, otherwise one line per enabled
        /// setting joined by newlines.
        /// </summary>
        string OriginalDiagnosticText()
        {
            if (game == null || (!settings.ShowFrameRate && !settings.ShowCurrentPosition)) return "";
            var labels = new List<string>(2);
            // The 0.0001 floor prevents division by zero and caps the reading at 10000 FPS; a
            // smoothed delta of 0.02 s shows "50 FPS".
            if (settings.ShowFrameRate) { float smoothed = Math.Max(.0001f, Time.smoothDeltaTime); labels.Add(string.Format("{0} FPS", Mathf.RoundToInt(1f / smoothed))); }
            if (settings.ShowCurrentPosition) { int cellX = ArenaCoordinateBridgeV01.ArenaUnitsToCell(game.Dungeon.Player.Position.X), cellY = ArenaCoordinateBridgeV01.ArenaUnitsToCell(game.Dungeon.Player.Position.Y); labels.Add(string.Format("X {0}  Y {1}", cellX, cellY)); }
            return string.Join("\n", labels);
        }
        /// <summary>
        /// Does nothing while a panel is open, after the damage window has expired, or in
        /// ScreenTilt mode; otherwise it shifts the projection's off-centre terms to jolt the view.
        /// </summary>
        void ApplyOriginalDamagePresentation(Camera camera)
        {
            if (camera == null || activePanel.Length != 0 || Time.unscaledTime >= damagePresentationUntil || settings.DamageNotificationMode == ArenaDamageNotificationModeV01.ScreenTilt) return;
            // The envelope falls linearly over the 0.16 s window: with 0.08 s left it is 0.5, so
            // strong mode shifts 0.032 × 0.5 = 0.016 sideways and 0.032 × 0.45 × 0.5 = 0.0072
            // vertically.
            float envelope = Math.Clamp((damagePresentationUntil - Time.unscaledTime) / .16f, 0, 1);
            float degrees = settings.DamageNotificationMode == ArenaDamageNotificationModeV01.StrongScreenShake ? .032f : .016f;
            // The horizontal direction alternates with each recorded hit because it follows the
            // parity of the sequence counter.
            float horizontal = (damagePresentationSequence & 1) == 0 ? 1 : -1;
            var projection = camera.projectionMatrix;
            projection.m02 += horizontal * degrees * envelope;
            projection.m12 -= degrees * .45f * envelope;
            camera.projectionMatrix = projection;
        }
        /// <summary>
        /// A hit is recognised only as a health drop since the previous call on the same game
        /// instance.
        /// </summary>
        void ObserveOriginalDamagePresentation()
        {
            if (game == null) return;
            if (ReferenceEquals(damageObservedGame, game) && game.Rpg.Health < damageObservedHealth)
            {
                damagePresentationUntil = Time.unscaledTime + .16f;
                damagePresentationSequence++;
            }
            else if (!ReferenceEquals(damageObservedGame, game))
                damagePresentationUntil = 0;
            // The baseline is recorded on every call, so each drop triggers once rather than on
            // every later frame.
            damageObservedGame = game; damageObservedHealth = game.Rpg.Health;
        }

        /// <summary>
        /// Actions without a case here do nothing; scrolling keeps the offset between 0 and the
        /// message count minus one.
        /// </summary>
        void HandleHudAction(ArenaClassicHudActionV01 action)
        {
            switch (action)
            {
                case ArenaClassicHudActionV01.Character: case ArenaClassicHudActionV01.Status: TogglePanel(SourcePanelForHudAction(action)); break;
                case ArenaClassicHudActionV01.ReadySheath: ToggleReadyOrDismissSpell(); break;
                case ArenaClassicHudActionV01.Automap: TogglePanel("AUTOMAP"); break;
                case ArenaClassicHudActionV01.Steal: ToggleStealMode(); break;
                case ArenaClassicHudActionV01.Spellbook: TogglePanel("SPELLBOOK"); break;
                case ArenaClassicHudActionV01.Journal: TogglePanel("JOURNAL"); break;
                case ArenaClassicHudActionV01.Inventory: TogglePanel("USEITEM"); break;
                case ArenaClassicHudActionV01.Rest: TogglePanel("REST"); break;
                // A larger offset means older messages; with 10 messages the offset stops at 9.
                case ArenaClassicHudActionV01.MessageScrollUp: hudMessageScrollOffset = Math.Min(Math.Max(0, messages.Count - 1), hudMessageScrollOffset + 1); break;
                case ArenaClassicHudActionV01.MessageScrollDown: hudMessageScrollOffset = Math.Max(0, hudMessageScrollOffset - 1); break;
            }
        }
        /// <summary>
        /// Actions without a tooltip map to an empty string.
        /// </summary>
        public static string HudTooltip(ArenaClassicHudActionV01 action) => action switch
        {
            ArenaClassicHudActionV01.Character => "Character Sheet", ArenaClassicHudActionV01.ReadySheath => "Draw/Sheathe Weapon", ArenaClassicHudActionV01.Automap => "Automap",
            ArenaClassicHudActionV01.Steal => "Steal", ArenaClassicHudActionV01.Status => "Status", ArenaClassicHudActionV01.Spellbook => "Spells",
            ArenaClassicHudActionV01.Journal => "Logbook", ArenaClassicHudActionV01.Inventory => "Use Item", ArenaClassicHudActionV01.Rest => "Camp",
            ArenaClassicHudActionV01.MessageScrollUp => "Older messages", ArenaClassicHudActionV01.MessageScrollDown => "Newer messages", _ => ""
        };
        /// <summary>
        /// Only Character and Status have source panels; any other action throws, and
        /// HandleHudAction calls this only for those two.
        /// </summary>
        public static string SourcePanelForHudAction(ArenaClassicHudActionV01 action) => action switch
        {
            ArenaClassicHudActionV01.Character => "CHARACTER",
            ArenaClassicHudActionV01.Status => "STATUS",
            _ => throw new ArgumentOutOfRangeException(nameof(action))
        };

        /// <summary>
        /// Cases that break share the final full-screen Present; cases that return do their own
        /// presentation or none.
        /// </summary>
        void DrawPanel()
        {
            if (game == null || vanilla == null)
                return;
            if (activePanel == "DEATH") { DrawSourceEarlyDungeonDeath(); return; }
            if (activePanel == "PAUSE") { DrawClassicPause(); return; }
            switch (activePanel)
            {
                case "INVENTORY": DrawSourceInventory("INVENTORY"); break;
                case "USEITEM": DrawSourceInventory("USEITEM"); break;
                case "SPELLBOOK": DrawSourceInventory("SPELLBOOK"); break;
                case "DROP": DrawSourceInventory("DROP"); break;
                // Each panel is checked again after drawing because drawing can close or switch
                // it, and a closed panel must not present an overlay.
                case "CONTAINER": DrawSourceContainer(); if (activePanel == "CONTAINER") vanilla.PresentGameplayOverlay(true); return;
                // Service frames choose between the gameplay overlay and a full-screen present
                // according to the flag the service drawing sets.
                case "SERVICE": DrawSourceService(); if (activePanel == "SERVICE") { if (sourceServiceFrameUsesGameplayOverlay) vanilla.PresentGameplayOverlay(true); else vanilla.Present(true); } return;
                case "SPELLMAKER": DrawSourceSpellmaker(); break;
                case "DIALOGUE": DrawSourceCitizenDialogue(); if (activePanel == "DIALOGUE") vanilla.PresentGameplayOverlay(true); return;
                case "QUESTDIALOGUE": DrawSourceQuestDialogue(); if (activePanel == "QUESTDIALOGUE") vanilla.PresentGameplayOverlay(true); return;
                case "RIDDLE": DrawSourceDescriptiveRiddle(); if (activePanel == "RIDDLE") vanilla.PresentGameplayOverlay(true); return;
                case "CHARACTER": DrawSourceCharacterStatus(); break;
                case "STATUS": DrawSourcePlayerStatus(); return;
                case "LEVELUPNOTICE": DrawSourceLevelUpNotice(); return;
                case "ENTRYNOTICE": DrawSourceBuildingNotice(); return;
                case "LEVELUP": DrawSourceLevelUp(); break;
                case "OGHMA": DrawSourceOghmaAllocation(); break;
                case "AUTOMAP": DrawSourceAutomap(); break;
                case "STORYINTRO": DrawStoryLocationIntro(); return;
                case "WORLDMAP": DrawSourceWorldMap(); vanilla.PresentWorldMap(); return;
                case "JOURNAL": DrawSourceJournal(); break;
                // The overlay's flag is false while a rest duration is being typed in.
                case "REST": DrawSourceRest(); if (activePanel == "REST") vanilla.PresentGameplayOverlay(!restDurationEntryActive); return;
                case "SAVELOAD": DrawSourceSaveLoad(); break;
                // An unknown panel name is cleared and the simulation is unpaused, so the game
                // does not stay frozen behind a panel that never draws.
                default: activePanel = ""; ApplyProductSimulationPause(false); return;
            }
            vanilla.Present(true);
        }
        /// <summary>
        /// Splits the text into dialogue pages, shows the first and queues the rest, then opens the
        /// notice panel and pauses the simulation; blank text throws.
        /// </summary>
        void ShowSourceBuildingNotice(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) throw new ArgumentException("A source building notice requires text.", nameof(text));
            sourceBuildingNoticePages.Clear();
            foreach (string page in vanilla.SourceDialoguePages(text))
                sourceBuildingNoticePages.Enqueue(page);
            sourceBuildingNoticeText = sourceBuildingNoticePages.Dequeue();
            // The opening frame is recorded so DrawSourceBuildingNotice ignores input from the
            // same frame that opened the notice.
            sourceBuildingNoticeOpenedFrame = Time.frameCount;
            SwitchSourcePanel("ENTRYNOTICE");
            ApplyProductSimulationPause(true);
        }
        /// <summary>
        /// Returns false whenever anything else is on screen or queued: a panel, descriptive or
        /// rest text, pending cinematics or pending quest text.
        /// </summary>
        bool TryOpenSourceHolidayNotice()
        {
            if (game == null || PlayableController == null || activePanel.Length != 0 || activeDescriptiveText.Length != 0 || restElapsedMessage.Length != 0 || game.Universal.Engines.QuestRuntime.Cinematics.Pending.Count != 0 || game.Universal.Engines.QuestRuntime.PendingTextRequests.Count != 0) return false;
            var package = MapLoader?.CurrentGenerator?.LoadedPackage;
            if (package == null) return false;
            // Source opens the announcement as soon as the next playable town frame
            // exists. Require the first town frame to have been rendered before
            // opening, then keep polling through the same map activation so a missed
            // retained frame cannot leave the one-time source fact undisplayed.
            if (!string.Equals(holidayNoticeMapId, package.Identity.MapId, StringComparison.Ordinal))
            {
                // The first call on a new map only records the map id and starts the count at 1.
                holidayNoticeMapId = package.Identity.MapId;
                holidayNoticeRenderedFrames = 1;
                return false;
            }
            holidayNoticeRenderedFrames++;
            // The announcement waits until the fourth call on the same map: calls one to three
            // leave the count at 3 or less, and the fourth raises it to 4.
            if (holidayNoticeRenderedFrames <= 3 ||
                package.Identity.MapFamily is not ("SETTLEMENT_CITY" or "SETTLEMENT_TOWN" or "SETTLEMENT_VILLAGE")) return false;
            // The holiday is looked up from the current world minutes, and the event id built from
            // those minutes and the holiday lets each occurrence be shown at most once.
            long start = game.Universal.WorldMap.WorldMinutes;
            var holiday = ArenaOriginalHolidayRuntimeV01.At(start);
            if (holiday == null) return false;
            string eventId = ArenaOriginalHolidayRuntimeV01.NoticeEventId(start, holiday);
            var quests = game.Universal.Engines.QuestRuntime;
            if (quests.PresentedTextEventIds.Contains(eventId)) return false;
            var location = travelLocations.Require(game.Universal.WorldMap.CurrentLocationId);
            // Bootstrap locations, province indexes outside 0 to 7 and locations without a source
            // name get no notice.
            if (location.IsBootstrapLocation || location.ProvinceIndex is < 0 or > 7 ||
                string.IsNullOrWhiteSpace(location.SourceName)) return false;
            var province = travelLocations.RequireProvince(location.ProvinceId);
            var palaces = ArenaPalaceRegistryV01.Build(travelLocations);
            var palace = palaces.Require(location.LocationId);
            // Any class other than city, town or village throws.
            string settlementClass = location.LocationClass switch
            {
                ArenaWorldLocationClassV02.City => "city",
                ArenaWorldLocationClassV02.Town => "town",
                ArenaWorldLocationClassV02.Village => "village",
                _ => throw new InvalidOperationException("HOLIDAY_NOTICE_SETTLEMENT_CLASS_REQUIRED")
            };
            string notice = ArenaOriginalHolidayRuntimeV01.ResolveNotice(holiday, location.SourceName,
                settlementClass, province.SourceName, palace.RulerTitle,
                PlayableController.ResolveHolidayTempleName(start));
            if (quests.PresentedTextEventIds.Contains(eventId)) return false;
            // The event id is recorded before the notice opens, so later polls on this map return
            // false at the presented check.
            quests.PresentedTextEventIds.Add(eventId);
            ShowSourceBuildingNotice(notice);
            Status = "HOLIDAY NOTICE — " + holiday.Name.ToUpperInvariant();
            return true;
        }

        /// <summary>
        /// The popup is composed and presented on every draw; on the opening frame input is
        /// ignored, so the key or click that opened it cannot dismiss it.
        /// </summary>
        void DrawSourceBuildingNotice()
        {
            vanilla.ComposeStatusPopUp(sourceBuildingNoticeText);
            vanilla.PresentGameplayOverlay(true);
            if (Time.frameCount == sourceBuildingNoticeOpenedFrame) return;
            Event current = Event.current;
            // A key press with a real key, a confirm anywhere, a pointer press or the MenuConfirm
            // intent advances the notice.
            if ((current.type != EventType.KeyDown || current.keyCode == KeyCode.None) &&
                !ConsumeSourceConfirmAnywhere() &&
                !TryConsumeSourcePointer(1, out _) &&
                !IntentDown(ArenaInputIntentV01.MenuConfirm)) return;
            // Using the event stops other GUI handling from acting on the same click or key.
            if (current.type is EventType.MouseDown or EventType.KeyDown) current.Use();
            // A further page resets the opening frame and re-enters the classic input state with
            // whether the left button is still held, so the same press does not skip pages.
            if (sourceBuildingNoticePages.Count != 0) { sourceBuildingNoticeText = sourceBuildingNoticePages.Dequeue(); sourceBuildingNoticeOpenedFrame = Time.frameCount; classicInput.EnterState(Input.GetMouseButton(0)); return; }
            CloseSourcePanel();
        }
        /// <summary>
        /// Advances on a confirm, a pointer press, the MenuConfirm intent or the Space key.
        /// </summary>
        void DrawSourceLevelUpNotice()
        {
            vanilla.ComposeStatusPopUp("You have gained a level of experience!");
            vanilla.PresentGameplayOverlay(true);
            Event current = Event.current;
            bool confirmed = ConsumeSourceConfirmAnywhere() || TryConsumeSourcePointer(1, out _);
            bool requested = IntentDown(ArenaInputIntentV01.MenuConfirm) ||
                current.type == EventType.KeyDown && current.keyCode == KeyCode.Space;
            if (!confirmed && !requested) return;
            if (current.type is EventType.MouseDown or EventType.KeyDown) current.Use();
            AcknowledgeSourceLevelUpNotice();
        }
        /// <summary>
        /// Works only while the level-up notice is the active panel; it clears the descriptive text
        /// only when it is exactly the level-up line, then opens attribute allocation.
        /// </summary>
        void AcknowledgeSourceLevelUpNotice()
        {
            if (activePanel != "LEVELUPNOTICE") return;
            if (string.Equals(activeDescriptiveText, "You have gained a level of experience!", StringComparison.Ordinal))
            { activeDescriptiveText = ""; activeDescriptiveTextExpiresAt = 0; }
            OpenSourceLevelUpAllocation();
        }
    }
}
