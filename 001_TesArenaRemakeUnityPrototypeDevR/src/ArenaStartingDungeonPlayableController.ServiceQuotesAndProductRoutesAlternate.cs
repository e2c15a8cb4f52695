/*
 * Routes town-service prices, negotiations, theft attempts and world interactions between the
 * playable controller and the foundation runtimes. Quote and negotiation calls first pass through
 * EnsureCommerceRuntime, which checks that the product RPG state, registry and engines are bound
 * and creates the shared commerce runtime on first use. Many quotes take their world time from a
 * request built for the active service. Theft attempts build a transaction id from the session
 * generation and a per-controller counter, call the lazily created theft runtime, refresh the
 * playable projection and, when noticed, arm a guard response. TryInteract raycasts from the
 * camera and dispatches on the first matching component; HandleUniversalProductRoute dispatches on
 * route kind and reports through Status.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using TesArenaRemake.Foundation.ArenaVm;
using TesArenaRemake.Foundation.DataRuntime;
using TesArenaRemake.Foundation.MapRuntime;
using TesArenaRemake.Foundation.PlayableRuntime;
using TesArenaRemake.UnityPrototype.PlayableRuntime;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    public sealed partial class ArenaStartingDungeonPlayableController : MonoBehaviour
    {
        /// <summary>
        /// The Heal request is built only to read its WorldTime; it is not submitted, so quoting
        /// changes no transaction state here.
        /// </summary>
        public uint QuoteActiveTempleHealing()
        {
            // Must run before any commerceRuntime use: it throws when product state is unbound and
            // creates the runtime if it is still null.
            EnsureCommerceRuntime();
            var request = CreateActiveServiceRequest(
                TesArenaRemake.Foundation.GameStart.ArenaCommerceTransactionKindV01.Heal);
            return commerceRuntime.QuoteTempleHealForTime(productRpgState, request.WorldTime);
        }

        /// <summary>
        /// The cure mask is passed through unchanged, so the commerce runtime decides which bits it
        /// prices.
        /// </summary>
        public uint QuoteActiveTempleCure(byte cureMask)
        {
            EnsureCommerceRuntime();
            var request = CreateActiveServiceRequest(
                TesArenaRemake.Foundation.GameStart.ArenaCommerceTransactionKindV01.Cure);
            return commerceRuntime.QuoteTempleCureForTime(productRpgState, cureMask, request.WorldTime);
        }

        public uint QuoteActiveTempleBlessMinimum()
        {
            EnsureCommerceRuntime();
            var request = CreateActiveServiceRequest(
                TesArenaRemake.Foundation.GameStart.ArenaCommerceTransactionKindV01.Bless);
            return commerceRuntime.QuoteTempleBlessMinimumForTime(productRpgState, request.WorldTime);
        }

        /// <summary>
        /// No world time is involved, so this sale price depends only on the item and the commerce
        /// runtime's tables.
        /// </summary>
        public uint QuoteInventorySale(TesArenaRemake.Foundation.ItemRuntime.ArenaItemInstanceV01 item)
        {
            EnsureCommerceRuntime();
            return commerceRuntime.QuoteOrdinaryEquipmentSale(item);
        }

        /// <summary>
        /// Calls a static method, so unlike the other quotes it neither needs bound product state
        /// nor creates the commerce runtime.
        /// </summary>
        public TesArenaRemake.Foundation.TownServices.ArenaRepairQuote QuoteEquipmentRepair(
            TesArenaRemake.Foundation.ItemRuntime.ArenaItemInstanceV01 item)
        {
            return TesArenaRemake.Foundation.GameStart.ArenaCommerceRuntimeV01.QuoteEquipmentRepair(item);
        }

        /// <summary>
        /// The identification price takes the item plus the world time of an Identify request for
        /// the active service; the RPG state is not passed.
        /// </summary>
        public uint QuoteActiveGuildIdentification(
            TesArenaRemake.Foundation.ItemRuntime.ArenaItemInstanceV01 item)
        {
            EnsureCommerceRuntime();
            var request = CreateActiveServiceRequest(
                TesArenaRemake.Foundation.GameStart.ArenaCommerceTransactionKindV01.Identify);
            return commerceRuntime.QuoteGuildIdentificationForTime(item, request.WorldTime);
        }

        /// <summary>
        /// The price comes from the spell id and the world time of a SpellPurchase request.
        /// </summary>
        public uint QuoteMagesGuildSpell(byte spellId)
        {
            EnsureCommerceRuntime();
            var request = CreateActiveServiceRequest(
                TesArenaRemake.Foundation.GameStart.ArenaCommerceTransactionKindV01.SpellPurchase);
            return commerceRuntime.QuoteMagesGuildSpell(spellId, request.WorldTime);
        }

        /// <summary>
        /// Null ActiveService yields a null Family, which is not equal to MagesGuild, so having no
        /// active service also throws ACTIVE_MAGES_GUILD_REQUIRED. The character's class id is
        /// passed so the spellmaker can canonicalize against it.
        /// </summary>
        public TesArenaRemake.Foundation.RpgSystems.ArenaCustomSpellSpecificationV01
            CanonicalizeMagesGuildCustomSpell(
                TesArenaRemake.Foundation.RpgSystems.ArenaCustomSpellSpecificationV01 specification)
        {
            EnsureCommerceRuntime();
            if (ActiveService?.Family !=
                TesArenaRemake.Foundation.GameStart.ArenaServiceFamilyV01.MagesGuild)
            {
                throw new InvalidOperationException("ACTIVE_MAGES_GUILD_REQUIRED");
            }
            return TesArenaRemake.Foundation.RpgSystems.ArenaSpellmakerRuntimeV01
                .CreateCanonicalCustomSpell(
                    productRegistry,
                    productRpgState.ClassId,
                    specification);
        }

        /// <summary>
        /// Canonicalizes first, so the same Mages Guild check and class rules apply, then
        /// Base64-encodes the serialized record, giving a string of the kind
        /// QuoteMagesGuildCustomSpell takes.
        /// </summary>
        public string SerializeMagesGuildCustomSpell(
            TesArenaRemake.Foundation.RpgSystems.ArenaCustomSpellSpecificationV01 specification)
        {
            TesArenaRemake.Foundation.RpgSystems.ArenaCustomSpellSpecificationV01 created =
                CanonicalizeMagesGuildCustomSpell(specification);
            return Convert.ToBase64String(
                TesArenaRemake.Foundation.RpgSystems.ArenaSpellmakerRuntimeV01
                    .SerializeCustomSpell(productRegistry, created));
        }

        /// <summary>
        /// Repeats the Mages Guild family check before pricing the Base64 record against the
        /// current RPG state.
        /// </summary>
        public uint QuoteMagesGuildCustomSpell(string customSpellRecordBase64)
        {
            EnsureCommerceRuntime();
            if (ActiveService?.Family !=
                TesArenaRemake.Foundation.GameStart.ArenaServiceFamilyV01.MagesGuild)
            {
                throw new InvalidOperationException("ACTIVE_MAGES_GUILD_REQUIRED");
            }
            return commerceRuntime.QuoteMagesGuildCustomSpell(
                productRpgState,
                customSpellRecordBase64);
        }

        /// <summary>
        /// Checks only the registry and RPG state, without EnsureCommerceRuntime, so it works when
        /// engines are unbound and never creates the commerce runtime.
        /// </summary>
        public IReadOnlyList<TesArenaRemake.Foundation.RpgSystems.ArenaSpellDefinitionV01>
            KnownProductSpells()
        {
            if (productRegistry == null || productRpgState == null)
            {
                throw new InvalidOperationException("UNIVERSAL_PRODUCT_STATE_NOT_BOUND");
            }
            return TesArenaRemake.Foundation.RpgSystems.ArenaSpellmakerRuntimeV01.KnownSpells(
                productRegistry,
                productRpgState);
        }

        /// <summary>
        /// Lists spells for the active service and RPG state; a missing active service throws
        /// ACTIVE_SERVICE_REQUIRED after EnsureCommerceRuntime has run.
        /// </summary>
        public IReadOnlyList<TesArenaRemake.Foundation.RpgSystems.ArenaSpellDefinitionV01>
            AvailableMagesGuildSpells()
        {
            EnsureCommerceRuntime();
            return commerceRuntime.AvailableMagesGuildSpells(
                ActiveService ?? throw new InvalidOperationException("ACTIVE_SERVICE_REQUIRED"),
                productRpgState ?? throw new InvalidOperationException("RPG_STATE_REQUIRED"));
        }

        /// <summary>
        /// Opens a negotiation on the commerce engine for the active service, passing the caller's
        /// base price and optional stock entry with the world time of a request of the same kind.
        /// </summary>
        public TesArenaRemake.Foundation.GameStart.ArenaCommerceNegotiationSessionV01
            BeginActiveServiceNegotiation(
                TesArenaRemake.Foundation.GameStart.ArenaCommerceTransactionKindV01 kind,
                uint basePrice,
                string stockEntryId = "")
        {
            EnsureCommerceRuntime();
            TesArenaRemake.Foundation.GameStart.ArenaServiceInstanceStateV01 service = ActiveService
                ?? throw new InvalidOperationException("ACTIVE_SERVICE_REQUIRED");
            // The id uses the next transaction sequence without advancing it; with generation 7,
            // TransactionSequence 4 and kind Heal it reads NEGOTIATION:7:5:Heal.
            string negotiationId =
                "NEGOTIATION:" +
                state.ItemRuntime.GameSessionGenerationId + ":" +
                (productEngines.Commerce.TransactionSequence + 1L) + ":" + kind;
            TesArenaRemake.Foundation.GameStart.ArenaCommerceTransactionRequestV01 request =
                CreateActiveServiceRequest(kind);
            return commerceRuntime.BeginNegotiation(
                productEngines.Commerce,
                productRpgState,
                negotiationId,
                service.ServiceStableId,
                kind,
                basePrice,
                stockEntryId,
                request.WorldTime);
        }

        /// <summary>
        /// The offer is a ushort, so callers can express at most 65535; the outcome from the
        /// commerce runtime is returned as-is.
        /// </summary>
        public TesArenaRemake.Foundation.TownServices.ArenaNegotiationOutcome
            SubmitActiveServiceNegotiation(string negotiationId, ushort displayedOffer)
        {
            EnsureCommerceRuntime();
            return commerceRuntime.SubmitNegotiationOffer(
                productEngines.Commerce,
                productRpgState,
                negotiationId,
                displayedOffer);
        }

        /// <summary>
        /// Cancel returns a full negotiation outcome, while Abandon below reports only whether the
        /// commerce runtime accepted it.
        /// </summary>
        public TesArenaRemake.Foundation.TownServices.ArenaNegotiationOutcome
            CancelActiveServiceNegotiation(string negotiationId)
        {
            EnsureCommerceRuntime();
            return commerceRuntime.CancelNegotiation(productEngines.Commerce, negotiationId);
        }

        public bool AbandonActiveServiceNegotiation(string negotiationId)
        {
            EnsureCommerceRuntime();
            return commerceRuntime.AbandonNegotiation(productEngines.Commerce, negotiationId);
        }
        /// <summary>
        /// Throws unless the request names the active service by exact ordinal stable-id match and
        /// the same service family; a null active service throws first.
        /// </summary>
        private void EnsureActiveCommerceBoundary(
            TesArenaRemake.Foundation.GameStart.ArenaCommerceTransactionRequestV01 request)
        {
            EnsureCommerceRuntime();
            TesArenaRemake.Foundation.GameStart.ArenaServiceInstanceStateV01 service = ActiveService
                ?? throw new InvalidOperationException("ACTIVE_SERVICE_REQUIRED");
            if (!string.Equals(request.ServiceStableId, service.ServiceStableId, StringComparison.Ordinal) ||
                request.ServiceFamily != service.Family)
            {
                throw new InvalidOperationException("ACTIVE_SERVICE_REQUEST_IDENTITY_MISMATCH");
            }
        }

        /// <summary>
        /// Creates the commerce runtime once and caches it in commerceRuntime, so later calls reuse
        /// the same instance and its settings.
        /// </summary>
        private void EnsureCommerceRuntime()
        {
            if (productRpgState == null || productRegistry == null || productEngines == null)
            {
                throw new InvalidOperationException("UNIVERSAL_PRODUCT_STATE_NOT_BOUND");
            }
            if (commerceRuntime == null)
            {
                // The class and race ids are copied into the permission authority as strings at
                // creation time, so they reflect productRpgState as it was on first use. The eight
                // price tables are passed by position and must stay in the constructor's order.
                commerceRuntime = new TesArenaRemake.Foundation.GameStart.ArenaCommerceRuntimeV01(
                    itemCatalog,
                    new TesArenaRemake.Foundation.ItemRuntime.ArenaDefinitionEquipmentPermissionAuthorityV01
                    {
                        ClassId = productRpgState.ClassId.ToString(),
                        RaceId = productRpgState.RaceId.ToString()
                    },
                    productRegistry,
                    TesArenaRemake.Foundation.GameStart.ArenaOriginalHolidayRuntimeV01.InnRoomPriceQuarters,
                    TesArenaRemake.Foundation.GameStart.ArenaOriginalHolidayRuntimeV01.TempleHealingPriceQuarters,
                    TesArenaRemake.Foundation.GameStart.ArenaOriginalHolidayRuntimeV01.TempleCurePriceQuarters,
                    TesArenaRemake.Foundation.GameStart.ArenaOriginalHolidayRuntimeV01.TempleDonationMinimumQuarters,
                    TesArenaRemake.Foundation.GameStart.ArenaOriginalHolidayRuntimeV01.GuildServicePriceQuarters,
                    TesArenaRemake.Foundation.GameStart.ArenaOriginalHolidayRuntimeV01.GuildStockPriceQuarters,
                    TesArenaRemake.Foundation.GameStart.ArenaOriginalHolidayRuntimeV01.EquipmentStockPriceQuarters,
                    TesArenaRemake.Foundation.GameStart.ArenaOriginalHolidayRuntimeV01.InnDrinkPriceQuarters);
            }
        }

        /// <summary>
        /// Mirrors EnsureCommerceRuntime for theft but needs no registry, so only RPG state and
        /// engines are checked.
        /// </summary>
        private void EnsureTheftRuntime()
        {
            if (productRpgState == null || productEngines == null)
            {
                throw new InvalidOperationException("UNIVERSAL_PRODUCT_STATE_NOT_BOUND");
            }
            if (theftRuntime == null)
            {
                theftRuntime = new TesArenaRemake.Foundation.GameStart.ArenaTheftRuntimeV01(
                    itemCatalog,
                    new TesArenaRemake.Foundation
                        .ItemRuntime.ArenaDefinitionEquipmentPermissionAuthorityV01
                    {
                        ClassId = productRpgState.ClassId.ToString(),
                        RaceId = productRpgState.RaceId.ToString()
                    });
            }
        }

        /// <summary>
        /// Only Shop and Mages Guild stock can be targeted; any other family returns a
        /// MissingOrInvalid receipt without creating the theft runtime, advancing the counter or
        /// touching Status.
        /// </summary>
        public TesArenaRemake.Foundation.GameStart.ArenaTheftTransactionReceiptV01
            AttemptActiveServiceStockTheft(string stockEntryId)
        {
            var service = ActiveService ?? throw new InvalidOperationException("ACTIVE_SERVICE_REQUIRED");
            switch (service.Family)
            {
                case TesArenaRemake.Foundation.GameStart.ArenaServiceFamilyV01.Shop:
                case TesArenaRemake.Foundation.GameStart.ArenaServiceFamilyV01.MagesGuild:
                    EnsureTheftRuntime();
                    // The counter is pre-incremented, so ids are unique per controller; with
                    // generation 7, counter 2, service S and entry X the id is SHOP_THEFT:7:3:S:X.
                    // Difficulty clamps VenueValue to at least 1, so a venue value of 0 becomes 1.
                    // The current player and service versions are captured.
                    var request = new TesArenaRemake.Foundation.GameStart.ArenaShopTheftRequestV01
                    {
                        TransactionId =
                            "SHOP_THEFT:" + state.ItemRuntime.GameSessionGenerationId + ":" +
                            (++theftInteractionSequence) + ":" + service.ServiceStableId + ":" + stockEntryId,
                        ServiceStableId = service.ServiceStableId,
                        ServiceFamily = service.Family,
                        StockEntryId = stockEntryId,
                        Quantity = 1,
                        TargetDifficulty = Math.Max(1, (int)service.VenueValue),
                        ExpectedPlayerStateVersion = productEngines.Commerce.PlayerStateVersion,
                        ExpectedServiceStateVersion = service.Version
                    };
                    // The theft runtime receives the theft and commerce engines plus the item
                    // runtime, so the attempt can change inventory and commerce state together.
                    TesArenaRemake.Foundation.GameStart.ArenaTheftTransactionReceiptV01 receipt =
                        theftRuntime.AttemptShopTheft(
                            productEngines.Theft,
                            productEngines.Commerce,
                            state.ItemRuntime,
                            productRpgState,
                            request);
                    // Projection and vitals are refreshed after every supported attempt,
                    // successful or not, before the guard response and status are set.
                    SynchronizeProductProjection();
                    ProjectCanonicalVitalsToPlayable();
                    // A noticed theft hands its transaction id to SubmitNoticedTheft, which
                    // ignores repeats of the same id.
                    if (receipt.Noticed)
                    {
                        SubmitNoticedTheft(receipt.TransactionId);
                    }
                    Status = receipt.ResultCode;
                    return receipt;
                default:
                    return new TesArenaRemake.Foundation.GameStart.ArenaTheftTransactionReceiptV01
                    {
                        TransactionId = "SHOP_THEFT_UNSUPPORTED_SERVICE",
                        Outcome = TesArenaRemake.Foundation.GameStart.ArenaTheftOutcomeKindV01.MissingOrInvalid,
                        ResultCode = "SHOP_STOCK_NOT_STEALABLE",
                        TargetStableId = stockEntryId
                    };
            }
        }

        /// <summary>
        /// Inn rooms are the only sneak target; other service families get a MissingOrInvalid
        /// receipt naming the service instead of a stock entry.
        /// </summary>
        public TesArenaRemake.Foundation.GameStart.ArenaTheftTransactionReceiptV01
            AttemptActiveInnRoomSneak(int roomIndex, ushort durationDays = 1)
        {
            TesArenaRemake.Foundation.GameStart.ArenaServiceInstanceStateV01 service = ActiveService
                ?? throw new InvalidOperationException("ACTIVE_SERVICE_REQUIRED");
            if (service.Family != TesArenaRemake.Foundation.GameStart.ArenaServiceFamilyV01.Inn)
            {
                return new TesArenaRemake.Foundation.GameStart.ArenaTheftTransactionReceiptV01
                {
                    TransactionId = "INN_ROOM_SNEAK_UNSUPPORTED_SERVICE",
                    Outcome = TesArenaRemake.Foundation.GameStart.ArenaTheftOutcomeKindV01.MissingOrInvalid,
                    ResultCode = "INN_ROOM_SNEAK_NOT_AVAILABLE",
                    TargetStableId = service.ServiceStableId
                };
            }
            EnsureTheftRuntime();
            // Built like the shop theft request, with the room index as the id suffix and a
            // default stay of one day.
            var request = new TesArenaRemake.Foundation.GameStart.ArenaInnRoomSneakRequestV01
            {
                TransactionId =
                    "INN_ROOM_SNEAK:" + state.ItemRuntime.GameSessionGenerationId + ":" +
                    (++theftInteractionSequence) + ":" + service.ServiceStableId + ":" + roomIndex,
                ServiceStableId = service.ServiceStableId,
                RoomIndex = roomIndex,
                DurationDays = durationDays,
                WorldTime = checked((uint)state.RestCamp.WorldMinutes),
                TargetDifficulty = Math.Max(1, (int)service.VenueValue),
                ExpectedPlayerStateVersion = productEngines.Commerce.PlayerStateVersion,
                ExpectedServiceStateVersion = service.Version
            };
            // Unlike shop theft, the item runtime is not passed here.
            TesArenaRemake.Foundation.GameStart.ArenaTheftTransactionReceiptV01 receipt =
                theftRuntime.AttemptInnRoomSneak(
                    productEngines.Theft,
                    productEngines.Commerce,
                    productRpgState,
                    request);
            SynchronizeProductProjection();
            ProjectCanonicalVitalsToPlayable();
            if (receipt.Noticed)
            {
                SubmitNoticedTheft(receipt.TransactionId);
            }
            Status = receipt.ResultCode;
            return receipt;
        }

        /// <summary>
        /// Returns false for a blank id or one already recorded, so each receipt triggers at most
        /// one guard response. The id is recorded even when guards are already active.
        /// </summary>
        public bool SubmitNoticedTheft(string receiptId)
        {
            if (string.IsNullOrWhiteSpace(receiptId) || !noticedTheftGuardReceipts.Add(receiptId))
            {
                return false;
            }
            // A new guard queue is armed only when no guard response actors are active; otherwise
            // the existing response continues and the call still returns true.
            int activeGuards = SourceActiveGuardResponseActorCount();
            if (activeGuards == 0)
            {
                // The crime origin is the player's current position converted from arena units to
                // cells, not the position of the stolen item.
                ArenaPoint2 crime = PlayerPoint();
                guardOriginCellX = TesArenaRemake.Foundation.ArenaCoordinateBridgeV01.ArenaUnitsToCell(crime.X);
                guardOriginCellY = TesArenaRemake.Foundation.ArenaCoordinateBridgeV01.ArenaUnitsToCell(crime.Y);
                // The queue is reset to a freshly armed state with no pending callback.
                guardQueue = TesArenaRemake.Foundation.Population.ArenaGuardResponseAuthorityV01.ArmQueue();
                guardResponseCallbackKind = GuardResponseCallbackKindV01.None;
            }
            return true;
        }

        /// <summary>
        /// Order matters: paralysis and camera checks first, then one raycast, then component types
        /// in fixed priority. Product routes win over population interactions, actors, map
        /// transitions and doors on the same collider hierarchy.
        /// </summary>
        public bool TryInteract()
        {
            if (PlayerActionsSuppressed)
            {
                Status = "YOU ARE PARALYZED";
                return false;
            }

            if (playerCamera == null)
            {
                return false;
            }

            RaycastHit hit;
            // The ray reaches 1.5 units on every layer and includes trigger colliders, so trigger
            // volumes can be interacted with.
            if (!Physics.Raycast(
                    new Ray(playerCamera.transform.position, playerCamera.transform.forward),
                    out hit,
                    1.5f,
                    ~0,
                    QueryTriggerInteraction.Collide))
            {
                return false;
            }

            ArenaUniversalProductRouteV02 productRoute =
                hit.collider.GetComponentInParent<ArenaUniversalProductRouteV02>();
            if (productRoute != null)
            {
                return HandleUniversalProductRoute(productRoute);
            }

            var interaction = hit.collider.GetComponentInParent<ArenaPopulationInteractionRuntime>();
            if (interaction != null)
            {
                return HandleInteraction(interaction);
            }

            ArenaPopulationActorRuntime actor =
                hit.collider.GetComponentInParent<ArenaPopulationActorRuntime>();
            if (actor != null)
            {
                // A living actor with a quest binding whose objective is observing a random number
                // or reading a book goes to the quest path; every other actor, living or dead,
                // goes to InteractWithCorpse.
                ArenaQuestActorProductBindingV01 questBinding =
                    actor.GetComponent<ArenaQuestActorProductBindingV01>();
                if (questBinding != null && actor.FoundationState.Alive &&
                    (questBinding.ObjectiveKind ==
                     TesArenaRemake.Foundation.GameStart
                         .ArenaGeneratedQuestObjectiveKindV01.ObserveActorRandomNumber ||
                     questBinding.ObjectiveKind ==
                     TesArenaRemake.Foundation.GameStart
                         .ArenaGeneratedQuestObjectiveKindV01.ReadBook))
                {
                    return InteractWithQuestActor(actor, questBinding);
                }
                return InteractWithCorpse(actor);
            }

            // Without a map generator neither map transitions nor doors can be resolved, but
            // routes, interactions and actors above are still handled.
            if (MapGenerator == null)
            {
                return false;
            }

            ArenaMapTransitionRuntimeV01 transitionRuntime =
                hit.collider.GetComponentInParent<ArenaMapTransitionRuntimeV01>();
            if (transitionRuntime != null)
            {
                // Transitions need the player's CharacterController; if none is found the
                // interaction fails without activating.
                var controller = playerCamera.GetComponentInParent<CharacterController>();
                return controller != null && transitionRuntime.TryActivateFromInteraction(controller);
            }

            // A door matches when the hit collider is the door collider itself or sits below its
            // transform, so child colliders also open the door.
            int doorIndex = Array.FindIndex(
                MapGenerator.DoorColliders,
                value => value == hit.collider ||
                         hit.collider.transform.IsChildOf(value.transform));
            if (doorIndex < 0)
            {
                return false;
            }

            return TryOpenDoorFromReview(doorIndex, playerCamera.transform.position);
        }

        /// <summary>
        /// Rejects an unaccepted or id-less route, or unbound product state, with a single status
        /// message before any runtime is touched.
        /// </summary>
        public bool HandleUniversalProductRoute(ArenaUniversalProductRouteV02 route)
        {
            if (route == null || !route.SourceAuthorityAccepted ||
                string.IsNullOrWhiteSpace(route.StableId) ||
                productEngines == null || productRpgState == null)
            {
                Status = "SOURCE AUTHORITY REQUIRED";
                return false;
            }

            // Predicts the next item transaction sequence without advancing it; generation 7,
            // route R and sequence 9 give ROUTE:7:R:10. Only the Service and Dialogue branches use
            // this id.
            string transactionId =
                "ROUTE:" + state.ItemRuntime.GameSessionGenerationId + ":" +
                route.StableId + ":" + (state.ItemRuntime.TransactionSequence + 1L);
            switch (route.RouteKind)
            {
                case ArenaUniversalProductRouteKindV02.Interaction:
                    // A non-negative effect id marks a route that needs a world spell, and this
                    // path does not supply one; negative ids mean no spell is needed.
                    if (route.RequiredWorldSpellEffectId >= 0)
                    {
                        Status = "MAGIC IS REQUIRED";
                        return false;
                    }
                    // The transition is given the expected and destination states for the current
                    // map generation; a false result leaves the route unchanged and reports
                    // NOTHING HAPPENS.
                    if (!TesArenaRemake.Foundation.GameStart.ArenaUniversalInteractionRuntimeV01.Transition(
                            productEngines,
                            route.StableId,
                            route.InteractionKind,
                            state.ItemRuntime.MapGenerationId,
                            route.ExpectedState,
                            route.DestinationState))
                    {
                        Status = "NOTHING HAPPENS";
                        return false;
                    }
                    // Damage is applied only after the state transition has succeeded, and vitals
                    // are projected even when the damage is not committed. The method returns true
                    // in both cases.
                    if (route.EnvironmentalDamage > 0)
                    {
                        var damage = TesArenaRemake.Foundation.GameStart
                            .ArenaEnvironmentalDamageProductRuntimeV02.Apply(
                                productRpgState,
                                route.EnvironmentalDamage);
                        ProjectCanonicalVitalsToPlayable();
                        Status = damage.Committed
                            ? "YOU SUFFER " + damage.DamageApplied + " DAMAGE"
                            : damage.Code;
                    }
                    else
                    {
                        Status = route.DestinationState;
                    }
                    return true;

                case ArenaUniversalProductRouteKindV02.Service:
                    return ExecuteProductServiceRoute(route, transactionId);

                case ArenaUniversalProductRouteKindV02.Dialogue:
                    if (string.IsNullOrWhiteSpace(route.DialogueVariableId))
                    {
                        Status = "DIALOGUE AUTHORITY REQUIRED";
                        return false;
                    }
                    // The dialogue variable is set under the route transaction id, and Status
                    // shows the variable's current value whether or not the change was committed.
                    var dialogue = TesArenaRemake.Foundation.GameStart.ArenaDialogueStateRuntimeV01.Set(
                        productEngines,
                        transactionId,
                        route.DialogueVariableId,
                        route.DialogueValue);
                    Status = dialogue.CurrentValue;
                    return dialogue.Committed;

                case ArenaUniversalProductRouteKindV02.Quest:
                    var quest = TesArenaRemake.Foundation.GameStart.ArenaQuestStateRuntimeV01.Transition(
                        productEngines,
                        route.QuestId,
                        route.QuestExpectedState,
                        route.QuestDestinationState);
                    Status = quest.Code;
                    return quest.Committed;

                case ArenaUniversalProductRouteKindV02.Cinematic:
                    // Enqueue returns false for an event already queued, which is reported but
                    // leaves no other state changed here.
                    bool queued = TesArenaRemake.Foundation.GameStart.ArenaCinematicQueueRuntimeV01.Enqueue(
                        productEngines,
                        new TesArenaRemake.Foundation.GameStart.ArenaCinematicQueueEntryV01
                        {
                            EventId = route.CinematicEventId,
                            TriggerId = route.StableId,
                            GameSessionGenerationId = state.ItemRuntime.GameSessionGenerationId,
                            CharacterGenerationId = state.ItemRuntime.CharacterGenerationId,
                            PostAction = route.CinematicPostAction
                        });
                    Status = queued ? "CINEMATIC EVENT QUEUED" : "CINEMATIC EVENT ALREADY QUEUED";
                    return queued;

                case ArenaUniversalProductRouteKindV02.Campaign:
                    var campaign = TesArenaRemake.Foundation.GameStart.ArenaCampaignStateRuntimeV02.Transition(
                        productEngines,
                        route.CampaignStateId,
                        route.CampaignExpectedState,
                        route.CampaignDestinationState);
                    Status = campaign.Code;
                    return campaign.Committed;

                // Unknown route kinds return false without changing Status.
                default:
                    return false;
            }
        }
    }
}
