/*
 * Builds and caches one Unity population asset catalog per active map product, resolving actor,
 * NPC, citizen, guard and item sprites into visual bindings with materials. LoadForMapProduct keys
 * the cache on the product identity and calls Build, which eagerly creates visuals for the actors
 * and items the map manifest references. It then installs a lazy resolver that builds any other
 * source on first use through BuildFirstUseVisual. Textures come either from direct source
 * decoding or from hydrated PNG folders, depending on whether the direct source runtime is active.
 * Static caches (catalog, requested folders, direct folder keys, spectral frames) share one lock
 * and reset when their owning product or source session changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TesArenaRemake.Foundation;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.Population;
using TesArenaRemake.UnityPrototype.ItemRuntime;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport;

public static class ArenaHydratedPopulationAssetsV01
{
    public const string PopulationRoot = "Arena/ClassicOriginal/Population";
    /// <summary>
    /// Every texture folder used here sits under this root, and in direct source mode RequireFolder
    /// rejects any folder outside it.
    /// </summary>
    public const string TextureRoot = "Arena/ClassicOriginal/Population/Textures";

    /// <summary>
    /// Source session whose spectral frames are held in SpectralFrames; a different session clears
    /// that cache.
    /// </summary>
    private static object spectralSourceOwner;

    /// <summary>
    /// Guards every static cache below. Build runs while holding it and then re-enters it through
    /// RequireFolder and LoadSpectralFrames on the same thread, which works because C# lock is
    /// re-entrant.
    /// </summary>
    private static readonly object Sync = new();
    /// <summary>
    /// Hydrated folders already requested for the current product identity, so each folder is
    /// requested once until the identity changes.
    /// </summary>
    private static readonly HashSet<string> RequestedFolders =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Folder key lists resolved in direct source mode, valid only for the runtime content service
    /// in directFolderSourceOwner.
    /// </summary>
    private static readonly Dictionary<string, IReadOnlyList<string>> DirectFolderKeys =
        new(StringComparer.OrdinalIgnoreCase);
    private static object directFolderSourceOwner;
    /// <summary>
    /// Decoded spectral frames per actor stem, six direction arrays each, valid only for
    /// spectralSourceOwner.
    /// </summary>
    private static readonly Dictionary<string, Texture2D[][]> SpectralFrames = new(StringComparer.Ordinal);
    /// <summary>
    /// Starts empty, so the first product's identity never matches it and always starts a fresh
    /// catalog.
    /// </summary>
    private static string catalogIdentity = "";
    private static ArenaPopulationAssetCatalogV01 catalog;

    /// <summary>
    /// Switches the cached catalog to a new product without building it. The same identity keeps
    /// the existing catalog; a different one drops it and clears the folder request record, so the
    /// next load rebuilds.
    /// </summary>
    public static void ActivateMapProduct(ArenaRuntimeMapProductV01 product)
    {
        RequireStartingDungeonPlanWhenApplicable(product);
        var identity = ProductIdentity(product);
        lock (Sync)
        {
            if (catalogIdentity == identity)
            {
                return;
            }

            catalog = null;
            catalogIdentity = identity;
            RequestedFolders.Clear();
        }
    }

    /// <summary>
    /// Returns null when no hydrated store is active, otherwise the catalog for the required active
    /// map product.
    /// </summary>
    public static ArenaPopulationAssetCatalogV01 LoadForActiveStore()
    {
        if (!ArenaRuntimeContentRootV01.HydratedStoreActive)
        {
            return null;
        }

        return LoadForMapProduct(ArenaExactVisualContentProviderV01.RequireActiveMapProduct());
    }

    /// <summary>
    /// Returns the cached catalog when it matches the product identity. Otherwise it resets the
    /// cache and builds under the lock, so concurrent callers for the same product get one shared
    /// catalog. Returns null when no hydrated store is active.
    /// </summary>
    public static ArenaPopulationAssetCatalogV01 LoadForMapProduct(ArenaRuntimeMapProductV01 product)
    {
        if (!ArenaRuntimeContentRootV01.HydratedStoreActive)
        {
            return null;
        }

        RequireStartingDungeonPlanWhenApplicable(product);

        var identity = ProductIdentity(product);
        lock (Sync)
        {
            // Fast path: a catalog already built for this exact identity is returned without
            // rebuilding.
            if (catalog != null && catalogIdentity == identity)
            {
                return catalog;
            }
        }

        RequireStartingDungeonPlanWhenApplicable(product);

        lock (Sync)
        {
            // Another caller may have switched identities between the two locks, so the identity
            // is checked again before building.
            if (catalogIdentity != identity)
            {
                catalog = null;
                catalogIdentity = identity;
                RequestedFolders.Clear();
            }

            // Build runs inside the lock, so a failing build throws here, leaves catalog null and
            // the next call tries again.
            return catalog ??= Build(product);
        }
    }

    /// <summary>
    /// Resolves the citizen and corpse sources that settlement and wilderness maps can spawn during
    /// play, ahead of their first use. Throws on a null package or catalog and does nothing for
    /// other map families.
    /// </summary>
    public static void PrewarmTransientCitizenVisuals(
        ArenaNormalizedMapPackage package,
        ArenaPopulationAssetCatalogV01 target)
    {
        if (package == null)
        {
            throw new ArgumentNullException(nameof(package));
        }

        if (target == null)
        {
            throw new ArgumentNullException(nameof(target));
        }

        var family = package.Identity.MapFamily ?? "";
        if (!family.StartsWith("SETTLEMENT_", StringComparison.Ordinal) &&
            !family.StartsWith("WILDERNESS", StringComparison.Ordinal))
        {
            return;
        }

        // A map without a distant land profile or climate family uses TEMPERATE.
        var climate = package.Identity.DistantLandProfile?.ClimateFamily ?? "TEMPERATE";
        // Three presentation sources (male and female citizen clothing, female reputable clothing)
        // plus the corpse flat. Distinct removes keys that resolve to the same source, ignoring
        // case.
        var keys = new[]
        {
            ArenaCitizenAuthorityV01.ResolvePresentationSource(
                ArenaCitizenGenderV01.Male,
                climate,
                ArenaCitizenClothingV01.CitizenClothing),
            ArenaCitizenAuthorityV01.ResolvePresentationSource(
                ArenaCitizenGenderV01.Female,
                climate,
                ArenaCitizenClothingV01.CitizenClothing),
            ArenaCitizenAuthorityV01.ResolvePresentationSource(
                ArenaCitizenGenderV01.Female,
                climate,
                ArenaCitizenClothingV01.ReputableClothing),
            "DEADBODY.IMG"
        }.Distinct(StringComparer.OrdinalIgnoreCase);

        foreach (var key in keys)
        {
            target.Resolve(key);
        }
    }

    /// <summary>
    /// Creates a non-saved catalog asset, wires its lazy registry resolvers to a facade over the
    /// product, and fills it with the visuals the manifest references directly. Sources that aren't
    /// known yet are handled later by the lazy visual resolver. Throws when the presentation
    /// profile is missing or the initial plan fails validation.
    /// </summary>
    private static ArenaPopulationAssetCatalogV01 Build(ArenaRuntimeMapProductV01 product)
    {
        var catalog = ScriptableObject.CreateInstance<ArenaPopulationAssetCatalogV01>();
        catalog.name = "ArenaPopulationAssetCatalogV01_ExactMap";
        // DontSave keeps the catalog out of saved scenes and out of unused asset unloading, so
        // code owns its lifetime.
        catalog.hideFlags = HideFlags.DontSave;
        catalog.CatalogId =
            "ARENA_POPULATION_ASSET_CATALOG_V01:" + product.MapId;
        var facade = new ArenaLazyPopulationRegistryFacadeV01(product);
        catalog.LazyActorTemplateResolver = facade.TryRequireActorTemplate;
        catalog.LazyHumanoidClassResolver = facade.TryRequireHumanoidClass;
        catalog.LazyHumanoidComponentResolver = facade.TryRequireHumanoidComponent;
        catalog.LazyEncounterRegistryResolver = facade.RequireEncounterRegistry;

        var profile =
            ArenaHydratedMapAssetsV01.LoadPresentationProfileOrResource()
            ?? throw new InvalidOperationException("EXACT_POPULATION_PRESENTATION_PROFILE_REQUIRED");
        var visuals = new List<ArenaPopulationVisualBindingV01>();

        // Actors come from manifest population references and from monster spawn anchors that name
        // a template. Nulls and HUMANOID_CLASS actors are dropped, duplicates by StableId keep the
        // first entry, and ordinal sorting fixes the visual order whatever the input order.
        foreach (var actor in product.Manifest.PopulationReferences
                     .ToArray()
                     .Select(facade.TryRequireActorTemplateForSource)
                     .Concat(product.Package.MonsterSpawnAnchors
                     .Where(anchor => !string.IsNullOrWhiteSpace(anchor.EntityTemplateId))
                     .Select(anchor => facade.RequireActorTemplate(anchor.EntityTemplateId)))
                     .Where(value => value != null && !string.Equals(
                         value.ActorKind,
                         "HUMANOID_CLASS",
                         StringComparison.Ordinal))
                     .Select(value => value)
                     .GroupBy(value => value.StableId, StringComparer.Ordinal)
                     .Select(group => group.First())
                     .OrderBy(value => value.StableId, StringComparer.Ordinal))
        {
            visuals.Add(CreateActorVisual(
                actor.AnimationFamilyId,
                actor.SourceFlatAssetId,
                actor.DisplayName,
                actor.OriginalAnimationResourceIdentity,
                actor.WorldScale,
                profile));
        }

        // Container, fixed item and loot references are reduced to stems, so "chesto.img#1" and
        // "CHESTO.IMG" become the single stem CHESTO. Stems TryCreateItemVisual does not recognise
        // are skipped.
        foreach (var stem in product.Manifest.ContainerReferences
                     .Concat(product.Manifest.FixedItemReferences)
                     .Concat(product.Manifest.LootReferences)
                     .Select(SourceStem)
                     .Distinct(StringComparer.OrdinalIgnoreCase)
                     .OrderBy(value => value, StringComparer.Ordinal))
        {
            if (TryCreateItemVisual(stem, profile, out var itemVisual) &&
                itemVisual != null)
            {
                visuals.Add(itemVisual);
            }
        }

        // Palace data is loaded only when the map has a palace ruler anchor. Otherwise it stays
        // null and a KING or QUEEN request keeps its own stem.
        ArenaPalaceDefinitionV01 palace = null;
        if (product.Package.NpcAnchors.Any(anchor => anchor.Role == "PALACE_RULER_NPC_ANCHOR"))
        {
            var registryBytes = ArenaInProcessRegistryContentProviderV01.BuildCanonicalAsset(
                "WORLD_LOCATION_REGISTRY_V02",
                "GameStart/ClassicOriginal/Resources/ArenaClassicUI/ARENA_WORLD_LOCATION_REGISTRY_V02.json");
            palace = ArenaPalaceRegistryV01.Build(
                    ArenaWorldLocationRegistryV02.LoadCanonical(
                        System.Text.Encoding.UTF8.GetString(registryBytes)))
                .Require(product.MapId);
        }

        // The closure captures the facade, profile and palace of this build, so visuals resolved
        // later follow the same product.
        catalog.LazyVisualResolver = sourceRecordId =>
            BuildFirstUseVisual(facade, sourceRecordId, profile, palace);
        // Checks that the lazy provider is bound, that stable visual ids are unique and that each
        // eager visual has a material and at least one frame in its first direction. Any failure
        // throws.
        Require(
            catalog.LazyPopulationProviderBound &&
            visuals.Select(value => value.StableVisualId).Distinct(StringComparer.Ordinal).Count() ==
            visuals.Count &&
            visuals.All(value => value.BaseMaterial != null && value.Direction1.Length != 0),
            "EXACT_POPULATION_INITIAL_VISUAL_PLAN_INVALID");
        catalog.EagerVisualCount = visuals.Count;
        catalog.Visuals = visuals.ToArray();
        return catalog;
    }

    /// <summary>
    /// Throws on a null product. For the starting dungeon map id it also requires that map's exact
    /// binding plan.
    /// </summary>
    private static void RequireStartingDungeonPlanWhenApplicable(
        ArenaRuntimeMapProductV01 product)
    {
        if (product == null)
        {
            throw new InvalidDataException("EXACT_POPULATION_MAP_PRODUCT_REQUIRED");
        }

        if (string.Equals(
                product.MapId,
                "ARENA-MAP-STARTING-DUNGEON-0001",
                StringComparison.Ordinal))
        {
            ArenaExactRuntimeMapBindingPlanV01.Require(product);
        }
    }

    /// <summary>
    /// Builds the visual for a source first seen at runtime, trying in order: actor template,
    /// humanoid component, ruler, captive, tavern musician, item, fixed NPC list, generated citizen
    /// archive and generated guard. The first match wins, and null means no rule applies.
    /// </summary>
    private static ArenaPopulationVisualBindingV01 BuildFirstUseVisual(
        ArenaLazyPopulationRegistryFacadeV01 facade,
        string sourceRecordId,
        ArenaMapPresentationProfileV01 profile,
        ArenaPalaceDefinitionV01 palace)
    {
        // The raw id is normalised before lookup and the normalised form is used for every rule
        // below.
        var source = ArenaPopulationAssetCatalogV01.NormalizeGeneratedCitizenDirectionSource(sourceRecordId);
        var actor = facade.TryRequireActorTemplateForSource(source);
        if (actor != null)
        {
            return CreateActorVisual(
                actor.AnimationFamilyId,
                actor.SourceFlatAssetId,
                actor.DisplayName,
                actor.OriginalAnimationResourceIdentity,
                actor.WorldScale,
                profile);
        }

        var component = facade.TryRequireHumanoidComponent(source);
        if (component != null)
        {
            // Components read every frame in Humanoids/Components/<stem>, with playback bound to
            // source state.
            var stem = SourceStem(component.SourceAssetId);
            return MultiFrameVisual(
                "ARENA-POPULATION-CFA-" + stem + "-V01",
                component.SourceAssetId,
                TextureRoot + "/Humanoids/Components/" + stem,
                "HUMANOID_SOURCE_COMPONENT",
                profile,
                "SOURCE_STATE_BOUND");
        }

        // The stem drops any '#' fragment, the extension and '@' and is upper-cased, so
        // "@man01.dfa#3" becomes "MAN01".
        var normalized = SourceStem(source);
        if (normalized is "KING" or "QUEEN")
        {
            // With palace data the ruler's sex picks the art. For example, a request for KING in a
            // palace whose ruler is not male loads QUEEN textures.
            var exactSource = palace == null ? normalized : palace.RulerIsMale ? "KING" : "QUEEN";
            var visual = SingleVisual(
                "ARENA-NPC-VISUAL-" + exactSource + "-V01",
                exactSource + ".IMG",
                TextureRoot + "/Npcs/Fixed/" + exactSource,
                profile,
                presentationKind: "FIXED_SOURCE_NPC");
            // The prefix keeps the requested stem, so a KING request served with QUEEN art still
            // matches by its own source name.
            visual.SourcePrefix = normalized + ".IMG";
            return visual;
        }

        if (normalized is "PRINCE" or "PRINCESS")
        {
            return QuestCaptiveVisual(normalized, profile);
        }

        if (normalized is "MUSIC1" or "MUSIC2")
        {
            return TavernMusicianVisual(normalized, profile);
        }

        if (TryCreateItemVisual(normalized, profile, out var itemVisual))
        {
            return itemVisual;
        }

        // Fixed NPC archives matched by stem ignoring case. The match gives the archive name,
        // while the folder name uses the normalised stem.
        var candidate = new[]
            {
                "BARTEND.DFA", "JSTER1.DFA", "MAN01.DFA", "MAN02.DFA", "MAN03.DFA", "MAN04.DFA",
                "PREST1.DFA", "PREST2.DFA", "SMITH.DFA", "WIZZ1.DFA", "WOMAN01.DFA", "WOMAN02.DFA",
                "WOMAN03.DFA", "WOMAN04.DFA", "GUARD1D.IMG", "GUARD1M.IMG", "GUARD2D.IMG",
                "GUARD2M.IMG", "GUARD3D.IMG", "GUARD3M.IMG"
            }
            .FirstOrDefault(value => string.Equals(
                SourceStem(value),
                normalized,
                StringComparison.OrdinalIgnoreCase));
        if (candidate != null)
        {
            return MultiFrameVisual(
                "ARENA-NPC-VISUAL-" + normalized + "-V01",
                candidate,
                TextureRoot + "/Npcs/Fixed/" + normalized,
                "FIXED_SOURCE_NPC",
                profile,
                "STATIC_FRAME_ZERO_UNTIL_EXACT_RUNTIME_STATE_MAPPING");
        }

        var generatedCitizens = new[]
        {
            ("ARENA-CITIZEN-VISUAL-FMGEN01-V01", "FMGEN01.CFA", new[] { "FMGEN01", "FMGEN02", "FMGEN03", "FMGEN04", "FMGEN05" }),
            ("ARENA-CITIZEN-VISUAL-FMGEND01-V01", "FMGEND01.CFA", new[] { "FMGEND01", "FMGEND02", "FMGEND03", "FMGEND04", "FMGEND05" }),
            ("ARENA-CITIZEN-VISUAL-FMGENW01-V01", "FMGENW01.CFA", new[] { "FMGENW01", "FMGENW02", "FMGENW03", "FMGENW04", "FMGENW05" }),
            ("ARENA-CITIZEN-VISUAL-MLGEN01D-V01", "MLGEN01D.CFA", new[] { "MLGEN01D", "MLGEN02D", "MLGEN03D", "MLGEN04D", "MLGEN05D" }),
            ("ARENA-CITIZEN-VISUAL-MLGEN01T-V01", "MLGEN01T.CFA", new[] { "MLGEN01T", "MLGEN02T", "MLGEN03T", "MLGEN04T", "MLGEN05T" }),
            ("ARENA-CITIZEN-VISUAL-MLGEN01W-V01", "MLGEN01W.CFA", new[] { "MLGEN01W", "MLGEN02W", "MLGEN03W", "MLGEN04W", "MLGEN05W" })
        };
        // Generated citizens match on the whole source name without its fragment, extension
        // included, so "mlgen01t.cfa#2" matches MLGEN01T.CFA but a bare "MLGEN01T" does not.
        foreach (var (id, archive, stems) in generatedCitizens)
        {
            if (ReferencesAsset(source, archive))
            {
                return CitizenVisual(id, archive, stems, profile);
            }
        }

        // Accepts exactly GUARD01 to GUARD06. For example, GUARD03 loads Npcs/Guards/GUARD03 as
        // archive GUARD03.CFA, while GUARD07 or GUARD010 fall through to null.
        if (normalized.Length == 7 && normalized.StartsWith("GUARD0", StringComparison.Ordinal) &&
            normalized[6] is >= '1' and <= '6')
        {
            return MultiFrameVisual(
                "ARENA-GUARD-VISUAL-" + normalized + "-V01",
                normalized + ".CFA",
                TextureRoot + "/Npcs/Guards/" + normalized,
                "GENERATED_GUARD",
                profile,
                "STATIC_FRAME_ZERO_UNTIL_EXACT_RUNTIME_STATE_MAPPING");
        }

        return null;
    }

    /// <summary>
    /// Requires all four identity strings. A resource identity ending in .IMG gives one static
    /// frame from Npcs/Fixed; any other extension gives a six-direction actor read from
    /// Actors/&lt;display name&gt;.
    /// </summary>
    private static ArenaPopulationVisualBindingV01 CreateActorVisual(
        string id,
        string prefix,
        string displayName,
        string resourceIdentity,
        float scale,
        ArenaMapPresentationProfileV01 profile)
    {
        Require(
            !string.IsNullOrWhiteSpace(id) &&
            !string.IsNullOrWhiteSpace(prefix) &&
            !string.IsNullOrWhiteSpace(displayName) &&
            !string.IsNullOrWhiteSpace(resourceIdentity),
            "EXACT_POPULATION_ACTOR_PRESENTATION_IDENTITY_MISSING");
        var stem = SourceStem(resourceIdentity);
        if (string.Equals(Path.GetExtension(SourceBase(resourceIdentity)), ".IMG", StringComparison.OrdinalIgnoreCase))
        {
            return SingleVisual(
                id,
                prefix,
                TextureRoot + "/Npcs/Fixed/" + stem,
                profile,
                scale,
                "STATIC_SOURCE_ACTOR");
        }

        // Spaces in the display name become underscores in the folder, so "Two Words" reads
        // Actors/Two_Words.
        return ActorVisual(id, prefix, TextureRoot + "/Actors/" + displayName.Replace(" ", "_"), stem, scale, profile);
    }

    /// <summary>
    /// Recognised quest item stems load their PNG through the quest item provider. Listed world
    /// item stems load one texture from Items/&lt;stem&gt;. Any other stem returns false with a
    /// null result.
    /// </summary>
    private static bool TryCreateItemVisual(
        string stem,
        ArenaMapPresentationProfileV01 profile,
        out ArenaPopulationVisualBindingV01 result)
    {
        // Upper-casing lets lower-case stems from references match the upper-case lists below.
        var normalized = stem.ToUpperInvariant();
        if (normalized is "PARCHFLT" or "TABLET" or "DIAMOND" or "MAP" or
            "HAMMER" or "CHAOS1" or "CHAOS2" or "CHAOS3" or "FIREGEM")
        {
            result = QuestItemVisual(normalized, profile);
            return true;
        }

        if (!new[] { "EQUIPMEN", "TREASRE1", "TREASRE2", "TREASRE3", "CHESTC", "CHESTO", "DEADBODY", "KEY" }
            .Contains(normalized, StringComparer.Ordinal))
        {
            result = null;
            return false;
        }

        result = SingleVisual(
            "ARENA-ITEM-VISUAL-" + normalized + "-V01",
            normalized + ".IMG",
            TextureRoot + "/Items/" + normalized,
            profile,
            presentationKind: "SINGLE_SOURCE_FLAT");
        return true;
    }

    /// <summary>
    /// Loads six direction arrays and binds them as a state-driven actor. GHOST and WRAITH are
    /// decoded from source with translucency when the direct source runtime is active. Every
    /// direction must have at least one frame or this throws with the visual id.
    /// </summary>
    private static ArenaPopulationVisualBindingV01 ActorVisual(
        string id,
        string prefix,
        string folder,
        string stem,
        float scale,
        ArenaMapPresentationProfileV01 profile)
    {
        var spectral = ArenaDirectSourceRuntimeV01.Active && stem is "GHOST" or "WRAITH";
        var directions = spectral
            ? LoadSpectralFrames(stem)
            : Enumerable.Range(1, 6)
                .Select(direction => LoadTextures(
                    folder,
                    stem + direction.ToString() + "__"))
                .ToArray();
        Require(
            directions.All(frames => frames.Length != 0),
            "EXACT_POPULATION_ACTOR_DIRECTIONS_INCOMPLETE:" + id);
        return new ArenaPopulationVisualBindingV01
        {
            StableVisualId = id,
            SourcePrefix = prefix,
            SourceAssetId = prefix,
            PresentationKind = "DIRECTIONAL_ACTOR",
            FramePlayback = "SOURCE_STATE_BOUND",
            BaseMaterial = spectral
                ? SpectralMaterial(id, directions[0][0])
                : PopulationMaterial(id, directions[0][0], profile),
            WorldScale = scale,
            Direction1 = directions[0],
            Direction2 = directions[1],
            Direction3 = directions[2],
            Direction4 = directions[3],
            Direction5 = directions[4],
            Direction6 = directions[5]
        };
    }

    /// <summary>
    /// Decodes a spectral actor's six CFA directions straight from the validated source session and
    /// caches them per stem. The cache is cleared when the session object changes. The session is
    /// checked before and after decoding, so frames decoded while it stopped being valid are not
    /// cached.
    /// </summary>
    private static Texture2D[][] LoadSpectralFrames(string stem)
    {
        IArenaSourceSession source;
        byte[] palette;
        byte[] opacity;
        lock (Sync)
        {
            source = ArenaDirectSourceRuntimeV01.ValidatedSourceSession;
            if (spectralSourceOwner != source)
            {
                SpectralFrames.Clear();
                spectralSourceOwner = source;
            }

            if (SpectralFrames.TryGetValue(stem, out var cached))
                return cached;

            source.VerifyStillValid();
            palette = ArenaRuntimeVisualCodecsV01.DecodeColPalette(
                source.Open("PAL.COL").Memory);
            var light = source.Open("NORMAL.LGT").Memory.ToArray();
            // Per-level opacity comes from how much the light table darkens the palette.
            opacity = ResolveSpectralOpacity(palette, light);
            cached = Enumerable.Range(1, 6)
                .Select(direction =>
                {
                    // Direction members are named stem + direction + ".CFA", for example
                    // GHOST1.CFA to GHOST6.CFA.
                    var member = stem + direction.ToString() + ".CFA";
                    return ArenaRuntimeVisualCodecsV01
                        .Decode(member, source.Open(member).Memory)
                        .Frames
                        .Select((frame, index) => CreateSpectralFrame(
                            member,
                            index,
                            frame,
                            palette,
                            opacity))
                        .ToArray();
                })
                .ToArray();
            source.VerifyStillValid();
            SpectralFrames.Add(stem, cached);
            return cached;
        }
    }

    /// <summary>
    /// Requires a 768-byte palette and a 3328-byte light table of 13 rows of 256, and throws
    /// otherwise. For each row it compares each palette colour from index 16 up with the colour the
    /// row maps it to. Opacity is one minus the ratio of their dot product to the squared original,
    /// scaled to 0..255.
    /// </summary>
    private static byte[] ResolveSpectralOpacity(byte[] palette, byte[] light)
    {
        if (palette.Length != 256 * 3 || light.Length != 13 * 256)
        {
            throw new InvalidDataException("SOURCE_SPECTRAL_LIGHT_TABLE_INVALID");
        }

        var result = new byte[13];
        for (var level = 0; level < result.Length; level++)
        {
            long numerator = 0;
            long denominator = 0;
            for (var index = 16; index < 256; index++)
            {
                var dark = light[level * 256 + index];
                for (var channel = 0; channel < 3; channel++)
                {
                    var source = palette[index * 3 + channel];
                    denominator += source * source;
                    numerator += source * palette[dark * 3 + channel];
                }
            }

            // Worked cases: a row that maps every index to itself gives numerator equal to
            // denominator, coverage 0 and opacity 0. A row that maps everything to an all-zero
            // colour gives numerator 0, coverage 1 and opacity 255.
            var coverage = Mathf.Clamp01(1f - (float)numerator / denominator);
            result[level] = (byte)Mathf.RoundToInt(coverage * 255f);
        }

        return result;
    }

    /// <summary>
    /// Converts an indexed frame to RGBA. Index 0 is fully transparent, 1 to 13 are black with the
    /// opacity of light rows 0 to 12, 14 and 15 take palette entries 158 and 159, and all others
    /// take their own palette colour, fully opaque.
    /// </summary>
    private static Texture2D CreateSpectralFrame(
        string member,
        int index,
        ArenaIndexedVisualFrameV01 frame,
        byte[] palette,
        byte[] opacity)
    {
        var colors = new Color32[frame.Indices.Length];
        for (var row = 0; row < frame.Height; row++)
        {
            for (var column = 0; column < frame.Width; column++)
            {
                var colourIndex = frame.Indices[row * frame.Width + column];
                // Rows are written bottom-up because Unity pixel arrays start at the bottom row.
                // With height 4, source row 0 lands in destination row 3.
                colors[(frame.Height - 1 - row) * frame.Width + column] = colourIndex switch
                {
                    0 => new Color32(0, 0, 0, 0),
                    >= 1 and <= 13 => new Color32(0, 0, 0, opacity[colourIndex - 1]),
                    14 => SpectralPaletteColor(palette, 14 + 144),
                    15 => SpectralPaletteColor(palette, 15 + 144),
                    _ => SpectralPaletteColor(palette, colourIndex)
                };
            }
        }

        var texture = new Texture2D(
            frame.Width,
            frame.Height,
            TextureFormat.RGBA32,
            false)
        {
            name = member + "#spectral:" + index.ToString(),
            filterMode = FilterMode.Point,
            wrapMode = TextureWrapMode.Clamp,
            hideFlags = HideFlags.DontSave
        };
        texture.SetPixels32(colors);
        // No mipmaps, and the CPU copy is released after upload, so the pixels can't be read back
        // from this texture.
        texture.Apply(false, true);
        return texture;
    }

    private static Color32 SpectralPaletteColor(byte[] palette, int index)
    {
        return new Color32(
            palette[index * 3],
            palette[index * 3 + 1],
            palette[index * 3 + 2],
            byte.MaxValue);
    }

    /// <summary>
    /// Spectral actors use the sky object shader in the transparent queue (3000), so their alpha
    /// blends instead of being cut out. Throws if the shader is not found.
    /// </summary>
    private static Material SpectralMaterial(
        string id,
        Texture2D texture)
    {
        var material = new Material(
            Shader.Find("TES Arena/Classic Sky Object") ??
            throw new InvalidOperationException("SPECTRAL_ALPHA_SHADER_REQUIRED"))
        {
            name = "MAT_EXACT_POPULATION_SPECTRAL__" + id,
            mainTexture = texture,
            renderQueue = 3000,
            hideFlags = HideFlags.DontSave
        };
        return material;
    }

    /// <summary>
    /// Binds a folder holding exactly one texture as a static frame. Zero or several textures throw
    /// with the id and the count.
    /// </summary>
    private static ArenaPopulationVisualBindingV01 SingleVisual(
        string id,
        string prefix,
        string folder,
        ArenaMapPresentationProfileV01 profile,
        float worldScale = 1f,
        string presentationKind = "SINGLE_SOURCE_FLAT")
    {
        var textures = LoadTextures(folder);
        Require(textures.Length == 1, "EXACT_POPULATION_SINGLE_VISUAL_COUNT_MISMATCH:" + id + ":" + textures.Length);
        return new ArenaPopulationVisualBindingV01
        {
            StableVisualId = id,
            SourcePrefix = prefix,
            SourceAssetId = prefix,
            PresentationKind = presentationKind,
            FramePlayback = "STATIC_FRAME_ZERO",
            BaseMaterial = PopulationMaterial(id, textures[0], profile),
            WorldScale = worldScale,
            Direction1 = textures
        };
    }

    /// <summary>
    /// Chaos pieces and FIREGEM are read as .DFA members and the other quest items as .IMG, so
    /// CHAOS2 becomes CHAOS2.DFA and TABLET becomes TABLET.IMG.
    /// </summary>
    private static ArenaPopulationVisualBindingV01 QuestItemVisual(
        string sourceStem,
        ArenaMapPresentationProfileV01 profile)
    {
        var archiveMember = sourceStem +
            (sourceStem.StartsWith("CHAOS", StringComparison.Ordinal) ||
                sourceStem == "FIREGEM"
                ? ".DFA"
                : ".IMG");
        var pngBytes = ArenaRuntimeVisualContentProviderV01
            .RequireActiveOriginalQuestItemPng(archiveMember);
        // The 2x2 size is only a start value, because LoadImage resizes the texture to the PNG.
        var texture = new Texture2D(
            2,
            2,
            TextureFormat.RGBA32,
            false)
        {
            name = sourceStem + "__source_frame000",
            filterMode = FilterMode.Point,
            wrapMode = TextureWrapMode.Clamp,
            hideFlags = HideFlags.DontSave
        };
        if (!texture.LoadImage(pngBytes, true))
        {
            // Destroy is only allowed in play mode, so edit-mode code frees the failed texture
            // with DestroyImmediate before throwing.
            if (Application.isPlaying)
            {
                UnityEngine.Object.Destroy(texture);
            }
            else
            {
                UnityEngine.Object.DestroyImmediate(texture);
            }
            throw new InvalidDataException(
                "EXACT_QUEST_ITEM_PNG_INVALID:" + archiveMember);
        }

        var id = "ARENA-QUEST-ITEM-VISUAL-" + sourceStem + "-V01";
        return new ArenaPopulationVisualBindingV01
        {
            StableVisualId = id,
            SourcePrefix = archiveMember,
            SourceAssetId = archiveMember,
            PresentationKind = "SOURCE_QUEST_ITEM",
            FramePlayback = "STATIC_FRAME_ZERO",
            BaseMaterial = PopulationMaterial(id, texture, profile),
            WorldScale = 1f,
            Direction1 = new[] { texture }
        };
    }

    /// <summary>
    /// Same PNG route as quest items, for .DFA tavern musician members. Only the first frame is
    /// bound, and playback is marked as pending a state mapping.
    /// </summary>
    private static ArenaPopulationVisualBindingV01 TavernMusicianVisual(
        string sourceStem,
        ArenaMapPresentationProfileV01 profile)
    {
        var archiveMember = sourceStem + ".DFA";
        var pngBytes = ArenaRuntimeVisualContentProviderV01
            .RequireActiveOriginalTavernMusicianPng(archiveMember);
        var texture = new Texture2D(
            2,
            2,
            TextureFormat.RGBA32,
            false)
        {
            name = sourceStem + "__source_frame000",
            filterMode = FilterMode.Point,
            wrapMode = TextureWrapMode.Clamp,
            hideFlags = HideFlags.DontSave
        };
        if (!texture.LoadImage(pngBytes, true))
        {
            if (Application.isPlaying)
            {
                UnityEngine.Object.Destroy(texture);
            }
            else
            {
                UnityEngine.Object.DestroyImmediate(texture);
            }
            throw new InvalidDataException(
                "EXACT_TAVERN_MUSICIAN_PNG_INVALID:" + archiveMember);
        }

        var id = "ARENA-NPC-VISUAL-" + sourceStem + "-V01";
        return new ArenaPopulationVisualBindingV01
        {
            StableVisualId = id,
            SourcePrefix = archiveMember,
            SourceAssetId = archiveMember,
            PresentationKind = "FIXED_SOURCE_NPC",
            FramePlayback =
                "STATIC_FRAME_ZERO_UNTIL_EXACT_RUNTIME_STATE_MAPPING",
            BaseMaterial = PopulationMaterial(id, texture, profile),
            WorldScale = 1f,
            Direction1 = new[] { texture }
        };
    }

    /// <summary>
    /// Same PNG route for .IMG captive members, bound as one static NPC frame.
    /// </summary>
    private static ArenaPopulationVisualBindingV01 QuestCaptiveVisual(
        string sourceStem,
        ArenaMapPresentationProfileV01 profile)
    {
        var archiveMember = sourceStem + ".IMG";
        var pngBytes = ArenaRuntimeVisualContentProviderV01
            .RequireActiveOriginalCaptivePng(archiveMember);
        var texture = new Texture2D(
            2,
            2,
            TextureFormat.RGBA32,
            false)
        {
            name = sourceStem + "__source_frame000",
            filterMode = FilterMode.Point,
            wrapMode = TextureWrapMode.Clamp,
            hideFlags = HideFlags.DontSave
        };
        if (!texture.LoadImage(pngBytes, true))
        {
            if (Application.isPlaying)
            {
                UnityEngine.Object.Destroy(texture);
            }
            else
            {
                UnityEngine.Object.DestroyImmediate(texture);
            }
            throw new InvalidDataException(
                "EXACT_QUEST_CAPTIVE_PNG_INVALID:" + archiveMember);
        }

        var id = "ARENA-NPC-VISUAL-" + sourceStem + "-V01";
        return new ArenaPopulationVisualBindingV01
        {
            StableVisualId = id,
            SourcePrefix = archiveMember,
            SourceAssetId = archiveMember,
            PresentationKind = "FIXED_SOURCE_NPC",
            FramePlayback = "STATIC_FRAME_ZERO",
            BaseMaterial = PopulationMaterial(id, texture, profile),
            WorldScale = 1f,
            Direction1 = new[] { texture }
        };
    }

    /// <summary>
    /// Puts every texture in the folder into the first direction, in key order. The material uses
    /// the first texture, and an empty folder throws.
    /// </summary>
    private static ArenaPopulationVisualBindingV01 MultiFrameVisual(
        string id,
        string prefix,
        string folder,
        string presentationKind,
        ArenaMapPresentationProfileV01 profile,
        string playback = "STATIC_FRAME_ZERO_UNTIL_EXACT_RUNTIME_STATE_MAPPING")
    {
        var textures = LoadTextures(folder);
        Require(textures.Length != 0, "EXACT_POPULATION_MULTIFRAME_EMPTY:" + id);
        return new ArenaPopulationVisualBindingV01
        {
            StableVisualId = id,
            SourcePrefix = prefix,
            SourceAssetId = prefix,
            PresentationKind = presentationKind,
            FramePlayback = playback,
            BaseMaterial = PopulationMaterial(id, textures[0], profile),
            WorldScale = 1f,
            Direction1 = textures
        };
    }

    /// <summary>
    /// Needs exactly five direction stems. The first must hold 9 frames and the other four 6 each,
    /// otherwise this throws. The sixth direction stays unset.
    /// </summary>
    private static ArenaPopulationVisualBindingV01 CitizenVisual(
        string id,
        string source,
        IReadOnlyList<string> directionStems,
        ArenaMapPresentationProfileV01 profile)
    {
        Require(directionStems.Count == 5, "EXACT_POPULATION_CITIZEN_DIRECTION_COUNT_MISMATCH:" + id);
        var directions = directionStems.Select(stem => LoadTextures(TextureRoot + "/Npcs/GeneratedCitizens/" + stem)).ToArray();
        Require(directions[0].Length == 9 && directions.Skip(1).All(frames => frames.Length == 6), "EXACT_POPULATION_CITIZEN_FRAMES_INCOMPLETE:" + id);
        return new ArenaPopulationVisualBindingV01
        {
            StableVisualId = id,
            SourcePrefix = source,
            SourceAssetId = source,
            PresentationKind = "GENERATED_CITIZEN_DIRECTIONAL_CFA",
            FramePlayback = "SOURCE_STATE_BOUND",
            BaseMaterial = PopulationMaterial(id, directions[0][0], profile),
            WorldScale = 1f,
            Direction1 = directions[0],
            Direction2 = directions[1],
            Direction3 = directions[2],
            Direction4 = directions[3],
            Direction5 = directions[4]
        };
    }

    /// <summary>
    /// Lists a folder's PNG keys whose file names start with the prefix, ignoring case (an empty
    /// prefix matches all). Ordinal sorting fixes frame order. Textures come from hydrated assets
    /// or from the source presentation cache.
    /// </summary>
    private static Texture2D[] LoadTextures(string relativeFolder, string filePrefix = "")
    {
        var keys = RequireFolder(relativeFolder)
            .Where(key => key.EndsWith(".png", StringComparison.OrdinalIgnoreCase) &&
                          Path.GetFileName(key).StartsWith(filePrefix, StringComparison.OrdinalIgnoreCase))
            .OrderBy(key => key, StringComparer.Ordinal)
            .ToArray();
        if (!ArenaDirectSourceRuntimeV01.Active)
        {
            return keys.Select(key => ArenaHydratedMapAssetsV01.LoadPngAsset(
                "Assets/" + key,
                TextureWrapMode.Clamp)).ToArray();
        }

        return ArenaSourcePresentationTextureCacheV01.Load(
            keys,
            TextureWrapMode.Clamp);
    }

    /// <summary>
    /// Returns a folder's asset keys under the lock. In direct source mode keys are resolved once
    /// per folder and content service. Otherwise the folder is requested from the hydrated provider
    /// once per product identity and its keys fetched on each call.
    /// </summary>
    private static IReadOnlyList<string> RequireFolder(string relativeFolder)
    {
        lock (Sync)
        {
            if (ArenaDirectSourceRuntimeV01.Active)
            {
                var owner = ArenaDirectSourceRuntimeV01.RuntimeContentService;
                if (directFolderSourceOwner != owner)
                {
                    DirectFolderKeys.Clear();
                    directFolderSourceOwner = owner;
                }

                if (DirectFolderKeys.TryGetValue(
                        relativeFolder,
                        out var cachedKeys))
                {
                    return cachedKeys;
                }

                Require(
                    relativeFolder.StartsWith(TextureRoot + "/", StringComparison.Ordinal),
                    "EXACT_POPULATION_FOLDER_OUTSIDE_TEXTURE_ROOT");
                // Maps a texture folder to a direct content group, for example TextureRoot +
                // "/Npcs/Fixed/King" becomes "POPULATION_FOLDER/NPCS/FIXED/KING".
                var path = "POPULATION_FOLDER/" +
                    relativeFolder[(TextureRoot.Length + 1)..]
                        .ToUpperInvariant();
                var resolvedKeys =
                    ArenaDirectContentRequestV01.RequireExactGroupAuthorityAssetKeys(
                        path);
                DirectFolderKeys.Add(relativeFolder, resolvedKeys);
                return resolvedKeys;
            }

            if (!RequestedFolders.Contains(relativeFolder))
            {
                ArenaExactVisualContentProviderV01.RequirePopulationFolder(relativeFolder);
                RequestedFolders.Add(relativeFolder);
            }

            return ArenaExactVisualContentProviderV01.RequirePopulationFolderAssetKeys(
                relativeFolder);
        }
    }

    /// <summary>
    /// Every non-spectral population visual uses the distance-lit cutout shader with named material
    /// per visual id, drawn in Unity's alpha-test queue (2450).
    /// </summary>
    private static Material PopulationMaterial(
        string id,
        Texture2D texture,
        ArenaMapPresentationProfileV01 profile)
    {
        var material = ArenaHydratedMapAssetsV01.CreateClassicMaterial(
            "TES Arena/Classic Distance Lit Cutout",
            texture,
            profile,
            "MAT_EXACT_POPULATION__" + id,
            true);
        material.renderQueue = 2450;
        return material;
    }

    /// <summary>
    /// False for null or blank input on either side. Otherwise it compares both names without '#'
    /// fragments and surrounding spaces, ignoring case.
    /// </summary>
    private static bool ReferencesAsset(string reference, string assetId)
    {
        return !string.IsNullOrWhiteSpace(reference) &&
               !string.IsNullOrWhiteSpace(assetId) &&
               string.Equals(
                   SourceBase(reference),
                   SourceBase(assetId),
                   StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Cuts at the first '#' and trims, so " KEY.IMG#2 " becomes "KEY.IMG".
    /// </summary>
    private static string SourceBase(string value)
    {
        var fragment = value.IndexOf('#');
        return (fragment < 0 ? value : value[..fragment]).Trim();
    }

    private static string SourceStem(string value) =>
        Path.GetFileNameWithoutExtension(SourceBase(value)).Replace("@", "").ToUpperInvariant();

    /// <summary>
    /// Session, map id and lower-cased package hash together. A change in any part counts as a new
    /// product, while a hash that differs only in letter case does not.
    /// </summary>
    private static string ProductIdentity(ArenaRuntimeMapProductV01 product) =>
        product.SourceSessionIdentity + "\n" + product.MapId + "\n" + product.PackageSha256.ToLowerInvariant();

    /// <summary>
    /// Validation failures throw InvalidDataException carrying the given code string.
    /// </summary>
    private static void Require(bool condition, string message)
    {
        if (!condition)
        {
            throw new InvalidDataException(message);
        }
    }
}
