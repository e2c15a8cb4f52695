/*
 * Builds and caches one population asset catalog for the active map product. The catalog gets
 * eagerly built visual bindings for the product's actors and items, plus a lazy resolver for any
 * other source it meets later. ActivateMapProduct and LoadForMapProduct key the cache by a product
 * identity. When that identity changes, the catalog and the record of requested texture folders
 * are dropped. Every binding gets its textures from LoadTextures, which lists folder keys through
 * RequireFolder under the shared lock. PrewarmTransientCitizenVisuals resolves the citizen and
 * corpse sources ahead of first use on settlement and wilderness maps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TesArenaRemake.Foundation;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.Population;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    public static class ArenaHydratedPopulationAssetsV01
    {
        public const string PopulationRoot = "Arena/ClassicOriginal/Population";
        public const string TextureRoot = "Arena/ClassicOriginal/Population/Textures";

        /// <summary>
        /// Guards the catalog, its identity, both folder caches and the direct-source owner. Build
        /// runs while this lock is held and reaches RequireFolder, which takes it again. That works
        /// because C# Monitor locks are re-entrant on the same thread.
        /// </summary>
        private static readonly object Sync = new object();
        /// <summary>
        /// Holds the folders already passed to RequirePopulationFolder for the current identity, so
        /// each folder is requested once. The comparison is case-insensitive, and the set is
        /// cleared whenever the identity changes.
        /// </summary>
        private static readonly HashSet<string> RequestedFolders =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Caches asset key lists per folder for the direct-source runtime. The entries are valid
        /// only for the content service recorded in directFolderSourceOwner.
        /// </summary>
        private static readonly Dictionary<string, IReadOnlyList<string>> DirectFolderKeys =
            new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase);
        private static object directFolderSourceOwner;
        private static string catalogIdentity = "";
        private static ArenaPopulationAssetCatalogV01 catalog;

        /// <summary>
        /// Switches the cached identity without building anything, so the next LoadForMapProduct
        /// builds lazily. Validation runs before the lock, so a null product throws before any
        /// state changes. A product with an unchanged identity keeps the existing catalog and
        /// folder set.
        /// </summary>
        public static void ActivateMapProduct(ArenaRuntimeMapProductV01 product)
        {
            RequireStartingDungeonPlanWhenApplicable(product);
            var identity = ProductIdentity(product);
            lock (Sync)
            {
                if (catalogIdentity == identity) return;
                catalog = null;
                catalogIdentity = identity;
                RequestedFolders.Clear();
            }
        }

        /// <summary>
        /// Returns null while the hydrated store is inactive. Otherwise it loads the catalog for
        /// the product that the visual content provider reports as active.
        /// </summary>
        public static ArenaPopulationAssetCatalogV01 LoadForActiveStore()
        {
            return ArenaRuntimeContentRootV01.HydratedStoreActive
                ? LoadForMapProduct(ArenaExactVisualContentProviderV01.RequireActiveMapProduct())
                : null;
        }

        /// <summary>
        /// Returns null when the hydrated store is inactive. The first lock is a fast path that
        /// returns a catalog already built for the same identity.
        /// </summary>
        public static ArenaPopulationAssetCatalogV01 LoadForMapProduct(ArenaRuntimeMapProductV01 product)
        {
            if (!ArenaRuntimeContentRootV01.HydratedStoreActive) return null;
            RequireStartingDungeonPlanWhenApplicable(product);
            var identity = ProductIdentity(product);
            lock (Sync)
                if (catalog != null && catalogIdentity == identity) return catalog;
            RequireStartingDungeonPlanWhenApplicable(product);
            lock (Sync)
            {
                // Another caller may have activated a different product between the two locks, so
                // the identity is checked and reset again here.
                if (catalogIdentity != identity)
                {
                    catalog = null;
                    catalogIdentity = identity;
                    RequestedFolders.Clear();
                }
                // Build runs inside the lock, so concurrent callers wait and then share one
                // catalog. If Build throws, the catalog stays null while the identity is already
                // set, so the next call tries to build again.
                return catalog ?? (catalog = Build(product));
            }
        }

        /// <summary>
        /// Only map families beginning with SETTLEMENT_ or WILDERNESS are prewarmed. A null family
        /// counts as no match, and a missing climate family falls back to TEMPERATE.
        /// </summary>
        public static void PrewarmTransientCitizenVisuals(
            ArenaNormalizedMapPackage package, ArenaPopulationAssetCatalogV01 target)
        {
            if (package == null) throw new ArgumentNullException(nameof(package));
            if (target == null) throw new ArgumentNullException(nameof(target));
            var family = package.Identity.MapFamily ?? "";
            if (!family.StartsWith("SETTLEMENT_", StringComparison.Ordinal)
                && !family.StartsWith("WILDERNESS", StringComparison.Ordinal))
                return;
            var climate = package.Identity.DistantLandProfile?.ClimateFamily ?? "TEMPERATE";
            // Covers male walking, female walking, female dead and DEADBODY.IMG. Distinct removes
            // sources that resolve to the same name ignoring case, so each one reaches
            // target.Resolve once.
            foreach (var source in new[]
            {
                ArenaCitizenAuthorityV01.ResolvePresentationSource(
                    ArenaCitizenGenderV01.Male, climate, ArenaCitizenBodyKindV01.Walking),
                ArenaCitizenAuthorityV01.ResolvePresentationSource(
                    ArenaCitizenGenderV01.Female, climate, ArenaCitizenBodyKindV01.Walking),
                ArenaCitizenAuthorityV01.ResolvePresentationSource(
                    ArenaCitizenGenderV01.Female, climate, ArenaCitizenBodyKindV01.Dead),
                "DEADBODY.IMG"
            }.Distinct(StringComparer.OrdinalIgnoreCase))
                target.Resolve(source);
        }

        /// <summary>
        /// Creates a ScriptableObject with DontSave and wires the lazy facade's methods into it as
        /// resolvers. It then builds the eager visuals and validates them as a set before
        /// returning.
        /// </summary>
        private static ArenaPopulationAssetCatalogV01 Build(ArenaRuntimeMapProductV01 product)
        {
            var result = ScriptableObject.CreateInstance<ArenaPopulationAssetCatalogV01>();
            result.name = "ArenaPopulationAssetCatalogV01_ExactMap";
            result.hideFlags = HideFlags.DontSave;
            result.CatalogId =
                "ARENA_POPULATION_ASSET_CATALOG_V01:" + product.MapId;
            var lazyFacade = new ArenaLazyPopulationRegistryFacadeV01(product);
            result.LazyActorTemplateResolver =
                lazyFacade.TryRequireActorTemplate;
            result.LazyHumanoidClassResolver =
                lazyFacade.TryRequireHumanoidClass;
            result.LazyHumanoidComponentResolver =
                lazyFacade.TryRequireHumanoidComponent;
            result.LazyEncounterRegistryResolver =
                lazyFacade.RequireEncounterRegistry;
            // Every material built below needs this presentation profile, so building stops here
            // without one.
            var profile = ArenaHydratedMapAssetsV01.LoadPresentationProfileOrResource()
                ?? throw new InvalidOperationException(
                    "EXACT_POPULATION_PRESENTATION_PROFILE_REQUIRED");
            var visuals = new List<ArenaPopulationVisualBindingV01>();
            // Maps each population reference to an actor template and skips nulls and
            // HUMANOID_CLASS actors. It keeps the first template per StableId and sorts ordinally,
            // so the eager visual order is repeatable. Two references resolving to one StableId
            // yield one visual.
            foreach (var actor in product.Manifest.PopulationReferences
                .ToArray()
                .Select(lazyFacade.TryRequireActorTemplateForSource)
                .Where(value => value != null &&
                    !string.Equals(value.ActorKind, "HUMANOID_CLASS", StringComparison.Ordinal))
                .GroupBy(value => value.StableId, StringComparer.Ordinal)
                .Select(group => group.First())
                .OrderBy(value => value.StableId, StringComparer.Ordinal))
                visuals.Add(CreateActorVisual(
                    actor.AnimationFamilyId, actor.SourceFlatAssetId,
                    actor.DisplayName,
                    actor.OriginalAnimationResourceIdentity,
                    actor.WorldScale, profile));
            // Container, fixed item and loot references are reduced to stems, so "chestc.img#2"
            // becomes CHESTC. Duplicates are removed ignoring case, and only stems on the item
            // list in TryCreateItemVisual add a visual.
            foreach (var item in product.Manifest.ContainerReferences
                .Concat(product.Manifest.FixedItemReferences)
                .Concat(product.Manifest.LootReferences)
                .Select(SourceStem)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(value => value, StringComparer.Ordinal))
                if (TryCreateItemVisual(item, profile, out var itemVisual) && itemVisual != null)
                    visuals.Add(itemVisual);
            // The palace definition is loaded only when the package has a palace ruler anchor.
            // Without one, palace stays null and KING and QUEEN requests use their own textures.
            ArenaPalaceDefinitionV01 palace = null;
            if (product.Package.NpcAnchors.Any(anchor =>
                anchor.Role == "PALACE_RULER_NPC_ANCHOR"))
            {
                // The world location registry is built in process as bytes and decoded as UTF-8
                // before parsing.
                var registryText =
                    ArenaInProcessRegistryContentProviderV01.BuildCanonicalAsset(
                        "WORLD_LOCATION_REGISTRY_V02",
                        "GameStart/ClassicOriginal/Resources/ArenaClassicUI/" +
                        "ARENA_WORLD_LOCATION_REGISTRY_V02.json");
                var worldRegistry =
                    ArenaWorldLocationRegistryV02.LoadCanonical(
                        System.Text.Encoding.UTF8.GetString(registryText));
                palace = ArenaPalaceRegistryV01.Build(worldRegistry)
                    .Require(product.MapId);
            }
            // The closure captures the facade, profile and palace, so later first-use lookups see
            // the same state that Build saw.
            result.LazyVisualResolver = sourceRecordId => BuildFirstUseVisual(
                lazyFacade, sourceRecordId, profile, palace);
            // Requires the lazy provider to be bound, every StableVisualId to be unique, and every
            // visual to have a base material and at least one Direction1 frame. If any check
            // fails, an InvalidDataException is thrown and no catalog is returned.
            Require(result.LazyPopulationProviderBound
                && visuals.Select(value => value.StableVisualId).Distinct(StringComparer.Ordinal)
                    .Count() == visuals.Count
                && visuals.All(value => value.BaseMaterial != null
                    && value.Direction1.Length != 0),
                "EXACT_POPULATION_INITIAL_VISUAL_PLAN_INVALID");
            result.EagerVisualCount = visuals.Count;
            result.Visuals = visuals.ToArray();
            return result;
        }

        /// <summary>
        /// A null product throws InvalidDataException. Only the starting dungeon map id
        /// additionally requires a runtime binding plan.
        /// </summary>
        private static void RequireStartingDungeonPlanWhenApplicable(
            ArenaRuntimeMapProductV01 product)
        {
            if (product == null) throw new InvalidDataException("EXACT_POPULATION_MAP_PRODUCT_REQUIRED");
            if (string.Equals(product.MapId, "ARENA-MAP-STARTING-DUNGEON-0001", StringComparison.Ordinal))
                ArenaExactRuntimeMapBindingPlanV01.Require(product);
        }

        /// <summary>
        /// Tries sources in a fixed order: actor template, humanoid component, KING or QUEEN, item,
        /// the fixed NPC list, generated citizen CFAs, then GUARD01 to GUARD06. It returns null
        /// when nothing matches.
        /// </summary>
        private static ArenaPopulationVisualBindingV01 BuildFirstUseVisual(
            ArenaLazyPopulationRegistryFacadeV01 facade, string sourceRecordId,
            ArenaMapPresentationProfileV01 profile, ArenaPalaceDefinitionV01 palace)
        {
            // The normalized key is used for every lookup below.
            var sourceKey = ArenaPopulationAssetCatalogV01
                .NormalizeGeneratedCitizenDirectionSource(sourceRecordId);
            var actor = facade.TryRequireActorTemplateForSource(sourceKey);
            if (actor != null)
                return CreateActorVisual(actor.AnimationFamilyId, actor.SourceFlatAssetId,
                    actor.DisplayName,
                    actor.OriginalAnimationResourceIdentity,
                    actor.WorldScale, profile);
            var component = facade.TryRequireHumanoidComponent(sourceKey);
            if (component != null)
            {
                var componentStem = SourceStem(component.SourceAssetId);
                // The component's frames go into one frame list, with playback left to source
                // state.
                return MultiFrameVisual("ARENA-POPULATION-CFA-" + componentStem + "-V01",
                    component.SourceAssetId,
                    TextureRoot + "/Humanoids/Components/" + componentStem,
                    "HUMANOID_SOURCE_COMPONENT", profile, "SOURCE_STATE_BOUND");
            }

            var stem = SourceStem(sourceKey);
            if (stem == "KING" || stem == "QUEEN")
            {
                // With a palace, the ruler's sex picks the texture. A QUEEN request under a male
                // ruler loads the KING folder.
                var assetStem = palace == null ? stem : palace.RulerIsMale ? "KING" : "QUEEN";
                var result = SingleVisual("ARENA-NPC-VISUAL-" + assetStem + "-V01",
                    assetStem + ".IMG", TextureRoot + "/Npcs/Fixed/" + assetStem, profile,
                    presentationKind: "FIXED_SOURCE_NPC");
                // SourcePrefix keeps the requested stem, so that QUEEN request still yields a
                // binding prefixed QUEEN.IMG.
                result.SourcePrefix = stem + ".IMG";
                return result;
            }
            if (TryCreateItemVisual(stem, profile, out var itemVisual)) return itemVisual;
            // Entries are matched by stem ignoring case. Stem MAN01 matches MAN01.DFA and loads
            // every frame in Npcs/Fixed/MAN01.
            var guard = new[]
            {
                "BARTEND.DFA", "JSTER1.DFA", "MAN01.DFA", "MAN02.DFA", "MAN03.DFA",
                "MAN04.DFA", "PREST1.DFA", "PREST2.DFA", "SMITH.DFA", "WIZZ1.DFA",
                "WOMAN01.DFA", "WOMAN02.DFA", "WOMAN03.DFA", "WOMAN04.DFA",
                "GUARD1D.IMG", "GUARD1M.IMG", "GUARD2D.IMG", "GUARD2M.IMG",
                "GUARD3D.IMG", "GUARD3M.IMG"
            }.FirstOrDefault(value => string.Equals(
                SourceStem(value), stem, StringComparison.OrdinalIgnoreCase));
            if (guard != null)
                return MultiFrameVisual("ARENA-NPC-VISUAL-" + stem + "-V01", guard,
                    TextureRoot + "/Npcs/Fixed/" + stem, "FIXED_SOURCE_NPC", profile);
            // Each entry pairs a CFA source with its five direction folders. A key such as
            // fmgen01.cfa#3 matches FMGEN01.CFA because ReferencesAsset ignores case and anything
            // after '#'.
            foreach (var (id, source, frames) in new[]
            {
                ("ARENA-CITIZEN-VISUAL-FMGEN01-V01", "FMGEN01.CFA",
                    new[] { "FMGEN01", "FMGEN02", "FMGEN03", "FMGEN04", "FMGEN05" }),
                ("ARENA-CITIZEN-VISUAL-FMGEND01-V01", "FMGEND01.CFA",
                    new[] { "FMGEND01", "FMGEND02", "FMGEND03", "FMGEND04", "FMGEND05" }),
                ("ARENA-CITIZEN-VISUAL-FMGENW01-V01", "FMGENW01.CFA",
                    new[] { "FMGENW01", "FMGENW02", "FMGENW03", "FMGENW04", "FMGENW05" }),
                ("ARENA-CITIZEN-VISUAL-MLGEN01D-V01", "MLGEN01D.CFA",
                    new[] { "MLGEN01D", "MLGEN02D", "MLGEN03D", "MLGEN04D", "MLGEN05D" }),
                ("ARENA-CITIZEN-VISUAL-MLGEN01T-V01", "MLGEN01T.CFA",
                    new[] { "MLGEN01T", "MLGEN02T", "MLGEN03T", "MLGEN04T", "MLGEN05T" }),
                ("ARENA-CITIZEN-VISUAL-MLGEN01W-V01", "MLGEN01W.CFA",
                    new[] { "MLGEN01W", "MLGEN02W", "MLGEN03W", "MLGEN04W", "MLGEN05W" })
            })
                if (ReferencesAsset(sourceKey, source))
                    return CitizenVisual(id, source, frames, profile);
            // Accepts exactly GUARD0 followed by 1 to 6. GUARD03 passes, while GUARD07 and
            // GUARD010 fall through to null.
            if (stem.Length == 7 && stem.StartsWith("GUARD0", StringComparison.Ordinal) &&
                stem[6] >= '1' && stem[6] <= '6')
                return MultiFrameVisual("ARENA-GUARD-VISUAL-" + stem + "-V01",
                    stem + ".CFA", TextureRoot + "/Npcs/Guards/" + stem,
                    "GENERATED_GUARD", profile);
            return null;
        }

        /// <summary>
        /// All four identity strings must be non-blank. A resource identity whose base ends in .IMG
        /// becomes one static flat from Npcs/Fixed. Anything else becomes a six-direction actor
        /// under Actors, with spaces in the display name replaced by underscores, so "A B" becomes
        /// A_B.
        /// </summary>
        private static ArenaPopulationVisualBindingV01 CreateActorVisual(
            string id, string prefix, string displayName, string resourceIdentity,
            float scale, ArenaMapPresentationProfileV01 profile)
        {
            Require(!string.IsNullOrWhiteSpace(id) && !string.IsNullOrWhiteSpace(prefix) &&
                !string.IsNullOrWhiteSpace(displayName) && !string.IsNullOrWhiteSpace(resourceIdentity),
                "EXACT_POPULATION_ACTOR_PRESENTATION_IDENTITY_MISSING");
            var fileStem = SourceStem(resourceIdentity);
            if (string.Equals(Path.GetExtension(SourceBase(resourceIdentity)), ".IMG",
                StringComparison.OrdinalIgnoreCase))
                return SingleVisual(id, prefix, TextureRoot + "/Npcs/Fixed/" + fileStem,
                    profile, scale, "STATIC_SOURCE_ACTOR");
            return ActorVisual(id, prefix, TextureRoot + "/Actors/" +
                displayName.Replace(" ", "_"), fileStem, scale, profile);
        }

        /// <summary>
        /// The stem is uppercased and must be one of the eight item stems. On a match, the single
        /// texture in Items/&lt;stem&gt; becomes the visual with prefix &lt;stem&gt;.IMG. Otherwise
        /// the method returns false with a null result.
        /// </summary>
        private static bool TryCreateItemVisual(
            string stem, ArenaMapPresentationProfileV01 profile,
            out ArenaPopulationVisualBindingV01 result)
        {
            var item = stem.ToUpperInvariant();
            if (!new[] { "EQUIPMEN", "TREASRE1", "TREASRE2", "TREASRE3", "CHESTC", "CHESTO", "DEADBODY", "KEY" }
                .Contains(item, StringComparer.Ordinal))
            {
                result = null;
                return false;
            }
            result = SingleVisual("ARENA-ITEM-VISUAL-" + item + "-V01", item + ".IMG",
                TextureRoot + "/Items/" + item, profile);
            return true;
        }

        /// <summary>
        /// Direction n loads the files starting with stem + n + "__", so stem ABC and direction 3
        /// give ABC3__. All six directions need at least one frame. The base material uses the
        /// first frame of direction 1.
        /// </summary>
        private static ArenaPopulationVisualBindingV01 ActorVisual(
            string id, string prefix, string folder, string stem,
            float scale, ArenaMapPresentationProfileV01 profile)
        {
            var directions = Enumerable.Range(1, 6).Select(direction =>
                LoadTextures(folder, stem + direction + "__")).ToArray();
            Require(directions.All(frames => frames.Length != 0),
                "EXACT_POPULATION_ACTOR_DIRECTIONS_INCOMPLETE:" + id);
            return new ArenaPopulationVisualBindingV01
            {
                StableVisualId = id, SourcePrefix = prefix, SourceAssetId = prefix,
                PresentationKind = "DIRECTIONAL_ACTOR",
                FramePlayback = "SOURCE_STATE_BOUND",
                BaseMaterial = PopulationMaterial(id, directions[0][0], profile), WorldScale = scale,
                Direction1 = directions[0], Direction2 = directions[1], Direction3 = directions[2],
                Direction4 = directions[3], Direction5 = directions[4], Direction6 = directions[5]
            };
        }

        /// <summary>
        /// The folder must hold exactly one PNG. Otherwise the thrown message carries the id and
        /// the count found, such as ":2". That texture becomes both the material texture and
        /// Direction1.
        /// </summary>
        private static ArenaPopulationVisualBindingV01 SingleVisual(
            string id, string prefix, string folder,
            ArenaMapPresentationProfileV01 profile, float worldScale = 1,
            string presentationKind = "SINGLE_SOURCE_FLAT")
        {
            var textures = LoadTextures(folder, "");
            Require(textures.Length == 1, "EXACT_POPULATION_SINGLE_VISUAL_COUNT_MISMATCH:" +
                id + ":" + textures.Length);
            return new ArenaPopulationVisualBindingV01
            {
                StableVisualId = id, SourcePrefix = prefix, SourceAssetId = prefix,
                PresentationKind = presentationKind, FramePlayback = "STATIC_FRAME_ZERO",
                BaseMaterial = PopulationMaterial(id, textures[0], profile),
                WorldScale = worldScale, Direction1 = textures
            };
        }

        /// <summary>
        /// Needs at least one frame. All frames go into Direction1, and the first frame builds the
        /// material.
        /// </summary>
        private static ArenaPopulationVisualBindingV01 MultiFrameVisual(
            string id, string prefix, string folder, string presentationKind,
            ArenaMapPresentationProfileV01 profile,
            string playback = "STATIC_FRAME_ZERO_UNTIL_EXACT_RUNTIME_STATE_MAPPING")
        {
            var frames = LoadTextures(folder, "");
            Require(frames.Length != 0, "EXACT_POPULATION_MULTIFRAME_EMPTY:" + id);
            return new ArenaPopulationVisualBindingV01
            {
                StableVisualId = id, SourcePrefix = prefix, SourceAssetId = prefix,
                PresentationKind = presentationKind,
                FramePlayback = playback,
                BaseMaterial = PopulationMaterial(id, frames[0], profile),
                WorldScale = 1, Direction1 = frames
            };
        }

        /// <summary>
        /// Requires exactly five direction folders. The first must hold 9 frames and each of the
        /// other four must hold 6. Direction6 is left unset.
        /// </summary>
        private static ArenaPopulationVisualBindingV01 CitizenVisual(
            string id, string source, IReadOnlyList<string> directionStems,
            ArenaMapPresentationProfileV01 profile)
        {
            Require(directionStems.Count == 5, "EXACT_POPULATION_CITIZEN_DIRECTION_COUNT_MISMATCH:" + id);
            var directions = directionStems.Select(stem => LoadTextures(TextureRoot +
                "/Npcs/GeneratedCitizens/" + stem, "")).ToArray();
            Require(directions[0].Length == 9 &&
                directions.Skip(1).All(frames => frames.Length == 6),
                "EXACT_POPULATION_CITIZEN_FRAMES_INCOMPLETE:" + id);
            return new ArenaPopulationVisualBindingV01
            {
                StableVisualId = id, SourcePrefix = source, SourceAssetId = source,
                PresentationKind = "GENERATED_CITIZEN_DIRECTIONAL_CFA",
                FramePlayback = "SOURCE_STATE_BOUND",
                BaseMaterial = PopulationMaterial(id, directions[0][0], profile), WorldScale = 1,
                Direction1 = directions[0], Direction2 = directions[1], Direction3 = directions[2],
                Direction4 = directions[3], Direction5 = directions[4]
            };
        }

        /// <summary>
        /// Keeps PNG keys whose file name starts with the prefix, ignoring case. An empty prefix
        /// keeps every PNG. Frames are ordered by ordinal comparison of the key strings, character
        /// by character.
        /// </summary>
        private static Texture2D[] LoadTextures(
            string relativeFolder, string filePrefix)
        {
            var keys = RequireFolder(relativeFolder)
                .Where(key => key.EndsWith(".png", StringComparison.OrdinalIgnoreCase) &&
                    Path.GetFileName(key).StartsWith(filePrefix, StringComparison.OrdinalIgnoreCase))
                .OrderBy(key => key, StringComparer.Ordinal).ToArray();
            // Outside the direct-source runtime, each key is loaded as a project PNG under Assets/
            // with clamp wrapping. Otherwise the presentation texture cache loads them.
            if (!ArenaDirectSourceRuntimeV01.Active)
                return keys.Select(key => ArenaHydratedMapAssetsV01.LoadPngAsset(
                    "Assets/" + key,
                    TextureWrapMode.Clamp)).ToArray();
            return ArenaSourcePresentationTextureCacheV01.Load(
                keys, TextureWrapMode.Clamp);
        }

        /// <summary>
        /// The whole lookup runs under Sync, so folder caches and owner changes never interleave
        /// between threads.
        /// </summary>
        private static IReadOnlyList<string> RequireFolder(string relativeFolder)
        {
            lock (Sync)
            {
                if (ArenaDirectSourceRuntimeV01.Active)
                {
                    var owner = ArenaDirectSourceRuntimeV01.RuntimeContentService;
                    // A different content service instance invalidates every cached key list.
                    if (directFolderSourceOwner != owner)
                    {
                        DirectFolderKeys.Clear();
                        directFolderSourceOwner = owner;
                    }
                    if (DirectFolderKeys.TryGetValue(relativeFolder, out var cached))
                        return cached;
                    // Direct-source folders must lie under TextureRoot followed by a slash,
                    // because the authority is derived from the remainder.
                    Require(relativeFolder.StartsWith(TextureRoot + "/",
                        StringComparison.Ordinal),
                        "EXACT_POPULATION_FOLDER_OUTSIDE_TEXTURE_ROOT");
                    // For example, TextureRoot + "/Items/KEY" becomes the authority
                    // POPULATION_FOLDER/ITEMS/KEY.
                    var authority = "POPULATION_FOLDER/" + relativeFolder.Substring(
                        TextureRoot.Length + 1).ToUpperInvariant();
                    var keys = ArenaDirectContentRequestV01
                        .RequireExactGroupAuthorityAssetKeys(authority);
                    DirectFolderKeys.Add(relativeFolder, keys);
                    return keys;
                }
                // On the provider path, a folder is requested once per identity, but its asset
                // keys are fetched on every call.
                if (!RequestedFolders.Contains(relativeFolder))
                {
                    ArenaExactVisualContentProviderV01.RequirePopulationFolder(relativeFolder);
                    RequestedFolders.Add(relativeFolder);
                }
                return ArenaExactVisualContentProviderV01
                     .RequirePopulationFolderAssetKeys(relativeFolder);
            }
        }

        /// <summary>
        /// Each material is named after the visual id. The cutout shader pairs with queue 2450, the
        /// value of Unity's AlphaTest queue.
        /// </summary>
        private static Material PopulationMaterial(
            string id, Texture2D texture, ArenaMapPresentationProfileV01 profile)
        {
            var result = ArenaHydratedMapAssetsV01.CreateClassicMaterial(
                "TES Arena/Classic Distance Lit Cutout", texture, profile,
                "MAT_EXACT_POPULATION__" + id, true);
            result.renderQueue = 2450;
            return result;
        }

        /// <summary>
        /// Both strings must be non-blank. They are compared on the trimmed part before '#',
        /// ignoring case.
        /// </summary>
        private static bool ReferencesAsset(string reference, string assetId) =>
            !string.IsNullOrWhiteSpace(reference) && !string.IsNullOrWhiteSpace(assetId) &&
            string.Equals(SourceBase(reference), SourceBase(assetId), StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Cuts at the first '#' and trims, so " A.CFA #2" becomes A.CFA. A value without '#' is
        /// only trimmed.
        /// </summary>
        private static string SourceBase(string value)
        {
            var split = value.IndexOf('#');
            return (split < 0 ? value : value.Substring(0, split)).Trim();
        }

        private static string SourceStem(string value) =>
            Path.GetFileNameWithoutExtension(SourceBase(value)).Replace("@", "").ToUpperInvariant();

        /// <summary>
        /// Joins the session, map id and lowercased hash with newlines. A hash that differs only in
        /// letter case therefore keeps the cached catalog.
        /// </summary>
        private static string ProductIdentity(ArenaRuntimeMapProductV01 product) =>
            product.SourceSessionIdentity + "\n" + product.MapId + "\n" + product.PackageSha256.ToLowerInvariant();

        /// <summary>
        /// Turns a failed check into an InvalidDataException whose message is the given code.
        /// </summary>
        private static void Require(bool condition, string message)
        {
            if (!condition) throw new InvalidDataException(message);
        }
    }
}
