/*
 * Takes the game-start shell from its menus into the playable world, and prepares narrated voice
 * clips off the main thread. EnterPlayableWorld is a coroutine that sets up the playable
 * controller and round-trips the dungeon through a save and reload. It then picks one of four
 * map-loading paths: direct bootstrap, pending imported-interior resume, wilderness window, or
 * stored registered map. After loading it dispatches arrival, projects the world clock and
 * switches to the product screen. After every yield it rechecks that the session and character it
 * started for are still current, and stops quietly if not; PrepareDirectBootstrapForSession pumps
 * the loader's incremental preparation under the same check.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TesArenaRemake.Foundation;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.PlayableRuntime;
using TesArenaRemake.UnityPrototype.DevRoom.MapImport;
using TesArenaRemake.UnityPrototype.WorldRuntime;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.GameStart
{
    public sealed partial class ArenaGameStartShellV01 : MonoBehaviour, IArenaMapTransitionActivationSinkV01, IArenaWildernessGateActivationSinkV01
    {
        /// <summary>
        /// Launcher screens: the home page, the settings hub and its sub-pages, with explicit
        /// integer values.
        /// </summary>
        private enum ArenaLauncherPageV01
        {
            Home = 0,
            SettingsHome = 1,
            OriginalGame = 2,
            Display = 3,
            Controls = 4,
            Audio = 5,
            Gameplay = 6,
            Mods = 7,
        }

        /// <summary>
        /// Stages of the equipment store, mages guild and inn service menus, with LegacyAll as the
        /// zero value.
        /// </summary>
        private enum ArenaSourceServiceMenuStageV01
        {
            LegacyAll = 0,
            Root = 1,
            EquipmentBuyKind = 2,
            EquipmentBuyWeapon = 3,
            EquipmentBuyArmor = 4,
            EquipmentSell = 5,
            EquipmentRepair = 6,
            EquipmentSteal = 7,
            MagesGuildBuyKind = 8,
            MagesGuildBuyPotions = 9,
            MagesGuildBuyMagicItems = 10,
            MagesGuildBuySpells = 11,
            MagesGuildDetectMagic = 12,
            MagesGuildSteal = 13,
            InnDrinks = 14,
            InnRooms = 15,
            InnSneak = 16,
            InnRumors = 17,
        }

        /// <summary>
        /// Rows of the spellmaker form, from the name field down to the create and return actions.
        /// </summary>
        private enum ArenaSpellmakerRowKindV01
        {
            Name = 0,
            Target = 1,
            Element = 2,
            Effect = 3,
            Subtype = 4,
            Parameter = 5,
            LowFlag = 6,
            HighFlag = 7,
            AddEffect = 8,
            RemoveEffect = 9,
            Create = 10,
            Return = 11,
        }

        /// <summary>
        /// Controller families, split by platform and pad type.
        /// </summary>
        private enum ControllerHardwareKind
        {
            WindowsXInput = 0,
            WindowsPlayStation = 1,
            LinuxStandard = 2,
            MacStandard = 3,
        }

        /// <summary>
        /// Playback phases of the source voice, from idle through buffering to paused or failed.
        /// </summary>
        private enum SourceVoicePhase
        {
            Idle = 0,
            PreparingFirst = 1,
            Playing = 2,
            Buffering = 3,
            Paused = 4,
            Failed = 5,
        }

        /// <summary>
        /// Loads authored world map once, restores this character's last location,
        /// and then releases the menu/shell code.
        /// </summary>
        private IEnumerator EnterPlayableWorld(long expectedSession, long expectedCharacter)
        {
            // Bails out without side effects when a newer session or character has replaced the
            // one this coroutine was started for, or when the controller or game is gone.
            if (!session.IsCurrent(expectedSession, expectedCharacter)
                || PlayableController == null || game == null) yield break;
            // Switches the controller from review presentation to product play, so input comes
            // from the product and review overlays stay hidden.
            PlayableController.ReviewOnlyLoadoutEnabled = false;
            PlayableController.ReviewPresentationEnabled = false;
            PlayableController.InventoryVisible = false;
            PlayableController.CombatTelemetryVisible = false;
            PlayableController.ExternalProductInput = true;
            PlayableController.Viewmodel?.ConfigurePresentation(settings.HudProfile, settings.UiScale, true);
            // Waits one frame, then repeats the session check, because the player can start
            // another session while this coroutine is suspended.
            yield return null;
            if (!session.IsCurrent(expectedSession, expectedCharacter) || game == null) yield break;
            // Saves the current dungeon into LastSave and reloads it through the controller, so
            // the controller's State is rebuilt from the game's dungeon.
            PlayableController.ReviewSavePath = "";
            PlayableController.LastSave = ArenaStartingDungeonPersistenceV01.Save(
                game.Dungeon, true);
            PlayableController.LoadReviewState(false);

            yield return null;
            if (!session.IsCurrent(expectedSession, expectedCharacter) || game == null) yield break;
            // Adopts the reloaded controller state as the game's dungeon, so both sides work on
            // the same object from here on.
            game.Dungeon = PlayableController.State;
            PlayableController.BindLoadedProductInventory(
                game.Rpg, activeSessionId, activeCharacterId);
            PlayableController.BindUniversalProductState(registry,
                game.Universal.Engines);
            // First-person presentation is keyed to this session and character, and its weapon
            // family is resolved from the equipped weapon id.
            game.Universal.FirstPerson.GameSessionGenerationId = activeSessionId;
            game.Universal.FirstPerson.CharacterGenerationId = activeCharacterId;
            game.Universal.FirstPerson.EquippedItemDefinitionId = game.Dungeon.Player.EquippedWeaponId;
            game.Universal.FirstPerson.Family = ArenaFirstPersonEquipmentResolverV01.Resolve(
                game.Dungeon.Player.EquippedWeaponId);
            game.Universal.FirstPerson.SelectedSpellId = game.SelectedSpellId;
            game.Universal.Audio.Apply(settings);
            // A missing loader throws rather than yielding, because no map-loading path below can
            // run without it.
            if (MapLoader == null) throw new InvalidOperationException("Production map loader is required.");
            // An empty or whitespace saved map id falls back to the bootstrap map.
            var targetMapId = string.IsNullOrWhiteSpace(loadedWorldMapId)
                ? MapLoader.BootstrapMapId : loadedWorldMapId;
            var restoredStateAlreadyCurrent = game.Universal.WorldRuntime.Maps.ContainsKey(targetMapId);
            // Adoption is needed only when the bootstrap map has no stored runtime state yet; this
            // flag later selects the fixed-update wait and EnableBoundGameplayRuntime.
            var directBootstrapNeedsAdoption = MapLoader.IsBootstrapMap(targetMapId)
                && !restoredStateAlreadyCurrent;
            var originalInteriorResume = game.Universal.DosImportResume;
            // An interior resume applies only when it is pending, the target map has no live state
            // yet, and its map id matches the target exactly (ordinal comparison).
            var originalInteriorResumePending = originalInteriorResume.Pending
                && !restoredStateAlreadyCurrent
                && string.Equals(originalInteriorResume.MapId, targetMapId,
                    StringComparison.Ordinal);
            if (MapLoader.IsBootstrapMap(targetMapId))
            {
                yield return PrepareDirectBootstrapForSession(expectedSession, expectedCharacter);
                if (!session.IsCurrent(expectedSession, expectedCharacter)
                    || game == null) yield break;
                // The arrival override is built only when at least one coordinate is positive; for
                // example (0, 0) gives no override, while (0, 5) gives a position of (0, 5).
                ArenaMapPositionV01? bootstrapArrivalOverride =
                    originalInteriorResumePending
                        && (originalInteriorResume.ArenaX > 0
                            || originalInteriorResume.ArenaY > 0)
                    ? new ArenaMapPositionV01(
                        originalInteriorResume.ArenaX,
                        originalInteriorResume.ArenaY)
                    : (ArenaMapPositionV01?)null;
                // On a resume, terrain for the resumed level is taken from the registered package.
                var bootstrapTerrainOverride =
                    originalInteriorResumePending
                        ? OriginalImportedTerrain(MapLoader.RequireRegisteredMapPackage(
                            targetMapId,
                            game.Universal.WorldRuntime),
                            originalInteriorResume.LevelId)
                        : null;
                RequireBootstrapMap(
                    restoredStateAlreadyCurrent,
                    directBootstrapNeedsAdoption,
                    bootstrapArrivalOverride,
                    bootstrapTerrainOverride);
                // The saved heading is applied only on a resume; this branch does not complete the
                // resume here, that happens after the adoption wait below.
                if (originalInteriorResumePending)
                    OperatorController?.SetSourceHeading(
                        originalInteriorResume.FacingHeading512);
            }
            else if (originalInteriorResumePending)
            {
                // The exterior return is set up before the interior load, so it is in place once
                // the player arrives.
                if (originalInteriorResume.ExteriorReturn != null)
                    PrepareOriginalInteriorReturn(originalInteriorResume);
                ArenaWildernessRuntimeWindowV01 importedWindow = null;
                // Map ids that parse as wilderness windows are loaded from a required window
                // package; all others come from the registered package.
                if (ArenaWildernessProductRuntimeV01.TryParseMapId(targetMapId,
                    out var importedRegionId, out var importedWindowX, out var importedWindowY))
                    importedWindow = RequireWildernessWindow(importedRegionId, importedWindowX, importedWindowY);
                var importedPackage = importedWindow?.Package
                    ?? MapLoader.RequireRegisteredMapPackage(targetMapId, game.Universal.WorldRuntime);
                // With no saved level, the package must hold exactly one starting level, since
                // Single throws on zero or several.
                var importedLevelId = string.IsNullOrWhiteSpace(originalInteriorResume.LevelId)
                    ? importedPackage.Levels.Single(level => level.IsStartingLevel).LevelId
                    : originalInteriorResume.LevelId;
                // A window's start anchor wins over the resume's own arrival anchor; either
                // becomes the fallback anchor.
                var startAnchorId = importedWindow?.StartAnchorId ?? originalInteriorResume.ArrivalAnchorId;
                // Both coordinates at zero or below mean "no saved position".
                ArenaMapPositionV01? resumePosition =
                    originalInteriorResume.ArenaX <= 0 && originalInteriorResume.ArenaY <= 0
                        ? (ArenaMapPositionV01?)null
                        : new ArenaMapPositionV01(
                            originalInteriorResume.ArenaX,
                            originalInteriorResume.ArenaY);
                var arrivalAnchorId = startAnchorId;
                if (resumePosition.HasValue)
                {
                    var position = resumePosition.Value;
                    // The saved position is converted from Arena units to a cell, and a cell at
                    // that spot on the same level becomes the arrival anchor. If no cell matches,
                    // the start anchor is kept; SingleOrDefault throws if two cells match.
                    var cellX = ArenaCoordinateBridgeV01.ArenaUnitsToCell(position.X);
                    var cellY = ArenaCoordinateBridgeV01.ArenaUnitsToCell(position.Y);
                    var resumeCell = importedPackage.CellRegistry.SingleOrDefault(
                        cell => cell.LevelId == importedLevelId && cell.X == cellX && cell.Y == cellY);
                    if (resumeCell != null)
                        arrivalAnchorId = resumeCell.CellId;
                }
                // Terrain is computed once; only the registered-map path passes it on, while the
                // window path loads from the verified window package.
                var initialTerrain = OriginalImportedTerrain(importedPackage, importedLevelId);

                // Loads the imported map at a given anchor and optional position. Each call draws
                // a fresh map generation id, so a retry never reuses the id of the failed attempt.
                void LoadImportedMap(string anchorId, ArenaMapPositionV01? arrivalPosition)
                {
                    if (importedWindow != null)
                    {
                        var windowRequest = new ArenaProductionMapLoadRequestV01(
                            importedWindow.MapId, importedWindow.LocationId, importedLevelId,
                            anchorId, importedWindow.PackageSha256, activeSessionId,
                            session.WorldInstanceGenerationId, NextMapGenerationId(),
                            true, false, arrivalPosition, null);
                        MapLoader.LoadVerifiedWildernessPackage(importedWindow,
                            game.Universal.WorldRuntime, windowRequest, true);
                        return;
                    }
                    MapLoader.LoadRegisteredMap(game.Universal.WorldRuntime, targetMapId,
                        importedLevelId, anchorId, arrivalPosition, activeSessionId,
                        session.WorldInstanceGenerationId, NextMapGenerationId(),
                        true, false, true, null, initialTerrain);
                }

                // If loading at the saved position fails with an InvalidOperationException whose
                // message contains ARRIVAL, the map is loaded again at the start anchor with no
                // position. Every other failure propagates.
                try
                {
                    LoadImportedMap(arrivalAnchorId, resumePosition);
                }
                catch (InvalidOperationException exception)
                    when (resumePosition.HasValue
                        && exception.Message.Contains("ARRIVAL", StringComparison.Ordinal))
                {
                    LoadImportedMap(startAnchorId, null);
                }
                // The heading is applied after the load, the player transform is synced to the new
                // state, and only then is the resume completed.
                OperatorController?.SetSourceHeading(originalInteriorResume.FacingHeading512);
                PlayableController.SynchronizePlayerTransformProjection();
                originalInteriorResume.Complete();
            }
            else if (ArenaWildernessProductRuntimeV01.TryParseMapId(targetMapId,
                out var wildernessRegionId, out var wildernessWindowX, out var wildernessWindowY))
            {
                // A wilderness map restores from its stored level and player position, and the
                // cell at that position becomes the anchor.
                var storedWilderness = game.Universal.WorldRuntime.Maps[targetMapId];
                var wildernessWindow = RequireWildernessWindow(
                    wildernessRegionId, wildernessWindowX, wildernessWindowY);
                var wildernessCellId = CellIdAt(wildernessWindow.Package,
                    storedWilderness.LastLevelId, storedWilderness.PlayerPosition, storedWilderness);
                var wildernessRequest = new ArenaProductionMapLoadRequestV01(
                    wildernessWindow.MapId, wildernessWindow.LocationId, storedWilderness.LastLevelId,
                    wildernessCellId, wildernessWindow.PackageSha256, activeSessionId,
                    session.WorldInstanceGenerationId, NextMapGenerationId(),
                    true, false, storedWilderness.PlayerPosition, null);
                MapLoader.LoadVerifiedWildernessPackage(wildernessWindow,
                    game.Universal.WorldRuntime, wildernessRequest, true);
            }
            else
            {
                // Artifact quest dungeons go through their own loader; other maps reload at their
                // last level, with no anchor or position, so the loader resolves arrival from
                // stored state.
                var storedMap = game.Universal.WorldRuntime.Maps[targetMapId];
                if (IsArtifactQuestDungeonMap(targetMapId))
                    LoadArtifactDungeonRuntimeMap(game.Universal.WorldRuntime, targetMapId,
                        storedMap.LastLevelId, null, null, true, false, "");
                else
                    MapLoader.LoadRegisteredMap(game.Universal.WorldRuntime, targetMapId,
                        storedMap.LastLevelId, null, null, activeSessionId,
                        session.WorldInstanceGenerationId, NextMapGenerationId(),
                        true, false, true, null, null);
            }
            // Every branch must leave a load result behind; arrival dispatch and the clock
            // projection below both work from the state that load produced.
            var loadResult = MapLoader.LastResult
                ?? throw new InvalidOperationException("RESTORED_MAP_LOAD_RESULT_REQUIRED");
            DispatchQuestLocationArrivalCore(loadResult, true);
            // The world clock presentation is projected from the engines, the world map and the
            // travel locations and terrain.
            MapLoader.ApplyWorldClockPresentation(
                ArenaWorldClockProductProjectionV02.Project(
                    game.Universal.Engines,
                    game.Universal.WorldMap,
                    travelLocations,
                    travelTerrain));
            RefreshCitizenDialogueContext();
            // A freshly adopted bootstrap waits one physics step before its arrival support is
            // revalidated and gameplay is enabled; a bootstrap resume is completed only at this
            // point.
            if (directBootstrapNeedsAdoption)
            {
                yield return new WaitForFixedUpdate();
                if (!session.IsCurrent(expectedSession, expectedCharacter) || game == null) yield break;
                MapLoader.RevalidateBootstrapArrivalSupport(game.Universal.WorldRuntime);
                PlayableController.EnableBoundGameplayRuntime();
                if (originalInteriorResumePending)
                    originalInteriorResume.Complete();
            }
            else
            {
                // Other maps wait a physics step only when saved terrain needs its arrival support
                // revalidated, then restore the canonical transform and make sure the controller
                // is enabled.
                if (MapLoader.NeedsSavedTerrainArrivalRevalidation(game.Universal.WorldRuntime))
                {
                    yield return new WaitForFixedUpdate();
                    if (!session.IsCurrent(expectedSession, expectedCharacter) || game == null) yield break;
                    MapLoader.RevalidateSavedTerrainArrivalSupport(game.Universal.WorldRuntime);
                }
                PlayableController.RestoreCanonicalPlayerTransformProjection();
                if (!PlayableController.enabled)
                    PlayableController.enabled = true;
            }
            // The loaded world state is captured before development objects are turned off and the
            // screen changes.
            MapLoader.CaptureCurrentState(game.Universal.WorldRuntime);
            if (OperatorController != null)
            {
                // A gameplay adapter is built only when an operator controller exists, using the
                // character's class, race and route states.
                gameplayAdapter = new ArenaGameStartGameplayAdapterV06(OperatorController,
                    PlayableController, game.Rpg.ClassId, game.Rpg.RaceId,
                    game.Universal.Engines.ProductRouteStates);
                gameplayAdapter.BindInspectionRegistry(registry);
            }
            DisableProductionDevelopmentObjects();
            // One last frame and session check, then the product screen takes over: no panel is
            // open, the classic viewport is applied, simulation is unpaused and the transition
            // flag is cleared.
            yield return null;
            if (!session.IsCurrent(expectedSession, expectedCharacter) || game == null) yield break;
            ScreenState = ArenaGameStartScreenV01.Product;
            activePanel = "";
            ApplyClassicWorldViewport(true);
            ApplyProductSimulationPause(false);
            transitionInProgress = false;
            AddMessage("Game loaded.");
            // The slot number is zero-padded to two digits, so slot 3 reads "SAVE SLOT 03
            // RESTORED".
            Status = $"SAVE SLOT {selectedSaveSlot:00} RESTORED";
        }

        /// <summary>
        /// Does nothing unless the direct source runtime is active; otherwise it pumps the loader's
        /// incremental bootstrap preparation one step per yield.
        /// </summary>
        private IEnumerator PrepareDirectBootstrapForSession(
            long expectedSession,
            long expectedCharacter)
        {
            if (!ArenaDirectSourceRuntimeV01.Active) yield break;
            if (MapLoader == null) throw new InvalidOperationException(
                    "DIRECT_BOOTSTRAP_MAP_LOADER_REQUIRED");
            // Progress messages reach Status only while this session is current; a null message
            // clears Status.
            var preparation = MapLoader.PrepareDirectBootstrapIncrementally(
                progress =>
                {
                    if (!session.IsCurrent(expectedSession, expectedCharacter) || game == null) return;
                    Status = progress.Message ?? "";
                });
            Exception deferred = null;
            var sessionStale = false;
            try
            {
                // MoveNext sits in its own try/catch and the yield sits outside it, because C#
                // forbids yield return inside a try that has a catch. Any exception is held back
                // and handled after the loop.
                while (true)
                {
                    bool advanced;
                    object current;
                    try
                    {
                        advanced = preparation.MoveNext();
                        current = advanced ? preparation.Current : null;
                    }
                    catch (Exception exception)
                    {
                        deferred = exception;
                        break;
                    }
                    if (!advanced) break;

                    // The session is checked after each step, so a stale session stops preparation
                    // without reporting an error.
                    if (!session.IsCurrent(expectedSession, expectedCharacter)
                        || game == null)
                    {
                        sessionStale = true;
                        break;
                    }
                    yield return current;
                }
            }
            finally
            {
                (preparation as IDisposable)?.Dispose();
            }
            // A stale session or a clean finish ends quietly; only a captured exception reaches
            // the failure handling below.
            if (sessionStale) yield break;
            if (deferred == null) yield break;
            // The failure is shown in Status and traced, then rethrown wrapped so the caller sees
            // the original exception as its inner exception.
            Status = "DUNGEON PREPARATION FAILED: " + deferred.Message;
            EmitLifecycleTrace(
                "BOOTSTRAP_ADOPT_FAILED",
                deferred);
            throw new InvalidOperationException("NEW_GAME_DIRECT_BOOTSTRAP_PREPARATION_FAILED",
                deferred);
        }

        /// <summary>
        /// Fetches a speech clip, validates it and converts its samples to floats. Cancellation and
        /// a changed voice generation both end in OperationCanceledException.
        /// </summary>
        private async Task<SourceVoicePreparedClip> PrepareSourceVoiceClipAsync(
            Func<string, CancellationToken, Task<ArenaNarrativeSpeechClipProductV01>> request,
            string clipName,
            CancellationToken cancellationToken,
            long generation,
            double expectedDuration,
            string expectedSourceIdentity,
            int index)
        {
            // ConfigureAwait(false) lets the rest of this method run off the captured context, so
            // it touches no Unity objects after this point.
            var product = await request(clipName, cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            // The generation is read atomically; a newer voice request makes this result obsolete,
            // and it is rejected as a cancellation.
            if (generation != Interlocked.Read(ref riaVoiceGeneration))
                throw new OperationCanceledException(cancellationToken);
            ValidateSourceVoiceProduct(product, clipName, expectedDuration, expectedSourceIdentity);
            // Each sample is divided by 32768, so 16384 becomes 0.5 and -32768 becomes -1.
            var samples = new float[product.Samples.Length];
            for (var sampleIndex = 0; sampleIndex < samples.Length; sampleIndex++)
                samples[sampleIndex] = product.Samples[sampleIndex] / 32768f;
            // Cancellation is checked once more after the conversion loop, so a cancel that
            // arrives during conversion is not lost.
            cancellationToken.ThrowIfCancellationRequested();
            return new SourceVoicePreparedClip(index, clipName, expectedDuration, product, samples, null);
        }
    }
}
