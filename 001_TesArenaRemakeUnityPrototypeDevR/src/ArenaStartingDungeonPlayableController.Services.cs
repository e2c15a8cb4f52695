/*
 * Handles the controller's citizen dialogue and town services. CloseCitizenDialogue resets the
 * conversation state. Where-is answers advance the shared runtime RNG and, for distances that
 * inscribe the map, mark the target cell explored and add an automap note, using the parent
 * settlement context when the player asks from inside an interior. OpenService checks a service
 * NPC interaction, readies the commerce runtime and records ActiveServiceId. Every later quote,
 * preview, commit and negotiation call depends on that id through CreateActiveServiceRequest and
 * EnsureActiveCommerceBoundary. Commerce time is state.RestCamp.WorldMinutes and must fit in a
 * uint.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using TesArenaRemake.Foundation;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.ItemRuntime;
using TesArenaRemake.Foundation.TownServices;
using TesArenaRemake.Foundation.Population;
using TesArenaRemake.Foundation.PlayableRuntime;
using TesArenaRemake.Foundation.RpgSystems;
using TesArenaRemake.UnityPrototype.ItemRuntime;
namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    public sealed partial class ArenaStartingDungeonPlayableController : MonoBehaviour
    {
        /// <summary>
        /// Sets every conversation field back to its empty or initial value. OpenActiveInnRumors
        /// calls this before it fills in a new request, so stale choices, topics or where-is
        /// targets from an earlier conversation do not carry over.
        /// </summary>
        public void CloseCitizenDialogue()
        {
            ActiveCitizenDialogue = string.Empty;
            ActiveCitizenDialogueName = string.Empty;
            ActiveCitizenConversationStage =
                ArenaCitizenConversationStageV01.Identity;
            ActiveCitizenDialogueChoices = Array.Empty<string>();
            activeCitizenDialogueRequest = null;
            activeCitizenDialogueRuntime = null;
            activeCitizenDialogueIsOrdinary = false;
            activeCitizenDialogueIsInnRumor = false;
            activeCitizenWhereIsMenuOptions =
                Array.Empty<CitizenWhereIsMenuOptionV01>();
            activeCitizenWhereIsSubmenuTargets =
                Array.Empty<ArenaCitizenWhereIsTargetV01>();
            activeCitizenQuestTopics = Array.Empty<ArenaQuestCitizenTopicV01>();
        }
        /// <summary>
        /// Returns false only when no fallback applies and either the dialogue bridge or the active
        /// request is missing; every other path returns true with the text to show. The fallback
        /// check runs first, so override or fallback text is still given when no bridge is bound.
        /// </summary>
        bool TryResolveActiveCitizenWhereIs(
            ArenaCitizenWhereIsTargetV01 target,
            out string response)
        {
            response = string.Empty;
            // Because && binds tighter than ||, the fallback is taken when the target has its own
            // response text, or when the parent context is in use but no exterior origin is bound.
            // The fallback consumes no RNG and changes no map state.
            if (!string.IsNullOrWhiteSpace(target.ResponseOverride)
                || UsesCitizenDirectionsParent
                    && !citizenDirectionsExteriorOrigin.HasValue)
            {
                Status = "CITIZEN_WHERE_IS_SOURCE_FALLBACK";
                response = string.IsNullOrWhiteSpace(target.ResponseOverride)
                    ? "I'm not sure. Try asking someone outside."
                    : target.ResponseOverride;
                return true;
            }
            if (citizenDialogueBridge == null
                || activeCitizenDialogueRequest == null)
            {
                return false;
            }
            // Seeds the citizen RNG from the runtime RNG's state and consumption count, so the
            // bridge draws continue the same sequence as the rest of the game.
            var sourceRng = new ArenaCitizenRngV01(
                rng.State,
                rng.ConsumptionCount);
            ArenaCitizenDialogueResolutionV01 resolution =
                citizenDialogueBridge.ResolveWhereIs(
                    target.ApproximateDistanceCells,
                    target.Direction,
                    activeCitizenDialogueRequest,
                    sourceRng);
            // Writes the advanced state back to the runtime RNG, the saved state and the active
            // persistent map state, which keeps the three copies in step after the bridge's draws.
            rng = new ArenaRuntimeRng(sourceRng.State)
            {
                ConsumptionCount = sourceRng.ConsumptionCount
            };
            state.RngState = sourceRng.State;
            state.RngConsumptionCount = sourceRng.ConsumptionCount;
            if (activePersistentMapState != null)
            {
                activePersistentMapState.RngState = sourceRng.State;
                activePersistentMapState.RngConsumptionCount =
                    sourceRng.ConsumptionCount;
            }

            // When the parent context is in use, the mark goes into the parent settlement's state
            // and package; otherwise it goes into the active map. The map id falls back to
            // activeMapId when the active state is null.
            ArenaPersistentMapStateV01 constructionState =
                UsesCitizenDirectionsParent
                    ? citizenDirectionsParentState
                    : activePersistentMapState;
            string constructionMapId = UsesCitizenDirectionsParent
                ? citizenDirectionsParentPackage.Identity.MapId
                : constructionState?.MapId ?? activeMapId;
            // WhereIsUsesMapInscription decides from the approximate distance whether this answer
            // also writes to the map. Other answers only return text.
            if (ArenaCitizenConversationAuthorityV01
                .WhereIsUsesMapInscription(target.ApproximateDistanceCells))
            {
                // With a null constructionState, the null-conditional comparison is false. Add's
                // result counts as a change, so a cell that was already explored does not set the
                // flag.
                bool constructionChanged = constructionState?
                    .ExploredCellIds.Add(target.TargetCellId) == true;
                // An annotation needs a bound annotation list, non-negative target cell
                // coordinates and a non-blank map id; if any is missing, only the explored-cell
                // mark can happen.
                if (activeAutomapAnnotations != null
                    && target.TargetCellX >= 0
                    && target.TargetCellY >= 0
                    && !string.IsNullOrWhiteSpace(constructionMapId))
                {
                    // For example, map "M1" and target "T7" give "AUTOMAP-DIRECTION:M1:T7".
                    // BindAutomapAnnotations finds these notes again by this prefix, and the
                    // ordinal duplicate check stops a repeated question from adding a second note.
                    string annotationId =
                        "AUTOMAP-DIRECTION:" + constructionMapId
                        + ":" + target.StableTargetId;
                    if (!activeAutomapAnnotations.Any(value =>
                        string.Equals(
                            value.StableId,
                            annotationId,
                            StringComparison.Ordinal)))
                    {
                        // The location is stored as the cell centre in arena units, and
                        // BindAutomapAnnotations turns it back into cell coordinates with
                        // ArenaUnitsToCell.
                        activeAutomapAnnotations.Add(
                            new ArenaAutomapAnnotationV01
                            {
                                StableId = annotationId,
                                MapId = constructionMapId,
                                Level = target.LevelIndex,
                                Location = new ArenaPoint2(
                                    ArenaCoordinateBridgeV01
                                        .CanonicalCellCenterToArenaUnits(
                                            target.TargetCellX),
                                    ArenaCoordinateBridgeV01
                                        .CanonicalCellCenterToArenaUnits(
                                            target.TargetCellY)),
                                Text = target.DisplayName
                            });
                        constructionChanged = true;
                    }
                }
                // MutationSequence rises at most once per call, and only when a cell or a note was
                // actually added.
                if (constructionChanged && constructionState != null)
                {
                    constructionState.MutationSequence++;
                }
            }
            // The inscription test is run again only to choose the status. The fallback path has
            // already set its own status and returned.
            Status = ArenaCitizenConversationAuthorityV01
                .WhereIsUsesMapInscription(
                    target.ApproximateDistanceCells)
                ? "CITIZEN_WHERE_IS_MAP_INSCRIBED"
                : "CITIZEN_WHERE_IS_DIRECTION_GIVEN";
            response = resolution.Text;
            return true;
        }
        /// <summary>
        /// Keeps a reference to the caller's list, so later where-is answers append to that same
        /// list. If the loaded package matches the active persistent map, this replays that map's
        /// direction notes into its explored cells, which brings the explored set back in line with
        /// notes made earlier.
        /// </summary>
        public void BindAutomapAnnotations(
            IList<ArenaAutomapAnnotationV01> annotations)
        {
            activeAutomapAnnotations = annotations
                ?? throw new ArgumentNullException(nameof(annotations));
            ArenaNormalizedMapPackage package =
                MapGenerator?.LoadedPackage;
            // On a mismatch, or when no package or state is loaded, the list stays bound but
            // nothing is replayed.
            if (package == null
                || activePersistentMapState == null
                || !string.Equals(
                    package.Identity.MapId,
                    activePersistentMapState.MapId,
                    StringComparison.Ordinal))
            {
                return;
            }
            string prefix = "AUTOMAP-DIRECTION:"
                + package.Identity.MapId + ":";
            bool changed = false;
            // Only notes whose MapId equals the loaded map and whose id carries the direction
            // prefix for that map are replayed; other notes stay in the list untouched.
            foreach (ArenaAutomapAnnotationV01 note in annotations.Where(value =>
                value.MapId == package.Identity.MapId
                && value.StableId.StartsWith(
                    prefix,
                    StringComparison.Ordinal)))
            {
                // SingleOrDefault throws if two levels share an index. A note whose level is not
                // in the package is skipped.
                ArenaNormalizedLevel level = package.Levels.SingleOrDefault(
                    value => value.LevelIndex == note.Level);
                if (level == null)
                {
                    continue;
                }
                // This reverses the cell-centre conversion used when the note was written, then
                // looks up the cell at that level and position; a note that matches no cell is
                // skipped.
                int x = ArenaCoordinateBridgeV01.ArenaUnitsToCell(
                    note.Location.X);
                int y = ArenaCoordinateBridgeV01.ArenaUnitsToCell(
                    note.Location.Y);
                ArenaNormalizedCell cell = package.CellRegistry.SingleOrDefault(
                    value => value.LevelIndex == level.LevelIndex
                        && value.X == x
                        && value.Y == y);
                if (cell != null)
                {
                    changed |= activePersistentMapState
                        .ExploredCellIds.Add(cell.CellId);
                }
            }
            // One increment covers the whole replay, whatever the number of cells added.
            if (changed)
            {
                activePersistentMapState.MutationSequence++;
            }
        }
        /// <summary>
        /// Undoes BindCitizenDirectionsParentContext by clearing the interior id, parent package,
        /// parent state and exterior origin together.
        /// </summary>
        public void ClearCitizenDirectionsParentContext()
        {
            citizenDirectionsInteriorMapId = string.Empty;
            citizenDirectionsParentPackage = null;
            citizenDirectionsParentState = null;
            citizenDirectionsExteriorOrigin = null;
        }
        /// <summary>
        /// Links the interior currently loaded to its parent settlement, so where-is answers mark
        /// the settlement map. exteriorOrigin may be null, and then parent-context queries get the
        /// fallback text. parentState may be null, and then annotations still use the parent map id
        /// but no explored cell is added.
        /// </summary>
        public
        void BindCitizenDirectionsParentContext(
            string interiorMapId,
            ArenaNormalizedMapPackage parentPackage,
            ArenaPoint2? exteriorOrigin,
            ArenaPersistentMapStateV01 parentState)
        {
            if (parentPackage == null)
            {
                throw new ArgumentNullException(nameof(parentPackage));
            }
            // The interior id must equal the loaded package's map id, and the parent family must
            // start with "SETTLEMENT_". The parentState clause is checked only when a state is
            // given, and then its MapId must match the parent package.
            if (!string.Equals(
                    interiorMapId,
                    MapGenerator?.LoadedPackage?.Identity.MapId,
                    StringComparison.Ordinal)
                || !parentPackage.Identity.MapFamily.StartsWith(
                    "SETTLEMENT_",
                    StringComparison.Ordinal)
                || parentState != null
                && !string.Equals(
                    parentState.MapId,
                    parentPackage.Identity.MapId,
                    StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    "CITIZEN_DIRECTIONS_PARENT_CONTEXT_MISMATCH");
            }
            // All four fields are stored only after validation, so a call that throws leaves the
            // earlier context as it was.
            citizenDirectionsInteriorMapId = interiorMapId;
            citizenDirectionsParentPackage = parentPackage;
            citizenDirectionsParentState = parentState;
            citizenDirectionsExteriorOrigin = exteriorOrigin;
        }
        /// <summary>
        /// Returns false with a status message instead of throwing when the interaction or the
        /// bound product state is unsuitable. On success, the other members in this file use
        /// ActiveServiceId and ActiveServiceProfileId.
        /// </summary>
        public bool OpenService(ArenaPopulationInteractionRuntime interaction)
        {
            // The interaction must be a service NPC carrying the exact runtime action string, and
            // product engines, RPG state and registry must all be bound.
            if (interaction == null
                || interaction.Kind !=
                    ArenaPopulationInteractionKind.ServiceNpc
                || !string.Equals(
                    interaction.RuntimeAction,
                    "SERVICE_INTERACTION_FOUNDATION_V01",
                    StringComparison.Ordinal)
                || productEngines == null
                || productRpgState == null
                || productRegistry == null)
            {
                Status = "SERVICE AUTHORITY REQUIRED";
                return false;
            }

            // The semantic role must resolve to a binding whose family and profile id match the
            // ones the interaction carries. Any disagreement rejects the service.
            if (!ArenaServiceNpcAuthorityV01.TryResolve(
                    interaction.SemanticRole,
                    out ArenaServiceNpcBindingV01 binding)
                || binding == null
                || binding.Family != interaction.ServiceFamily
                || !string.Equals(
                    binding.ServiceProfileId,
                    interaction.ServiceProfileId,
                    StringComparison.Ordinal))
            {
                Status = "SERVICE SEMANTIC IDENTITY MISMATCH";
                return false;
            }

            EnsureCommerceRuntime();
            // For example, map "M", level "L" and instance "N3" give "SERVICE:M:L:N3", so the same
            // NPC on the same map and level always maps to the same service id.
            string stableId = string.Join(
                ":",
                "SERVICE",
                activeMapId,
                activeLevelId,
                interaction.StableInstanceId);
            long timeMinutes = state.RestCamp.WorldMinutes;
            // Commerce takes a uint clock, so negative times or times above uint.MaxValue are
            // rejected here; after this guard the checked cast below cannot overflow.
            if (timeMinutes < 0L || timeMinutes > uint.MaxValue)
            {
                Status = "SOURCE COMMERCE CLOCK WIDTH EXCEEDED";
                return false;
            }
            (uint buildingRecordSeed, bool recordAvailable) =
                ResolveInnDrinkBuildingRecordSeed(
                    interaction,
                    binding.Family);
            // The building record seed from ResolveInnDrinkBuildingRecordSeed and its availability
            // flag are passed in together with the validated time and the NPC's instance id.
            commerceRuntime.EnsureServiceReady(
                productEngines.Commerce,
                productRpgState,
                stableId,
                binding.Family,
                checked((uint)timeMinutes),
                interaction.StableInstanceId,
                buildingRecordSeed,
                recordAvailable);
            ActiveServiceId = stableId;
            ActiveServiceProfileId = binding.ServiceProfileId;
            // Clears any open container, so the service screen and a container are not both
            // active.
            ActiveContainerId = "";
            Status = "SERVICE READY — " + binding.Family;
            return true;
        }

        (uint BuildingRecordSeed, bool BuildingRecordAvailable)
            ResolveInnDrinkBuildingRecordSeed(
                ArenaPopulationInteractionRuntime interaction,
                ArenaServiceFamilyV01 family)
        {
            // An inn inside an interior that the settlement index can provide must have a
            // building-name binding of family "TAVERN" under its parent map; if it has none, this
            // throws instead of falling back.
            if (family == ArenaServiceFamilyV01.Inn)
            {
                ArenaSettlementExactSourceIndexV01 settlementIndex =
                    ArenaDirectSourceRuntimeV01.SettlementSourceIndex;
                if (settlementIndex.CanProvideInterior(activeMapId))
                {
                    if (!ResolveCitizenBuildingNames(
                            settlementIndex.RequireInterior(activeMapId)
                            .ParentMapId)
                        .TryGetValue(
                            activeMapId,
                            out ArenaSettlementBuildingNameBindingV01 binding)
                        || !string.Equals(
                            binding.BuildingFamily,
                            "TAVERN",
                            StringComparison.Ordinal))
                    {
                        throw new InvalidOperationException(
                            "SOURCE_INN_BUILDING_RECORD_REQUIRED");
                    }
                    return (
                        ArenaSettlementBuildingNameAuthorityV01
                            .SourceBuildingRecordDword(binding),
                        true);
                }
            }
            // Non-inn families, and inns whose interior the index cannot provide, get a seed
            // derived from the map, level, source cell and instance id, flagged as having no
            // building record.
            return (
                ArenaOriginalInnDrinkAuthorityV01
                    .DeriveBuildingRecordSeed(
                        activeMapId,
                        activeLevelId,
                        interaction.SourceCellX,
                        interaction.SourceCellY,
                        interaction.StableInstanceId),
                false);
        }
        /// <summary>
        /// Abandons open negotiations only when a service is open and the runtimes exist; both ids
        /// are cleared in every case, and ActiveContainerId is left alone.
        /// </summary>
        public void CloseActiveService()
        {
            if (ActiveServiceId.Length > 0
                && commerceRuntime != null
                && productEngines != null)
            {
                commerceRuntime.AbandonServiceNegotiations(
                    productEngines.Commerce,
                    ActiveServiceId);
            }
            ActiveServiceId = string.Empty;
            ActiveServiceProfileId = string.Empty;
        }
        /// <summary>
        /// Builds the canonical transaction envelope for the currently open
        /// service.
        /// </summary>
        public ArenaCommerceTransactionRequestV01
            CreateActiveServiceRequest(
                ArenaCommerceTransactionKindV01 kind)
        {
            // Throws rather than setting a status, because callers rely on getting a valid
            // request. The id uses the next transaction sequence: session "G", sequence 4 and
            // StockPurchase give "COMMERCE:G:5:StockPurchase". The current player and service
            // versions are recorded as the expected ones.
            ArenaServiceInstanceStateV01 service = ActiveService
                ?? throw new InvalidOperationException(
                    "ACTIVE_SERVICE_REQUIRED");
            ArenaCommerceStateV01 commerce =
                productEngines.Commerce;
            long timeMinutes = state.RestCamp.WorldMinutes;
            if (timeMinutes < 0L || timeMinutes > uint.MaxValue)
            {
                throw new InvalidOperationException(
                    "SOURCE_COMMERCE_CLOCK_WIDTH_EXCEEDED");
            }
            return new ArenaCommerceTransactionRequestV01
            {
                TransactionId = string.Format(
                    "COMMERCE:{0}:{1}:{2}",
                    state.ItemRuntime.GameSessionGenerationId,
                    commerce.TransactionSequence + 1L,
                    kind),
                GameSessionGenerationId =
                    state.ItemRuntime.GameSessionGenerationId,
                ServiceStableId = service.ServiceStableId,
                ServiceFamily = service.Family,
                Kind = kind,
                ExpectedPlayerStateVersion = commerce.PlayerStateVersion,
                ExpectedServiceStateVersion = service.Version,
                WorldTime = checked((uint)timeMinutes)
            };
        }
        /// <summary>
        /// Previews a transaction request against the currently open service.
        /// </summary>
        public ArenaCommerceTransactionPreviewV01 PreviewActiveService(
            ArenaCommerceTransactionRequestV01 request)
        {
            // Checks that the request names the open service's id and family before the runtime
            // previews it.
            EnsureActiveCommerceBoundary(request);
            return commerceRuntime.Preview(
                productEngines.Commerce,
                state.ItemRuntime,
                productRpgState,
                request);
        }
        /// <summary>
        /// Commits a transaction request against the currently open service
        /// and refreshes the product projection and vitals when committed.
        /// </summary>
        public ArenaCommerceTransactionReceiptV01 CommitActiveService(
            ArenaCommerceTransactionRequestV01 request)
        {
            EnsureActiveCommerceBoundary(request);
            ArenaCommerceTransactionReceiptV01 receipt =
                commerceRuntime.Commit(
                    productEngines.Commerce,
                    state.ItemRuntime,
                    productRpgState,
                    request);
            // Status gets the result code whether or not the commit went through; the product
            // projection and vitals are refreshed only after a committed receipt.
            Status = receipt.ResultCode;
            if (receipt.Committed)
            {
                SynchronizeProductProjection();
                ProjectCanonicalVitalsToPlayable();
            }
            return receipt;
        }
        /// <summary>
        /// The request is built only for its validated WorldTime, so this quote throws when no
        /// service is open or the clock is out of range.
        /// </summary>
        public uint QuoteActiveStockPurchase(
            ArenaCommerceStockEntryV01 stock,
            int quantity = 1)
        {
            EnsureCommerceRuntime();
            ArenaCommerceTransactionRequestV01 request =
                CreateActiveServiceRequest(
                    ArenaCommerceTransactionKindV01.StockPurchase);
            return commerceRuntime.QuoteStockPurchase(
                stock,
                quantity,
                request.WorldTime);
        }
        /// <summary>
        /// Like the other active quotes, this prices the room at the clock time validated by
        /// CreateActiveServiceRequest.
        /// </summary>
        public uint QuoteActiveInnRoom(int roomIndex, ushort durationDays)
        {
            EnsureCommerceRuntime();
            ArenaCommerceTransactionRequestV01 request =
                CreateActiveServiceRequest(
                    ArenaCommerceTransactionKindV01.InnRoom);
            return commerceRuntime.QuoteInnRoomForTime(
                roomIndex,
                durationDays,
                request.WorldTime);
        }

        /// <summary>
        /// Builds an inn-room request only to get the validated world time, then asks whether that
        /// time is a complimentary day.
        /// </summary>
        public bool IsActiveInnComplimentaryDay()
        {
            EnsureCommerceRuntime();
            ArenaCommerceTransactionRequestV01 request =
                CreateActiveServiceRequest(
                    ArenaCommerceTransactionKindV01.InnRoom);
            return commerceRuntime.IsComplimentaryInnDay(request.WorldTime);
        }
        /// <summary>
        /// The drink list depends on the open service instance and on the time taken from the
        /// request.
        /// </summary>
        public IReadOnlyList<ArenaInnDrinkOfferV01> ActiveInnDrinks()
        {
            EnsureCommerceRuntime();
            ArenaCommerceTransactionRequestV01 request =
                CreateActiveServiceRequest(
                    ArenaCommerceTransactionKindV01.InnDrink);
            return commerceRuntime.AvailableInnDrinks(
                ActiveService ?? throw new InvalidOperationException(
                    "ACTIVE_SERVICE_REQUIRED"),
                request.WorldTime);
        }
        /// <summary>
        /// The drink id is passed through unchanged; the price is worked out for the open service
        /// at the request's time.
        /// </summary>
        public uint QuoteActiveInnDrink(byte originalDrinkId)
        {
            EnsureCommerceRuntime();
            ArenaCommerceTransactionRequestV01 request =
                CreateActiveServiceRequest(
                    ArenaCommerceTransactionKindV01.InnDrink);
            return commerceRuntime.QuoteInnDrink(
                ActiveService ?? throw new InvalidOperationException(
                    "ACTIVE_SERVICE_REQUIRED"),
                originalDrinkId,
                request.WorldTime);
        }
        /// <summary>
        /// Temple quotes are priced from the player's RPG state at the validated world time.
        /// </summary>
        public uint QuoteActiveTempleHealing()
        {
            EnsureCommerceRuntime();
            var request = CreateActiveServiceRequest(
                ArenaCommerceTransactionKindV01.TempleHeal);
            return commerceRuntime.QuoteTempleHealForTime(
                productRpgState,
                request.WorldTime);
        }
        /// <summary>
        /// cureMask goes straight to the runtime, which prices the cure against the player's RPG
        /// state.
        /// </summary>
        public uint QuoteActiveTempleCure(byte cureMask)
        {
            EnsureCommerceRuntime();
            var request = CreateActiveServiceRequest(
                ArenaCommerceTransactionKindV01.TempleCure);
            return commerceRuntime.QuoteTempleCureForTime(
                productRpgState,
                cureMask,
                request.WorldTime);
        }
        /// <summary>
        /// Returns the lowest blessing price from the RPG state at the current validated time.
        /// </summary>
        public uint QuoteActiveTempleBlessMinimum()
        {
            EnsureCommerceRuntime();
            var request = CreateActiveServiceRequest(
                ArenaCommerceTransactionKindV01.TempleBless);
            return commerceRuntime.QuoteTempleBlessMinimumForTime(
                productRpgState,
                request.WorldTime);
        }
        /// <summary>
        /// Needs no open service and no clock check; only the commerce runtime must exist.
        /// </summary>
        public uint QuoteInventorySale(ArenaItemInstanceV01 item)
        {
            EnsureCommerceRuntime();
            return commerceRuntime.QuoteOrdinaryEquipmentSale(item);
        }
        /// <summary>
        /// Static and catalog-based, so it works without a commerce runtime or an open service.
        /// </summary>
        public ArenaRepairQuote QuoteEquipmentRepair(ArenaItemInstanceV01 item)
        {
            return ArenaCommerceRuntimeV01.QuoteEquipmentRepair(item, itemCatalog);
        }
        /// <summary>
        /// Needs an open service for the validated time; the item itself is passed through to the
        /// runtime.
        /// </summary>
        public uint QuoteActiveGuildIdentification(ArenaItemInstanceV01 item)
        {
            EnsureCommerceRuntime();
            var request = CreateActiveServiceRequest(
                ArenaCommerceTransactionKindV01.GuildIdentification);
            return commerceRuntime.QuoteGuildIdentificationForTime(
                item,
                request.WorldTime);
        }

        /// <summary>
        /// Builds a spell-purchase request only to reach its validated world time.
        /// </summary>
        public uint QuoteMagesGuildSpell(byte spellId)
        {
            EnsureCommerceRuntime();
            var request = CreateActiveServiceRequest(
                ArenaCommerceTransactionKindV01.MagesGuildSpellPurchase);
            return commerceRuntime.QuoteMagesGuildSpell(
                spellId,
                request.WorldTime);
        }

        /// <summary>
        /// Requires the open service to be a mages guild, then canonicalizes the specification
        /// against the registry and the player's class id.
        /// </summary>
        public ArenaCustomSpellSpecificationV01
            CanonicalizeMagesGuildCustomSpell(
                ArenaCustomSpellSpecificationV01 specification)
        {
            EnsureCommerceRuntime();
            if (ActiveService?.Family != ArenaServiceFamilyV01.MageGuild)
            {
                throw new InvalidOperationException(
                    "ACTIVE_MAGES_GUILD_REQUIRED");
            }
            return ArenaSpellmakerRuntimeV01.CreateCanonicalCustomSpell(
                productRegistry,
                productRpgState.ClassId,
                specification);
        }

        /// <summary>
        /// Canonicalizes first, so the Base64 text always encodes the canonical record;
        /// QuoteMagesGuildCustomSpell takes this string form.
        /// </summary>
        public string SerializeMagesGuildCustomSpell(
            ArenaCustomSpellSpecificationV01 specification)
        {
            ArenaCustomSpellSpecificationV01 canonical =
                CanonicalizeMagesGuildCustomSpell(specification);
            return Convert.ToBase64String(
                ArenaSpellmakerRuntimeV01.SerializeCustomSpell(
                    productRegistry,
                    canonical));
        }

        /// <summary>
        /// Checks the same mages guild requirement as canonicalization before quoting the Base64
        /// record against the RPG state.
        /// </summary>
        public uint QuoteMagesGuildCustomSpell(
            string customSpellRecordBase64)
        {
            EnsureCommerceRuntime();
            if (ActiveService?.Family != ArenaServiceFamilyV01.MageGuild)
            {
                throw new InvalidOperationException(
                    "ACTIVE_MAGES_GUILD_REQUIRED");
            }
            return commerceRuntime.QuoteMagesGuildCustomSpell(
                productRpgState,
                customSpellRecordBase64);
        }

        /// <summary>
        /// Needs no open service, but throws when the registry or RPG state is not bound.
        /// </summary>
        public IReadOnlyList<ArenaSpellDefinitionV01> KnownProductSpells()
        {
            if (productRegistry == null || productRpgState == null)
            {
                throw new InvalidOperationException(
                    "UNIVERSAL_PRODUCT_STATE_NOT_BOUND");
            }
            return ArenaSpellmakerRuntimeV01.KnownSpells(
                productRegistry,
                productRpgState);
        }

        /// <summary>
        /// Throws a specific message when either the open service or the RPG state is missing.
        /// </summary>
        public IReadOnlyList<ArenaSpellDefinitionV01>
            AvailableMagesGuildSpells()
        {
            EnsureCommerceRuntime();
            return commerceRuntime.AvailableMagesGuildSpells(
                ActiveService
                    ?? throw new InvalidOperationException(
                        "ACTIVE_SERVICE_REQUIRED"),
                productRpgState
                    ?? throw new InvalidOperationException(
                        "RPG_STATE_REQUIRED"));
        }
        /// <summary>
        /// Creates one negotiation session bound to the currently open
        /// service and the next commerce transaction sequence.
        /// </summary>
        public ArenaCommerceNegotiationSessionV01
            BeginActiveServiceNegotiation(
                ArenaCommerceTransactionKindV01 kind,
                uint basePrice,
                string stockEntryId = "")
        {
            EnsureCommerceRuntime();
            ArenaServiceInstanceStateV01 service = ActiveService
                ?? throw new InvalidOperationException(
                    "ACTIVE_SERVICE_REQUIRED");
            // Uses the same next-sequence number as CreateActiveServiceRequest: session "G",
            // sequence 4 and kind InnRoom give "NEGOTIATION:G:5:InnRoom".
            string negotiationId = string.Format(
                "NEGOTIATION:{0}:{1}:{2}",
                state.ItemRuntime.GameSessionGenerationId,
                productEngines.Commerce.TransactionSequence + 1L,
                kind);
            // The request is built for its world time and also confirms that the clock is in
            // range.
            ArenaCommerceTransactionRequestV01 request =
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
        /// Finds the session by negotiation id alone. No check here ties the id to the service that
        /// is open now.
        /// </summary>
        public ArenaNegotiationOutcome
            SubmitActiveServiceNegotiation(
                string negotiationId,
                ushort displayedOffer)
        {
            EnsureCommerceRuntime();
            ArenaNegotiationOutcome outcome =
                commerceRuntime.SubmitNegotiationOffer(
                    productEngines.Commerce,
                    productRpgState,
                    negotiationId,
                    displayedOffer);
            return outcome;
        }

        /// <summary>
        /// Like submit, this goes by negotiation id and does not need an open service.
        /// </summary>
        public ArenaNegotiationOutcome
            CancelActiveServiceNegotiation(string negotiationId)
        {
            EnsureCommerceRuntime();
            ArenaNegotiationOutcome outcome =
                commerceRuntime.CancelNegotiation(
                    productEngines.Commerce,
                    negotiationId);
            return outcome;
        }

        /// <summary>
        /// Returns the runtime's boolean result for the abandon request unchanged.
        /// </summary>
        public bool AbandonActiveServiceNegotiation(string negotiationId)
        {
            EnsureCommerceRuntime();
            return commerceRuntime.AbandonNegotiation(
                productEngines.Commerce,
                negotiationId);
        }
        /// <summary>
        /// Requires an open service, and the request must carry that service's stable id and
        /// family; a request built for an earlier service throws here.
        /// </summary>
        void EnsureActiveCommerceBoundary(
            ArenaCommerceTransactionRequestV01 request)
        {
            EnsureCommerceRuntime();
            ArenaServiceInstanceStateV01 service = ActiveService
                ?? throw new InvalidOperationException(
                    "ACTIVE_SERVICE_REQUIRED");
            if (!string.Equals(
                    request.ServiceStableId,
                    service.ServiceStableId,
                    StringComparison.Ordinal)
                || request.ServiceFamily != service.Family)
            {
                throw new InvalidOperationException(
                    "ACTIVE_SERVICE_REQUEST_IDENTITY_MISMATCH");
            }
        }

        /// <summary>
        /// Returns false instead of throwing. The range tests short-circuit before the checked
        /// cast, so the cast cannot overflow.
        /// </summary>
        public bool HasActiveInnRoom()
        {
            return ActiveService?.Family == ArenaServiceFamilyV01.Inn
                && productEngines != null
                && state.RestCamp.WorldMinutes >= 0L
                && state.RestCamp.WorldMinutes <= uint.MaxValue
                && ArenaInnRestAuthorityV01.HasActiveRoomInCurrentInn(
                    productEngines.Commerce,
                    activeMapId,
                    checked((uint)state.RestCamp.WorldMinutes));
        }

        /// <summary>
        /// Opens the citizen dialogue in inn-rumor mode with the open inn's keeper, found among the
        /// active population by the service's NPC stable id.
        /// </summary>
        public bool OpenActiveInnRumors()
        {
            ArenaServiceInstanceStateV01 service = ActiveService;
            if (service == null
                || service.Family != ArenaServiceFamilyV01.Inn
                || citizenDialogueBridge == null
                || citizenDialogueWorldContext == null)
            {
                Status = "INN RUMOR AUTHORITY REQUIRED";
                return false;
            }
            var innkeeper = ActivePopulationComponents<
                    ArenaPopulationInteractionRuntime>()
                .FirstOrDefault(value => value != null
                    && value.Kind ==
                        ArenaPopulationInteractionKind.ServiceNpc
                    && string.Equals(
                        value.StableInstanceId,
                        service.ServiceNpcStableId,
                        StringComparison.Ordinal));
            if (innkeeper == null)
            {
                Status = "ACTIVE INNKEEPER REQUIRED";
                return false;
            }
            (ArenaCitizenRuntimeV01 innkeeperRuntime,
                    ArenaCitizenDialogueGenderV01 gender,
                    string name,
                    bool generatedIdentity) =
                ResolveCitizenIdentity(innkeeper);
            // The with-expression copies the world context and overrides the speaker's fields. A
            // negative entity index becomes null. The tick counter is floored realtime seconds
            // times the factor, cast to 16 bits with wrap-around: 10 seconds gives 182.
            ArenaCitizenDialogueWorldContextV01 context =
                citizenDialogueWorldContext with
                {
                    CitizenName = name,
                    CitizenGender = gender,
                    SemanticRole = innkeeper.SemanticRole,
                    OriginalEntityIndex =
                        innkeeper.OriginalEntityIndex < 0
                            ? null
                            : innkeeper.OriginalEntityIndex,
                    TransientCitizenPoolOrdinal =
                        innkeeperRuntime?.State.Identity.PoolOrdinal,
                    SourcePitTickCounter = unchecked((ushort)Math.Floor(
                        Time.realtimeSinceStartupAsDouble
                        * 18.206512451171875))
                };
            // CloseCitizenDialogue must run before the new request and runtime are set, because it
            // nulls those same fields.
            CloseCitizenDialogue();
            activeCitizenDialogueRequest =
                new ArenaCitizenDialogueRequestV01(
                    innkeeper.StableInstanceId,
                    generatedIdentity,
                    context);
            activeCitizenDialogueRuntime = innkeeperRuntime;
            // Marks this conversation as inn rumors rather than an ordinary citizen talk;
            // CloseCitizenDialogue clears the flag again.
            activeCitizenDialogueIsInnRumor = true;
            ActiveCitizenDialogueName = name;
            ShowCitizenRumorsMenu();
            Status = "INN RUMORS READY";
            return true;
        }
    }
}
