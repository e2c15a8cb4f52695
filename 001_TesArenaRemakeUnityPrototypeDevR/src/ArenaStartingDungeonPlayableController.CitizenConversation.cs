/*
 * Runs the citizen conversation: it resolves dialogue text through the dialogue bridge, moves the
 * conversation between its rumor, ask-about and response stages, and builds the "where is" menu
 * from the loaded map package. Dialogue resolution works on a copy of the runtime RNG and copies
 * the advanced RNG back to the runtime, the state and the persistent map state only when
 * resolution succeeds. Where-is targets carry a direction and an approximate cell distance from
 * the player to an entrance approach point or to an anchor. Building names come from settlement
 * source bindings, and templates containing '%' are filled with a name generated from the city
 * seed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TesArenaRemake.Foundation;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.PlayableRuntime;
using TesArenaRemake.Foundation.Population;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    public sealed partial class ArenaStartingDungeonPlayableController
    {
        /// <summary>
        /// Calls ResolveRumor when workRumor has a value and Resolve when it is null. It returns
        /// false with empty text when there is no bridge or no active request.
        /// </summary>
        private bool TryResolveActiveCitizenDialogue(bool? workRumor, out string text)
        {
            text = "";
            if (citizenDialogueBridge is null
                || activeCitizenDialogueRequest is null)
            {
                return false;
            }
            // Seeds the citizen RNG from the current runtime RNG state and count. The bridge
            // advances this copy, and the advance is kept only if resolution succeeds.
            var parentRng = new ArenaCitizenRngV01(
                rng.State,
                rng.ConsumptionCount);
            ArenaCitizenDialogueResolutionV01 resolution;
            try
            {
                // Only the two missing-context message forms below are caught. Any other exception
                // from the bridge propagates to the caller.
                resolution = workRumor.HasValue
                    ? citizenDialogueBridge.ResolveRumor(
                        workRumor.Value,
                        activeCitizenDialogueRequest,
                        parentRng)
                    : citizenDialogueBridge.Resolve(
                        activeCitizenDialogueRequest,
                        parentRng);
            }
            catch (InvalidOperationException ex)
                when (ex.Message.StartsWith(
                          "DIALOGUE_HANDLER_VALUE_REQUIRED:",
                          StringComparison.Ordinal)
                      || string.Equals(
                          ex.Message,
                          "DIALOGUE_WEATHER_CONTEXT_REQUIRED",
                          StringComparison.Ordinal))
            {
                // The RNG copy is dropped here, so a failed attempt leaves the runtime RNG, state
                // and persistent map state as they were.
                Status = "CITIZEN DIALOGUE CONTEXT UNRESOLVED — " + ex.Message;
                return false;
            }

            // Rebuilds the runtime RNG from the advanced state and consumption count. State and
            // persistent map state get the same pair, so all three copies agree after each
            // resolved line.
            rng = new ArenaRuntimeRng(parentRng.State)
            {
                ConsumptionCount = parentRng.ConsumptionCount
            };
            state.RngState = parentRng.State;
            state.RngConsumptionCount = parentRng.ConsumptionCount;
            // Persistent map state is optional and is updated only when present.
            if (activePersistentMapState is not null)
            {
                activePersistentMapState.RngState = parentRng.State;
                activePersistentMapState.RngConsumptionCount =
                    parentRng.ConsumptionCount;
            }
            text = resolution.Text;
            return true;
        }

		/// <summary>
		/// Switches to the rumors stage with the fixed rumor choices. The dialogue text becomes a
		/// fixed heading.
		/// </summary>
		private void ShowCitizenRumorsMenu()
		{
			ActiveCitizenConversationStage =
				ArenaCitizenConversationStageV01.Rumors;
			ActiveCitizenDialogue = "RUMORS...";
			ActiveCitizenDialogueChoices =
				ArenaCitizenConversationAuthorityV01.RumorChoices;
		}

		/// <summary>
		/// Same pattern as the rumors menu, but for the ask-about stage and its choice list.
		/// </summary>
		private void ShowCitizenAskAboutMenu()
		{
			ActiveCitizenConversationStage =
				ArenaCitizenConversationStageV01.AskAbout;
			ActiveCitizenDialogue = "ASK ABOUT ?";
			ActiveCitizenDialogueChoices =
				ArenaCitizenConversationAuthorityV01.AskAboutChoices;
		}

		/// <summary>
		/// Shows a single choice, such as "Back". With retainText false, blank text is replaced by
		/// "...". With retainText true, the text is left untouched even when it is empty.
		/// </summary>
		private void ShowCitizenResponse(string choice, bool retainText = false)
		{
			if (!retainText
				&& string.IsNullOrWhiteSpace(ActiveCitizenDialogue))
			{
				ActiveCitizenDialogue = "...";
			}
			ActiveCitizenConversationStage =
				ArenaCitizenConversationStageV01.Response;
			ActiveCitizenDialogueChoices = new[] { choice };
		}

		/// <summary>
		/// Citizens with a dialogue runtime record the interaction in their runtime state.
		/// Otherwise the request's StableCitizenId goes into fixedCitizenRepeatInteractions. In
		/// either case the active request is replaced by a copy with RepeatInteraction set, so
		/// later resolutions in this conversation see it as a repeat.
		/// </summary>
		private void MarkActiveCitizenInteracted()
		{
			if (activeCitizenDialogueRuntime != null)
			{
				activeCitizenDialogueRuntime.State.HasInteracted = true;
			}
			else if (activeCitizenDialogueRequest is not null)
			{
				fixedCitizenRepeatInteractions.Add(
					activeCitizenDialogueRequest.StableCitizenId);
			}
			if (activeCitizenDialogueRequest is not null)
			{
				activeCitizenDialogueRequest = activeCitizenDialogueRequest with
				{
					RepeatInteraction = true
				};
			}
		}

		/// <summary>
		/// Clears any open submenu targets. Choices list the where-is option labels, then the quest
		/// topic labels, then "Back". For example, nine settlement options and two quest topics
		/// give twelve entries, with "Back" at index 11.
		/// </summary>
		private void ShowCitizenWhereIsTopMenu()
		{
			activeCitizenWhereIsSubmenuTargets = Array.Empty<
				ArenaCitizenWhereIsTargetV01>();
			ActiveCitizenDialogue = "WHERE IS...";
			ActiveCitizenDialogueChoices = activeCitizenWhereIsMenuOptions
				.Select(value => value.Label)
				.Concat(activeCitizenQuestTopics.Select(value => value.Label))
				.Concat(new[] { "Back" })
				.ToArray();
		}

		/// <summary>
		/// On failure the menu and text stay unchanged. On success the text is set first, the
		/// citizen is marked as interacted, and retainText keeps the answer visible under a single
		/// "Back" choice.
		/// </summary>
		private bool ResolveCitizenWhereIsTarget(
			ArenaCitizenWhereIsTargetV01 target)
		{
			if (!TryResolveActiveCitizenWhereIs(
				target,
				out var text))
			{
				return false;
			}
			ActiveCitizenDialogue = text;
			MarkActiveCitizenInteracted();
			ShowCitizenResponse("Back", retainText: true);
			return true;
		}

		/// <summary>
		/// Uses the directions parent package and exterior origin when UsesCitizenDirectionsParent
		/// is set. Otherwise it uses the loaded package and the player's current point. With no
		/// package the menu is empty.
		/// </summary>
		private IReadOnlyList<CitizenWhereIsMenuOptionV01>
			BuildCitizenWhereIsMenuOptions()
		{
			var package = UsesCitizenDirectionsParent
				? citizenDirectionsParentPackage
				: MapGenerator?.LoadedPackage;
			if (package is null)
			{
				return Array.Empty<CitizenWhereIsMenuOptionV01>();
			}
			var player = UsesCitizenDirectionsParent
				? citizenDirectionsExteriorOrigin ?? PlayerPoint()
				: PlayerPoint();
			// Map ids that parse as wilderness ids take the wilderness builder, which offers a
			// different set of labels.
			if (ArenaWildernessProductRuntimeV01.TryParseMapId(
				package.Identity.MapId,
				out _,
				out _,
				out _))
			{
				return BuildWildernessCitizenWhereIsMenuOptions(
					package,
					player);
			}
			// Approaches are resolved once for the whole package. Targets later pick each
			// entrance's approach with Single, which throws unless exactly one approach matches
			// that transition.
			var approaches =
				ArenaBuildingEntranceApproachResolverV01.ResolveAll(
					package);
			// Keeps only transitions that have building access, are not marked
			// SOURCE_NONENTERABLE, and belong to a family accepted by
			// CitizenWhereIsFamilyAvailable.
			var entrances = package.EntrancesAndExits
				.Where(value =>
					value.BuildingAccess is not null
					&& value.BuildingAccess.PolicyId !=
						"SOURCE_NONENTERABLE"
					&& CitizenWhereIsFamilyAvailable(
						value.BuildingAccess.BuildingFamily))
				.ToArray();
			// Builds a placeholder target whose id is the upper-cased label with spaces turned
			// into underscores, for example "Nearest Inn" becomes "UNRESOLVED:NEAREST_INN". It has
			// cell coordinates -1, distance 0 and a fixed reply.
			ArenaCitizenWhereIsTargetV01 Unresolved(string label)
				=> new(
					"UNRESOLVED:" + label.ToUpperInvariant()
						.Replace(' ', '_'),
					"",
					label,
					"",
					0,
					"I'm not sure. Try asking someone outside.",
					-1,
					-1,
					0);
			var sourceNames =
				ResolveCitizenBuildingNames(package.Identity.MapId);
			// Returns every matching entrance for the family, not just one, so a city with three
			// taverns yields three inn targets.
			ArenaCitizenWhereIsTargetV01[] Targets(string family)
				=> entrances
					.Where(value =>
						string.Equals(
							value.BuildingAccess.BuildingFamily,
							family,
							StringComparison.Ordinal))
					.Select(value => BuildCitizenWhereIsTarget(
						package,
						player,
						value,
						approaches.Single(
							approach => approach.SourceTransitionId ==
								value.TransitionId),
						CitizenBuildingDisplayName(
							value,
							sourceNames)))
					.ToArray();
			// Picks the first ANCHOR feature whose LineId equals the family, ordered by level id
			// and then region id. It returns null when there is none, which falls back to
			// Unresolved below.
			ArenaCitizenWhereIsTargetV01 Landmark(
				string family,
				string fallbackDisplayName)
			{
				var anchor = package.Features
					.Where(value =>
						string.Equals(
							value.Kind,
							"ANCHOR",
							StringComparison.Ordinal)
						&& string.Equals(
							value.LineId,
							family,
							StringComparison.Ordinal))
					.OrderBy(value => value.LevelId, StringComparer.Ordinal)
					.ThenBy(value => value.RegionId, StringComparer.Ordinal)
					.FirstOrDefault();
				return anchor is null
					? null
					: BuildCitizenWhereIsTarget(
						package,
						player,
						anchor,
						CitizenBuildingDisplayName(
							anchor.LineId,
							fallbackDisplayName,
							sourceNames));
			}
			var inn = Targets("TAVERN");
			var temple = Targets("TEMPLE");
			var store = Targets("EQUIP");
			var guild = Landmark("MAGE", "Mages Guild");
			var palace = Landmark("PALACE", "Palace");
			// The gate is the start anchor with the lowest FamilyRank, with ties broken by anchor
			// id.
			var gate = package.PlayerStartAnchors
				.OrderBy(value => FamilyRank(value.LineId))
				.ThenBy(value => value.AnchorId, StringComparer.Ordinal)
				.FirstOrDefault();
			var gates = gate is null
				? Unresolved("City gates")
				: BuildCitizenWhereIsTarget(package, player, gate, "City gates");
			// Each option carries a label, a single fallback target and a list of targets. Inn,
			// Temple and Equipment Store use the list and get a fallback only when the list is
			// empty. The other six always carry a single target and an empty list.
			return new[]
			{
				new CitizenWhereIsMenuOptionV01(
					"Inn",
					inn.Length == 0 ? Unresolved("Inn") : null,
					inn),
				new CitizenWhereIsMenuOptionV01(
					"Temple",
					temple.Length == 0 ? Unresolved("Temple") : null,
					temple),
				new CitizenWhereIsMenuOptionV01(
					"Equipment Store",
					store.Length == 0
						? Unresolved("Equipment Store")
						: null,
					store),
				new CitizenWhereIsMenuOptionV01(
					"Mages Guild",
					guild ?? Unresolved("Mages Guild"),
					Array.Empty<ArenaCitizenWhereIsTargetV01>()),
				new CitizenWhereIsMenuOptionV01(
					"Palace",
					palace ?? Unresolved("Palace"),
					Array.Empty<ArenaCitizenWhereIsTargetV01>()),
				new CitizenWhereIsMenuOptionV01(
					"City gates",
					gates,
					Array.Empty<ArenaCitizenWhereIsTargetV01>()),
				new CitizenWhereIsMenuOptionV01(
					"Nearest Inn",
					Nearest(inn) ?? Unresolved("Nearest Inn"),
					Array.Empty<ArenaCitizenWhereIsTargetV01>()),
				new CitizenWhereIsMenuOptionV01(
					"Nearest Temple",
					Nearest(temple) ?? Unresolved("Nearest Temple"),
					Array.Empty<ArenaCitizenWhereIsTargetV01>()),
				new CitizenWhereIsMenuOptionV01(
					"Nearest Store",
					Nearest(store) ?? Unresolved("Nearest Store"),
					Array.Empty<ArenaCitizenWhereIsTargetV01>())
			};
		}

		/// <summary>
		/// Considers only INTERIOR_ENTER transitions, and each family resolves to at most one
		/// transition. "Inn" and "Nearest Inn" share the same tavern, and likewise for the temple.
		/// </summary>
		private static IReadOnlyList<CitizenWhereIsMenuOptionV01>
			BuildWildernessCitizenWhereIsMenuOptions(
				ArenaNormalizedMapPackage package,
				ArenaPoint2 player)
		{
			var entrances = package.EntrancesAndExits
				.Where(value => string.Equals(
					value.Kind,
					"INTERIOR_ENTER",
					StringComparison.Ordinal))
				.ToArray();
			var approaches =
				ArenaBuildingEntranceApproachResolverV01.ResolveAll(
					package);
			ArenaNormalizedTransition Family(string family)
				=> entrances
					.Where(value => string.Equals(
						value.BuildingAccess?.BuildingFamily,
						family,
						StringComparison.Ordinal))
					.OrderBy(value => FamilyRank(
							value.BuildingAccess.RoomOrBuildingId))
						.ThenBy(
							value => value.BuildingAccess.BuildingInstanceId,
							StringComparer.Ordinal)
						.FirstOrDefault();

			var tavern = Family("TAVERN");
			var temple = Family("TEMPLE");
			// The dungeon entrance is found by its Authority string, either an exact match or one
			// containing the flat-index marker. It is ordered like the families, with ties broken
			// by transition id.
			var dungeon = entrances
				.Where(value =>
					string.Equals(
						value.Authority,
						"ORIGINAL_ARENA_BEHAVIOR:"
							+ "ArenaWildUtils.WILD_DEN_FLAT_INDEX_37_"
							+ "AND_WILD_MENU_8_9;"
							+ "ACD.UNPACKED.EXE:"
							+ "3294_RANDOM_DUNGEON_"
							+ "COMPOSITION_WITH_PROVINCE_SEED",
						StringComparison.Ordinal)
					|| value.Authority.Contains(
						"WILD_DEN_FLAT_INDEX_37",
						StringComparison.Ordinal))
				.OrderBy(value =>
					FamilyRank(value.BuildingAccess?.RoomOrBuildingId ?? ""))
				.ThenBy(value => value.TransitionId, StringComparer.Ordinal)
				.FirstOrDefault();

			var resolved = new Dictionary<
				string,
				ArenaNormalizedTransition>(StringComparer.Ordinal)
			{
				["Inn"] = tavern,
				["Temple"] = temple,
				["Nearest Inn"] = tavern,
				["Nearest Temple"] = temple,
				["Nearest Dungeon"] = dungeon
			};

			// Builds the same target as the transition overload of BuildCitizenWhereIsTarget, but
			// reuses the approaches already resolved above. Single throws if the transition lacks
			// exactly one approach or cell.
			ArenaCitizenWhereIsTargetV01 Target(
				ArenaNormalizedTransition transition,
				string label)
			{
				var approach = approaches.Single(value =>
					value.SourceTransitionId == transition.TransitionId);
				var cell = package.CellRegistry.Single(value =>
					value.LevelId == transition.LevelId
					&& value.X == transition.X
					&& value.Y == transition.Y);
				return new ArenaCitizenWhereIsTargetV01(
					transition.BuildingAccess?.BuildingInstanceId
						?? transition.DestinationId,
					cell.CellId,
					label,
					ArenaCitizenConversationAuthorityV01.WhereIsDirection(
						player.X,
						player.Y,
						approach.ApproachX,
						approach.ApproachY),
					ArenaCitizenConversationAuthorityV01
						.WhereIsApproximateDistanceCells(
							player.X,
							player.Y,
							approach.ApproachX,
							approach.ApproachY),
					"",
					cell.X,
					cell.Y,
					package.Levels.Single(value =>
						value.LevelId == transition.LevelId)
						.LevelIndex);
			}

			// Labels come from WildernessWhereIsChoices in their order. A label missing from the
			// dictionary, or mapped to null, gets an Unresolved target and no list.
			return ArenaCitizenConversationAuthorityV01.WildernessWhereIsChoices
				.Select(label =>
				{
					if (resolved.TryGetValue(label, out var value))
					{
						return new CitizenWhereIsMenuOptionV01(
							label,
							value is null ? Unresolved(label) : null,
							value is null
								? Array.Empty<
									ArenaCitizenWhereIsTargetV01>()
								: new[] { Target(value, label) });
					}
					return new CitizenWhereIsMenuOptionV01(
						label,
						Unresolved(label),
						Array.Empty<ArenaCitizenWhereIsTargetV01>());
				})
				.ToArray();
		}

		/// <summary>
		/// For anchors, direction and distance are measured to the anchor's own coordinates,
		/// because there is no entrance approach.
		/// </summary>
		private static ArenaCitizenWhereIsTargetV01 BuildCitizenWhereIsTarget(
			ArenaNormalizedMapPackage package,
			ArenaPoint2 player,
			ArenaNormalizedAnchor anchor,
			string displayName)
		{
			var cell = package.CellRegistry.Single(value =>
				value.LevelId == anchor.LevelId
				&& value.X == anchor.X
				&& value.Y == anchor.Y);
			return new ArenaCitizenWhereIsTargetV01(
				anchor.AnchorId,
				cell.CellId,
				displayName,
				ArenaCitizenConversationAuthorityV01.WhereIsDirection(
					player.X,
					player.Y,
					anchor.X,
					anchor.Y),
				ArenaCitizenConversationAuthorityV01
					.WhereIsApproximateDistanceCells(
						player.X,
						player.Y,
						anchor.X,
						anchor.Y),
				"",
				cell.X,
				cell.Y,
				package.Levels.Single(value =>
					value.LevelId == anchor.LevelId).LevelIndex);
		}

		/// <summary>
		/// Resolves approaches for this one transition. Single requires exactly one selected
		/// approach and throws otherwise.
		/// </summary>
		private static ArenaCitizenWhereIsTargetV01 BuildCitizenWhereIsTarget(
			ArenaNormalizedMapPackage package,
			ArenaPoint2 player,
			ArenaNormalizedTransition transition,
			string displayName)
		{
			var approach = ArenaBuildingEntranceApproachResolverV01.Resolve(
				package,
				transition).SelectedApproaches.Single();
			return BuildCitizenWhereIsTarget(
				package,
				player,
				transition,
				approach,
				displayName);
		}

		/// <summary>
		/// Direction and distance use the approach point the player walks to, while the stored cell
		/// coordinates are the entrance cell itself. The id prefers BuildingInstanceId and falls
		/// back to DestinationId.
		/// </summary>
		private static ArenaCitizenWhereIsTargetV01 BuildCitizenWhereIsTarget(
			ArenaNormalizedMapPackage package,
			ArenaPoint2 player,
			ArenaNormalizedTransition transition,
			ArenaBuildingEntranceApproachV01 approach,
			string displayName)
		{
			var cell = package.CellRegistry.Single(value =>
				value.LevelId == transition.LevelId
				&& value.X == transition.X
				&& value.Y == transition.Y);
			return new ArenaCitizenWhereIsTargetV01(
				transition.BuildingAccess?.BuildingInstanceId
					?? transition.DestinationId,
				cell.CellId,
				displayName,
				ArenaCitizenConversationAuthorityV01.WhereIsDirection(
					player.X,
					player.Y,
					approach.ApproachX,
					approach.ApproachY),
				ArenaCitizenConversationAuthorityV01
					.WhereIsApproximateDistanceCells(
						player.X,
						player.Y,
						approach.ApproachX,
						approach.ApproachY),
				"",
				cell.X,
				cell.Y,
				package.Levels.Single(value =>
					string.Equals(
						value.LevelId,
						transition.LevelId,
						StringComparison.Ordinal)).LevelIndex);
		}

		/// <summary>
		/// BS and NOBLE families, among others, are excluded, so houses never appear as where-is
		/// entries.
		/// </summary>
		public static bool CitizenWhereIsFamilyAvailable(string family)
			=> family is "TAVERN"
				or "TEMPLE"
				or "EQUIP"
				or "MAGE"
				or "PALACE"
				or "TOWNPAL"
				or "VILPAL";

		/// <summary>
		/// Returns an empty map when the source index cannot provide an exterior for this map.
		/// Otherwise bindings are keyed by their menu surface's InteriorMapId, which is what
		/// CitizenBuildingDisplayName looks up with BuildingInstanceId.
		/// </summary>
		private static IReadOnlyDictionary<string,
			ArenaSettlementBuildingNameBindingV01> ResolveCitizenBuildingNames(
				string mapId)
		{
			var source = ArenaDirectSourceRuntimeV01.SettlementSourceIndex;
			if (!source.CanProvideExterior(mapId))
			{
				return new Dictionary<
					string,
					ArenaSettlementBuildingNameBindingV01>(
					StringComparer.Ordinal);
			}
			var exterior = source.RequireExterior(mapId);
			var interior = source.RequireInteriorSlice(mapId);
			// ToDictionary throws on duplicate surface ids, and the indexer in the final step
			// throws if a binding names a missing surface.
			var surfaces = interior.MenuSurfaces.ToDictionary(
				value => value.SurfaceBindingId,
				StringComparer.Ordinal);
			return ArenaSettlementBuildingNameAuthorityV01
				.BuildBindings(
					exterior,
					interior.MenuSurfaces)
				.Values
				.ToDictionary(
					value => surfaces[value.SurfaceBindingId].InteriorMapId,
					StringComparer.Ordinal);
		}

		/// <summary>
		/// Throws when the map has no temple bindings. Temples are ordered by source row, then
		/// surface id, so the pick depends only on the time and the map.
		/// </summary>
		public string ResolveHolidayTempleName(long worldMinutes)
		{
			if (worldMinutes < 0L)
			{
				throw new ArgumentOutOfRangeException(nameof(worldMinutes));
			}
			var mapId = MapGenerator?.LoadedPackage?.Identity.MapId ?? "";
			var temples = ResolveCitizenBuildingNames(mapId).Values
				.Where(value => value.BuildingFamily == "TEMPLE")
				.OrderBy(value => value.SourceRowIndex)
				.ThenBy(value => value.SurfaceBindingId, StringComparer.Ordinal)
				.ToArray();
			if (temples.Length == 0)
			{
				throw new InvalidOperationException(
					"HOLIDAY_NOTICE_TEMPLE_RECORD_REQUIRED:" + mapId);
			}
			// Shifting by 4 divides by 16, so every minute within a 16-minute block picks the same
			// temple. For example, minutes 96 through 111 all seed 6. The uint cast keeps only the
			// low 32 bits of very large values.
			var rng = new ArenaSettlementBuildingNameRngV01(
				(uint)(worldMinutes >> 4));
			return temples[rng.NextOriginalRangeExclusive(
				minimumInclusive: 0,
				maximumExclusive: temples.Length)].DisplayNameTemplate;
		}

		/// <summary>
		/// BuildingAccess is assumed present, which holds for the entrances filtered in
		/// BuildCitizenWhereIsMenuOptions.
		/// </summary>
		private string CitizenBuildingDisplayName(
			ArenaNormalizedTransition transition,
			IReadOnlyDictionary<string, ArenaSettlementBuildingNameBindingV01>
				sourceNames)
		{
			var access = transition.BuildingAccess!;
			if (sourceNames.TryGetValue(
				    access.BuildingInstanceId,
				    out var complete))
			{
				// A template without '%' is already a complete name and needs no generated part or
				// context.
				if (!complete.DisplayNameTemplate.Contains('%'))
				{
					return complete.DisplayNameTemplate;
				}
				if (citizenDialogueCatalog is null
					|| citizenDialogueWorldContext is null)
				{
					throw new InvalidOperationException(
						"CITIZEN_BUILDING_NAME_CONTEXT_REQUIRED");
				}
				var pool =
					ArenaSettlementBuildingNameAuthorityV01
						.SourcePoolForFamily(complete.BuildingFamily);
				// The uint sum wraps on overflow. For example, CitySeed 10, row 3 and pool 2 give
				// 10 + 3 + 33554432 = 33554445, which is odd and so selects Female. The same city
				// and row always produce the same name.
				var generatedSeed =
					citizenDialogueWorldContext.CitySeed
					+ (uint)complete.SourceRowIndex
					+ ((uint)pool << 24);
				var gender =
					(generatedSeed & 1u) == 0u
						? ArenaCitizenDialogueGenderV01.Male
						: ArenaCitizenDialogueGenderV01.Female;
				var generatedName = ArenaCitizenNameRuntimeV01
					.GenerateHumanName(
						citizenLocalRaceId,
						gender,
						generatedSeed,
						citizenDialogueCatalog.NameChunks);
				return
					ArenaSettlementBuildingNameAuthorityV01.ResolveDisplayName(
						complete.DisplayNameTemplate,
						generatedName,
						citizenDialogueWorldContext.CityType);
			}
			// Used when no source binding exists. Unknown families are lower-cased with
			// underscores turned into spaces, so "MY_FAM" becomes "my fam".
			return access.BuildingFamily switch
			{
				"EQUIP" => "equipment store",
				"TAVERN" => "tavern",
				"MAGE" => "Mages Guild",
				"TEMPLE" => "temple",
				"BS" => "house",
				"NOBLE" => "noble house",
				"PALACE" or "TOWNPAL" or "VILPAL" => "palace",
				_ => access.BuildingFamily.Replace('_', ' ').ToLowerInvariant()
			};
		}
	}
}
