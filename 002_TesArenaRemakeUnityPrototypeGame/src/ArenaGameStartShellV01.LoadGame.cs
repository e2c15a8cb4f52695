/*
 * Restores a chosen save slot into the running start shell. It reads the slot through the recovery
 * reader, which may fall back to a backup, then applies the mod save state and migrates the legacy
 * DOS quest records. It then rebinds the world session and starts a coroutine that activates the
 * loaded dungeon. A failure before the loaded state is committed only shows an error, while a
 * later failure, including one thrown inside the activation coroutine, goes through
 * RecoverFailedLoad, which tears down the partial session and returns to the main menu. The city
 * and palace restore steps catch their own exceptions and report them as pop-ups, so one bad
 * legacy record does not abort the load.
 */
#nullable disable
namespace TesArenaRemake.UnityPrototype.GameStart
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Security.Cryptography;

    using TesArenaRemake.Foundation;
    using TesArenaRemake.Foundation.GameStart;
    using TesArenaRemake.Foundation.Modding;
    using TesArenaRemake.Foundation.PlayableRuntime;
    using TesArenaRemake.Foundation.Population;
    using TesArenaRemake.Foundation.RpgSystems;
    using TesArenaRemake.UnityPrototype.DevRoom;
    using TesArenaRemake.UnityPrototype.DevRoom.MapImport;
    using TesArenaRemake.UnityPrototype.ItemRuntime;
    using TesArenaRemake.UnityPrototype.WorldRuntime;
    using UnityEngine;

    public sealed partial class ArenaGameStartShellV01 : MonoBehaviour, IArenaMapTransitionActivationSinkV01, IArenaWildernessGateActivationSinkV01
    {
        /// <summary>
        /// Returns at once when there is no DOS legacy block or the stock is already at version 1.
        /// The stock image must be empty or exactly 208 bytes, and invalid Base64 throws too. Every
        /// failure is shown to the player and logged as deferred rather than propagated. This
        /// method stamps the version itself only in the all-zero case, so the other failure paths
        /// leave it as it was for a later load.
        /// </summary>
        private void RestoreOriginalPalaceQuestStock(ArenaNewGameStateV01 loaded)
        {
            var dos = loaded.Universal.DosLegacy;
            if (dos == null || dos.PalaceQuestStockMigrationVersion == 1) return;
            try
            {
                var stock = string.IsNullOrWhiteSpace(dos.PalaceQuestsBase64) ? Array.Empty<byte>() : Convert.FromBase64String(dos.PalaceQuestsBase64);
                if (stock.Length != 0 && stock.Length != 208)
                    throw new InvalidDataException("DOS_PALACE_STOCK_RECORD_SHAPE_INVALID");
                // Absent or all-zero stock needs no source roster; a version-0 image is stamped as migrated.
                if (!stock.Any(value => value != 0))
                {
                    // Version 1 returned earlier, so any value other than 0 reaching this point is
                    // rejected; for example version 2 with an empty stock throws here.
                    if (dos.PalaceQuestStockMigrationVersion != 0) throw new InvalidDataException("DOS_PALACE_STOCK_MIGRATION_VERSION_UNSUPPORTED");
                    dos.PalaceQuestStockMigrationVersion = 1;
                    return;
                }
                // A stock with any nonzero byte can only be migrated while the direct source
                // runtime is active and the quest narrative registry can be loaded.
                if (!TesArenaRemake.Foundation.GameStart.ArenaDirectSourceRuntimeV01.Active || !TryEnsureQuestNarrative()) throw new InvalidDataException("DOS_PALACE_STOCK_SOURCE_AUTHORITY_REQUIRED");
                ArenaDosPalaceQuestStockMigrationV01.Apply(loaded, questNarrative.Registry, travelLocations);
            }
            catch (Exception exception)
            {
                AddMessage("Original palace quest restoration needs attention: " + exception.Message, ArenaPlayerMessageTypeV03.PopUp);
                Debug.LogWarning("DOS_PALACE_STOCK_RESTORE_DEFERRED:" + exception.Message);
            }
        }

        /// <summary>
        /// Unlike the stock migration this has no version gate, so it runs on every load whose
        /// records are non-empty. It recreates quests only when at least one slot qualifies. It
        /// then checks that each qualifying slot produced a quest instance.
        /// </summary>
        private void RestoreOriginalAcceptedPalaceQuests(ArenaNewGameStateV01 loaded)
        {
            var dos = loaded.Universal.DosLegacy;
            if (dos == null || string.IsNullOrWhiteSpace(dos.PalaceQuestsBase64)) return;
            try
            {
                var records = Convert.FromBase64String(dos.PalaceQuestsBase64);
                if (records.Length != 0 && records.Length != 208)
                    throw new InvalidDataException("DOS_PALACE_STOCK_RECORD_SHAPE_INVALID");
                // A 208-byte image yields slots 0 to 3 (208 / 52 = 4); an empty image yields no
                // slots, so the check below returns.
                var slots = Enumerable.Range(0, records.Length / 52);
                if (!slots.Any(slot =>
                {
                    // The state is bits 6 and 7 of the 16-bit value at byte offset 4 of the slot;
                    // for example a value of 0x00C0 gives (0xC0 >> 6) & 3 = 3, which qualifies.
                    int state = (BitConverter.ToUInt16(records, slot * 52 + 4) >> 6) & 3;
                    return state is 1 or 3;
                })) return;
                if (!TesArenaRemake.Foundation.GameStart.ArenaDirectSourceRuntimeV01.Active || !TryEnsureQuestNarrative()) throw new InvalidDataException("DOS_PALACE_STOCK_SOURCE_AUTHORITY_REQUIRED");
                // The factory resolves the quest's origin location and its palace, then builds a
                // palace delivery generation request voiced by the ruler. DisplayLevel is clamped
                // to at least 1, and candidate pool index 7 selects the alternate candidate set.
                // The species lookup subtracts one from the entity id under a checked byte cast,
                // so ids outside 1 to 256 throw OverflowException.
                ArenaDosPalaceQuestStockMigrationV01.ApplyAcceptedRemote(loaded, questNarrative.Registry, travelLocations, factory =>
                {
                    var origin = travelLocations.Require(factory.OriginLocationId);
                    var palace = ArenaPalaceRegistryV01.Build(travelLocations).Require(origin.LocationId);
                    string speaker = ResolvePalaceRulerSpeaker(palace);
                    var roleInteraction = new TesArenaRemake.UnityPrototype.DevRoom.MapImport.ArenaQuestRoleProductInteractionV01 { CityName = origin.SourceName, StableInstanceId = palace.RulerRoleId, SpeakerName = speaker };
                    return new ArenaGeneratedQuestGenerationRequestV01 { QuestInstanceId = factory.QuestInstanceId, Family = ArenaQuestFamilyV01.PalaceDelivery, WorldMinutes = loaded.Universal.WorldMap.WorldMinutes, DisplayLevel = Math.Max(1, loaded.Rpg.DisplayLevel), OriginLocationId = origin.LocationId, OriginMapId = palace.PalaceMapId, OriginProvinceIndex = origin.ProvinceIndex, OriginSourceSlot = origin.SourceSlot, GiverRoleId = palace.RulerRoleId, SpeakerName = speaker, PlayerClassCode = (int)registry.Class(loaded.Rpg.ClassId).FullClassCode, RewardContextIndex = ArenaGeneratedQuestProductBindingV01.ContextIndexFor(origin.LocationId), DialogueContext = BuildGeneratedQuestDialogueContext(ArenaQuestFamilyV01.PalaceDelivery, roleInteraction, speaker, origin.LocationId), EligibleCandidates = BuildGeneratedQuestCandidates(ArenaQuestFamilyV01.PalaceDelivery, factory.QuestInstanceId, origin.LocationId, factory.SourceCandidatePoolIndex == 7), OriginalCreatureSpeciesName = entityId => new ArenaDirectSourcePopulationRecordProviderV01(TesArenaRemake.Foundation.GameStart.ArenaDirectSourceRuntimeV01.RuntimeContentService).RequireActorTemplate(ArenaCreatureMovementAuthorityRegistryV01.Require(checked((byte)(entityId - 1))).ActorTemplateId).DisplayName, OriginalOriginNameSeed = palace.RulerSeed, OriginalNameChunks = LoadGeneratedQuestCitizenDialogueCatalog().NameChunks, Admission = ArenaGeneratedQuestProductBindingV01.AdmissionFor(ArenaQuestFamilyV01.PalaceDelivery) };
                });
                // Each qualifying slot is identified by the lowercase hex SHA-256 of its whole 52
                // bytes. If any such hash matches no quest instance's OriginalDosRecordSha256, a
                // single pop-up says some records are still unrestored.
                if (slots.Any(slot =>
                {
                    int state = (BitConverter.ToUInt16(records, slot * 52 + 4) >> 6) & 3;
                    if (state != 1 && state != 3) return false;
                    string hash;
                    // A fresh SHA256 instance is created and disposed for each qualifying slot.
                    using var sha = SHA256.Create();
                    hash = BitConverter.ToString(sha.ComputeHash(records, slot * 52, 52)).Replace("-", "").ToLowerInvariant();
                    return !loaded.Universal.Engines.QuestRuntime.QuestInstances.Values.Any(value => value.OriginalDosRecordSha256 == hash);
                })) AddMessage("Some original accepted or failed palace quests are preserved but still need restoration support.", ArenaPlayerMessageTypeV03.PopUp);
            }
            catch (Exception exception)
            {
                AddMessage("Original palace quest restoration needs attention: " + exception.Message, ArenaPlayerMessageTypeV03.PopUp);
                Debug.LogWarning("DOS_PALACE_ACCEPTED_RESTORE_DEFERRED:" + exception.Message);
            }
        }

        /// <summary>
        /// Migrates the 164-byte legacy city quest image into tavern errands, accepting only
        /// migration versions 0 and 1. Failures are reported and logged without propagating, as in
        /// the palace steps.
        /// </summary>
        private void RestoreOriginalCityQuests(ArenaNewGameStateV01 loaded)
        {
            var dos = loaded.Universal.DosLegacy;
            if (dos == null) return;
            // Such a record is a tavern errand restored from a DOS record (non-empty hash) that is
            // Failed, Accepted or Completed but has no OriginalGiverBuildingIdentity.
            bool hasUnboundTavernRecord = loaded.Universal.Engines.QuestRuntime.QuestInstances.Values.Any(q => q.Family == ArenaQuestFamilyV01.TavernErrand && !q.OriginalGiverBuildingIdentity.HasValue && !string.IsNullOrEmpty(q.OriginalDosRecordSha256) && q.Lifecycle is ArenaQuestLifecycleV01.Failed or ArenaQuestLifecycleV01.Accepted or ArenaQuestLifecycleV01.Completed);
            // A stamped state is reopened only while a restored tavern record still lacks its giver building.
            if (dos.CityQuestMigrationVersion == 1 && !hasUnboundTavernRecord) return;
            try
            {
                if (dos.CityQuestMigrationVersion != 0 && dos.CityQuestMigrationVersion != 1) throw new InvalidDataException("DOS_CITY_QUEST_MIGRATION_VERSION_UNSUPPORTED");
                var cityRecords = string.IsNullOrWhiteSpace(dos.CityQuestsBase64) ? Array.Empty<byte>() : Convert.FromBase64String(dos.CityQuestsBase64);
                if (cityRecords.Length != 0 && cityRecords.Length != 164) throw new InvalidDataException("DOS_CITY_QUEST_RECORD_SHAPE_INVALID");
                // Only a version-0 all-zero image is stamped and skipped. A version-1 state
                // reopened above continues to the full migration even when its image is all zero.
                if (dos.CityQuestMigrationVersion == 0 && !cityRecords.Any(value => value != 0)) { dos.CityQuestMigrationVersion = 1; return; }
                if (!TesArenaRemake.Foundation.GameStart.ArenaDirectSourceRuntimeV01.Active || !TryEnsureQuestNarrative()) throw new InvalidDataException("DOS_CITY_QUEST_SOURCE_AUTHORITY_REQUIRED");
                ArenaDosCityQuestMigrationV01.Apply(loaded, questNarrative.Registry, TesArenaRemake.Foundation.GameStart.ArenaDirectSourceRuntimeV01.SettlementSourceIndex, travelLocations, registry, LoadGeneratedQuestCitizenDialogueCatalog());
            }
            catch (Exception exception)
            {
                AddMessage("Original tavern quest restoration needs attention: " + exception.Message, ArenaPlayerMessageTypeV03.PopUp);
                Debug.LogWarning("DOS_CITY_QUEST_RESTORE_DEFERRED:" + exception.Message);
            }
        }

        // ───────────────── Flow actions ─────────────────
        private void LoadGame()
        {
            // Records whether the loaded state has been installed, so the catch can choose between
            // a plain error and full session recovery.
            bool committed = false;
            try
            {
                // The shell's current native settings are kept aside and written back after the
                // loaded state replaces game, so the save's own settings do not take effect.
                ArenaGameSettingsV01 persistedNativeSettings = settings;
                string selectedSavePath = SlotPath(selectedSaveSlot);
                saveSlotMetadata.Remove(selectedSaveSlot);
                // The validator runs a full Load on each candidate and discards the result.
                // recoverySource reports which file was used: "MISSING" for an empty slot,
                // "PRIMARY_LOADED" when the primary file passed.
                if (!ArenaNativeFileRecoveryV01.TryReadValidated(selectedSavePath, path => { ArenaGameStartPersistenceV01.Load(path); return true; }, out string candidatePath, out string recoverySource, out string recoveryFailure))
                {
                    // A missing slot reports empty, failure text about an incompatible schema or
                    // metadata reports incompatibility, and anything else reports that both the
                    // slot and its backup are corrupt.
                    Status = string.Equals(recoverySource, "MISSING", StringComparison.Ordinal)
                        ? $"SAVE SLOT {selectedSaveSlot:D2} IS EMPTY"
                        : recoveryFailure.Contains("save schema is incompatible", StringComparison.OrdinalIgnoreCase) || recoveryFailure.Contains("save metadata is incompatible", StringComparison.OrdinalIgnoreCase)
                            ? $"LOAD FAILED: SAVE SLOT {selectedSaveSlot:D2} IS INCOMPATIBLE WITH THIS VERSION"
                            : $"LOAD FAILED: SAVE SLOT {selectedSaveSlot:D2} AND BACKUP ARE CORRUPT";
                    ShowPersistenceError(Status);
                    return;
                }

                // The state is loaded again from the validated path, because the validator's
                // lambda drops what it loaded.
                ArenaNewGameStateV01 loaded = ArenaGameStartPersistenceV01.Load(candidatePath);
                // Mod incompatibility only produces a notice and a log entry; the load still
                // continues.
                var modSaveCompatibility = ArenaModRuntimeHostV01.Active.EvaluateSaveCompatibility(loaded.ModState);
                if (!modSaveCompatibility.SafeWithoutPrompt)
                {
                    AddMessage("Mod compatibility notice: " + modSaveCompatibility.Summary, ArenaPlayerMessageTypeV03.Anomaly);
                    Debug.LogWarning("MOD_SAVE_POLICY:" + modSaveCompatibility.Kind + ":" + modSaveCompatibility.Summary);
                }
                // The mod save envelope is restored before PlayerLoaded is dispatched, and the
                // dispatch carries the slot number as a parameter.
                ArenaModRuntimeHostV01.Active.RestoreSaveEnvelope(loaded.ModState, false);
                if (ArenaModRuntimeHostV01.Active.HasActiveMods) ArenaModRuntimeHostV01.Active.DispatchEvent(ArenaModEventKindV01.PlayerLoaded, loaded.CharacterName, arguments => arguments.Parameters["slot"] = selectedSaveSlot);
                // Any source other than the primary file means a backup was loaded, which the
                // player is told about.
                if (!string.Equals(recoverySource, "PRIMARY_LOADED", StringComparison.Ordinal))
                {
                    AddMessage("Recovered save from the last valid backup.", ArenaPlayerMessageTypeV03.Anomaly); Debug.LogWarning($"SAVE_SLOT_BACKUP_RECOVERED:{selectedSaveSlot:D2}:{recoverySource}");
                }
                // The transient reset runs before committed is set, so an exception here is still
                // handled as an uncommitted failure.
                ResetTransientForNewSession(true);
                // From here on game holds the loaded state, so any exception is routed to
                // RecoverFailedLoad.
                committed = true;
                game = loaded;
                // The legacy restores mutate loaded before questNarrative binds to it and before
                // dungeon names are refreshed.
                RestoreOriginalArtifactQuest(loaded);
                RestoreOriginalCityQuests(loaded);
                RestoreOriginalPalaceQuestStock(loaded);
                RestoreOriginalAcceptedPalaceQuests(loaded);
                if (TesArenaRemake.Foundation.GameStart.ArenaDirectSourceRuntimeV01.Active)
                    TesArenaRemake.Foundation.GameStart.ArenaLegacyQuestBuildingNamesV01.Repair(loaded.Universal.Engines.QuestRuntime, loaded.Journal, TesArenaRemake.Foundation.GameStart.ArenaDirectSourceRuntimeV01.SettlementSourceIndex, travelLocations, LoadGeneratedQuestCitizenDialogueCatalog, Debug.LogWarning);
                questNarrative?.Bind(loaded);
                RefreshQuestDungeonNames(loaded);
                // Each load increments the trace transaction counter, giving a tag such as
                // "LOAD:3:12".
                EmitAttributeTrace("RPG_SAVE_RESTORED", nameof(LoadGame), $"LOAD:{selectedSaveSlot}:{++attributeTraceTransactionSequence}");
                // A save without world runtime state gets an empty one, so the rebinding below
                // always has a state to work on.
                ArenaPreMapUniversalStateV01 universalState = game.Universal; universalState.WorldRuntime ??= new ArenaWorldRuntimeStateV01();
                loadedWorldMapId = ArenaProductionMapStateRuntimeV01.RebindLoadedSession(game.Universal.WorldRuntime, activeSessionId, session.WorldInstanceGenerationId);
                // When rebinding yields no map id but a DOS import resume is pending, the resume's
                // map id is used instead.
                if (string.IsNullOrWhiteSpace(loadedWorldMapId) && game.Universal.DosImportResume.Pending)
                    loadedWorldMapId = game.Universal.DosImportResume.MapId;
                // The kept settings are reapplied, audio settings are reloaded, and the result is
                // stored in the game state.
                settings = persistedNativeSettings;
                LoadPersistentAudioSettings();
                game.Settings = settings;
                ScreenState = ArenaGameStartScreenV01.GameplayTransition;
                transitionInProgress = true;
                Status = $"RESTORING SAVE SLOT {selectedSaveSlot:D2}";
                // Activation continues as a coroutine; the session and character ids let a failure
                // from a superseded load be ignored.
                StartCoroutine(ActivateLoadedDungeon(activeSessionId, activeCharacterId));
            }
            catch (Exception error)
            {
                // Before commitment the shell only logs and shows the error; no session teardown
                // is attempted.
                if (!committed)
                {
                    Debug.LogError("NATIVE_LOAD_FAILED:slot=" + selectedSaveSlot + "\n" + error);
                    ShowPersistenceError("Could not load the game.\n" + error.Message);
                    return;
                }
                RecoverFailedLoad(error, activeSessionId, activeCharacterId);
            }
        }

        /// <summary>
        /// Returns without effect when the session or character has changed since the load began.
        /// Otherwise it pauses the simulation, unloads the map and cancels bootstrap preparation.
        /// It then clears the loaded game and UI state and returns to the main menu with the load
        /// list visible.
        /// </summary>
        private void RecoverFailedLoad(Exception error, long expectedSession, long expectedCharacter)
        {
            if (expectedSession != activeSessionId || expectedCharacter != activeCharacterId) return;
            Debug.LogError("NATIVE_LOAD_FAILED:slot=" + selectedSaveSlot + "\n" + error);
            ApplyProductSimulationPause(true);
            // Each cleanup step is guarded separately, so a failure there is logged and the
            // remaining teardown still runs.
            try { if (game != null) MapLoader?.UnloadCurrent(game.Universal.WorldRuntime, false); }
            catch (Exception cleanup) { Debug.LogWarning("NATIVE_LOAD_CLEANUP_FAILED:" + cleanup); }
            try { MapLoader?.CancelDirectBootstrapPreparation("SAVE_LOAD_FAILED"); }
            catch (Exception cleanup) { Debug.LogWarning("NATIVE_LOAD_BOOTSTRAP_CLEANUP_FAILED:" + cleanup); }
            StopRiaVoice();
            questNarrative?.Unbind();
            if (PlayableController != null) { PlayableController.enabled = false; PlayableController.Viewmodel?.Hide(""); }
            game = null; loadedWorldMapId = ""; transitionInProgress = false;
            activePanel = ""; launcherOpen = false; inGameSettingsOpen = false;
            modernAttackSelection.Reset(); modernAttackWeaponId = "";
            mainMenuLoadVisible = true;
            SetClassicStateImmediate(ArenaGameStartScreenV01.MainMenu, "SAVE LOAD FAILED");
            OperatorController?.SetUiInputMode(true);
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = false;
            ShowPersistenceError("Could not load the game. Select another save or start a new game.\n" + error.Message);
        }

        private IEnumerator ActivateLoadedDungeon(long expectedSession, long expectedCharacter) { return RunLoadWithRecovery(ActivateLoadedDungeonCore(expectedSession, expectedCharacter), expectedSession, expectedCharacter); }

        /// <summary>
        /// Drives the operation and its nested enumerators from an explicit stack instead of
        /// handing children to Unity, so an exception at any depth is caught here. C# does not
        /// allow yield return inside a try that has a catch, so only MoveNext is guarded and
        /// yielding happens outside it.
        /// </summary>
        private IEnumerator RunLoadWithRecovery(IEnumerator operation, long expectedSession, long expectedCharacter)
        {
            var pending = new Stack<IEnumerator>();
            pending.Push(operation);
            Exception failure = null;
            try
            {
                while (pending.Count > 0)
                {
                    object current = null; bool ended = false;
                    try
                    {
                        var current_enumerator = pending.Peek();
                        // An exhausted enumerator is popped and disposed, and its parent resumes
                        // on the next loop pass without yielding a frame.
                        if (!current_enumerator.MoveNext()) { pending.Pop(); (current_enumerator as IDisposable)?.Dispose(); ended = true; }
                        else current = current_enumerator.Current;
                    }
                    catch (Exception error) { failure = error; break; }
                    if (!ended)
                    {
                        // Flatten plain enumerator children so their failures also reach the load recovery path.
                        if (current is IEnumerator nested && current is not CustomYieldInstruction) pending.Push(nested);
                        else yield return current;
                    }
                }
            }
            finally
            {
                // Runs after a failure, and also when this iterator is disposed early, so every
                // enumerator still on the stack is disposed; a dispose error is logged and the
                // rest continue.
                while (pending.Count > 0)
                    try { (pending.Pop() as IDisposable)?.Dispose(); } catch (Exception cleanupException) { Debug.LogWarning("NATIVE_LOAD_DISPOSE_FAILED:" + cleanupException); }
            }
            // Recovery runs only after the stack has been emptied and disposed.
            if (failure != null) RecoverFailedLoad(failure, expectedSession, expectedCharacter);
        }

        /// <summary>
        /// Prepares a save resumed inside a building. It loads the exterior map at the saved
        /// entrance position and checks that the entrance leads to resume.MapId. It then records a
        /// return context, so leaving the interior returns the player to that entrance.
        /// </summary>
        private void PrepareOriginalInteriorReturn(ArenaDosImportResumeStateV01 resume)
        {
            if (game == null || MapLoader == null || PlayableController == null)
                throw new InvalidOperationException("DOS_INTERIOR_RETURN_PRODUCT_STATE_REQUIRED");
            var original = resume.ExteriorReturn ?? throw new InvalidOperationException("DOS_INTERIOR_RETURN_PRODUCT_STATE_REQUIRED");
            ArenaWorldRuntimeStateV01 world = game.Universal.WorldRuntime;
            ArenaNormalizedMapPackage exteriorPackage = MapLoader.RequireRegisteredMapPackage(original.SourceMapId, game?.Universal.WorldRuntime);
            // Single throws unless exactly one transition matches both the transition id and the
            // level id.
            ArenaNormalizedTransition entrance = exteriorPackage.LevelTransitions.Single(value => value.TransitionId == original.SourceTransitionId && value.LevelId == original.SourceLevelId);
            if (!string.Equals(ArenaMapTransitionDestinationRuntimeV01.ParseMapArrival(entrance.DestinationId).MapId, resume.MapId, StringComparison.Ordinal)) throw new InvalidOperationException("DOS_INTERIOR_RETURN_DESTINATION_MISMATCH");
            string expectedEntrance = TransitionCellId(original.SourceLevelId, original.SourceTransitionId);
            // The map is loaded with the entrance cell expected as the arrival point; an arrival
            // failure is handled by the fallback below.
            try { MapLoader.LoadRegisteredMap(world, original.SourceMapId, original.SourceLevelId, SourceCellId(original.SourceLevelId, original.SourcePosition), original.SourcePosition, activeSessionId, session.WorldInstanceGenerationId, NextMapGenerationId(), world.Maps.ContainsKey(original.SourceMapId), true, true, expectedEntrance); }
            catch (InvalidOperationException exception) when (exception.Message.Contains("ARRIVAL", StringComparison.Ordinal))
            {
                // Recover the exterior position from the entrance's reciprocal approach marker.
                var entrance_ = ArenaBuildingEntranceApproachResolverV01.Resolve(exteriorPackage, entrance);
                // The reciprocal placement requires exactly one selected approach; the map is then
                // reloaded at that approach cell and position.
                var recovered = ArenaBuildingEntranceApproachResolverV01.ResolveReciprocalReturnPlacement(entrance_.SelectedApproaches.Single());
                MapLoader.LoadRegisteredMap(world, original.SourceMapId, original.SourceLevelId, recovered.ApproachCellId, new ArenaMapPositionV01(recovered.ArenaX, recovered.ArenaY), activeSessionId, session.WorldInstanceGenerationId, NextMapGenerationId(), world.Maps.ContainsKey(original.SourceMapId), true, true, expectedEntrance);
                Debug.LogWarning("DOS_INTERIOR_RETURN_POSITION_RECOVERED:" + original.SourceTransitionId);
            }
            // The player transform is synchronized before capture, so the captured PlayerPosition
            // reflects whichever placement was used.
            PlayableController.SynchronizePlayerTransformProjection();
            MapLoader.CaptureCurrentState(world);
            var current = world.RequireCurrent();
            var restored = new ArenaMapReturnContextV01 { DestinationMapId = resume.MapId, SourceMapId = current.MapId, SourceLocationId = current.LocationId, SourceLevelId = current.LastLevelId, SourceTransitionId = original.SourceTransitionId, SourcePosition = current.PlayerPosition, SourceFacing = original.SourceFacing, PreserveCurrentFacingOnReturn = original.PreserveCurrentFacingOnReturn, GameSessionGenerationId = current.GameSessionGenerationId, WorldGenerationId = current.WorldGenerationId };
            world.ReturnContextByDestinationMapId[resume.MapId] = restored;
            // The entrance is marked as last committed to the interior map, and the mutation
            // sequence is bumped before the new context is validated.
            current.TransitionStateById[original.SourceTransitionId] = "LAST_COMMITTED:" + resume.MapId;
            current.MutationSequence++; restored.Validate(resume.MapId, world);
        }

        /// <summary>
        /// Projects the imported DOS terrain for a level. An unresolved basis is logged, but any
        /// non-empty projection is still returned; an empty one becomes null.
        /// </summary>
        private IReadOnlyDictionary<string, string> OriginalImportedTerrain(ArenaNormalizedMapPackage package, string levelId)
        {
            var projection = ArenaDosSaveConverterV01.ProjectCurrentWorldTerrain(game?.Universal.DosLegacy, package, levelId, out string basis);
            if (basis.StartsWith("UNRESOLVED", StringComparison.Ordinal)) Debug.LogWarning("DOS_CURRENT_WORLD_GEOMETRY_PENDING:" + basis);
            return projection.Count != 0 ? projection : null;
        }
    }
}
