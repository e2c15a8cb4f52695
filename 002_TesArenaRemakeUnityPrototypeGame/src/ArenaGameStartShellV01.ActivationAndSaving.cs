/*
 * Moves the game shell from a prepared early dungeon bootstrap into live play, and keeps the game
 * model in step with the controller and map loader while playing. The early-bootstrap helpers
 * publish progress for, fail or cancel the one transaction held in earlyDirectBootstrap, and most
 * first check that it is still the current transaction. ActivateDungeon is a coroutine that
 * rechecks the session after each yield, joins the bootstrap, copies RPG and player data into a
 * freshly reset PlayableController state, adopts the prepared map and then switches the screen to
 * Gameplay. Saving mirrors controller state back into the model before serializing it. The clock,
 * descriptive text and automap methods run during play, and loading goes through a queue that
 * admits one operation at a time.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TesArenaRemake.Foundation;
using TesArenaRemake.UnityPrototype.DevRoom;
using UnityEngine;
using UnityEngine.Rendering;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.PlayableRuntime;
using TesArenaRemake.Foundation.Population;
using TesArenaRemake.UnityPrototype.DevRoom.MapImport;
using TesArenaRemake.UnityPrototype.ItemRuntime;
using TesArenaRemake.UnityPrototype.WorldRuntime;

namespace TesArenaRemake.UnityPrototype.GameStart
{
    public sealed partial class ArenaGameStartShellV01 : MonoBehaviour, IArenaMapTransitionActivationSinkV01, IArenaWildernessGateActivationSinkV01
    {
        /// <summary>
        /// Reports one progress tick from dungeon preparation. The stage is written onto the
        /// current transaction only when that transaction belongs to the expected session and
        /// character, so a tick from an older session cannot change a newer transaction's stage. It
        /// can still change Status.
        /// </summary>
        private void PublishDirectBootstrapStatusV01(long expectedSession,
            long expectedCharacter,
            ArenaDirectBootstrapPreparationProgressV01 progress)
        {
            var current = earlyDirectBootstrap.Current;
            if (current != null
                && current.SessionId == expectedSession
                && current.CharacterId == expectedCharacter)
            {
                current.Stage = progress.Stage;
            }
            // A FAIL result is checked before suppression, so a failure message appears whatever
            // screen is showing.
            if (string.Equals(progress.Result, "FAIL", StringComparison.Ordinal))
            {
                Status = "DUNGEON PREPARATION FAILED: " + progress.Error;
                return;
            }
            if (current != null && ShouldSuppressHealthyEarlyBootstrapProgressV01(
                ScreenState, current.JoinRequested, current.Result))
            {
                return;
            }
            // For example, 40 percent, stage BUILD_MAP, 3 map batches and 1 population batch give
            // "PREPARING DUNGEON 40% — BUILD MAP — MAP 3 / POP 1".
            Status = $"PREPARING DUNGEON {progress.CompletedPercent}% — "
                + progress.Stage.Replace('_', ' ')
                + " — "
                + $"MAP {progress.MapBatchCount} / POP {progress.PopulationBatchCount}";
        }

        /// <summary>
        /// Pure predicate with no side effects. It is true only when no join was requested, the
        /// result is not exactly "FAIL" by ordinal comparison, and the screen is one of the three
        /// loading or activation screens. A null result counts as a non-failure. For example,
        /// GameLoading with joinRequested false and result null gives true, while Gameplay with the
        /// same inputs gives false.
        /// </summary>
        internal static bool ShouldSuppressHealthyEarlyBootstrapProgressV01(
            ArenaGameStartScreenV01 screen,
            bool joinRequested,
            string result)
        {
            // Healthy early-prepare progress is available for diagnostics,
            // but must not repaint Game Loading after dungeon adoption has
            // moved the original Android UI into 2D play. Join and failure
            // states remain visible regardless of the presentation timing.
            return !joinRequested
                && !string.Equals(result, "FAIL", StringComparison.Ordinal)
                && (screen == ArenaGameStartScreenV01.GameLoading
                    || screen == ArenaGameStartScreenV01.DungeonActivation
                    || screen == ArenaGameStartScreenV01.DungeonPreparing);
        }

        /// <summary>
        /// Does nothing when the transaction has been replaced, so a late error from an old
        /// preparation cannot fail a newer one. The loader is asked to cancel first. If that
        /// throws, the original error and the cleanup error are combined so the first cause stays
        /// visible in the failure and in the lifecycle trace.
        /// </summary>
        private void FailEarlyDirectBootstrapV01(
            ArenaEarlyDirectBootstrapTransactionV01 transaction,
            Exception error)
        {
            if (earlyDirectBootstrap.Current != transaction)
            {
                return;
            }
            Exception failure = error;
            try
            {
                // With no MapLoader, no loader cancellation is attempted and the transaction is
                // still failed.
                MapLoader?.CancelDirectBootstrapPreparation(
                    "EARLY_PREPARATION_FAILED");
            }
            catch (Exception cleanup)
            {
                failure = new AggregateException(error, cleanup);
            }
            earlyDirectBootstrap.Fail(transaction, failure);
            Status = "DUNGEON PREPARATION FAILED: " + failure.Message;
            EmitLifecycleTrace("BOOTSTRAP_ADOPT_FAILED", failure);
        }

        /// <summary>
        /// Cancels through the loader captured on the transaction (LoaderIdentity), not the current
        /// MapLoader, so it reaches the loader that started the preparation. CancelCurrent runs
        /// only after loader cancellation succeeds. If the loader throws, the transaction is marked
        /// failed instead of cancelled.
        /// </summary>
        private void CompleteEarlyDirectBootstrapCancellationFromOwnerV01(
            ArenaEarlyDirectBootstrapTransactionV01 transaction,
            string reason)
        {
            if (earlyDirectBootstrap.Current != transaction)
            {
                return;
            }
            try
            {
                transaction.LoaderIdentity.CancelDirectBootstrapPreparation(
                    reason);
                earlyDirectBootstrap.CancelCurrent(reason);
            }
            catch (Exception cleanup)
            {
                earlyDirectBootstrap.Fail(transaction, cleanup);
                Status = "DUNGEON PREPARATION FAILED: " + cleanup.Message;
            }
        }

        /// <summary>
        /// Cancels the current transaction from outside its owner. It stops the owner coroutine and
        /// disposes the loader enumerator before telling the loader and the transaction store. Both
        /// fields are cleared before they are used, so a second call finds nothing left to stop.
        /// </summary>
        private void CancelEarlyDirectBootstrapV01(string reason)
        {
            var transaction = earlyDirectBootstrap.Current;
            if (transaction == null)
            {
                return;
            }
            var ownerCoroutine = transaction.OwnerCoroutine;
            transaction.OwnerCoroutine = null;
            if (ownerCoroutine != null)
            {
                StopCoroutine(ownerCoroutine);
            }
            var loaderIterator = transaction.LoaderEnumerator;
            transaction.LoaderEnumerator = null;
            (loaderIterator as IDisposable)?.Dispose();
            try
            {
                transaction.LoaderIdentity.CancelDirectBootstrapPreparation(
                    reason);
                earlyDirectBootstrap.CancelCurrent(reason);
            }
            catch (Exception cleanup)
            {
                earlyDirectBootstrap.Fail(transaction, cleanup);
                Status = "DUNGEON PREPARATION FAILED: " + cleanup.Message;
            }
        }

        /// <summary>
        /// Every yield is followed by a session.IsCurrent check, so if another session or character
        /// has started, or game was cleared, the coroutine stops without touching shared state. A
        /// failure at any later step throws out of the coroutine before ScreenState reaches
        /// Gameplay.
        /// </summary>
        private IEnumerator ActivateDungeon(long expectedSession, long expectedCharacter)
        {
            yield return null;
            if (!session.IsCurrent(expectedSession, expectedCharacter) || PlayableController == null || game == null) yield break;

            // Review modes are turned off and external input is taken before joining, so the
            // controller is not in review presentation when state is rebuilt.
            PlayableController.ReviewOnlyLoadoutEnabled = false;
            PlayableController.ReviewPresentationEnabled = false;
            PlayableController.ExternalProductInput = true;
            yield return null;
            if (!session.IsCurrent(expectedSession, expectedCharacter) || game == null) yield break;

            // Classic bootstrap uses the prepared loader, but it must not
            // publish a gameplay state or tick manager during DungeonActivation.
            yield return JoinEarlyDirectBootstrapV01(
                expectedSession, expectedCharacter);
            if (!session.IsCurrent(expectedSession, expectedCharacter)
                || game == null) yield break;

            // The reset must come before State is read, so target is the new state object and not
            // the preview state.
            PlayableController.ResetPlayableRuntimeWithoutMapProjection();
            var target = PlayableController.State;
            target.Player.Alive = true;
            target.Player.Wet = false;
            target.Player.NoncanonicalTemporaryCharacter = false;
            target.Player.ProfileId = game.Dungeon.Player.ProfileId;
            target.Player.MaximumHealth = game.Rpg.Derived.MaximumHealth;
            target.Player.Health = game.Rpg.Health;
            target.Player.MaximumMagicka = game.Rpg.Derived.MaximumMagicka;
            target.Player.Magicka = game.Rpg.Magicka;
            // Fatigue uses the stored fatigue fields on both sides, matching the reverse copy in
            // SynchronizeCanonicalPlayerState.
            target.Player.MaximumFatigue = game.Rpg.Derived.MaximumFatigueStored;
            target.Player.Fatigue = game.Rpg.FatigueStored;
            target.Player.Inventory = game.Dungeon.Player.Inventory;
            target.Player.EquippedWeaponId = game.Dungeon.Player.EquippedWeaponId;
            target.Player.WeaponState = ArenaWeaponState.Ready;
            target.ReviewOnlyLoadoutEnabled = false;
            target.RandomLootGenerationEvents = 0;
            PlayableController.HydrateCanonicalInventory(
                game.Rpg, activeSessionId, activeCharacterId);
            PlayableController.BindUniversalProductState(
                registry,
                game.Universal.Engines);
            // After this, game.Dungeon and the controller share one state object, so later
            // controller changes are visible through game.Dungeon.
            game.Dungeon = target;
            game.Universal.Reconstruct(target.ItemRuntime, game.SelectedSpellId, settings);
            // A nonzero map count aborts activation with NEW_GAME_WORLD_RUNTIME_NOT_FRESH before
            // any bootstrap map is adopted.
            if (game.Universal.WorldRuntime.Maps.Count != 0)
                throw new InvalidOperationException(
                    "NEW_GAME_WORLD_RUNTIME_NOT_FRESH");
            // The lookup is keyed by session, character, source identity and loader. A missing
            // MapLoader throws here, before Require is called.
            var adoptedBootstrap =
                earlyDirectBootstrap.Require(
                    expectedSession,
                    expectedCharacter,
                    CurrentDirectBootstrapSourceIdentityV01(),
                    MapLoader ?? throw new InvalidOperationException(
                        "EARLY_DIRECT_BOOTSTRAP_ADOPTION_LOADER_REQUIRED"));
            RequireEarlyDirectBootstrapTerminalPassOrRetireV01(
                adoptedBootstrap,
                expectedSession,
                expectedCharacter,
                "ACTIVATE_PRE_ADOPTION");
            // The transaction is retired only if it still matches the same session, character,
            // source and loader after the map is required. A transaction that replaced it in the
            // meantime is left in place.
            RequireBootstrapMap(false, atomicFreshSession: true);
            var retirable = earlyDirectBootstrap.Current;
            if (retirable != null && retirable.Matches(
                expectedSession,
                expectedCharacter,
                CurrentDirectBootstrapSourceIdentityV01(),
                MapLoader))
            {
                earlyDirectBootstrap.RetirePassed(retirable);
            }
            RefreshCitizenDialogueContext();
            // Prepared objects start inactive. Product activation may take several
            // frames; keep the Arena first-person view uninstantiated until its exact
            // bound PlayableController is enabled on the next Fixed Step boundary.
            // GeneratedDungeonFixture remains disabled and publishes no gameplay.
            DisableProductionDevelopmentObjects();
            yield return new WaitForFixedUpdate();
            if (!session.IsCurrent(expectedSession, expectedCharacter) || game == null) yield break;
            // Reenter production hostility once, after source empty-loot and exact
            // Rand976E collision have rebuilt the finished level. Startup
            // preview remains non-hostile; bootstrap never advances Rand.
            // Publishing through the already-current CurrentMap keeps Android's
            // real Fixed-Step enemy ticks clock-owned and does not replay an
            // adopted transaction or advance the world clock during adoption.
            MapLoader?.RevalidateBootstrapArrivalSupport(
                game.Universal.WorldRuntime);
            // Gameplay is enabled only after the arrival support check against the world runtime,
            // and the viewmodel is restored to the equipped weapon in the Ready state to match
            // target.Player.WeaponState.
            PlayableController.EnableBoundGameplayRuntime();
            PlayableController.Viewmodel?.RestoreState(target.Player.EquippedWeaponId, ArenaWeaponState.Ready);
            // gameplayAdapter is replaced only when an OperatorController is present.
            if (OperatorController != null)
            {
                gameplayAdapter = new ArenaGameStartGameplayAdapterV06(OperatorController, PlayableController, game.Rpg.ClassId, game.Rpg.RaceId, game.Universal.Engines.ProductRouteStates);
                gameplayAdapter.BindInspectionRegistry(registry);
            }
            EmitLifecycleTrace("PLAYABLE_REBOUND");
            yield return null;
            if (!session.IsCurrent(expectedSession, expectedCharacter) || game == null) yield break;
            // activePanel is cleared here, which AdvanceActiveGameplayClock needs before world
            // time can advance.
            ScreenState = ArenaGameStartScreenV01.Gameplay;
            activePanel = "";
            ApplyClassicWorldViewport(true);
            EmitLifecycleTrace("VIEWPORT_APPLIED");
            ApplyProductSimulationPause(false);
            // transitionInProgress is cleared only at the end of a completed activation. The early
            // yield breaks leave it unchanged.
            transitionInProgress = false;
            Status = "STARTING DUNGEON — PRODUCTION PLAYER STATE";
            CompleteLifecycleTrace();
        }

        /// <summary>
        /// Writes the current game to selectedSaveSlot. State is synchronized before serializing so
        /// the save reflects the live controller. Any exception sets Status, logs it and shows a
        /// dialog. overwritePending and the cached slot metadata change only after the write
        /// succeeds.
        /// </summary>
        private void SaveGame()
        {
            if (game == null)
            {
                ShowPersistenceError("No active game to save.");
                return;
            }
            Debug.Log($"NATIVE_SAVE_REQUEST:slot={selectedSaveSlot};overwrite={overwritePending}");
            try
            {
                SynchronizeCanonicalPlayerStateForPersistence();
                // realtimeSinceStartup is truncated to whole seconds by the cast, so 123.9 becomes
                // 123.
                string json = ArenaGameStartPersistenceV01.Save(game, (long)Time.realtimeSinceStartup, DateTimeOffset.UtcNow);
                // The trace sequence is incremented before the file write, so a failed write still
                // uses up a sequence number.
                EmitAttributeTrace("RPG_SAVE_SERIALIZED", "SaveGame", string.Format("SAVE:{0}:{1}", selectedSaveSlot, ++attributeTraceTransactionSequence));
                ArenaNativeFileRecoveryV01.WriteAtomic(SlotPath(selectedSaveSlot), json);
                // Dropping the cached metadata entry makes the slot's metadata come from the new
                // file the next time it is needed.
                saveSlotMetadata.Remove(selectedSaveSlot);
                overwritePending = false;
                AddMessage("Game saved.");
                Status = string.Format("SAVE SLOT {0:D2} WRITTEN", selectedSaveSlot);
                Debug.Log($"NATIVE_SAVE_COMMITTED:slot={selectedSaveSlot}");
            }
            catch (Exception error)
            {
                Status = "SAVE FAILED: " + error.Message;
                Debug.LogError($"NATIVE_SAVE_FAILED:slot={selectedSaveSlot}\n{error}");
                ShowPersistenceError("Could not save the game. Your previous save was retained.\n" + error.Message);
            }
        }

        /// <summary>
        /// Copies the live controller state back into the game model: vitals into Rpg, and weapon,
        /// first-person family, action and frame into Universal.FirstPerson. It does nothing while
        /// the controller is missing, disabled or has no state.
        /// </summary>
        private void SynchronizeCanonicalPlayerState()
        {
            if (game == null || PlayableController == null || !PlayableController.enabled
                || PlayableController.State == null) return;
            game.Dungeon = PlayableController.State;
            game.Rpg.Health = game.Dungeon.Player.Health; game.Rpg.Magicka = game.Dungeon.Player.Magicka; game.Rpg.FatigueStored = game.Dungeon.Player.Fatigue;
            game.Universal.FirstPerson.EquippedItemDefinitionId = game.Dungeon.Player.EquippedWeaponId;
            bool spell = PlayableController.SpellPresentationActive;
            game.Universal.FirstPerson.Family = spell ? ArenaFirstPersonFamilyV01.Spell : ArenaFirstPersonEquipmentResolverV01.Resolve(game.Dungeon.Player.EquippedWeaponId);
            // Spell presentation gives SpellCast or SpellReady. Otherwise weapon Ready maps to
            // Idle, Swinging or Striking to Attack, and any other weapon state to Draw.
            game.Universal.FirstPerson.Action = spell
                ? (PlayableController.SpellCastPresentationActive ? ArenaFirstPersonActionV01.SpellCast : ArenaFirstPersonActionV01.SpellReady)
                : (game.Dungeon.Player.WeaponState == ArenaWeaponState.Ready
                    ? ArenaFirstPersonActionV01.Idle
                    : (game.Dungeon.Player.WeaponState == ArenaWeaponState.Swinging || game.Dungeon.Player.WeaponState == ArenaWeaponState.Striking ? ArenaFirstPersonActionV01.Attack : ArenaFirstPersonActionV01.Draw));
            // A missing viewmodel records frame -1.
            game.Universal.FirstPerson.Frame = PlayableController.Viewmodel?.CurrentFrame ?? -1;
            ArenaCanonicalWorldTimeV01.MirrorUniversalToDungeon(game);
            SynchronizeAutomapState();
        }

        /// <summary>
        /// A save-specific synchronization that adds the product projection and a map-state capture
        /// on top of the basic sync. The guard is repeated because the basic sync returns silently
        /// when the controller is unusable.
        /// </summary>
        private void SynchronizeCanonicalPlayerStateForPersistence()
        {
            SynchronizeCanonicalPlayerState();
            if (game == null || PlayableController == null
                || !PlayableController.enabled || PlayableController.State == null)
            {
                return;
            }
            // Product/world snapshots may arrive after detached effect callbacks
            // update StartingDungeonState. Project them before *any* save path
            // copies gameplay/world state, including direct map-transition
            // persistence, so reload cannot restore a stale roster leaf.
            PlayableController.SynchronizeProductProjection();
            MapLoader?.CaptureCurrentState(game.Universal.WorldRuntime);
        }

        /// <summary>
        /// At a map transition boundary the loader state is captured into the world runtime before
        /// the clock presentation is reapplied, so the presentation is projected from the captured
        /// map.
        /// </summary>
        private void CommitCurrentMapTransitionBoundary()
        {
            if (game == null || MapLoader == null) return;
            MapLoader.CaptureCurrentState(game.Universal.WorldRuntime);
            ApplyCurrentWorldClockPresentation();
        }

        /// <summary>
        /// Projects the world clock from the engines, world map and travel tables and applies it to
        /// the loader. The projection, location id and world minutes are then stored in the
        /// originalAudioClock fields.
        /// </summary>
        private void ApplyCurrentWorldClockPresentation()
        {
            if (game == null || MapLoader == null) return;
            var projection = ArenaWorldClockProductProjectionV02.Project(
                game.Universal.Engines, game.Universal.WorldMap,
                travelLocations, travelTerrain);
            MapLoader.ApplyWorldClockPresentation(projection);
            originalAudioClockProjection = projection;
            originalAudioClockLocationId = game.Universal.WorldMap.CurrentLocationId;
            originalAudioClockWorldMinutes = game.Universal.WorldMap.WorldMinutes;
        }

        /// <summary>
        /// Advances world time for elapsed real seconds during play. It returns null outside
        /// Gameplay or while any panel is open, so time stands still behind panels. A step that
        /// advanced no minute is returned with no side effects.
        /// </summary>
        private ArenaOriginalWorldClockStepV01 AdvanceActiveGameplayClock(
            double elapsedSeconds)
        {
            if (game == null || ScreenState != ArenaGameStartScreenV01.Gameplay
                || activePanel.Length != 0) return null;
            var step = ArenaOriginalWorldClockRuntimeV01
                .AdvanceActiveGameplay(
                    game.Universal.WorldMap, game.Rpg, elapsedSeconds);
            if (!step.MinuteAdvanced) return step;
            PlayableController?.AdvanceClassDayEffects(
                step.StartingWorldMinutes, step.EndingWorldMinutes);
            // Actor spell effects take the count of minutes advanced; for example, 600 to 602
            // advances them by 2. The checked cast throws OverflowException if the difference
            // exceeds int range.
            PlayableController?.AdvanceActorSpellEffects(
                checked((int)(step.EndingWorldMinutes
                    - step.StartingWorldMinutes)));
            PlayableController?.RefreshCanonicalVitalsFromRpg();
            // Weather is advanced only when the step crossed a day.
            if (step.DayChanged)
            {
                ArenaOriginalWeatherRuntimeV01.AdvanceAcrossTime(
                    game.Universal.WorldMap, game.Rpg,
                    step.StartingWorldMinutes, step.EndingWorldMinutes);
            }
            // Mirroring and reprojection come after vitals, effects and weather, so the
            // presentation shows the updated state.
            ArenaCanonicalWorldTimeV01.MirrorUniversalToDungeon(game);
            var projection = ArenaWorldClockProductProjectionV02.Project(
                game.Universal.Engines, game.Universal.WorldMap,
                travelLocations, travelTerrain);
            MapLoader?.ApplyWorldClockPresentation(projection);
            // When encounters can be dispatched, an hour change sends the night callback first.
            // The calling-enemy callback runs on every step that advanced a minute.
            if (PlayableController?.CanDispatchSourceEncounter == true)
            {
                if (step.HourChanged)
                {
                    PlayableController.DispatchSourceEncounter(
                        ArenaRandEncounterCallbackKindV01.ChangeArenaNightsEsperance,
                        step.EndingWorldMinutes,
                        false);
                }
                PlayableController.DispatchSourceEncounter(
                    ArenaRandEncounterCallbackKindV01.ChangeRandCallingEnemy,
                    step.EndingWorldMinutes,
                    false);
            }
            // One TimeAdvance quest event is sent per step, however many minutes the step covered.
            DispatchQuestEvent(ArenaQuestEventKindV01.TimeAdvance, null);
            return step;
        }

        /// <summary>
        /// Clears the shown page only after its expiry time. The block text is kept while pages of
        /// it remain queued, because the enqueue check in UpdateDescriptiveTextRuntime compares new
        /// entries against activeDescriptiveTextBlock.
        /// </summary>
        private void ExpireDescriptiveText()
        {
            if (activeDescriptiveText.Length == 0
                || Time.realtimeSinceStartup < activeDescriptiveTextExpiresAt)
            {
                return;
            }
            activeDescriptiveText = "";
            activeDescriptiveTextExpiresAt = 0f;
            if (descriptiveTextPageQueue.Count == 0) activeDescriptiveTextBlock = "";
        }

        /// <summary>
        /// Shows text tied to the player's cell. Entry work runs only when the cell key changes;
        /// for example, map M1, level L0, cell 12,7 gives "M1|L0|12|7". The key is stored only
        /// after the registry is available, so a missing registry is retried on the next call.
        /// </summary>
        private void UpdateDescriptiveTextRuntime()
        {
            ExpireDescriptiveText();
            if (game == null || vanilla == null || MapLoader == null
                || string.IsNullOrWhiteSpace(MapLoader.CurrentMapId)
                || string.IsNullOrWhiteSpace(MapLoader.CurrentLevelId)) return;
            int x = ArenaCoordinateBridgeV01.ArenaUnitsToCell(game.Dungeon.Player.Position.X);
            int y = ArenaCoordinateBridgeV01.ArenaUnitsToCell(game.Dungeon.Player.Position.Y);
            string resident = string.Format("{0}|{1}|{2}|{3}",
                MapLoader.CurrentMapId, MapLoader.CurrentLevelId, x, y);
            if (!string.Equals(resident, lastDescriptiveTextCell, StringComparison.Ordinal))
            {
                if (!TryEnsureDescriptiveTextRegistry()) return;
                var registry = descriptiveTextRegistry;
                lastDescriptiveTextCell = resident;
                var map = game.Universal.WorldRuntime.RequireCurrent();
                var entries = ArenaDescriptiveTextRuntimeV01.CommitCellEntry(
                    registry, map, MapLoader.CurrentMapId,
                    MapLoader.CurrentLevelId, x, y);
                foreach (var entry in entries)
                {
                    // An entry is skipped when its text equals the block already showing or a
                    // queued entry, so the same block is not queued twice.
                    if (!string.Equals(entry.Text, activeDescriptiveTextBlock,
                            StringComparison.Ordinal)
                        && !descriptiveTextQueue.Any(queued =>
                            string.Equals(queued.Text, entry.Text, StringComparison.Ordinal)))
                    {
                        descriptiveTextQueue.Enqueue(entry);
                    }
                }
                // Persisting entries bump the map's MutationSequence once per cell change, however
                // many of them there are.
                if (entries.Any(ArenaDescriptiveTextRuntimeV01.PersistsOnEntry)) map.MutationSequence++;
                var riddle = ArenaDescriptiveTextRuntimeV01.PendingRiddle(registry,
                    map, MapLoader.CurrentMapId, MapLoader.CurrentLevelId, x, y);
                // A riddle opens only when no other panel is up, and it pauses the simulation
                // until the panel closes.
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
            // A source riddle owns the Arena DUNGEON_MESSAGE page exclusively.
            // Never dequeue a descriptive block while it is active or once the
            // riddle has opened after the overlaying block entry callback.
            if (activePanel == "RIDDLE"
                || activeDescriptiveText.Length != 0) return;
            // Blocks are pulled until one yields pages. A block that splits into zero pages is
            // consumed and skipped.
            while (descriptiveTextPageQueue.Count == 0 && descriptiveTextQueue.Count != 0)
            {
                var entry = descriptiveTextQueue.Dequeue();
                activeDescriptiveTextBlock = entry.Text;
                foreach (string page in vanilla.SourceDescriptiveTextPages(entry.Text))
                    descriptiveTextPageQueue.Enqueue(page);
            }
            if (descriptiveTextPageQueue.Count == 0) return;
            activeDescriptiveText = descriptiveTextPageQueue.Dequeue();
            // Display time is 5 s plus 0.045 s per character, kept between 8 and 18 s. For
            // example, 100 characters give 9.5 s, 20 characters give 8 s and 400 characters give
            // 18 s.
            activeDescriptiveTextExpiresAt = Time.realtimeSinceStartup
                + Mathf.Clamp(5f + activeDescriptiveText.Length * 0.045f, 8f, 18f);
        }

        /// <summary>
        /// Updates automap data from the loaded package while the world runtime is Resident. Single
        /// throws if the package has no starting level or more than one, or if the level id matches
        /// no level.
        /// </summary>
        private void SynchronizeAutomapState()
        {
            if (game == null) return;
            var package = MapLoader?.CurrentGenerator?.LoadedPackage;
            if (package == null || game.Universal.WorldRuntime.Lifecycle != ArenaProductionMapLifecycleV01.Resident) return;
            string levelId = string.IsNullOrWhiteSpace(MapLoader.CurrentLevelId)
                ? package.Levels.Single(value => value.IsStartingLevel).LevelId
                : MapLoader.CurrentLevelId;
            var map = game.Universal.WorldRuntime.RequireCurrent();
            bool mapChanged = !string.Equals(currentAutomapPackageMapId,
                package.Identity.MapId, StringComparison.Ordinal);
            // On a new map the topology is recompiled, the reveal memo is reset so the first cell
            // is revealed, and zoom goes back to 1.5.
            if (mapChanged)
            {
                currentAutomapPackage = ArenaGenericAutomapTopologyV02.Compile(package);
                currentAutomapPackageMapId = package.Identity.MapId;
                lastAutomapRevealMapId = "";
                lastAutomapRevealLevelId = "";
                lastAutomapRevealCellX = int.MinValue;
                lastAutomapRevealCellY = int.MinValue;
                game.Automap.Zoom = 1.5f;
            }
            game.Automap.PlayerLocation = game.Dungeon.Player.Position;
            game.Automap.PlayerFacing = game.Dungeon.Player.FacingHeading;
            var levelModel = package.Levels.Single(value => value.LevelId == levelId);
            game.Automap.MapId = package.Identity.MapId;
            game.Automap.Level = levelModel.LevelIndex;
            game.Automap.LevelId = levelId;
            if (mapChanged)
            {
                int playerX = Math.Clamp(ArenaCoordinateBridgeV01.ArenaUnitsToCell(
                    game.Dungeon.Player.Position.X), 0, levelModel.Width - 1);
                int playerY = Math.Clamp(ArenaCoordinateBridgeV01.ArenaUnitsToCell(
                    game.Dungeon.Player.Position.Y), 0, levelModel.Height - 1);
                // The pan centres the view on the player's clamped cell. For example, width 64 and
                // player column 40 give 40 minus 31.5, which is 8.5.
                game.Automap.PanX = playerX - (levelModel.Width - 1) * 0.5f;
                game.Automap.PanY = playerY - (levelModel.Height - 1) * 0.5f;
            }
            // A visited level is recorded only when it differs from the last entry, so staying on
            // one level adds nothing, and each record gets the next VisitSequence.
            if (game.Automap.RecentVisitedLevels.Count == 0
                || game.Automap.RecentVisitedLevels[^1].MapId != package.Identity.MapId
                || game.Automap.RecentVisitedLevels[^1].LevelId != levelId)
            {
                ArenaGenericAutomapTopologyV02.RecordVisitedLevel(
                    game.Automap.RecentVisitedLevels, package.Identity.MapId,
                    levelId, ++game.Automap.VisitSequence);
            }
            int cellX = ArenaCoordinateBridgeV01.ArenaUnitsToCell(game.Dungeon.Player.Position.X);
            int cellY = ArenaCoordinateBridgeV01.ArenaUnitsToCell(game.Dungeon.Player.Position.Y);
            // Reveal runs once per change of map, level or cell.
            if (string.Equals(lastAutomapRevealMapId, package.Identity.MapId, StringComparison.Ordinal)
                && string.Equals(lastAutomapRevealLevelId, levelId, StringComparison.Ordinal)
                && lastAutomapRevealCellX == cellX && lastAutomapRevealCellY == cellY) return;
            lastAutomapRevealMapId = package.Identity.MapId;
            lastAutomapRevealLevelId = levelId;
            lastAutomapRevealCellX = cellX;
            lastAutomapRevealCellY = cellY;
            // Reveal geometry discovered by movement, or changed by previously
            // discovered source state, even when Goto Point revelation is disabled.
            // INFO still does not inspect undiscovered geometry. Keep the OBJ
            // rebuild owned by ArenaGameStartSceneHost so a map transition can
            // still draw the final player/facing in the same frame.
            automapProjectionDirty = true;
            var reveal = ArenaGenericAutomapTopologyV02.TryRevealCurrentCell(
                package, levelId, map, game.Dungeon.Player.Position.X, game.Dungeon.Player.Position.Y);
            if (!reveal.Accepted) return;
            // RevealedCellIds is replaced with a fresh ordinal copy of the map's explored cells.
            game.Automap.RevealedCellIds = map.ExploredCellIds.ToHashSet(StringComparer.Ordinal);
        }

        private void RequestLoadGame() => QueueLoadingOperation("Loading saved game", LoadGame);

        /// <summary>
        /// Admits one loading operation at a time. While a caption is set, further requests are
        /// dropped without notice.
        /// </summary>
        private void QueueLoadingOperation(string caption, Action operation)
        {
            if (loadingOperationMessage.Length != 0) return;
            loadingOperationMessage = caption;
            StartCoroutine(RunLoadingOperation(operation));
        }

        private IEnumerator RunLoadingOperation(Action operation)
        {
            // The caption is cleared in finally, so a throwing operation does not block later
            // requests.
            try { yield return ArenaLoadingPresentationV01.AfterPaint(operation); }
            finally { loadingOperationMessage = ""; }
        }

        /// <summary>
        /// Completes source-owned migration narrative for findables added after
        /// an already-initialized save.
        /// </summary>
        private void RestoreOriginalArtifactQuest(ArenaNewGameStateV01 loaded)
        {
            // Saves with no DosLegacy block, or already at migration version 1, are left alone.
            // Otherwise the migration needs the direct source runtime and the quest narrative, and
            // it throws without them.
            var legacy = loaded.Universal.DosLegacy;
            if (legacy == null || legacy.ArtifactQuestMigrationVersion == 1) return;
            try
            {
                if (!ArenaDirectSourceRuntimeV01.Active || !TryEnsureQuestNarrative())
                {
                    throw new InvalidDataException(
                        "DOS_ARTIFACT_QUEST_SOURCE_AUTHORITY_REQUIRED");
                }
                ArenaDosArtifactQuestMigrationV01.Apply(
                    loaded,
                    questNarrative.Registry,
                    ArenaDirectSourceRuntimeV01.SettlementSourceIndex,
                    travelLocations,
                    registry,
                    LoadGeneratedQuestCitizenDialogueCatalog());
            }
            catch (Exception error)
            {
                // Do not reset an otherwise valid save for a one-time source
                // migration condition. The loaded progress-flag authority is
                // retained, and the next direct-source load applies the quest.
                AddMessage("Original artifact quest restoration needs attention: "
                    + error.Message,
                    ArenaPlayerMessageTypeV03.Consequence);
                Debug.LogWarning("DOS_ARTIFACT_QUEST_RESTORE_DEFERRED:"
                    + error.Message);
            }
        }
    }
}
