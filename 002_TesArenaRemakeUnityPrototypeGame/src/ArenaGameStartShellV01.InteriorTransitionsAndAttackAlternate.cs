/*
 * Moves the player between maps through doorways and routes attack input to the playable
 * controller. There are three transitions: entering an interior (a registered map, or a wilderness
 * interior compiled on demand and cached), entering the final palace, and exiting back to the
 * parent map. Each entry syncs and captures the current map state, then loads the destination. It
 * then clears per-map audio caches, sets facing, and stores a return context keyed by the
 * destination map id. It finishes by validating the world and dispatching a quest arrival event.
 * An exit reads that context to reload the parent map at the saved position and facing, then
 * removes it. The attack half turns input intents into an attack family, using an input-edge
 * tracker to begin and complete each attack.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using TesArenaRemake.Foundation;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.PlayableRuntime;
using TesArenaRemake.UnityPrototype.DevRoom;
using TesArenaRemake.UnityPrototype.DevRoom.MapImport;
using TesArenaRemake.UnityPrototype.WorldRuntime;
using UnityEngine;
namespace TesArenaRemake.UnityPrototype.GameStart
{
    public sealed partial class ArenaGameStartShellV01 : MonoBehaviour, IArenaMapTransitionActivationSinkV01, IArenaWildernessGateActivationSinkV01
    {
        /// <summary>
        /// buildingLockpickAuthorized is copied onto the loaded destination's
        /// Mode4Availability191D.
        /// </summary>
        private void ActivateInteriorEnter(ArenaMapTransitionRuntimeV01 transition, bool buildingLockpickAuthorized)
        {
            if (game == null || MapLoader == null || PlayableController == null || OperatorController == null) throw new InvalidOperationException("INTERIOR_ENTER_PRODUCT_STATE_REQUIRED");
            var destination = ArenaMapTransitionDestinationRuntimeV01.ParseMapArrival(transition.DestinationId);
            var world = game.Universal.WorldRuntime;
            // Despite its name, this flag is true when the map the player is leaving parses as a
            // wilderness window id. The province and window indices it yields are used to find
            // that window.
            bool destinationIsStableRuntime = ArenaWildernessProductRuntimeV01.TryParseMapId(world.CurrentMapId, out var currentProvince, out var currentIndexX, out var currentIndexY);
            bool destinationIsRegistered = MapLoader.HasRegisteredMap(destination.MapId);
            // Rejects three cases: the world and the loader disagree about the current map, the
            // destination is the current map, or the destination is neither registered nor reached
            // from a wilderness window.
            if (!string.Equals(world.CurrentMapId, MapLoader.CurrentMapId, StringComparison.Ordinal) || string.Equals(destination.MapId, world.CurrentMapId, StringComparison.Ordinal) || (!destinationIsRegistered && !destinationIsStableRuntime)) throw new InvalidOperationException("INTERIOR_ENTER_DESTINATION_NOT_REGISTERED");
            ArenaWildernessInteriorRuntimeMapV01 preparedInterior = null;
            ArenaWildernessRuntimeWindowV01 wildernessWindow = null;
            // An unregistered destination can only be a wilderness interior. It is built from the
            // window entrance whose id and destination both match this transition.
            if (!destinationIsRegistered)
            {
                wildernessWindow = RequireWildernessWindow(currentProvince, currentIndexX, currentIndexY);
                // Single throws unless exactly one entrance matches, so a missing or duplicated
                // entrance stops the entry before any state changes.
                var entrance = wildernessWindow.InteriorEntrances.Single(value => string.Equals(value.EntranceId, transition.TransitionId, StringComparison.Ordinal) && string.Equals(value.DestinationMapId, destination.MapId, StringComparison.Ordinal));
                // The cache is keyed by destination map id, so each wilderness interior is
                // compiled once and reused on later entries.
                if (!wildernessInteriorCache.TryGetValue(destination.MapId, out preparedInterior))
                {
                    var sourceLocation = travelLocations.Require(wildernessWindow.LocationId);
                    var province = travelLocations.RequireProvince(sourceLocation.ProvinceId);
                    // The seed packs ContinentalX into the high 16 bits and ContinentalY,
                    // truncated to 16 bits, into the low bits, then multiplies by ProvinceIndex
                    // with wraparound. For example, X=3, Y=5 and index 2 give (196608|5)*2 =
                    // 393226. An index of zero gives seed 0.
                    uint interiorSeed = unchecked((uint)((province.ContinentalX << 16 | (ushort)province.ContinentalY) * sourceLocation.ProvinceIndex));
                    preparedInterior = ArenaWildernessInteriorProductRuntimeV01.CompileInterior(wildernessSourceRoot, entrance, interiorSeed);
                    wildernessInteriorCache.Add(destination.MapId, preparedInterior);
                }
            }
            // The transform is synchronized before the capture so the saved source position
            // matches where the player actually stands.
            PlayableController.SynchronizePlayerTransformProjection();
            MapLoader.CaptureCurrentState(world);
            var source = world.RequireCurrent();
            // A selected doorway approach supplies the return facing. Without one, entry is
            // allowed only from a wilderness window, and the current facing is kept instead.
            bool reciprocalReturn = transition.TryResolveSelectedReciprocalReturn(out var returnPlacement);
            if (!reciprocalReturn && !destinationIsStableRuntime) throw new InvalidOperationException("INTERIOR_ENTER_SELECTED_DOORWAY_APPROACH_REQUIRED");
            var sourcePosition = source.PlayerPosition;
            int sourceFacing = reciprocalReturn ? returnPlacement.FacingHeading512 : source.PlayerFacing;
            // The context records everything the exit needs to rebuild the player's place on the
            // source map, including the generation ids that Validate checks against the world.
            var context = new ArenaMapReturnContextV01 { DestinationMapId = destination.MapId, SourceMapId = source.MapId, SourceLocationId = source.LocationId, SourceLevelId = source.LastLevelId, SourceTransitionId = transition.TransitionId, SourcePosition = sourcePosition, SourceFacing = sourceFacing, GameSessionGenerationId = source.GameSessionGenerationId, WorldGenerationId = source.WorldGenerationId };
            // If the destination already has stored state in the world, the load is flagged as a
            // replacement.
            bool replacement = world.Maps.ContainsKey(destination.MapId);
            ArenaProductionMapLoadResultUnityV01 loaded;
            if (destinationIsRegistered)
            {
                loaded = MapLoader.LoadRegisteredMap(world, destination.MapId, null, destination.ArrivalAnchorId, null, activeSessionId, session.WorldInstanceGenerationId, NextMapGenerationId(), replacement, true, true);
            }
            else
            {
                // This null check should not trigger, because an unregistered destination always
                // fills preparedInterior either from the cache or from compilation.
                var interior = preparedInterior ?? throw new InvalidOperationException("WILDERNESS_INTERIOR_RUNTIME_NOT_COMPILED");
                // The interior package must mark exactly one starting level; Single throws
                // otherwise.
                var startingLevel = interior.Package.Levels.Single(value => value.IsStartingLevel).LevelId;
                var request = new ArenaProductionMapLoadRequestV01(interior.MapId, interior.LocationId, startingLevel, interior.ArrivalAnchorId, interior.PackageSha256, activeSessionId, session.WorldInstanceGenerationId, NextMapGenerationId(), replacement, true, null);
                loaded = MapLoader.LoadPackage(interior.Package, interior.Manifest, interior.PackageJson, world, request, true);
            }
            // The load reports failure as a result string rather than an exception, so anything
            // other than "PASS" aborts here. At that point no return context or transition state
            // has been written yet.
            if (!string.Equals(loaded.Result, "PASS", StringComparison.Ordinal)) throw new InvalidOperationException("INTERIOR_ENTER_DESTINATION_LOAD_FAILED");
            ClearTransientAudioAfterDestinationLoad();
            // Turns the player away from the exit doorway nearest the arrival point, so they do
            // not start the interior staring at the door they came through.
            FaceAwayFromLoadedInteriorExit();
            var destinationState = world.RequireCurrent();
            // The mutation counter is bumped only when the flag actually changes, so re-entering
            // with the same authorization leaves the sequence unchanged.
            if (destinationState.Mode4Availability191D != buildingLockpickAuthorized)
            {
                destinationState.Mode4Availability191D = buildingLockpickAuthorized;
                destinationState.MutationSequence += 1;
            }
            // The context is stored only after a successful load. A later entry into the same
            // destination overwrites the previous context.
            world.ReturnContextByDestinationMapId[destination.MapId] = context;
            context.Validate(destination.MapId, world);
            // The source map records the last committed destination for this transition and bumps
            // its mutation counter.
            source.TransitionStateById[transition.TransitionId] = "LAST_COMMITTED:" + destination.MapId;
            source.MutationSequence += 1;
            world.Validate();
            // Runs only when leaving a wilderness window. It readies that window's runtime, which
            // the exit path can take back via TakePreparedWildernessRuntime instead of loading the
            // package again.
            if (wildernessWindow != null) StartWildernessRuntimePreparation(wildernessWindow);
            DispatchQuestLocationArrival(loaded);
            Status = "ENTERED — " + destination.MapId;
            originalAudio?.PlaySemanticEvent("DOOR_OPEN");
        }
        /// <summary>
        /// This is a stricter, fixed-destination variant of interior entry. The palace must have
        /// been revealed, the doorway must be the palace entrance, and the palace map must be
        /// registered. A selected doorway approach is always required.
        /// </summary>
        private void ActivateFinalImperialPalaceEnter(ArenaMapTransitionRuntimeV01 transition)
        {
            if (game == null || MapLoader == null || PlayableController == null || transition.BuildingAccess == null ||
                !game.Universal.Engines.QuestRuntime.MainCampaign.ImperialPalaceRevealed ||
                !ArenaQuestPalaceMapCompilerV01.IsImperialCityPalaceEntrance(
                    MapLoader.CurrentMapId, transition.TransitionId, transition.DestinationId,
                    transition.SourceAssetId, transition.BuildingAccess.BuildingInstanceId,
                    transition.BuildingAccess.BuildingFamily) ||
                !MapLoader.HasRegisteredMap("ARENA-MAP-QUEST-IMPERIAL-PALACE-V01"))
                throw new InvalidOperationException("FINAL_IMPERIAL_PALACE_ENTRY_PRECONDITION_FAILED");
            var world = game.Universal.WorldRuntime;
            PlayableController.SynchronizePlayerTransformProjection();
            MapLoader.CaptureCurrentState(world);
            var source = world.RequireCurrent();
            if (!transition.TryResolveSelectedReciprocalReturn(out var returnPlacement))
                throw new InvalidOperationException("FINAL_PALACE_SELECTED_DOORWAY_APPROACH_REQUIRED");
            // Facing always comes from the doorway return placement, never from the current player
            // facing.
            var sourcePosition = source.PlayerPosition; int sourceFacing = returnPlacement.FacingHeading512;
            var context = new ArenaMapReturnContextV01 { DestinationMapId = "ARENA-MAP-QUEST-IMPERIAL-PALACE-V01", SourceMapId = source.MapId, SourceLocationId = source.LocationId, SourceLevelId = source.LastLevelId, SourceTransitionId = transition.TransitionId, SourcePosition = sourcePosition, SourceFacing = sourceFacing, GameSessionGenerationId = source.GameSessionGenerationId, WorldGenerationId = source.WorldGenerationId };
            bool replacement = world.Maps.ContainsKey("ARENA-MAP-QUEST-IMPERIAL-PALACE-V01");
            var loaded = MapLoader.LoadRegisteredMap(world, "ARENA-MAP-QUEST-IMPERIAL-PALACE-V01", null,
                "ARENA-MAP-QUEST-IMPERIAL-PALACE-V01:arrival:QUEST_ENTRY", null, activeSessionId,
                session.WorldInstanceGenerationId, NextMapGenerationId(), replacement, true, true);
            // Beyond "PASS", the loaded map and location ids must both be the palace's, guarding
            // against the loader resolving a different map.
            if (!string.Equals(loaded.Result, "PASS", StringComparison.Ordinal) ||
                !string.Equals(loaded.MapId, "ARENA-MAP-QUEST-IMPERIAL-PALACE-V01", StringComparison.Ordinal) ||
                !string.Equals(loaded.LocationId, "ARENA-LOCATION-IMPERIAL-PALACE", StringComparison.Ordinal))
                throw new InvalidOperationException("FINAL_IMPERIAL_PALACE_LOAD_FAILED");
            // Interior entry does more at this point: it adjusts the lockpick flag and starts
            // wilderness preparation, and this path does neither.
            ClearTransientAudioAfterDestinationLoad(); FaceAwayFromLoadedInteriorExit();
            world.ReturnContextByDestinationMapId["ARENA-MAP-QUEST-IMPERIAL-PALACE-V01"] = context;
            context.Validate("ARENA-MAP-QUEST-IMPERIAL-PALACE-V01", world);
            source.TransitionStateById[transition.TransitionId] = "LAST_COMMITTED:ARENA-MAP-QUEST-IMPERIAL-PALACE-V01";
            source.MutationSequence += 1; world.Validate();
            DispatchQuestLocationArrival(loaded);
            Status = "ENTERED — FINAL IMPERIAL PALACE";
            originalAudio?.PlaySemanticEvent("DOOR_OPEN");
        }
        private void ActivateInteriorExit(ArenaMapTransitionRuntimeV01 transition)
        {
            // Leaving an interior needs no PlayableController. Facing is restored through the
            // OperatorController alone.
            if (game == null || MapLoader == null || OperatorController == null) throw new InvalidOperationException("INTERIOR_EXIT_PRODUCT_STATE_REQUIRED");
            var destination = ArenaMapTransitionDestinationRuntimeV01.ParseRuntimeReturn(transition.DestinationId);
            var world = game.Universal.WorldRuntime;
            string interiorMapId = world.CurrentMapId;
            // The player must be standing in the interior that the exit names, and an entry must
            // have left a return context for it. Otherwise there is nowhere recorded to return to.
            if (!string.Equals(interiorMapId, destination.InteriorMapId, StringComparison.Ordinal) || !world.ReturnContextByDestinationMapId.TryGetValue(interiorMapId, out var context)) throw new InvalidOperationException("INTERIOR_EXIT_RETURN_CONTEXT_REQUIRED");
            context.Validate(interiorMapId, world);
            string parentMapId = context.SourceMapId;
            bool sourceIsWildernessWindow = ArenaWildernessProductRuntimeV01.TryParseMapId(parentMapId, out var parentProvince, out var parentIndexX, out var parentIndexY);
            bool wildernessRuntimeParent = destination.ParentMapId.StartsWith("ARENA-RUNTIME-WILDERNESS-PARENT-V01:", StringComparison.Ordinal);
            // The parent identity passes in one of two ways. Either the source was a wilderness
            // window and the exit names that province's stable runtime parent id, or the exit
            // names the context's source map exactly. In both cases, the interior and the parent
            // must still exist in world.Maps.
            if (!(sourceIsWildernessWindow && wildernessRuntimeParent && string.Equals(destination.ParentMapId, ArenaWildernessInteriorProductRuntimeV01.ResolveStableRuntimeParentMapId(parentProvince), StringComparison.Ordinal)) && !string.Equals(parentMapId, destination.ParentMapId, StringComparison.Ordinal) || !world.Maps.TryGetValue(interiorMapId, out var source) || !world.Maps.ContainsKey(parentMapId)) throw new InvalidOperationException("INTERIOR_EXIT_PARENT_IDENTITY_MISMATCH");
            // The arrival cell is derived from the saved source position. The transition cell is
            // derived from the saved transition id and is kept as the doorway cell on the reloaded
            // map.
            string arrivalCellId = SourceCellId(context.SourceLevelId, context.SourcePosition);
            string preservedTransitionCellId = TransitionCellId(context.SourceLevelId, context.SourceTransitionId);
            ArenaProductionMapLoadResultUnityV01 loaded;
            if (sourceIsWildernessWindow)
            {
                var parentWindow = RequireWildernessWindow(parentProvince, parentIndexX, parentIndexY);
                // Both the replacement flag and the explicit arrival position are set, so the
                // wilderness window is reloaded over its stored state at the saved position.
                var request = new ArenaProductionMapLoadRequestV01(parentWindow.MapId, parentWindow.LocationId, context.SourceLevelId, arrivalCellId, parentWindow.PackageSha256, activeSessionId, session.WorldInstanceGenerationId, NextMapGenerationId(), true, true, context.SourcePosition, preservedTransitionCellId);
                var preparedParent = TakePreparedWildernessRuntime(parentWindow.MapId);
                // A runtime prepared during entry is committed directly if one is available;
                // otherwise the verified wilderness package is loaded.
                loaded = preparedParent != null ? MapLoader.CommitPreparedPackage(preparedParent, world, request) : MapLoader.LoadVerifiedWildernessPackage(parentWindow, world, request, true);
            }
            else
            {
                // Only that exact message triggers the retry. The retry uses the doorway cell as
                // the arrival with no explicit position, and any other failure propagates.
                try { loaded = MapLoader.LoadRegisteredMap(world, parentMapId, context.SourceLevelId, arrivalCellId, context.SourcePosition, activeSessionId, session.WorldInstanceGenerationId, NextMapGenerationId(), true, true, true, preservedTransitionCellId); }
                catch (InvalidOperationException invalidArrival) when (string.Equals(invalidArrival.Message, "MAP_LOAD_EXPLICIT_ARRIVAL_INVALID", StringComparison.Ordinal)) { loaded = MapLoader.LoadRegisteredMap(world, parentMapId, context.SourceLevelId, preservedTransitionCellId, null, activeSessionId, session.WorldInstanceGenerationId, NextMapGenerationId(), true, true, true, preservedTransitionCellId); }
            }
            if (!string.Equals(loaded.Result, "PASS", StringComparison.Ordinal)) throw new InvalidOperationException("INTERIOR_EXIT_PARENT_LOAD_FAILED");
            ClearTransientAudioAfterDestinationLoad();
            // Restores the facing saved at entry, which for doorway approaches is the return
            // placement heading.
            OperatorController.SetSourceHeading(context.SourceFacing);
            // The transition state is written on the interior map being left, not on the parent.
            source.TransitionStateById[transition.TransitionId] = "LAST_COMMITTED:" + parentMapId;
            source.MutationSequence += 1;
            // Removing the context makes a second exit from this interior fail at the context
            // check until the player enters again.
            world.ReturnContextByDestinationMapId.Remove(interiorMapId);
            world.Validate();
            DispatchQuestLocationArrival(loaded);
            Status = "RETURNED — " + parentMapId;
            originalAudio?.PlaySemanticEvent("DOOR_OPEN");
        }
        /// <summary>
        /// Only transitions of kind INTERIOR_EXIT are considered, and inactive children are
        /// included. The proxy nearest the operator wins, and if there is none, the step throws.
        /// </summary>
        private void FaceAwayFromLoadedInteriorExit()
        {
            if (MapLoader?.CurrentGenerator == null || OperatorController == null) throw new InvalidOperationException("INTERIOR_DOORWAY_FACING_PRODUCT_STATE_REQUIRED");
            var exitIds = new HashSet<string>(MapLoader.CurrentGenerator.TransitionRuntimes.Where(value => string.Equals(value.Kind, "INTERIOR_EXIT", StringComparison.Ordinal)).Select(value => value.TransitionId), StringComparer.Ordinal);
            var exitProxy = MapLoader.CurrentGenerator.GetComponentsInChildren<ArenaBuildingEntranceInteractionProxyV01>(true).Where(value => exitIds.Contains(value.TransitionId)).OrderBy(value => (value.transform.position - OperatorController.transform.position).sqrMagnitude).FirstOrDefault() ?? throw new InvalidOperationException("INTERIOR_EXIT_INTERACTION_PROXY_REQUIRED");
            OperatorController.SetSourceHeading(ArenaBuildingEntranceApproachResolverV01.FacingAwayFromFacadeHeading512(exitProxy.Direction));
        }
        /// <summary>
        /// Drops cached audio state from the previous map so none of it carries into the
        /// destination. Strings become empty, numbers become their MinValue sentinels, and the
        /// clock projection becomes null.
        /// </summary>
        private void ClearTransientAudioAfterDestinationLoad()
        {
            originalAudio?.ClearTransientSoundEffectsForTransition();
            originalAudioActorMapIdentity = "";
            originalAudioActorStates.Clear();
            originalAudioSoundTableMapId = "";
            originalAudioSoundTableLevelId = "";
            originalAudioContextMapId = "";
            originalAudioContextMapFamily = "";
            originalAudioContextDisplayName = "";
            originalAudioContextLocationId = "";
            originalAudioContextWorldMinutes = long.MinValue;
            originalAudioContextWeather = int.MinValue;
            originalAudioContextHostile = false;
            originalAudioContextPanel = "";
            originalAudioClockProjection = null;
            originalAudioClockLocationId = "";
            originalAudioClockWorldMinutes = long.MinValue;
            originalAudioCellMapId = "";
            originalAudioCellLevelId = "";
            originalAudioCellX = int.MinValue;
            originalAudioCellY = int.MinValue;
        }
        /// <summary>
        /// This runs only after a committed load. Item and actor spawn requests from the quest
        /// transaction are projected into the freshly loaded map.
        /// </summary>
        private ArenaQuestTransactionResultV01 DispatchQuestLocationArrival(ArenaProductionMapLoadResultUnityV01 loaded)
        {
            if (!string.Equals(loaded.Result, "PASS", StringComparison.Ordinal)) throw new InvalidOperationException("QUEST_LOCATION_EVENT_REQUIRES_COMMITTED_MAP_LOAD");
            var result = DispatchQuestEvent(ArenaQuestEventKindV01.LocationArrived, questEvent =>
            {
                questEvent.LocationId = loaded.LocationId; questEvent.MapId = loaded.MapId; questEvent.LevelId = loaded.LevelId;
            });
            // A null or uncommitted result, or one with no spawn requests, is returned without
            // touching the population compiler or the package.
            if (result?.Committed == true && (result.QuestItemSpawnRequests.Count != 0 || result.QuestActorSpawnRequests.Count != 0))
            {
                var populationCompiler = MapLoader?.CurrentPopulationCompiler ?? throw new InvalidOperationException("QUEST_PROJECTION_ACTIVE_POPULATION_REQUIRED");
                var loadedPackage = MapLoader?.CurrentGenerator?.LoadedPackage ?? throw new InvalidOperationException("QUEST_PROJECTION_ACTIVE_PACKAGE_REQUIRED");
                foreach (var spawn in result.QuestItemSpawnRequests) populationCompiler.ProjectQuestItem(loadedPackage, spawn);
                // A null return from actor projection is treated as fatal, so every requested
                // quest actor must be placed.
                foreach (var spawn in result.QuestActorSpawnRequests)
                    if (PlayableController?.ProjectQuestActor(spawn) == null)
                        throw new InvalidOperationException("QUEST_ACTOR_PLAYABLE_RUNTIME_REQUIRED");
            }
            return result;
        }
        /// <summary>
        /// Arena units are converted to cells and formatted with at least two digits. For example,
        /// level "L1" at cell 3,12 becomes "L1:cell:03:12". Negative positions are rejected first.
        /// </summary>
        private static string SourceCellId(string levelId, ArenaMapPositionV01 position)
        {
            if (string.IsNullOrWhiteSpace(levelId) || position.X < 0 || position.Y < 0) throw new InvalidOperationException("INTERIOR_RETURN_SOURCE_POSITION_INVALID");
            int cellX = ArenaCoordinateBridgeV01.ArenaUnitsToCell(position.X);
            int cellY = ArenaCoordinateBridgeV01.ArenaUnitsToCell(position.Y);
            return $"{levelId}:cell:{cellX:D2}:{cellY:D2}";
        }
        /// <summary>
        /// D2 is a minimum width, so cell 123 stays "123" and is not truncated.
        /// </summary>
        private static string TransitionCellId(string levelId, int x, int y)
        {
            if (string.IsNullOrWhiteSpace(levelId) || x < 0 || y < 0) throw new InvalidOperationException("INTERIOR_TRANSITION_CELL_INVALID");
            return $"{levelId}:cell:{x:D2}:{y:D2}";
        }
        private static string TransitionCellId(string levelId, string transitionId)
        {
            // The transition id must start with the level id followed by ":transition:". Its last
            // two colon-separated parts are read as the cell x and y. For example,
            // "L1:transition:04:07" yields "L1:cell:04:07".
            if (string.IsNullOrWhiteSpace(levelId) || string.IsNullOrWhiteSpace(transitionId) || !transitionId.StartsWith(levelId + ":transition:", StringComparison.Ordinal)) throw new InvalidOperationException("INTERIOR_TRANSITION_ID_INVALID");
            var parts = transitionId.Split(':');
            if (parts.Length < 2 || !int.TryParse(parts[parts.Length - 2], out int x) || !int.TryParse(parts[parts.Length - 1], out int y)) throw new InvalidOperationException("INTERIOR_TRANSITION_COORDINATES_INVALID");
            return TransitionCellId(levelId, x, y);
        }
        private bool AttackInputHeld() { return IntentHeld(ArenaInputIntentV01.Attack); }
        private static RectInt Native(ArenaNativeRectV01 rectangle) { return new RectInt(rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height); }
        /// <summary>
        /// The edge tracker returns null when this frame does not start a new attack. A change of
        /// equipped weapon resets the directional selection state, and an attack the controller
        /// refuses is completed at once so the tracker does not stay busy.
        /// </summary>
        private void TryBeginPlayerAttack(float horizontalInput, float verticalInput)
        {
            if (PlayableController == null) return;
            if (attackInputEdge.TryBegin(IntentDown(ArenaInputIntentV01.Attack), AttackInputHeld(), Time.frameCount, PlayableController.State?.Player.EquippedWeaponId ?? "") == null) return;
            string weaponId = PlayableController.State?.Player.EquippedWeaponId ?? "";
            if (!string.Equals(modernAttackWeaponId, weaponId, StringComparison.Ordinal))
            {
                modernAttackSelection.Reset();
                modernAttackWeaponId = weaponId;
            }
            var family = modernAttackSelection.Select(horizontalInput, verticalInput);
            if (!PlayableController.BeginAttack(family)) attackInputEdge.Complete(true);
        }
        /// <summary>
        /// Intents are checked in a fixed priority, and the first one pressed wins: thrust, sweep,
        /// spell, then ranged (bound to Interact). The right trigger falls back to a directional
        /// attack with neutral input.
        /// </summary>
        private void TryBeginHybridAttack(float horizontalInput, float verticalInput)
        {
            if (IntentDown(ArenaInputIntentV01.StandardThrust)) { BeginExplicitPlayerAttack(ArenaAttackFamilyV02.Thrust); return; }
            if (IntentDown(ArenaInputIntentV01.SecondaryAttack)) { BeginExplicitPlayerAttack(ArenaAttackFamilyV02.Sweep); return; }
            if (IntentDown(ArenaInputIntentV01.SpellCast)) { BeginExplicitPlayerAttack(ArenaAttackFamilyV02.Spell); return; }
            if (IntentDown(ArenaInputIntentV01.Interact)) { BeginExplicitPlayerAttack(ArenaAttackFamilyV02.Ranged); return; }
            if (BindingDown("RightTrigger")) TryBeginPlayerAttack(0f, 0f);
            else TryBeginPlayerAttack(horizontalInput, verticalInput);
        }
        /// <summary>
        /// The boundary entry and the forced down-and-held TryBegin start a transaction without a
        /// real attack-button edge. Observing a release in the same frame leaves the tracker ready
        /// for the next press. A refused or null transaction is completed immediately.
        /// </summary>
        private void BeginExplicitPlayerAttack(ArenaAttackFamilyV02 family)
        {
            if (PlayableController == null) return;
            attackInputEdge.EnterBoundary(false);
            var transaction = attackInputEdge.TryBegin(true, true, Time.frameCount, PlayableController.State?.Player.EquippedWeaponId ?? "");
            attackInputEdge.Observe(false, Time.frameCount);
            if (transaction == null || !PlayableController.BeginAttack(family)) attackInputEdge.Complete(true);
        }
    }
}
