/*
 * Runs the shell's in-game lifecycle work: it activates a freshly created dungeon, writes and
 * reads save slots, and advances the per-frame world clock, descriptive text and automap. A save
 * copies the live state of PlayableController back into game, captures the map state and then
 * serializes game. A load checks the slot file, replaces game and starts an activation coroutine
 * through RunLoadWithRecovery, which sends any exception to RecoverFailedLoad. The activation
 * coroutines capture a session and character pair and check session.IsCurrent after each yield, so
 * a coroutine whose session was replaced stops without touching state. Most of the work goes
 * through shared fields such as game, activePanel, ScreenState and MapLoader.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using TesArenaRemake.Foundation;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.PlayableRuntime;
using TesArenaRemake.UnityPrototype.DevRoom.MapImport;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.GameStart
{
    public sealed partial class ArenaGameStartShellV01 : MonoBehaviour,
        IArenaMapTransitionActivationSinkV01,
        IArenaWildernessGateActivationSinkV01
    {
        /// <summary>
        /// Coroutine that moves the controller out of review mode, waits for the early direct
        /// bootstrap, rebuilds the playable runtime from game.Rpg and game.Dungeon, adopts the
        /// bootstrap map and then switches to the Dungeon screen. After every wait it returns early
        /// if the captured session or character is no longer current or game has been cleared.
        /// </summary>
        private System.Collections.IEnumerator ActivateDungeon(long expectedSession, long expectedCharacter)
        {
            // Yields one frame before the first check, so a session change made in the same frame
            // ends the coroutine here.
            yield return null;
            if (!session.IsCurrent(expectedSession, expectedCharacter)
                || PlayableController == null || game == null)
            {
                yield break;
            }
            // These three flags move the controller from review-only loadout and presentation to
            // product-driven input before the next frame.
            PlayableController.ReviewOnlyLoadoutEnabled = false;
            PlayableController.ReviewPresentationEnabled = false;
            PlayableController.ExternalProductInput = true;
            yield return null;
            if (!session.IsCurrent(expectedSession, expectedCharacter) || game == null)
            {
                yield break;
            }
            // The bootstrap join is yielded as a nested enumerator and finishes before the next
            // line runs, so the session is checked again after the wait.
            yield return JoinEarlyDirectBootstrapV01(expectedSession, expectedCharacter);
            if (!session.IsCurrent(expectedSession, expectedCharacter) || game == null)
            {
                yield break;
            }
            // The runtime is reset without a map projection. The player fields are then filled in:
            // vitals and their maxima from game.Rpg, and profile, inventory and equipped weapon
            // from game.Dungeon. The weapon starts sheathed and the loot event counter is cleared.
            PlayableController.ResetPlayableRuntimeWithoutMapProjection();
            var state = PlayableController.State;
            state.Player.Alive = true;
            state.Player.Wet = false;
            state.Player.NoncanonicalTemporaryCharacter = false;
            // These reads of game.Dungeon must come before the assignment below, which replaces
            // game.Dungeon with this reset state.
            state.Player.ProfileId = game.Dungeon.Player.ProfileId;
            state.Player.MaximumHealth = game.Rpg.Derived.MaximumHealth;
            state.Player.Health = game.Rpg.Health;
            state.Player.MaximumMagicka = game.Rpg.Derived.MaximumMagicka;
            state.Player.Magicka = game.Rpg.Magicka;
            state.Player.MaximumFatigue = game.Rpg.Derived.MaximumFatigueStored;
            state.Player.Fatigue = game.Rpg.FatigueStored;
            state.Player.Inventory = game.Dungeon.Player.Inventory;
            state.Player.EquippedWeaponId = game.Dungeon.Player.EquippedWeaponId;
            state.Player.WeaponState = ArenaWeaponState.Sheathed;
            state.ReviewOnlyLoadoutEnabled = false;
            state.RandomLootGenerationEvents = 0;
            // Inventory hydration and state binding come first. game.Dungeon then points at the
            // controller's own state object, and Reconstruct builds the universal state from that
            // object's item runtime.
            PlayableController.HydrateCanonicalInventory(
                game.Rpg,
                activeSessionId,
                activeCharacterId);
            PlayableController.BindUniversalProductState(
                registry,
                game.Universal.Engines);
            game.Dungeon = state;
            game.Universal.Reconstruct(
                state.ItemRuntime,
                game.SelectedSpellId,
                settings);
            // Activation goes on only when the world runtime holds no maps; any map already
            // present throws.
            if (game.Universal.WorldRuntime.Maps.Count != 0)
            {
                throw new InvalidOperationException(
                    "NEW_GAME_WORLD_RUNTIME_NOT_FRESH");
            }
            // Require looks up the bootstrap for this session, character, source identity and
            // loader. A null MapLoader throws before the lookup runs.
            var directBootstrap = earlyDirectBootstrap.Require(
                expectedSession,
                expectedCharacter,
                CurrentDirectBootstrapSourceIdentityV01(),
                MapLoader ?? throw new InvalidOperationException(
                    "EARLY_DIRECT_BOOTSTRAP_ADOPTION_LOADER_REQUIRED"));
            RequireEarlyDirectBootstrapTerminalPassOrRetireV01(
                directBootstrap,
                expectedSession,
                expectedCharacter,
                "ACTIVATE_PRE_ADOPTION");
            RequireBootstrapMap(
                false,
                true);
            // After the map is adopted, the current bootstrap is retired as passed only if it
            // still matches the same session, character, source identity and loader. A null or
            // non-matching entry is left in place.
            var adoptedDirectBootstrap = earlyDirectBootstrap.Current;
            if (adoptedDirectBootstrap != null && adoptedDirectBootstrap.Matches(
                expectedSession,
                expectedCharacter,
                CurrentDirectBootstrapSourceIdentityV01(),
                MapLoader))
            {
                earlyDirectBootstrap.RetirePassed(adoptedDirectBootstrap);
            }
            RefreshCitizenDialogueContext();
            PlayableController.EnableBoundGameplayRuntime();
            // Restores the viewmodel to the sheathed pose, so the first-person view matches the
            // WeaponState set above.
            PlayableController.Viewmodel?.RestoreState(
                state.Player.EquippedWeaponId,
                ArenaWeaponState.Sheathed);
            // The adapter is rebuilt only when an operator controller exists; otherwise
            // gameplayAdapter keeps whatever value it held before.
            if (OperatorController != null)
            {
                gameplayAdapter = new ArenaGameStartGameplayAdapterV06(
                    OperatorController,
                    PlayableController,
                    game.Rpg.ClassId,
                    game.Rpg.RaceId);
            }
            DisableProductionDevelopmentObjects();
            EmitLifecycleTrace("PLAYABLE_REBOUND", null);
            // Two frames pass after the rebinding before the screen switches. The session is
            // checked once more after them.
            yield return null;
            yield return null;
            if (!session.IsCurrent(expectedSession, expectedCharacter) || game == null)
            {
                yield break;
            }
            // An empty activePanel means no panel is open, which AdvanceActiveGameplayClock
            // requires before it moves time. Clearing the pause and transitionInProgress then
            // hands control to gameplay.
            ScreenState = ArenaGameStartScreenV01.Dungeon;
            activePanel = "";
            ApplyClassicWorldViewport(true);
            EmitLifecycleTrace("VIEWPORT_APPLIED", null);
            ApplyProductSimulationPause(false);
            transitionInProgress = false;
            Status = "STARTING DUNGEON — PRODUCTION PLAYER STATE";
            CompleteLifecycleTrace();
        }

        /// <summary>
        /// Shows an error and writes nothing when no game is active. Otherwise it synchronizes the
        /// live state, serializes it and writes the slot atomically. Any exception from
        /// synchronization, serialization or the write is caught; it sets Status, logs the failure
        /// and shows the error message.
        /// </summary>
        private void SaveGame()
        {
            if (game == null)
            {
                ShowPersistenceError("No active game to save.");
                return;
            }
            Debug.Log(
                "NATIVE_SAVE_REQUEST:slot=" + selectedSaveSlot + ";overwrite=" + overwritePending);
            try
            {
                SynchronizeCanonicalPlayerStateForPersistence();
                // The real-time value is truncated by the cast; for example, 123.9 seconds is
                // stored as 123.
                string json = ArenaGameStartPersistenceV01.Save(
                    game,
                    (long)Time.realtimeSinceStartup,
                    System.DateTimeOffset.UtcNow);
                // The sequence is pre-incremented, so with the counter at 0 a save to slot 3 is
                // traced as "SAVE:3:1".
                EmitAttributeTrace(
                    "RPG_SAVE_SERIALIZED",
                    "SaveGame",
                    string.Format(
                        "SAVE:{0}:{1}",
                        selectedSaveSlot,
                        ++attributeTraceTransactionSequence),
                    null,
                    null);
                ArenaNativeFileRecoveryV01.WriteAtomic(SlotPath(selectedSaveSlot), json);
                // The cached metadata for this slot described the file before this write, so it is
                // dropped.
                saveSlotMetadata.Remove(selectedSaveSlot);
                overwritePending = false;
                AddMessage("Game saved.");
                Status = string.Format("SAVE SLOT {0:D2} WRITTEN", selectedSaveSlot);
                Debug.Log("NATIVE_SAVE_COMMITTED:slot=" + selectedSaveSlot);
            }
            catch (Exception exception)
            {
                Status = "SAVE FAILED: " + exception.Message;
                Debug.LogError("NATIVE_SAVE_FAILED:slot=" + selectedSaveSlot + "\n" + exception);
                ShowPersistenceError(
                    "Could not save the game. Your previous save was retained.\n"
                    + exception.Message);
            }
        }

        /// <summary>
        /// Copies the controller's live state into game: the Dungeon reference, the vitals into
        /// game.Rpg, the first-person presentation, the world time and the automap. It returns
        /// without changes when the controller is missing, disabled or has no state, so game keeps
        /// its last synchronized values.
        /// </summary>
        private void SynchronizeCanonicalPlayerState()
        {
            if (game == null || PlayableController == null
                || !PlayableController.enabled
                || PlayableController.State == null)
            {
                return;
            }
            game.Dungeon = PlayableController.State;
            game.Rpg.Health = game.Dungeon.Player.Health;
            game.Rpg.Magicka = game.Dungeon.Player.Magicka;
            game.Rpg.FatigueStored = game.Dungeon.Player.Fatigue;
            game.Universal.FirstPerson.EquippedItemDefinitionId =
                game.Dungeon.Player.EquippedWeaponId;
            var spellPresentation = PlayableController.SpellPresentationActive;
            // An active spell presentation overrides the weapon family. Without one, the action
            // comes from WeaponState: Sheathed stays Sheathed, both Drawing and Drawn become
            // Drawn, and any other state becomes Sheathing. A weapon still being drawn is
            // therefore recorded as drawn.
            game.Universal.FirstPerson.Family = spellPresentation
                ? ArenaFirstPersonFamilyV01.Spell
                : ArenaFirstPersonEquipmentResolverV01.Resolve(
                    game.Dungeon.Player.EquippedWeaponId);
            game.Universal.FirstPerson.Action = spellPresentation
                ? PlayableController.SpellCastPresentationActive
                    ? ArenaFirstPersonActionV01.CastingSpell
                    : ArenaFirstPersonActionV01.DrawingSpellWeapon
                : game.Dungeon.Player.WeaponState switch
                {
                    ArenaWeaponState.Sheathed
                        => ArenaFirstPersonActionV01.Sheathed,
                    ArenaWeaponState.Drawing or ArenaWeaponState.Drawn
                        => ArenaFirstPersonActionV01.Drawn,
                    _ => ArenaFirstPersonActionV01.Sheathing
                };
            // The frame is -1 when there is no viewmodel.
            game.Universal.FirstPerson.Frame =
                PlayableController.Viewmodel?.CurrentFrame ?? -1;
            ArenaCanonicalWorldTimeV01.MirrorUniversalToDungeon(game);
            SynchronizeAutomapState();
        }

        /// <summary>
        /// Does the same copy as above and then adds the projection sync and a map capture for
        /// saving. The guard is repeated because the inner call returns silently when the
        /// controller cannot be used.
        /// </summary>
        private void SynchronizeCanonicalPlayerStateForPersistence()
        {
            SynchronizeCanonicalPlayerState();
            if (game == null || PlayableController == null
                || !PlayableController.enabled
                || PlayableController.State == null)
            {
                return;
            }
            PlayableController.SynchronizeProductProjection();
            MapLoader?.CaptureCurrentState(
                game.Universal.WorldRuntime);
        }

        /// <summary>
        /// At a map transition this captures the current map into the world runtime and then
        /// reapplies the clock presentation. It does nothing without a game or a loader.
        /// </summary>
        private void CommitCurrentMapTransitionBoundary()
        {
            if (game == null || MapLoader == null)
            {
                return;
            }
            MapLoader.CaptureCurrentState(game.Universal.WorldRuntime);
            ApplyCurrentWorldClockPresentation();
        }

        /// <summary>
        /// Projects the world clock onto the loader. It also keeps the projection together with the
        /// location id and world minutes it was computed for.
        /// </summary>
        private void ApplyCurrentWorldClockPresentation()
        {
            if (game == null || MapLoader == null)
            {
                return;
            }
            var projection = ArenaWorldClockProductProjectionV02.Project(
                game.Universal.Engines,
                game.Universal.WorldMap,
                travelLocations,
                travelTerrain);
            MapLoader.ApplyWorldClockPresentation(projection);
            originalAudioClockProjection = projection;
            originalAudioClockLocationId = game.Universal.WorldMap.CurrentLocationId;
            originalAudioClockWorldMinutes = game.Universal.WorldMap.WorldMinutes;
        }

        /// <summary>
        /// Moves the world clock for elapsed gameplay time. It returns null unless the Dungeon
        /// screen is showing with no panel open, so callers must handle null. When no minute
        /// boundary is crossed, the step is returned after the clock advance alone. Otherwise class
        /// and spell effects, vitals, weather, time mirroring, clock presentation, encounters and
        /// the quest timer are run in that order.
        /// </summary>
        private ArenaOriginalWorldClockStepV01 AdvanceActiveGameplayClock(
            double elapsedSeconds)
        {
            if (game == null || ScreenState
                != ArenaGameStartScreenV01.Dungeon || activePanel.Length != 0)
            {
                return null;
            }
            var step = ArenaOriginalWorldClockRuntimeV01.AdvanceActiveGameplay(
                game.Universal.WorldMap,
                game.Rpg,
                elapsedSeconds);
            if (!step.MinuteAdvanced)
            {
                return step;
            }
            // Minute-boundary spell status precedes the weather draw. Weather
            // then advances once across the complete committed interval.
            PlayableController?.AdvanceClassDayEffects(
                step.StartingWorldMinutes,
                step.EndingWorldMinutes);
            // The checked cast throws OverflowException instead of wrapping when the minute span
            // exceeds int. For example, start 600 and end 603 passes 3.
            PlayableController?.AdvanceActorSpellEffects(
                checked((int)(step.EndingWorldMinutes
                    - step.StartingWorldMinutes)));
            PlayableController?.RefreshCanonicalVitalsFromRpg();
            // Weather runs only when the step crosses a day boundary.
            if (step.DayChanged)
            {
                ArenaOriginalWeatherRuntimeV01.AdvanceAcrossTime(
                    game.Universal.WorldMap,
                    game.Rpg,
                    step.StartingWorldMinutes,
                    step.EndingWorldMinutes);
            }
            // The time is mirrored after the weather, so the dungeon copy and the clock projection
            // both see the updated state.
            ArenaCanonicalWorldTimeV01.MirrorUniversalToDungeon(game);
            var projection = ArenaWorldClockProductProjectionV02.Project(
                game.Universal.Engines,
                game.Universal.WorldMap,
                travelLocations,
                travelTerrain);
            MapLoader?.ApplyWorldClockPresentation(projection);
            // Hourly encounter dispatch precedes the health check.
            if (PlayableController?.CanDispatchSourceEncounter == true)
            {
                if (step.HourChanged)
                {
                    PlayableController.DispatchSourceEncounter(
                        Foundation.Population.ArenaRandEncounterCallbackKindV01.HourlySpawn,
                        step.EndingWorldMinutes,
                        false);
                }
                PlayableController.DispatchSourceEncounter(
                    Foundation.Population.ArenaRandEncounterCallbackKindV01.HealthCheck,
                    step.EndingWorldMinutes,
                    false);
            }
            // The timer event fires on every step that advances a minute, not only on hour
            // changes.
            DispatchQuestEvent(ArenaQuestEventKindV01.TimerElapsed, null);
            return step;
        }

        /// <summary>
        /// Runs each frame. It expires the text on screen, handles entry into a new cell by
        /// queueing its entries and possibly opening a riddle, and then shows the next queued page
        /// when nothing blocks it.
        /// </summary>
        private void UpdateDescriptiveTextRuntime()
        {
            // Expiry is checked before the map guard, so text still times out when no map is
            // loaded.
            if (activeDescriptiveText.Length != 0
                && Time.realtimeSinceStartup >= activeDescriptiveTextExpiresAt)
            {
                activeDescriptiveText = "";
                activeDescriptiveTextExpiresAt = 0f;
            }
            if (game == null || vanilla == null || MapLoader == null
                || string.IsNullOrWhiteSpace(MapLoader.CurrentMapId)
                || string.IsNullOrWhiteSpace(MapLoader.CurrentLevelId))
            {
                return;
            }
            int cellX = ArenaCoordinateBridgeV01.ArenaUnitsToCell(game.Dungeon.Player.Position.X);
            int cellY = ArenaCoordinateBridgeV01.ArenaUnitsToCell(game.Dungeon.Player.Position.Y);
            // The cell key joins map, level and cell coordinates, for example "mapA|L1|12|7".
            // Ordinal comparison means only a change in one of these parts starts cell-entry
            // processing.
            string cell = string.Format(
                "{0}|{1}|{2}|{3}",
                MapLoader.CurrentMapId,
                MapLoader.CurrentLevelId,
                cellX,
                cellY);
            if (!string.Equals(cell, lastDescriptiveTextCell, StringComparison.Ordinal))
            {
                // Returning before lastDescriptiveTextCell is set means the same cell is tried
                // again next frame once the registry is available.
                if (!TryEnsureDescriptiveTextRegistry())
                {
                    return;
                }
                var registry = descriptiveTextRegistry;
                lastDescriptiveTextCell = cell;
                var world = game.Universal.WorldRuntime.RequireCurrent();
                var entries = ArenaDescriptiveTextRuntimeV01.CommitCellEntry(
                    registry,
                    world,
                    MapLoader.CurrentMapId,
                    MapLoader.CurrentLevelId,
                    cellX,
                    cellY);
                foreach (var entry in entries)
                {
                    descriptiveTextQueue.Enqueue(entry);
                }
                // The mutation sequence goes up once when any entry persists on entry, however
                // many entries do.
                if (entries.Any(ArenaDescriptiveTextRuntimeV01.PersistsOnEntry))
                {
                    world.MutationSequence++;
                }
                var riddle = ArenaDescriptiveTextRuntimeV01.PendingRiddle(
                    registry,
                    world,
                    MapLoader.CurrentMapId,
                    MapLoader.CurrentLevelId,
                    cellX,
                    cellY);
                // A riddle opens only when no panel is open. Because the cell has already been
                // recorded, a riddle skipped here is not offered again until the player enters
                // another cell. Opening it pauses the simulation.
                if (riddle != null && activePanel.Length == 0)
                {
                    activeDescriptiveRiddle = riddle;
                    descriptiveRiddleAnswer = "";
                    descriptiveRiddleResponse = "";
                    descriptiveRiddleCorrect = false;
                    sourceDialoguePage = 0;
                    activePanel = "RIDDLE";
                    RestartSourceDialogueReveal();
                    ApplyProductSimulationPause(true);
                }
            }
            // The queue is not drained while a riddle or a page is on screen.
            if (activePanel == "RIDDLE" || activeDescriptiveText.Length != 0)
            {
                return;
            }
            // Entries are taken until one produces at least one page; entries that give no pages
            // are discarded.
            while (descriptiveTextPageQueue.Count == 0 && descriptiveTextQueue.Count != 0)
            {
                var entry = descriptiveTextQueue.Dequeue();
                foreach (string page in vanilla.SourceDescriptiveTextPages(entry.Text))
                {
                    descriptiveTextPageQueue.Enqueue(page);
                }
            }
            if (descriptiveTextPageQueue.Count == 0)
            {
                return;
            }
            activeDescriptiveText = descriptiveTextPageQueue.Dequeue();
            // Display time is 5 plus 0.045 seconds per character, clamped to 8 through 18 seconds.
            // For example, 40 characters gives 6.8, raised to 8; 200 gives 14; 400 gives 23,
            // capped at 18.
            activeDescriptiveTextExpiresAt = Time.realtimeSinceStartup
                + Mathf.Clamp(5f + activeDescriptiveText.Length * 0.045f, 8f, 18f);
        }

        /// <summary>
        /// Updates the automap only when a package is loaded and the world runtime is Settled. With
        /// no current level id it uses the starting level, and Single throws if the package does
        /// not have exactly one.
        /// </summary>
        private void SynchronizeAutomapState()
        {
            if (game == null)
                return;
            var package = MapLoader?.CurrentGenerator?.LoadedPackage;
            if (package == null
                || game.Universal.WorldRuntime.Lifecycle != ArenaProductionMapLifecycleV01.Settled)
                return;
            string levelId = string.IsNullOrWhiteSpace(MapLoader.CurrentLevelId)
                ? package.Levels.Single(value => value.IsStartingLevel).LevelId
                : MapLoader.CurrentLevelId;
            var world = game.Universal.WorldRuntime.RequireCurrent();
            bool packageChanged = !string.Equals(
                currentAutomapPackageMapId,
                package.Identity.MapId,
                StringComparison.Ordinal);
            // A new package recompiles the topology, clears the reveal cache so the next cell is
            // revealed, and resets zoom.
            if (packageChanged)
            {
                currentAutomapPackage = ArenaGenericAutomapTopologyV02.Compile(package);
                currentAutomapPackageMapId = package.Identity.MapId;
                lastAutomapRevealMapId = "";
                lastAutomapRevealLevelId = "";
                lastAutomapRevealCellX = int.MinValue;
                lastAutomapRevealCellY = int.MinValue;
                game.Automap.Zoom = 1f;
            }
            game.Automap.PlayerLocation = game.Dungeon.Player.Position;
            game.Automap.PlayerFacing = game.Dungeon.Player.FacingHeading;
            var level = package.Levels.Single(value => value.LevelId == levelId);
            game.Automap.MapId = package.Identity.MapId;
            game.Automap.Level = level.LevelIndex;
            game.Automap.LevelId = levelId;
            if (packageChanged)
            {
                // The pan centers on the player's cell, clamped into the level. For a width of 32
                // and cell 20, PanX is 20 - 15.5 = 4.5.
                int focusX = Math.Clamp(
                    ArenaCoordinateBridgeV01.ArenaUnitsToCell(game.Dungeon.Player.Position.X),
                    0,
                    level.Width - 1);
                int focusY = Math.Clamp(
                    ArenaCoordinateBridgeV01.ArenaUnitsToCell(game.Dungeon.Player.Position.Y),
                    0,
                    level.Height - 1);
                game.Automap.PanX = focusX - ((level.Width - 1) * 0.5f);
                game.Automap.PanY = focusY - ((level.Height - 1) * 0.5f);
            }
            // A level is recorded only when it differs from the most recent entry, and each record
            // takes the next visit sequence number.
            if (game.Automap.RecentVisitedLevels.Count == 0
                || game.Automap.RecentVisitedLevels[game.Automap.RecentVisitedLevels.Count - 1].MapId != package.Identity.MapId
                || game.Automap.RecentVisitedLevels[game.Automap.RecentVisitedLevels.Count - 1].LevelId != levelId)
            {
                ArenaGenericAutomapTopologyV02.RecordVisitedLevel(
                    game.Automap.RecentVisitedLevels,
                    package.Identity.MapId,
                    levelId,
                    ++game.Automap.VisitSequence);
            }
            int cellX = ArenaCoordinateBridgeV01.ArenaUnitsToCell(game.Dungeon.Player.Position.X);
            int cellY = ArenaCoordinateBridgeV01.ArenaUnitsToCell(game.Dungeon.Player.Position.Y);
            // Reveal is skipped when the player is still in the last processed cell. The cache is
            // updated before the reveal, so a rejected reveal is not retried until the cell
            // changes.
            if (string.Equals(lastAutomapRevealMapId, package.Identity.MapId, StringComparison.Ordinal)
                && string.Equals(lastAutomapRevealLevelId, levelId, StringComparison.Ordinal)
                && lastAutomapRevealCellX == cellX
                && lastAutomapRevealCellY == cellY)
            {
                return;
            }
            lastAutomapRevealMapId = package.Identity.MapId;
            lastAutomapRevealLevelId = levelId;
            lastAutomapRevealCellX = cellX;
            lastAutomapRevealCellY = cellY;
            var reveal = ArenaGenericAutomapTopologyV02.TryRevealCurrentCell(
                package,
                levelId,
                world,
                game.Dungeon.Player.Position.X,
                game.Dungeon.Player.Position.Y);
            if (!reveal.Accepted)
            {
                return;
            }
            // On success, the revealed set is replaced by an ordinal copy of the world's explored
            // cells.
            game.Automap.RevealedCellIds = world.ExploredCellIds.ToHashSet(StringComparer.Ordinal);
        }

        private void RequestLoadGame()
        {
            QueueLoadingOperation("Loading saved game", LoadGame);
        }

        /// <summary>
        /// Only one loading operation runs at a time. While a caption is set, further requests are
        /// dropped.
        /// </summary>
        private void QueueLoadingOperation(string caption, Action operation)
        {
            if (loadingOperationMessage.Length != 0)
            {
                return;
            }
            loadingOperationMessage = caption;
            StartCoroutine(RunLoadingOperation(operation));
        }

        private System.Collections.IEnumerator RunLoadingOperation(Action operation)
        {
            try
            {
                yield return ArenaLoadingPresentationV01.AfterPaint(operation);
            }
            finally
            {
                // The caption is cleared in finally, so it is reset when the operation completes
                // or throws.
                loadingOperationMessage = "";
            }
        }

        /// <summary>
        /// Loads the selected slot. The retiredCurrentSession flag decides how a failure is
        /// handled: before the old session is reset, only an error is shown; after it,
        /// RecoverFailedLoad takes over.
        /// </summary>
        private void LoadGame()
        {
            bool retiredCurrentSession = false;
            try
            {
                // The current settings are held here and put back after the swap, so the saved
                // file's settings are not adopted.
                var adopted = settings;
                string path = SlotPath(selectedSaveSlot);
                saveSlotMetadata.Remove(selectedSaveSlot);
                string file;
                string recoveryKind;
                string recoveryDetail;
                if (!ArenaNativeFileRecoveryV01.TryReadValidated(
                        path,
                        value =>
                        {
                            // The validator parses the whole file and returns true whenever Load
                            // does not throw.
                            _ = ArenaGameStartPersistenceV01.Load(value);
                            return true;
                        },
                        out file,
                        out recoveryKind,
                        out recoveryDetail))
                {
                    // A recovery kind of "MISSING" reports an empty slot. A detail mentioning an
                    // incompatible schema or incompatible metadata, in any letter case, reports an
                    // incompatible save. Anything else reports that both the slot and its backup
                    // are corrupt.
                    Status = string.Equals(recoveryKind, "MISSING",
                        StringComparison.Ordinal)
                        ? string.Format("SAVE SLOT {0:D2} IS EMPTY", selectedSaveSlot)
                        : recoveryDetail.Contains("save schema is incompatible",
                            StringComparison.OrdinalIgnoreCase)
                          || recoveryDetail.Contains("save metadata is incompatible",
                            StringComparison.OrdinalIgnoreCase)
                            ? string.Format("LOAD FAILED: SAVE SLOT {0:D2} IS INCOMPATIBLE WITH THIS VERSION", selectedSaveSlot)
                            : string.Format("LOAD FAILED: SAVE SLOT {0:D2} AND BACKUP ARE CORRUPT", selectedSaveSlot);
                    ShowPersistenceError(Status);
                    return;
                }
                // The accepted text is parsed again to obtain the object that becomes the live
                // game.
                var loaded = ArenaGameStartPersistenceV01.Load(file);
                // Any recovery kind other than PRIMARY_LOADED is reported to the player as a
                // backup recovery.
                if (!string.Equals(recoveryKind, "PRIMARY_LOADED", StringComparison.Ordinal))
                {
                    AddMessage("Recovered save from the last valid backup.");
                    Debug.LogWarning(string.Format(
                        "SAVE_SLOT_BACKUP_RECOVERED:{0:D2}:{1}",
                        selectedSaveSlot,
                        recoveryKind));
                }
                // From here on the previous session has been reset, so a later exception must go
                // through recovery.
                ResetTransientForNewSession(true);
                retiredCurrentSession = true;
                game = loaded;
                questNarrative?.Bind(loaded);
                EmitAttributeTrace(
                    "RPG_SAVE_RESTORED",
                    "LoadGame",
                    string.Format(
                        "LOAD:{0}:{1}",
                        selectedSaveSlot,
                        ++attributeTraceTransactionSequence),
                    null,
                    null);
                // A null world runtime is replaced with an empty one before it is rebound to the
                // active session and its world instance generation.
                game.Universal.WorldRuntime ??= new ArenaWorldRuntimeStateV01();
                loadedWorldMapId = ArenaProductionMapStateRuntimeV01.RebindLoadedSession(
                    game.Universal.WorldRuntime,
                    activeSessionId,
                    session.WorldInstanceGenerationId);
                settings = adopted;
                LoadPersistentAudioSettings();
                game.Settings = settings;
                // The production profile forces the production HUD after the held settings are
                // restored.
                if (ProductionProfile)
                {
                    settings.HudProfile = ArenaHudProfileV01.Production;
                }
                ScreenState = ArenaGameStartScreenV01.LoadingDungeon;
                transitionInProgress = true;
                Status = string.Format("RESTORING SAVE SLOT {0:D2}", selectedSaveSlot);
                // The session and character ids passed here are read after the reset above.
                StartCoroutine(ActivateLoadedDungeon(activeSessionId, activeCharacterId));
            }
            catch (Exception exception)
            {
                if (retiredCurrentSession)
                {
                    RecoverFailedLoad(exception, activeSessionId, activeCharacterId);
                }
                else
                {
                    Debug.LogError("NATIVE_LOAD_FAILED:slot=" + selectedSaveSlot + "\n" + exception);
                    ShowPersistenceError("Could not load the game.\n" + exception.Message);
                }
            }
        }

        private System.Collections.IEnumerator ActivateLoadedDungeon(
            long expectedSession,
            long expectedCharacter)
        {
            // Runs the core load activation under the recovery driver, so its failures go to
            // RecoverFailedLoad.
            return RunLoadWithRecovery(
                ActivateLoadedDungeonCore(expectedSession, expectedCharacter),
                expectedSession,
                expectedCharacter);
        }

        /// <summary>
        /// Drives a coroutine and any enumerators nested in it by hand, because C# does not allow a
        /// yield return inside a try that has a catch. Each MoveNext runs inside its own try, and
        /// the result is yielded outside it. Yielded enumerators are pushed and run inline.
        /// CustomYieldInstruction values, and all other yields, are passed to Unity.
        /// </summary>
        private System.Collections.IEnumerator RunLoadWithRecovery(
            System.Collections.IEnumerator operation,
            long expectedSession,
            long expectedCharacter)
        {
            var pending = new Stack<System.Collections.IEnumerator>();
            pending.Push(operation);
            Exception failure = null;
            try
            {
                while (pending.Count != 0)
                {
                    object current = null;
                    try
                    {
                        var enumerator = pending.Peek();
                        if (!enumerator.MoveNext())
                        {
                            // A finished enumerator is popped and disposed, and the enumerator
                            // below it resumes.
                            pending.Pop();
                            (enumerator as IDisposable)?.Dispose();
                            continue;
                        }
                        current = enumerator.Current;
                    }
                    catch (Exception exception)
                    {
                        // The first exception stops the loop; the enumerators still pending are
                        // disposed in finally.
                        failure = exception;
                        break;
                    }
                    if (current is System.Collections.IEnumerator nested
                        && current is not UnityEngine.CustomYieldInstruction)
                    {
                        pending.Push(nested);
                    }
                    else
                    {
                        yield return current;
                    }
                }
            }
            finally
            {
                while (pending.Count != 0)
                {
                    try
                    {
                        (pending.Pop() as IDisposable)?.Dispose();
                    }
                    catch (Exception exception)
                    {
                        // A dispose failure is logged and not rethrown, so the other enumerators
                        // are still disposed.
                        Debug.LogWarning(
                            "NATIVE_LOAD_DISPOSE_FAILED:" + exception);
                    }
                }
            }
            // failure is set only when the loop broke on an exception, so a normal completion
            // skips recovery.
            if (failure != null)
            {
                RecoverFailedLoad(
                    failure,
                    expectedSession,
                    expectedCharacter);
            }
        }
    }
}
