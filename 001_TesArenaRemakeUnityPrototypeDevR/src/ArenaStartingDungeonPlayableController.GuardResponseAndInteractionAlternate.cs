/*
 * Runs the citizen guard response, the player's intake of enemy hits, actor collision and liquid
 * queries, and the routing of world interactions such as pickups, containers, NPC talk and
 * pickpocketing. A guard response ticks a queue until its callback fires, then clears the street
 * population, places hostile guards around an origin cell and admits them into the shared state.
 * When no guard can be placed, or the last guard is gone, the street population is rebuilt from
 * the citizen RNG. Movement queries share per-package, per-level navigation tables that are
 * rebuilt only when the package or active level changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TesArenaRemake.Foundation;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.ItemRuntime;
using TesArenaRemake.Foundation.Population;
using TesArenaRemake.Foundation.PlayableRuntime;
using TesArenaRemake.Foundation.RpgSystems;
using UnityEngine;
using Point = TesArenaRemake.Foundation.PlayableRuntime.ArenaPoint2;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport;

/// <summary>Live state and policy for the startup dungeon prototype.</summary>
public sealed partial class ArenaStartingDungeonPlayableController : MonoBehaviour
{
    /// <summary>
    /// Credits corpse gold through a ModifyGold inventory transaction. A zero or negative amount
    /// returns before any transaction is built. The transaction id joins the session generation id
    /// and the citizen id, so the same citizen in the same session always produces the same id.
    /// </summary>
    private void CommitCitizenCorpseGold(string citizenId, int amount)
    {
        if (amount <= 0)
        {
            return;
        }

        // A fresh permission authority and transaction runtime are built on each call over the
        // shared item catalog; nothing is cached between credits.
        var rules = new ArenaDefinitionEquipmentPermissionAuthorityV01();
        ArenaInventoryTransactionRuntimeV01 transactions = new(itemCatalog!, rules);
        var credited = transactions.Execute(state.ItemRuntime, new ArenaItemTransactionRequestV01
        {
            TransactionId = $"CITIZEN_CORPSE_GOLD:{state.ItemRuntime.GameSessionGenerationId}:{citizenId}",
            Kind = ArenaItemTransactionKindV01.ModifyGold,
            Amount = amount,
        });
        // A rejected transaction throws with the runtime's code, so the projection sync below runs
        // only after gold is actually committed.
        if (!credited.Committed)
        {
            throw new InvalidOperationException($"CITIZEN_CORPSE_GOLD_TRANSACTION_FAILED:{credited.Code}");
        }
        SynchronizeProductProjection();
    }


    // Batch admission delegates authored destination validity, bounded sampling, source persistence, and pure runtime construction to shared foundation.
    private void AdvanceGuardResponse(ArenaNormalizedMapPackage package, ArenaCitizenRngV01 citizenRng)
    {
        // No remaining updates means no response is pending; returning here leaves the queue and
        // the callback kind untouched.
        if (guardQueue.UpdatesRemaining == 0)
        {
            return;
        }

        // On map families without source guard support, a pending response is dropped entirely,
        // not retried later.
        if (!SupportsSourceGuardResponse(package.Identity.MapFamily))
        {
            guardQueue = default;
            guardResponseCallbackKind = GuardResponseCallbackKindV01.None;
            return;
        }

        // Each call advances the queue by one update; guards are produced only on the update where
        // the tick asks for the callback.
        ArenaGuardQueueTickV01 tick = ArenaGuardResponseAuthorityV01.AdvanceQueue(guardQueue);
        guardQueue = tick.State;
        if (!tick.InvokeCallback)
        {
            return;
        }
        // The audio event goes out before the street is cleared, and emitting it resets the
        // callback kind, so one response sounds once.
        EmitGuardResponseAudioEvent();

        // Clearing runs before placement, so citizens and earlier transient guards are gone and
        // the reserved set below holds only the actors left after the refresh.
        ClearSourceStreetAndActorSlotsForGuardBatch();
        // Single throws if the active level id matches no level or more than one.
        ArenaNormalizedLevel level = package.Levels.Single(value => string.Equals(value.LevelId, activeLevelId, StringComparison.Ordinal));
        ArenaGuardBatchPlanV01 batch = ArenaGuardResponseAuthorityV01.CreateBatchPlan(SourceCityTypeIndex(package.Identity.MapFamily), citizenRng);
        // Every living actor's arena-unit position is converted to a cell; guards may not be
        // placed on those cells.
        HashSet<(int X, int Y)> reserved = actorRuntimes.Where(actor => actor.FoundationState.Alive)
            .Select(actor => (ArenaCoordinateBridgeV01.ArenaUnitsToCell(actor.FoundationState.Position.X),
                ArenaCoordinateBridgeV01.ArenaUnitsToCell(actor.FoundationState.Position.Y))).ToHashSet();
        List<ArenaActorInstance> guards = new(batch.RequestedGuardCount);
        // Placement stops at the first failure, because every later guard would search the same
        // origin with the same or a stricter predicate.
        for (int index = 0; index < batch.RequestedGuardCount; index++)
        {
            ArenaGuardPlacementResultV01 placement = ArenaGuardResponseAuthorityV01.SelectPlacement(
                guardOriginCellX,
                guardOriginCellY,
                (x, y) => CitizenCellAcceptsActor(package, x, y) && !reserved.Contains((x, y)));
            if (!placement.Placed)
            {
                break;
            }
            // Reserving the chosen cell keeps the next guard in this batch from landing on the
            // same cell.
            reserved.Add((placement.CellX, placement.CellY));
            // The pre-increment gives each guard a new event sequence number before it is built,
            // and the guard is lifted to the surface elevation of its cell.
            guards.Add(ArenaGuardResponseAuthorityV01.CreateTransientGuard(
                activeMapId,
                level.LevelIndex,
                ++guardEventSequence,
                placement,
                batch,
                citizenRng,
                EncounterSurfaceElevation(package, placement.CellX, placement.CellY)));
        }

        // The street was already emptied above, so with no guard placed this tries to rebuild the
        // citizens at once instead of leaving the map empty.
        if (guards.Count == 0)
        {
            RestoreStreetPopulationAfterGuardBatchIfComplete(package, PlayerPoint(), citizenRng);
            Status = "CITIZEN GUARD RESPONSE — SOURCE PLACEMENT UNAVAILABLE";
            return;
        }

        // The new guards exist in the runtime only after they are created and the bindings are
        // refreshed; the loop below depends on that refresh to find them in actorRuntimes.
        activePopulationCompiler!.CreateTransientActors(guards);
        RefreshActiveActorBindings();
        HashSet<string> admittedIds = guards.Select(value => value.StableInstanceId).ToHashSet(StringComparer.Ordinal);
        // Each admitted guard takes on the current freeze state, joins the state's actor list,
        // gets a corpse container and is tracked as transient, so the next batch's clear removes
        // it.
        foreach (ArenaPopulationActorRuntime actor in actorRuntimes.Where(value => admittedIds.Contains(value.StableInstanceId)))
        {
            actor.SetFrozen(SimulationFrozen);
            state.Actors.Add(actor.FoundationState);
            var corpse = RestoreOrCreateCorpseContainer(actor, activePersistentMapState!, false);
            state.ItemRuntime.Containers.Add(corpse);
            transientGuardIds.Add(actor.StableInstanceId);
        }
        // Reports placed against requested guards, e.g. "3/5" when only three of five requested
        // cells were free.
        Status = $"CITIZEN GUARD RESPONSE — {guards.Count}/{batch.RequestedGuardCount} " +
            "HOSTILE GUARDS ADMITTED";
    }

    /// <summary>
    /// Only lethal citizen violence has a sound; any other kind maps to an empty string, which
    /// suppresses the handler call.
    /// </summary>
    private static string GuardResponseAudioEventFor(GuardResponseCallbackKindV01 callbackKind) =>
        callbackKind switch
        {
            GuardResponseCallbackKindV01.LethalCitizenViolence => "CITIZEN_GUARD_RESPONSE",
            _ => string.Empty,
        };

    private void EmitGuardResponseAudioEvent()
    {
        string audioEvent = GuardResponseAudioEventFor(guardResponseCallbackKind);
        guardResponseCallbackKind = GuardResponseCallbackKindV01.None;
        if (audioEvent.Length != 0)
        {
            GuardResponseAudioEventHandler?.Invoke(audioEvent);
        }
    }

    /// <summary>
    /// Counts live dynamic encounter actors plus the transient guards that are currently active.
    /// </summary>
    private int SourceActiveGuardResponseActorCount() => LiveDynamicEncounterActorCount() + ActiveTransientGuardCount;

    private void ClearSourceStreetAndActorSlotsForGuardBatch()
    {
        // Both the population compiler and the persistent map state are needed, because the clear
        // edits the runtime and the saved map together.
        if (activePopulationCompiler == null || activePersistentMapState == null)
        {
            throw new InvalidOperationException("GUARD_RESPONSE_COMPLETE_MAP_BINDING_REQUIRED");
        }

        // Dialogue and the attack target are dropped first, since the citizen they refer to is
        // about to be removed.
        CloseCitizenDialogue();
        attackCitizenTarget = null;
        string[] dynamicIds = activePopulationCompiler.DynamicActorBlueprints.Keys.ToArray();
        // Dynamic actors and transient guards are removed together from the actor list and from
        // every container they own, corpses included.
        HashSet<string> removedActorIds = dynamicIds.Concat(transientGuardIds).ToHashSet(StringComparer.Ordinal);
        state.Actors.RemoveAll(actor => removedActorIds.Contains(actor.StableInstanceId));
        state.ItemRuntime.Containers.RemoveAll(container => removedActorIds.Contains(container.StableOwnerId));
        // Only dynamic actor ids have their blueprint, actor state and ":corpse" container entries
        // removed from persistent map state.
        foreach (string actorId in dynamicIds)
        {
            activePersistentMapState.DynamicActorBlueprintById.Remove(actorId);
            activePersistentMapState.ActorStateById.Remove(actorId);
            activePersistentMapState.ContainerStateById.Remove(actorId + ":corpse");
        }
        activePopulationCompiler.ClearDynamicActors();
        activePopulationCompiler.ClearTransientRuntimeObjects();
        citizenRuntimes = System.Array.Empty<ArenaCitizenRuntimeV01>();
        transientGuardIds.Clear();
        // The flag records that the guard response now owns the emptied street, which is what lets
        // the restore path rebuild it later.
        guardResponseOwnsStreetPopulation = true;
        RefreshActiveActorBindings();

        // The persistent mutation sequence advances only when dynamic actors were actually
        // removed.
        if (dynamicIds.Length != 0)
        {
            activePersistentMapState.MutationSequence++;
        }
    }

    private void RestoreStreetPopulationAfterGuardBatchIfComplete(
        ArenaNormalizedMapPackage package,
        Point player,
        ArenaCitizenRngV01 citizenRng)
    {
        // The restore waits until the response owns the street and no transient guard is still
        // active.
        if (!guardResponseOwnsStreetPopulation || ActiveTransientGuardCount != 0)
        {
            return;
        }

        // The flag is cleared before the binding check, so a missing binding cancels the restore
        // for good instead of retrying it.
        guardResponseOwnsStreetPopulation = false;
        if (activePopulationCompiler == null || activePersistentMapState == null)
        {
            return;
        }

        // Materialization consumes the shared foundation CITIZEN RNG cursor. The bridge records the recovered
        // spatial roster/count snapshot, then returns the normal street cursor to the post-batch game stream.
        state.RngState = citizenRng.State;
        state.RngConsumptionCount = citizenRng.ConsumptionCount;
        MaterializeTransientCitizens(package, activePersistentMapState, player, null);
        // Copying the cursor back lets the caller's citizen RNG continue from where
        // materialization left it.
        citizenRng.State = state.RngState;
        citizenRng.ConsumptionCount = state.RngConsumptionCount;
        Status = "CITIZEN GUARD RESPONSE COMPLETE — STREET POPULATION RESTORED";
    }

    public Point PlayerPoint()
    {
        // The camera's position is used when a camera exists; otherwise the controller's own
        // transform stands in for the player.
        Transform reference = playerCamera == null ? transform : playerCamera.transform;
        ArenaCoordinateBridgePointV01 local = ArenaUnityCoordinateBridgeV01.UnityWorldToArenaUnits(
            RequireCoordinateMapRoot(),
            reference.position);
        return new Point(local.X, local.Y);
    }

    /// <summary>
    /// Positions are relative to the generated map root, so coordinate queries throw until a map
    /// has been generated.
    /// </summary>
    private Transform RequireCoordinateMapRoot() =>
        MapGenerator?.GeneratedRoot ?? throw new InvalidOperationException("PLAYER_COORDINATE_MAP_ROOT_REQUIRED");

    /// <summary>Synchronize the disposable product continuity projection from the real Unity travel owner.</summary>
    public void SynchronizePlayerTransformProjection()
    {
        // With no state there is nothing to project, and the call is a no-op.
        if (state == null)
        {
            return;
        }
        state.Player.Position = PlayerPoint();
        state.Player.FacingHeading = CameraHeading();
    }

    internal bool IsActorDestinationOccupied(ArenaPopulationActorRuntime requester, Point candidate, out string blockerId)
    {
        // An empty runtime list triggers one refresh, so the first query after a rebind sees the
        // current actors.
        if (actorRuntimes.Length == 0)
        {
            RefreshActiveActorBindings();
        }

        foreach (ArenaPopulationActorRuntime? actor in actorRuntimes)
        {
            // The requester, null slots and dead actors never block.
            if (actor == null || ReferenceEquals(actor, requester) || !actor.FoundationState.Alive)
            {
                continue;
            }
            // The summed world radii are scaled by 128 into arena units and rounded up. Example:
            // radii 0.25 and 0.25 give 64 units; a candidate 60 units away gives 3600 < 4096, so
            // it is blocked.
            int collisionFixed = Mathf.CeilToInt((requester.CollisionRadiusWorld + actor.CollisionRadiusWorld) * 128f);
            // The deltas are widened to long so that squaring large coordinate differences cannot
            // overflow an int.
            long dx = (long)candidate.X - actor.FoundationState.Position.X;
            long dy = (long)candidate.Y - actor.FoundationState.Position.Y;
            if (dx * dx + dy * dy < (long)collisionFixed * collisionFixed)
            {
                blockerId = actor.StableInstanceId;
                return true;
            }
        }

        // The first blocker found wins; when nothing blocks, the id comes back empty.
        blockerId = "";
        return false;
    }

    internal bool IsActorDestinationLiquid(Point candidate, out string liquidSurfaceId)
    {
        liquidSurfaceId = "";
        ArenaNormalizedMapPackage? package = MapGenerator?.LoadedPackage;
        // With no loaded package or no active level, no cell counts as liquid.
        if (package == null || string.IsNullOrWhiteSpace(activeLevelId))
        {
            return false;
        }

        EnsureActorNavigationCache(package);
        // Arena units are reduced to a cell, and the cached liquid table gives the surface id of
        // that cell.
        ArenaCoordinateBridgeCellV01 cell = ArenaUnityCoordinateBridgeV01.ArenaUnitsToCell(candidate.X, candidate.Y);
        return actorLiquidCells.TryGetValue((cell.X, cell.Y), out liquidSurfaceId);
    }

    /// <summary>
    /// A floor is a barrier when it is a wet or lava chasm, or when it has any non-blank liquid
    /// region or family id; a null floor never is.
    /// </summary>
    public static bool IsSourceLiquidActorBarrier(ArenaNormalizedSurfaceDescriptor? floor) =>
        floor != null && (string.Equals(floor.Kind, "WetChasm", StringComparison.Ordinal) ||
                          string.Equals(floor.Kind, "LavaChasm", StringComparison.Ordinal) ||
                          !string.IsNullOrWhiteSpace(floor.LiquidRegionId) ||
                          !string.IsNullOrWhiteSpace(floor.LiquidFamilyId));

    internal void EnsureActorPhysicsTransformsSynchronized()
    {
        // Unity coordinates are world-space while Arena productions share local spaces. Systems
        // may request raycasts before Physics' normal FixedUpdate flush, so one checked sync per
        // rendered frame is the narrowest stale-collider-merge repair at this boundary.
        int frame = Time.frameCount;
        // The frame-count guard makes every call after the first in the same rendered frame a
        // cheap no-op.
        if (actorPhysicsSyncFrame == frame)
        {
            return;
        }
        Physics.SyncTransforms();
        actorPhysicsSyncFrame = frame;
    }

    // Movement consults authored walls, persisted doors, public floors, and bridges every frame.
    // Cache immutable cell/topology lookup tables per package and active level; door opens remain live.
    private void EnsureActorNavigationCache(ArenaNormalizedMapPackage package)
    {
        // The cache key is the package's reference identity plus the level id, so a different
        // package object always rebuilds, even if its content is equal.
        if (ReferenceEquals(actorNavigationCachePackage, package) &&
            string.Equals(actorNavigationCacheLevelId, activeLevelId, StringComparison.Ordinal))
        {
            return;
        }

        // All six tables are cleared together, so no entries from the previous level or package
        // survive.
        actorNavigationCells.Clear();
        actorNavigationEdges.Clear();
        actorDoorIdsByCell.Clear();
        actorDoorIndices.Clear();
        actorLiquidCells.Clear();
        actorSurfaceElevations.Clear();
        foreach (ArenaNormalizedCell cell in package.CellRegistry)
        {
            if (string.Equals(cell.LevelId, activeLevelId, StringComparison.Ordinal))
            {
                // TryAdd keeps the first cell registered at a coordinate; later duplicates are
                // ignored.
                actorNavigationCells.TryAdd((cell.X, cell.Y), cell);
            }
        }
        foreach (ArenaNormalizedTopologyEdge edge in package.TopologyGraph.Edges)
        {
            if (string.Equals(edge.LevelId, activeLevelId, StringComparison.Ordinal))
            {
                // The key is order-independent, so edges A→B and B→A share one entry, and the
                // first edge listed keeps it.
                actorNavigationEdges.TryAdd(CanonicalTopologyEdgeKey(edge.FromCellId, edge.ToCellId), edge);
            }
        }
        foreach (ArenaNormalizedSurfaceDescriptor surface in package.FloorDescriptors)
        {
            if (string.Equals(surface.LevelId, activeLevelId, StringComparison.Ordinal))
            {
                // Floor elevation is stored in cell units: 256 arena units become 2.0.
                actorSurfaceElevations.TryAdd((surface.X, surface.Y), surface.FloorElevationArenaUnits / 128f);
                if (IsSourceLiquidActorBarrier(surface))
                {
                    actorLiquidCells.TryAdd((surface.X, surface.Y), surface.SurfaceId);
                }
            }
        }
        // A raised wall replaces the floor elevation with the top of its block, (offset + size) /
        // 128, e.g. 64 + 64 gives 1.0. The set sits last in the condition, so only the first
        // qualifying raised wall per cell is used.
        HashSet<(int X, int Y)> raisedSurfaceElevationCells = new();
        foreach (ArenaNormalizedSurfaceDescriptor surface in package.WallDescriptors)
        {
            if (string.Equals(surface.LevelId, activeLevelId, StringComparison.Ordinal) &&
                string.Equals(surface.Kind, "Raised", StringComparison.Ordinal) &&
                surface.OriginalVerticalOffsetArenaUnits.HasValue &&
                surface.OriginalVerticalSizeArenaUnits.HasValue &&
                raisedSurfaceElevationCells.Add((surface.X, surface.Y)))
            {
                actorSurfaceElevations[(surface.X, surface.Y)] =
                    (surface.OriginalVerticalOffsetArenaUnits.Value + surface.OriginalVerticalSizeArenaUnits.Value) / 128f;
            }
        }
        foreach (ArenaNormalizedDoor door in package.DoorDescriptors)
        {
            if (string.Equals(door.LevelId, activeLevelId, StringComparison.Ordinal))
            {
                // Only the first door listed at a cell is recorded.
                actorDoorIdsByCell.TryAdd((door.X, door.Y), door.DoorId);
            }
        }
        if (MapGenerator != null)
        {
            // Maps each door id to its position in the generator's door array; a repeated id keeps
            // its first index.
            for (int index = 0; index < MapGenerator.DoorIds.Length; index++)
            {
                actorDoorIndices.TryAdd(MapGenerator.DoorIds[index], index);
            }
        }
        // The cache key is written only after every table is filled.
        actorNavigationCachePackage = package;
        actorNavigationCacheLevelId = activeLevelId;
    }

    private static (string FirstId, string SecondId) CanonicalTopologyEdgeKey(string first, string second)
        => string.CompareOrdinal(first, second) <= 0 ? (first, second) : (second, first);

    private int CameraHeading()
    {
        if (playerCamera == null)
        {
            // Without a camera the heading falls back to 0.
            return 0;
        }
        float unityDegrees = Mathf.Repeat(playerCamera.transform.eulerAngles.y, 360f);
        // Authored Unity Ry calls are anticlockwise and Arena's display North is -Z, so source heading is simply
        // the authored value scaled to 512; negating it mirrors Arena geometry/admissibility.
        return Mathf.RoundToInt(unityDegrees * 512f / 360f) & 511;
    }

    public bool PlayerTargetSuppressedFor(byte originalActorType)
        => ArenaVisibilityRuntimeV01.SuppressesEnemyTarget(productRpgState, originalActorType);

    /// <summary>Native handoff after the shared nonattack activation owner accepts the hit.</summary>
    public void ReceiveEnemyImpact(ArenaPopulationActorRuntime actor, int rawDamage)
    {
        // Hits are ignored with no state or once the player is dead.
        if (state == null || !state.Player.Alive)
        {
            return;
        }
        // The weapon-or-armor sound needs both the attacking actor and the player to carry such
        // gear.
        LastEnemyImpactUsesWeaponOrArmorSound =
            ActorHasWeaponOrArmor(actor) && PlayerHasWeaponOrArmorEquipped();
        // Without RPG state the raw damage is applied as it is; with RPG state, negative damage is
        // first raised to 0 and the magical shield then takes its share.
        int received = productRpgState == null
            ? rawDamage
            : ArenaMagicRuntimeV01.ConsumeMagicalShield(productRpgState, Math.Max(0, rawDamage));
        state.ApplyPlayerDamage(received);
        if (productRpgState != null)
        {
            // The RPG health is copied from the state after damage, so both hold the same value.
            productRpgState.Health = state.Player.Health;
        }
        // The impact sound plays only if the player survived the hit.
        if (state.Player.Alive)
        {
            CombatAudioEventHandler?.Invoke(
                LastEnemyImpactUsesWeaponOrArmorSound
                    ? "WEAPON_OR_ARMOR_IMPACT"
                    : "PLAYER_HIT");
        }
        // Disease or paralysis exposure is resolved only when RPG state exists, and it uses the
        // attacker's resolved original actor type.
        ArenaCreatureConditionExposureResultV01? exposure = productRpgState == null
            ? null
            : ArenaCreatureConditionRuntimeV01.ResolveSuccessfulImpact(actor.ResolvedOriginalDynamicActorType, productRpgState);
        // Death takes priority, then an applied condition (disease, otherwise paralysis), then the
        // plain damage and health report.
        Status = !state.Player.Alive
            ? "PLAYER DEAD — F8 RESET"
            : exposure?.Applied == true
                ? exposure.Kind == ArenaCreatureConditionExposureKindV01.Disease
                    ? "YOU HAVE CONTRACTED A DISEASE."
                    : "YOU ARE PARALYZED."
                : $"ENEMY IMPACT — {received} DAMAGE — HP {state.Player.Health}/{state.Player.MaximumHealth}";
    }

    /// <summary>Freeze consumer-owned actor cognition without closing any product HUD that the actor opened.</summary>
    // Climate_4 pauses flats/actors behind interface screens while leaving the viewport visible.
    // Keep movement, facing, generating flag, attack timer, query timer, and target untouched while frozen.
    public void SetSimulationFrozen(bool frozen)
    {
        SimulationFrozen = frozen;
        // Both population actors and citizens take the same freeze flag; null citizen slots are
        // skipped.
        foreach (ArenaPopulationActorRuntime actor in ActivePopulationComponents<ArenaPopulationActorRuntime>())
        {
            actor.SetFrozen(frozen);
        }
        foreach (ArenaCitizenRuntimeV01? citizen in citizenRuntimes)
        {
            if (citizen != null)
            {
                citizen.SetFrozen(frozen);
            }
        }
        // Unfreezing with a generated map resets the citizen accumulator, which discards any
        // simulation time gathered before the pause.
        if (!frozen && MapGenerator?.GeneratedRoot != null)
        {
            citizenSimulationAccumulator = 0f;
        }
    }

    /// <summary>Apply a completed preview interaction to authored state and native prototype prerequisites.</summary>
    public bool HandleInteraction(ArenaPopulationInteractionRuntime interaction)
    {
        // Quest anchors need the external handler, and the interaction is consumed only when the
        // handler reports the item acquired.
        if (interaction.Kind == ArenaPopulationInteractionKind.QuestItemAnchor)
        {
            if (QuestItemInteractionHandler == null)
            {
                Status = "QUEST ITEM RUNTIME REQUIRED";
                return false;
            }

            bool acquired = QuestItemInteractionHandler(new ArenaQuestAnchorProductInteractionV01
            {
                MapId = activeMapId,
                LevelId = activeLevelId,
                LevelIndex = interaction.SourceLevelIndex,
                CellX = interaction.SourceCellX,
                CellY = interaction.SourceCellY,
                SourceItemId = interaction.SourceItemId,
                SemanticItemId = interaction.ItemId,
                SourceRecordId = interaction.SourceRecordId,
                StableInstanceId = interaction.StableInstanceId,
            });
            if (acquired)
            {
                interaction.ConsumeFromAuthority("QUEST_ITEM_ACQUIRED");
                Status = interaction.LastInteraction;
            }
            return acquired;
        }
        if (interaction.Kind == ArenaPopulationInteractionKind.FixedItem)
        {
            // A successful pickup is reported by instance id for door keys (key id 0 or more) and
            // by item id for other items.
            bool picked = state.Pickup(interaction.StableInstanceId);
            if (picked)
            {
                SynchronizeProductProjection();
                interaction.ConsumeFromAuthority(interaction.DoorKeyId >= 0 ?
                    "KEY PICKED UP:" + interaction.StableInstanceId :
                    "PICKED_UP:" + interaction.ItemId);
                Status = interaction.LastInteraction;
            }
            return picked;
        }
        if (interaction.Kind == ArenaPopulationInteractionKind.Container)
        {
            // The interaction needs a state container with its instance id; the item-runtime
            // container, when present, is the authority for its loot.
            var container = state.Containers.FirstOrDefault(value => value.StableInstanceId == interaction.StableInstanceId);
            if (container == null)
            {
                return false;
            }
            var authority = state.ItemRuntime.Containers.FirstOrDefault(value => value.StableInstanceId == interaction.StableInstanceId);
            // Loot is generated once, on the first open of an authority container. The seed is
            // read before generation so provenance records the seed that produced the items.
            if (authority != null && !authority.LootGenerated)
            {
                ulong commitSeed = authority.LootSeed;
                var generated = itemLootCompiler!.GenerateContainer(authority);
                RecordLootProvenance(authority, commitSeed, generated);
                foreach (var item in generated.Generated)
                {
                    container.Contents.Add(new ArenaInventoryStackV01
                    {
                        ItemId = item.ItemDefinitionId,
                        Quantity = item.Quantity,
                        Condition = item.CurrentCondition,
                    });
                }
                state.RandomLootGenerationEvents++;
                RandomLootGenerationEvents = state.RandomLootGenerationEvents;
            }
            container.Opened = true;
            // Looted is set from the state container's contents, while IsEmpty uses the
            // authority's contents and counts a missing authority as empty.
            container.Looted = container.Contents.Count == 0;
            ActiveContainerId = interaction.StableInstanceId;
            interaction.IsEmpty = authority == null || authority.Contents.Count == 0;
            interaction.ConsumeFromAuthority(container.Contents.Count == 0
                ? "The container is empty."
                : "You find items within.");
            Status = interaction.LastInteraction;
            if (authority != null)
            {
                interaction.ProjectContainer(authority);
            }
            return true;
        }
        if (interaction.Kind is ArenaPopulationInteractionKind.ServiceNpc or ArenaPopulationInteractionKind.CitizenNpc)
        {
            // Quest dialogue is tried first when both the handler and the world context exist; a
            // declined request falls through to the service or dialogue path.
            if (QuestRoleInteractionHandler != null &&
                citizenDialogueWorldContext != null)
            {
                // Only citizens supply a speaker name, taken from the third element of their
                // resolved identity.
                string speakerName = interaction.Kind == ArenaPopulationInteractionKind.CitizenNpc
                    ? ResolveCitizenIdentity(interaction).Item3
                    : "";
                var questRequest = new ArenaQuestRoleProductInteractionV01
                {
                    SemanticRole = interaction.SemanticRole,
                    CityName = citizenDialogueWorldContext.CityName,
                    StableInstanceId = interaction.StableInstanceId,
                    SourceRecordId = interaction.SourceRecordId,
                    ServiceProfileId = interaction.ServiceProfileId,
                    SpeakerName = speakerName,
                    OriginalEntityIndex = interaction.OriginalEntityIndex,
                };
                if (QuestRoleInteractionHandler(questRequest))
                {
                    interaction.ConsumeFromAuthority("QUEST_DIALOGUE_READY");
                    Status = interaction.LastInteraction;
                    return true;
                }
            }

            if (interaction.Kind == ArenaPopulationInteractionKind.ServiceNpc)
            {
                bool opened = OpenService(interaction);
                // On failure, whatever Status holds at that moment becomes the interaction's
                // message.
                interaction.ConsumeFromAuthority(opened
                    ? "SERVICE_READY:" + interaction.ServiceProfileId
                    : Status);
                return opened;
            }

            if (interaction.Kind == ArenaPopulationInteractionKind.CitizenNpc)
            {
                bool opened = OpenCitizenDialogue(interaction);
                interaction.ConsumeFromAuthority(opened ? "CITIZEN_DIALOGUE_READY" : Status);
                return opened;
            }
        }
        return false;
    }

    /// <summary>Route to Arena's exact citizen pickpocket attempt; generic fixed items retain ordinary pickup semantics.</summary>
    public bool HandleStealInteraction(ArenaPopulationInteractionRuntime interaction)
    {
        // Theft needs the interaction, the product engines and RPG state; if any is missing the
        // attempt fails before any other check.
        if (interaction == null || productEngines == null || productRpgState == null)
        {
            Status = "THEFT AUTHORITY REQUIRED";
            return false;
        }
        // Fixed items and containers take the ordinary interaction path, so stealing them works
        // like taking them.
        if (interaction.Kind is ArenaPopulationInteractionKind.FixedItem or ArenaPopulationInteractionKind.Container)
        {
            return HandleInteraction(interaction);
        }
        if (interaction.Kind != ArenaPopulationInteractionKind.CitizenNpc)
        {
            Status = "NOT STEALABLE";
            return false;
        }
        if (MapGenerator?.LoadedPackage == null)
        {
            Status = "PICKPOCKET LOCATION AUTHORITY REQUIRED";
            return false;
        }
        EnsureTheftRuntime();

        // The pre-incremented sequence gives every attempt its own transaction id, even when the
        // same citizen is targeted again.
        string transactionId = $"PICKPOCKET:{state.ItemRuntime.GameSessionGenerationId}:{++theftInteractionSequence}:{interaction.StableInstanceId}";
        ArenaTheftTransactionReceiptV01 receipt = theftRuntime.AttemptCitizenPickpocket(
            productEngines.Theft,
            state.ItemRuntime,
            productRpgState,
            transactionId,
            interaction.StableInstanceId,
            SourceCityTypeIndex(MapGenerator.LoadedPackage.Identity.MapFamily));
        // The projection is synchronized whether or not the theft committed, and a noticed attempt
        // is reported even when nothing was taken.
        SynchronizeProductProjection();
        if (receipt.Noticed)
        {
            SubmitNoticedTheft(receipt.TransactionId);
        }
        Status = receipt.ResultCode;
        return receipt.Committed;
    }
}
