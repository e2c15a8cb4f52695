/*
 * Connects the bound product RPG state (registry, engines and canonical character state) to the
 * dungeon runtime. It also runs container transfers, resting, time-driven class and spell effects,
 * and the citizen dialogue context. A committed container transfer is copied from the item ledger
 * in state.ItemRuntime into state.Containers, the owning corpse actor and the scene interaction
 * components, and then SynchronizeProductProjection runs. Resting happens either as a stepped
 * sequence (BeginRest, then AdvanceRest once per hour) or all at once (ExecuteRest), and both
 * paths end in ApplyCompletedRestProjection. Several queries return defaults, return null or throw
 * until productRegistry and productRpgState have been bound.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.PlayableRuntime;
using TesArenaRemake.Foundation.RpgSystems;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport;

public sealed partial class ArenaStartingDungeonPlayableController : MonoBehaviour
{
    public TesArenaRemake.Foundation.ItemRuntime.ArenaItemTransactionResultV01 TransferFromActiveContainer(string itemInstanceId, int amount)
    {
        var container = ActiveContainer;
        // With no open container the result is uncommitted, uses owner id "NONE" and carries the
        // reason code instead of throwing.
        if (container is null) return new("NONE", false, "NO_ACTIVE_CONTAINER");
        var transactions = new TesArenaRemake.Foundation.ItemRuntime.ArenaInventoryTransactionRuntimeV01(
            itemCatalog, new TesArenaRemake.Foundation.ItemRuntime.ArenaDefinitionEquipmentPermissionAuthorityV01());
        // The id uses the next sequence number, so generation 7 with sequence 41 gives
        // "CONTAINER:7:42".
        var transactionId = $"CONTAINER:{state.ItemRuntime.GameSessionGenerationId}:{state.ItemRuntime.TransactionSequence + 1}";
        var result = transactions.Execute(state.ItemRuntime, new TesArenaRemake.Foundation.ItemRuntime.ArenaItemTransactionRequestV01
        {
            TransactionId = transactionId,
            Kind = TesArenaRemake.Foundation.ItemRuntime.ArenaItemTransactionKindV01.ContainerTransfer,
            OwnerInstanceId = container.StableInstanceId,
            ItemInstanceId = itemInstanceId,
            Amount = amount
        });
        if (result.Committed)
        {
            // The legacy mirror is looked up before the ledger container is read again, so the
            // mirror and the ledger copy are matched by the same stable id.
            var mirrored = state.Containers.FirstOrDefault(x => x.StableInstanceId == container.StableInstanceId);
            // Single requires exactly one ledger container with this id after the commit and
            // throws otherwise.
            container = state.ItemRuntime.Containers.Single(x => x.StableInstanceId == container.StableInstanceId);
            if (mirrored is not null)
            {
                // The mirror gets freshly built stacks, so each ledger instance maps to one stack
                // with its definition id, quantity and current condition.
                mirrored.Contents = container.Contents.Select(x => new ArenaInventoryStackV01
                {
                    ItemId = x.ItemDefinitionId,
                    Quantity = x.Quantity,
                    Condition = x.CurrentCondition
                }).ToList();
                mirrored.Opened = container.Opened;
                mirrored.Looted = container.Looted;
            }
            // Corpse containers carry a ":corpse" suffix, and removing it gives the actor id:
            // "goblin3:corpse" becomes "goblin3". Any other container gives an empty id here.
            var corpseActorId = container.StableInstanceId.EndsWith(":corpse", StringComparison.Ordinal)
                ? container.StableInstanceId[..^":corpse".Length]
                : "";
            var actor = state.Actors.FirstOrDefault(x => x.StableInstanceId == corpseActorId);
            if (actor is not null) actor.CorpseLooted = container.Looted;
            // Every active interaction component for this container projects the updated ledger
            // container, so open, looted and contents visuals follow the transfer.
            foreach (var interaction in ActivePopulationComponents<ArenaPopulationInteractionRuntime>())
                if (interaction.Kind == TesArenaRemake.Foundation.Population.ArenaPopulationInteractionKindV01.Container
                    && interaction.StableInstanceId == container.StableInstanceId)
                    interaction.ProjectContainer(container);
            SynchronizeProductProjection();
        }
        return result;
    }

    /// <summary>
    /// Any living actor counts here, whatever its disposition, when its approximate distance to the
    /// player is strictly below 800.
    /// </summary>
    public bool HasHostileNearPlayer() => state.Actors.Any(actor =>
        actor.Alive && TesArenaRemake.Foundation.PlayableRuntime.ArenaOriginalAiMath.ApproximateDistance(actor.Position, state.Player.Position) < 800);

    public ArenaRestCampSequenceV01 BeginRest(ArenaGlobalRpgRegistryV01 registry, ArenaGlobalRpgStateV01 rpg, ArenaRestModeV02 mode, int requestedHours, int? authorityInterruptionHour = null)
    {
        // Both the city context and the nearby-actor check are taken once, when the rest begins,
        // and are not rechecked during later hours.
        var inCity = InCityWithoutActiveInnRoom();
        // The per-minute encounter callback is supplied only when CanDispatchSourceEncounter is
        // true; otherwise the sequence gets null and cannot be interrupted by source encounters.
        var sequence = ArenaRestCampRuntimeV02.Begin(registry, rpg, state, new ArenaRestCampRequestV02(mode, requestedHours, inCity, HasHostileNearPlayer(), authorityInterruptionHour, CanDispatchSourceEncounter ? DispatchSourceEncounterAcrossRestHour : null));
        // A sequence that already ended at once shows its result message; otherwise the generic
        // "Resting..." status is shown.
        Status = sequence.Result?.Message ?? "Resting...";
        return sequence;
    }

    bool DispatchSourceEncounterAcrossRestHour(long startingWorldMinutes, long endingWorldMinutes)
    {
        // The loop covers minutes after the start up to and including the end, and checked
        // addition throws instead of wrapping at long.MaxValue.
        for (var worldMinute = checked(startingWorldMinutes + 1L); worldMinute <= endingWorldMinutes; worldMinute++)
        {
            // On each whole hour the ambient morale roll is tried first. From start 119 to end 180
            // this happens at minutes 120 and 180. The first spawn stops the loop and reports an
            // interruption.
            if (worldMinute % 60L == 0L && DispatchSourceEncounter(TesArenaRemake.Foundation.Population.ArenaRandEncounterCallbackKindV01.AmbientMorale, worldMinute, true).Spawn is not null) return true;
            // The random-second roll runs on every minute, including hour minutes whose ambient
            // roll produced nothing.
            if (DispatchSourceEncounter(TesArenaRemake.Foundation.Population.ArenaRandEncounterCallbackKindV01.RandomSecond, worldMinute, true).Spawn is not null) return true;
        }
        return false;
    }

    public ArenaRestCampStepV01 AdvanceRest(ArenaRestCampSequenceV01 sequence)
    {
        if (sequence is null) throw new ArgumentNullException(nameof(sequence));
        // Each call advances exactly one hour, so the caller drives the pacing.
        var step = sequence.AdvanceHour();
        if (step.Result is not null) ApplyCompletedRestProjection(step.Result);
        else Status = step.CompletedHours == 1 ? "1 hour passed..." : $"{step.CompletedHours} hours passed...";
        return step;
    }

    public void AdvanceClassDayEffects(long startingMinutes, long endingMinutes)
    {
        // Without bound product state the class day effects are skipped silently.
        if (productRegistry is null || productRpgState is null) return;
        // Only a positive repair count triggers a resync, so a day change with no repairs leaves
        // the projection untouched.
        if (ArenaClassDayChangeRuntimeV01.ApplyKnightRepair(productRegistry, productRpgState, itemCatalog!, state.ItemRuntime, startingMinutes, endingMinutes) > 0)
            SynchronizeProductProjection();
    }

    public void AdvanceActorSpellEffects(int elapsedMinutes)
    {
        // Negative elapsed time throws. Zero, or engines that are not bound, make the call a
        // no-op.
        if (elapsedMinutes < 0) throw new ArgumentOutOfRangeException(nameof(elapsedMinutes));
        if (elapsedMinutes == 0 || productEngines is null) return;
        // Effects advance for every actor RPG state in the engines, and recipient visuals are
        // synced once after all of them.
        foreach (var actorState in productEngines.ActorRpgStates.Values)
            ArenaMagicRuntimeV01.AdvanceEffects(actorState, elapsedMinutes);
        SynchronizeMagicRecipients();
    }

    public ArenaRestCampResultV02 ExecuteRest(ArenaGlobalRpgRegistryV01 registry, ArenaGlobalRpgStateV01 rpg, ArenaRestModeV02 mode, int requestedHours, int? authorityInterruptionHour = null)
    {
        var inCity = InCityWithoutActiveInnRoom();
        // Unlike BeginRest, the encounter callback is null here, so this one-shot rest never
        // dispatches per-minute source encounters.
        var result = ArenaRestCampRuntimeV02.Execute(registry, rpg, state, new ArenaRestCampRequestV02(mode, requestedHours, inCity, HasHostileNearPlayer(), authorityInterruptionHour, null));
        ApplyCompletedRestProjection(result);
        return result;
    }

    bool InCityWithoutActiveInnRoom()
    {
        // A missing generator or package gives an empty map family, which then has to pass the
        // city-context test on its own.
        var mapFamily = MapGenerator?.LoadedPackage?.Identity.MapFamily ?? "";
        if (!ArenaInnRestAuthorityV01.IsCityRestContext(mapFamily)) return false;
        // The commerce check runs only when engines are bound and the world minute fits in uint;
        // the checked cast cannot fail inside that range.
        if (productEngines is not null && state.RestCamp.WorldMinutes is >= 0 and <= uint.MaxValue)
            return ArenaInnRestAuthorityV01.InCityWithoutActiveRoom(productEngines.Commerce, activeMapId, mapFamily, checked((uint)state.RestCamp.WorldMinutes));
        // A resting dungeon camp must not hide a corrupt city runtime state.
        return true;
    }

    void ApplyCompletedRestProjection(ArenaRestCampResultV02 result)
    {
        // Corpse actors that the rest removed are deactivated only when the rest actually
        // executed. The status message is set in every case.
        if (result.Executed) foreach (var actor in ActivePopulationComponents<ArenaPopulationActorRuntime>())
            if (result.RemovedCorpseActorIds.Contains(actor.StableInstanceId)) actor.gameObject.SetActive(false);
        Status = result.Message;
    }
    /// <summary>
    /// Clearing the id is all that closing does; no ledger or mirror state changes.
    /// </summary>
    public void CloseActiveContainer() { ActiveContainerId = ""; }

    public void HydrateCanonicalInventory(ArenaGlobalRpgStateV01 rpg, long gameSessionGeneration, long characterGeneration)
    {
        // Root-independent runtime is initialized first, because the steps below read
        // state.ItemRuntime.
        EnsureRootIndependentRuntimeInitialized();
        // Binding new RPG state discards any theft runtime built against the previous state.
        productRpgState = rpg; theftRuntime = null;
        var itemState = state.ItemRuntime;
        ArenaStartingDungeonPersistenceV01.RebindLootProvenance(
            state, gameSessionGeneration, itemState.MapGenerationId);
        itemState.GameSessionGenerationId = gameSessionGeneration;
        itemState.CharacterGenerationId = characterGeneration;
        // The ledger inventory, equipment map and artifact identities are cleared, so they are
        // rebuilt wholly from rpg.Items.
        itemState.Inventory.Items.Clear();
        // Gold above int.MaxValue throws OverflowException instead of being truncated.
        itemState.Inventory.Gold = checked((int)rpg.Gold);
        itemState.Equipment.EquippedInstanceBySlot.Clear();
        itemState.ArtifactIdentities.Clear();
        foreach (var owned in rpg.Items)
        {
            var definition = itemCatalog.Require(owned.ItemId);
            // Each owned item becomes one instance with quantity 1. A stored maximum condition of
            // 0 takes the catalog maximum for both current and maximum. Zero charges become null.
            // Effect row 5 gives "SOURCE-EFFECT-ROW-05", and artifact 10 gives "0x0A".
            var instance = new TesArenaRemake.Foundation.ItemRuntime.ArenaItemInstanceV01
            {
                ItemInstanceId = owned.StableInstanceId,
                ItemDefinitionId = owned.ItemId,
                Quantity = 1,
                CurrentCondition = owned.MaximumCondition == 0 ? definition.ConditionMaximum : owned.CurrentCondition,
                MaximumCondition = owned.MaximumCondition == 0 ? definition.ConditionMaximum : owned.MaximumCondition,
                CurrentCharges = owned.Charges == 0 ? null : owned.Charges,
                MaximumCharges = owned.Charges == 0 ? null : owned.Charges,
                QualityId = owned.ExplicitQualityId is null ? "" : QualityName(owned.ExplicitQualityId.Value),
                MagicEffectId = owned.MagicEffectRowIndex is null ? "" : $"SOURCE-EFFECT-ROW-{owned.MagicEffectRowIndex.Value:00}",
                ArtifactId = owned.ArtifactId is null ? "" : $"0x{owned.ArtifactId.Value:X2}",
                Identified = owned.Identified
            };
            itemState.Inventory.Items.Add(instance);
            if (!string.IsNullOrWhiteSpace(instance.ArtifactId)) itemState.ArtifactIdentities.Add(instance.ArtifactId);
            // Equipped items with a real slot claim that slot. A later item for the same slot
            // replaces the earlier entry.
            if (owned.Equipped && definition.EquipmentSlot != TesArenaRemake.Foundation.ItemRuntime.ArenaEquipmentSlotV01.None)
                itemState.Equipment.EquippedInstanceBySlot[definition.EquipmentSlot] = instance.ItemInstanceId;
        }
        // The rebuilt ledger is projected back onto the accepted RPG state.
        TesArenaRemake.UnityPrototype.ItemRuntime.ArenaItemUnityAdapterV01.ProjectToAcceptedRpg(itemState, itemCatalog!, rpg);
    }

    public void BindLoadedProductInventory(ArenaGlobalRpgStateV01 rpg,
        long gameSessionGeneration, long characterGeneration)
    {
        productRpgState = rpg; theftRuntime = null;
        ArenaStartingDungeonPersistenceV01.RebindLootProvenance(
            state, gameSessionGeneration, state.ItemRuntime.MapGenerationId);
        state.ItemRuntime.GameSessionGenerationId = gameSessionGeneration;
        state.ItemRuntime.CharacterGenerationId = characterGeneration;
        // Hydration happens only when the ledger is empty while the RPG state owns items.
        // Otherwise the existing ledger is kept and projected.
        if (state.ItemRuntime.Inventory.Items.Count == 0 && rpg.Items.Count != 0)
        {
            // Emptiness of the item ledger, not gold, decides whether the
            // product inventory needs hydration.
            HydrateCanonicalInventory(rpg, gameSessionGeneration, characterGeneration);
            return;
        }
        SynchronizeProductProjection();
    }

    public void BindUniversalProductState(ArenaGlobalRpgRegistryV01 registry,
        ArenaUniversalEngineStateV01 engines)
    {
        // Both arguments are required and throw on null.
        productRegistry = registry ?? throw new ArgumentNullException(nameof(registry));
        productEngines = engines ?? throw new ArgumentNullException(nameof(engines));
        // Commerce and theft runtimes are dropped so that none outlives the engines it was built
        // from.
        commerceRuntime = null; theftRuntime = null;
    }

    public void BindCitizenDialogueWorldContext(
        string playerFullName, bool playerFemale, int playerRaceId,
        string playerRaceName, int localRaceId, string cityName,
        string cityType, string provinceName, uint citySeed,
        byte cityQuarter, IReadOnlyList<byte> weatherByQuarter,
        string sourceMapId = "", string homeCityName = "",
        string rulerTitle = "", string rulerName = "")
    {
        if (string.IsNullOrWhiteSpace(playerFullName))
            throw new ArgumentException("Player name is required.", nameof(playerFullName));
        if (string.IsNullOrWhiteSpace(playerRaceName))
            throw new ArgumentException("Player race is required.", nameof(playerRaceName));
        if (string.IsNullOrWhiteSpace(cityName))
            throw new ArgumentException("City name is required.", nameof(cityName));
        if (string.IsNullOrWhiteSpace(cityType))
            throw new ArgumentException("City type is required.", nameof(cityType));
        if (string.IsNullOrWhiteSpace(provinceName))
            throw new ArgumentException("Province name is required.", nameof(provinceName));
        // Race ids for both the player and the locals must lie in 0 through 7.
        if (playerRaceId is < 0 or > 7 || localRaceId is < 0 or > 7)
            throw new ArgumentOutOfRangeException(nameof(localRaceId));
        // The weather table needs exactly 36 entries, each below 8, and cityQuarter must then
        // index into it.
        if (weatherByQuarter is null || weatherByQuarter.Count != 36 ||
            weatherByQuarter.Any(value => value >= 8))
            throw new ArgumentException(
                "Canonical original weather context is required.",
                nameof(weatherByQuarter));
        if (cityQuarter >= weatherByQuarter.Count)
            throw new ArgumentOutOfRangeException(nameof(cityQuarter));
        // The resource has to exist on every call, but the catalog is parsed and the bridge built
        // only once, when still null.
        var dialogueCatalog = ArenaHydratedMapAssetsV01.LoadJsonTextAsset(
            "ArenaCitizenDialogueCatalogV01",
            "Arena/ClassicOriginal/Population/Resources/ArenaCitizenDialogueCatalogV01.json") ??
            throw new InvalidOperationException("CITIZEN_DIALOGUE_CATALOG_RESOURCE_REQUIRED");
        citizenDialogueCatalog ??= TesArenaRemake.Foundation.Population.ArenaCitizenDialogueCatalogV01
            .LoadCanonical(dialogueCatalog.text);
        citizenDialogueBridge ??= new TesArenaRemake.Foundation.Population.ArenaCitizenDialogueBridgeV01(
            citizenDialogueCatalog, TesArenaRemake.Foundation.GameStart.ArenaOriginalCitizenDirectionsV01.RequireSection);
        string weaponShopName = "", templeName = "";
        if (!string.IsNullOrWhiteSpace(sourceMapId))
            foreach (var binding in ResolveCitizenBuildingNames(sourceMapId).Values.OrderBy(value => value.SourceRowIndex))
            {
                if (!string.Equals(binding.BuildingFamily, "EQUIP", StringComparison.Ordinal) &&
                    !string.Equals(binding.BuildingFamily, "TEMPLE", StringComparison.Ordinal))
                    continue;
                var sourcePool = TesArenaRemake.Foundation.ArenaSettlementBuildingNameAuthorityV01.SourcePoolForFamily(binding.BuildingFamily);
                // The seed wraps on overflow. With citySeed 100, row 3 and pool 2 it is 100 + 3 +
                // 33554432 = 33554535; that is odd, so the owner is female.
                var seed = unchecked(citySeed + (uint)binding.SourceRowIndex + ((uint)sourcePool << 24));
                var gender = (seed & 1u) == 0
                    ? TesArenaRemake.Foundation.Population.ArenaCitizenDialogueGenderV01.Male
                    : TesArenaRemake.Foundation.Population.ArenaCitizenDialogueGenderV01.Female;
                var ownerName = TesArenaRemake.Foundation.Population.ArenaCitizenNameRuntimeV01.GenerateHumanName(
                    localRaceId, gender, seed, citizenDialogueCatalog.NameChunks);
                var name = TesArenaRemake.Foundation.ArenaSettlementBuildingNameAuthorityV01.ResolveDisplayName(
                    binding.DisplayNameTemplate, ownerName, cityType);
                if (string.Equals(binding.BuildingFamily, "EQUIP", StringComparison.Ordinal) &&
                    string.IsNullOrWhiteSpace(weaponShopName)) weaponShopName = name;
                else if (string.Equals(binding.BuildingFamily, "TEMPLE", StringComparison.Ordinal) &&
                    string.IsNullOrWhiteSpace(templeName)) templeName = name;
            }
        citizenLocalRaceId = localRaceId;
        // Fields for a specific speaker and target stay empty or unknown here, and only the
        // world-level values and the building names are filled in.
        citizenDialogueWorldContext = new TesArenaRemake.Foundation.Population.ArenaCitizenDialogueWorldContextV01(
            playerFullName, playerFemale
                ? TesArenaRemake.Foundation.Population.ArenaCitizenDialogueGenderV01.Female
                : TesArenaRemake.Foundation.Population.ArenaCitizenDialogueGenderV01.Male,
            playerRaceName, "", TesArenaRemake.Foundation.Population.ArenaCitizenDialogueGenderV01.Unknown,
            cityName, cityType, provinceName, homeCityName, weaponShopName, rulerTitle, rulerName, templeName,
            "", "", "", "", "",
            "ORDINARY_TRANSIENT_CITIZEN", null, citySeed, cityQuarter, weatherByQuarter,
            localRaceId, null, 0);
    }

    public void ClearCitizenDialogueWorldContext()
    {
        // Clearing the context also closes any open dialogue, so no dialogue keeps a stale
        // context.
        citizenDialogueWorldContext = null; citizenLocalRaceId = 0;
        CloseCitizenDialogue();
    }

    public ArenaRegionalDefenseProjectionV02 CurrentRegionalDefense()
        => productRegistry is null || productRpgState is null ? new ArenaRegionalDefenseProjectionV02(new int[7], Array.Empty<string>(), Array.Empty<string>()) : ArenaRegionalDefenseProductProjectionV02.Project(productRegistry, productRpgState);

    public ArenaEnemyAttackDefenseV01 CurrentEnemyAttackDefense()
    {
        // Unlike the regional projection, this returns null when state is not bound.
        if (productRegistry is null || productRpgState is null) return null;
        var frame = Time.frameCount;
        // The cached value is reused only within the same frame and only while the temple blessing
        // adjustment is unchanged; any other change inside the frame is not seen.
        if (enemyAttackDefenseFrame == frame && cachedEnemyAttackDefense is not null &&
            cachedEnemyAttackDefense.TempleBlessingAdjustment == productRpgState.TempleBlessingHitThresholdAdjustment)
            return cachedEnemyAttackDefense;
        var regional = CurrentRegionalDefense();
        // An agility value that was never encoded defaults to 128.
        var agility = productRpgState.AttributesEncoded.TryGetValue("Agility", out var raw) ? raw : (byte)128;
        cachedEnemyAttackDefense = new ArenaEnemyAttackDefenseV01(
            productRpgState.StoredLevel, agility, productRegistry.Class(productRpgState.ClassId).FullClassCode,
            regional.RegionalArmor, productRpgState.TempleBlessingHitThresholdAdjustment);
        enemyAttackDefenseFrame = frame;
        return cachedEnemyAttackDefense;
    }

    // Expose every derived class ability from the canonical product class/state.
    public ArenaCharacterAbilityProjectionV02 CurrentCharacterAbilities()
    {
        // Abilities need bound state, so this throws instead of returning an empty projection.
        if (productRegistry is null || productRpgState is null) throw new InvalidOperationException("UNIVERSAL_PRODUCT_STATE_NOT_BOUND");
        return ArenaCharacterAbilityProductProjectionV02.Project(productRegistry, productRpgState);
    }
}
