/*
 * Builds runtime map products for maps outside settlements: the Imperial Palace, the fixed story
 * and procedural dungeon slots of world locations, and wilderness streaming windows when a
 * wilderness resolver is supplied. CanProvide decides from the map id alone. Require then asks the
 * content service for a Map key tagged with ProviderId and hands it the private Decoder, which
 * picks a compiler from the same id. Every compiler except the wilderness one finishes in
 * BuildProduct, which hashes the package canonically and serializes the manifest. The source
 * session is checked before and after decoding, and the returned product must carry the current
 * session identity and the requested map id.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using TesArenaRemake.Foundation.GameStart;

namespace TesArenaRemake.Foundation;

public sealed class ArenaNonSettlementRuntimeMapProviderV01
    : IArenaRuntimeMapProviderV01
{
    /// <summary>
    /// Tags both the content key and every product built here.
    /// </summary>
    public const string ProviderId = "ARENA_NON_SETTLEMENT_RUNTIME_MAP_PROVIDER_V01";
    public const string CanonicalPayloadDisposition =
        "IN_MEMORY_PRODUCT_CANONICAL_SHA256_WITHOUT_RETAINED_JSON";
    private const string ImperialPalaceMapId = "ARENA-MAP-QUEST-IMPERIAL-PALACE-V01";
    private const string RuntimeMapProductContractId = "ARENA_RUNTIME_MAP_PRODUCT_V01";

    /// <summary>
    /// Two ASCII digits each for province and slot; ExplicitCapture keeps only the named groups.
    /// Example: ARENA-MAP-LOCATION-P03-S35 parses to province 3, slot 35.
    /// </summary>
    private static readonly Regex WorldBoundMapPattern = new(
        "^ARENA-MAP-LOCATION-P(?<province>[0-9]{2})-S(?<slot>[0-9]{2})$",
        RegexOptions.CultureInvariant | RegexOptions.ExplicitCapture);
    private readonly IArenaRuntimeContentService contentService;
    /// <summary>
    /// Built once in the constructor; it carries the override state and the optional wilderness
    /// resolver into every decode.
    /// </summary>
    private readonly Decoder decoder;

    public ArenaNonSettlementRuntimeMapProviderV01(
        IArenaRuntimeContentService contentService,
        ArenaProceduralDungeonFourLevelOverrideStateV01? fourLevelOverrides = null,
        IArenaWildernessRuntimeRouteResolverV01? wildernessResolver = null)
    {
        this.contentService = contentService ??
            throw new ArgumentNullException(nameof(contentService));
        // A missing override state becomes the empty one. It is validated here, so a bad state
        // fails at construction rather than on the first decode.
        var overrides = fourLevelOverrides ?? ArenaProceduralDungeonFourLevelOverrideStateV01.Empty;
        overrides.Validate();
        decoder = new Decoder(overrides, wildernessResolver);
    }

    public bool CanProvide(string mapId)
    {
        if (string.Equals(mapId, ImperialPalaceMapId, StringComparison.Ordinal))
            return true;
        // A world-bound id never falls through to the wilderness check. P03-S35 is accepted, while
        // P09-S32 (province 9) and P03-S31 (slot 31) are refused.
        if (TryParseWorldBoundMapId(mapId, out var province, out var slot))
            return province is >= 0 and < 9 && slot is >= 32 and <= 47;
        // Wilderness ids are claimed only when a resolver was supplied.
        return decoder.HasWildernessResolver &&
            ArenaWildernessProductRuntimeV01.TryParseMapId(
                mapId,
                out _,
                out _,
                out _);
    }

    public ArenaRuntimeMapProductV01 Require(string mapId)
    {
        if (!CanProvide(mapId))
            throw new InvalidDataException(
                $"NON_SETTLEMENT_RUNTIME_MAP_ROUTE_UNRESOLVED:{mapId}");
        // Session validity is checked on both sides of the content request, so a session that
        // becomes invalid while the product is being obtained is caught.
        contentService.SourceSession.VerifyStillValid();
        var product = contentService.Require(
            new ArenaContentRequest<ArenaRuntimeMapProductV01>(
                new ArenaContentKey(ArenaContentKind.Map, mapId, ProviderId),
                decoder));
        contentService.SourceSession.VerifyStillValid();
        // A product built under another session identity, or for another map id, is refused rather
        // than returned.
        if (!string.Equals(
                product.SourceSessionIdentity,
                contentService.SourceSession.Identity,
                StringComparison.Ordinal) ||
            !string.Equals(product.MapId, mapId, StringComparison.Ordinal))
            throw new InvalidDataException(
                "NON_SETTLEMENT_RUNTIME_MAP_PRODUCT_IDENTITY_MISMATCH");
        return product;
    }


    /// <summary>
    /// Single() throws unless the catalog built for this map has exactly one record.
    /// </summary>
    private static ArenaRuntimeMapProductV01 CompileFixedStory(
        IArenaSourceSession source,
        string mapId)
    {
        var production = ArenaWorldDungeonLocationCompilerV01
            .BuildFixedStoryProductionCatalogForMap(source, mapId);
        var descriptor = production.Records.Single();
        var prepared = ArenaNormalizedMapImporterV02.ImportFromSession(
            ArenaWorldMapSourceCatalogBuilderV01.ToImportRequest(
                production,
                descriptor,
                source.RootPath),
            source);
        var manifest = ArenaMapPackageCompilerV02
            .BuildRuntimeManifest(descriptor, prepared);
        return BuildProduct(source, prepared, manifest);
    }

    /// <summary>
    /// Handles slots 34 to 47. The overrides shape the on-demand source, the composed layers are
    /// imported as prepared layers, and the result is compiled into a manifest like the other
    /// routes.
    /// </summary>
    private static ArenaRuntimeMapProductV01 CompileProcedural(
        IArenaSourceSession source,
        string mapId,
        ArenaProceduralDungeonFourLevelOverrideStateV01 overrides)
    {
        var request = ArenaWorldDungeonLocationCompilerV01
            .BuildProceduralDungeonOnDemandSource(source, mapId, overrides);
        var composite = ArenaRandomDungeonMapCompositorV01.Compose(
            source.RootPath,
            request.CompositionRequest,
            source);
        var prepared = ArenaNormalizedMapImporterV02.ImportPreparedLayersFromSession(
            ArenaWorldMapSourceCatalogBuilderV01.ToImportRequest(
                request.ProductionCatalog,
                request.Descriptor,
                source.RootPath),
            composite.PreparedImport,
            source);
        var manifest = ArenaMapPackageCompilerV02
            .BuildRuntimeManifest(request.Descriptor, prepared);
        return BuildProduct(source, prepared, manifest);
    }
    private sealed class Decoder
        : IArenaContentDecoder<ArenaRuntimeMapProductV01>
    {
        private readonly ArenaProceduralDungeonFourLevelOverrideStateV01 overrides;
        private readonly IArenaWildernessRuntimeRouteResolverV01? wildernessResolver;
        public Decoder(
            ArenaProceduralDungeonFourLevelOverrideStateV01 overrides,
            IArenaWildernessRuntimeRouteResolverV01? wildernessResolver)
        {
            this.overrides = overrides;
            this.wildernessResolver = wildernessResolver;
            // Identity joins the provider id, a lowercase SHA-256 of the canonical override state,
            // and the resolver's identity or a fixed marker, so it differs whenever either input
            // changes.
            var serialized = ArenaWorldDungeonLocationCompilerV01
                .SerializeCanonical(overrides);
            var overrideIdentity = Hashing.Sha256Hex(
                    System.Text.Encoding.UTF8.GetBytes(serialized))
                .ToLowerInvariant();
            Identity = $"{ProviderId}:{overrideIdentity}:" +
                       $"{wildernessResolver?.Identity ?? "NO_WILDERNESS_RESOLVER"}";
        }
        public string Identity { get; }
        public bool HasWildernessResolver => wildernessResolver != null;
        public ArenaRuntimeMapProductV01 Decode(
            IArenaSourceSession source,
            ArenaContentKey key)
        {
            source.VerifyStillValid();
            var mapId = key.AssetId;
            ArenaRuntimeMapProductV01 product;
            // Slots 32 and 33 compile a fixed story map and slots 34 to 47 a procedural dungeon. A
            // wilderness id with no resolver throws, and any other id throws a route-unresolved
            // error.
            if (string.Equals(mapId, ImperialPalaceMapId, StringComparison.Ordinal))
                product = CompileImperialPalace(source);
            else if (TryParseWorldBoundMapId(mapId, out _, out var sourceSlot) &&
                     sourceSlot is 32 or 33)
                product = CompileFixedStory(source, mapId);
            else if (TryParseWorldBoundMapId(mapId, out _, out var proceduralSlot) &&
                     proceduralSlot is >= 34 and <= 47)
                product = CompileProcedural(source, mapId, overrides);
            else if (ArenaWildernessProductRuntimeV01.TryParseMapId(
                         mapId,
                         out _,
                         out _,
                         out _))
                product = CompileWilderness(
                    source,
                    mapId,
                    wildernessResolver ?? throw new InvalidDataException(
                        "WILDERNESS_RUNTIME_ROUTE_RESOLVER_REQUIRED"));
            else
                throw new InvalidDataException(
                    $"NON_SETTLEMENT_RUNTIME_MAP_DECODE_ROUTE_UNRESOLVED:{mapId}");
            // Checked again after compiling, so no product is returned from a session that became
            // invalid during the build.
            source.VerifyStillValid();
            return product;
        }

        /// <summary>
        /// This is an estimate, not an exact count: fixed weights per entry (4096 per cell, 384 per
        /// surface binding, 256 per collision or interaction descriptor, 512 per anchor) plus the
        /// UTF-8 byte length of both JSON texts. Example: 10 cells, 2 NPC anchors and 3000 bytes of
        /// JSON give 40960 + 1024 + 3000 = 44984, and an entirely empty product still measures 1.
        /// </summary>
        public long MeasureBytes(ArenaRuntimeMapProductV01 content)
        {
            if (content is null) throw new ArgumentNullException(nameof(content));
            var package = content.Package;
            long payload =
                package.CellRegistry.Count * 4096L +
                package.SurfaceBindings.Count * 384L +
                package.CollisionDescriptors.Count * 256L +
                package.InteractionDescriptors.Count * 256L +
                package.MonsterSpawnAnchors.Count * 512L +
                package.NpcAnchors.Count * 512L +
                package.ItemAnchors.Count * 512L +
                package.LootAnchors.Count * 512L +
                package.QuestAnchors.Count * 512L +
                package.TriggerAnchors.Count * 512L;
            long manifest =
                System.Text.Encoding.UTF8.GetByteCount(content.CanonicalManifestJson) +
                System.Text.Encoding.UTF8.GetByteCount(content.CanonicalPackageJson);
            return Math.Max(1, payload + manifest);
        }
    }

    private static bool TryParseWorldBoundMapId(
        string mapId,
        out int provinceIndex,
        out int sourceSlot)
    {
        // Both outputs stay -1 when the id does not match; a null id is matched as the empty
        // string.
        provinceIndex = sourceSlot = -1;
        var match = WorldBoundMapPattern.Match(mapId ?? "");
        return match.Success &&
               int.TryParse(match.Groups["province"].Value, out provinceIndex) &&
               int.TryParse(match.Groups["slot"].Value, out sourceSlot);
    }

    /// <summary>
    /// Imports only IMPPAL.MIF, requires a single descriptor, and validates the compiled package
    /// before its manifest is built.
    /// </summary>
    private static ArenaRuntimeMapProductV01 CompileImperialPalace(
        IArenaSourceSession source)
    {
        var selected = ArenaWorldMapSourceCatalogBuilderV01
            .BuildSelectedFromSession(source, new[] { "IMPPAL.MIF" });
        var production = ArenaQuestPalaceMapCompilerV01
            .BuildProductionCatalog(source.RootPath, selected, source);
        var descriptor = production.Records.Single();
        var package = ArenaNormalizedMapImporterV02.ImportFromSession(
            ArenaWorldMapSourceCatalogBuilderV01.ToImportRequest(
                production,
                descriptor,
                source.RootPath),
            source);
        ArenaQuestPalaceMapCompilerV01.ValidateCompiledPackage(package);
        var manifest = ArenaMapPackageCompilerV02
            .BuildRuntimeManifest(descriptor, package);
        return BuildProduct(source, package, manifest);
    }

    private static ArenaRuntimeMapProductV01 CompileWilderness(
        IArenaSourceSession source,
        string mapId,
        IArenaWildernessRuntimeRouteResolverV01 resolver)
    {
        // A null route throws.
        var route = resolver.Resolve(source, mapId) ??
            throw new InvalidDataException(
                "WILDERNESS_RUNTIME_ROUTE_IS_NULL");
        // The route must agree with the id on location and block window, belong to the current
        // session, and carry the settlement package of the same location: a location
        // ARENA-LOCATION-X needs the settlement map ARENA-MAP-LOCATION-X.
        if (!ArenaWildernessProductRuntimeV01.TryParseMapId(
                mapId,
                out var location,
                out var blockX,
                out var blockY) ||
            route.Request.LocationId != location ||
            route.Request.WindowBlockX != blockX ||
            route.Request.WindowBlockY != blockY ||
            route.SettlementProduct.SourceSessionIdentity != source.Identity ||
            route.SettlementProduct.Package.Identity.MapId !=
            $"ARENA-MAP-LOCATION-{location["ARENA-LOCATION-".Length..]}")
            throw new InvalidDataException(
                "WILDERNESS_RUNTIME_ROUTE_IDENTITY_MISMATCH");
        var runtime = ArenaWildernessProductRuntimeV01.CompileStreamingWindow(
            source,
            route.Request,
            route.SettlementProduct.Package);
        // The compiled window must report the requested id.
        if (runtime.MapId != mapId)
            throw new InvalidDataException(
                "WILDERNESS_RUNTIME_PRODUCT_MAP_ID_MISMATCH");
        var manifestText = ArenaNormalizedMapImporterV02
            .SerializeCanonical(runtime.Manifest);
        // Unlike BuildProduct, this takes the package hash from the runtime result instead of
        // computing it with ArenaCanonicalJsonHashV01.
        return new ArenaRuntimeMapProductV01(
            RuntimeMapProductContractId,
            ProviderId,
            source.Identity,
            mapId,
            runtime.Package.Identity.MapFamily,
            runtime.Package,
            runtime.Manifest,
            "",
            manifestText,
            runtime.PackageSha256);
    }

    /// <summary>
    /// Map id and family come from the package identity, and the package hash uses the LF form of
    /// the canonical JSON hash.
    /// </summary>
    private static ArenaRuntimeMapProductV01 BuildProduct(
        IArenaSourceSession source,
        ArenaNormalizedMapPackage package,
        ArenaMapPackageManifestV01 manifest)
    {
        var packageHash = ArenaCanonicalJsonHashV01.ComputeSha256(package);
        var manifestJson = ArenaNormalizedMapImporterV02.SerializeCanonical(manifest);
        return new ArenaRuntimeMapProductV01(
            RuntimeMapProductContractId,
            ProviderId,
            source.Identity,
            package.Identity.MapId,
            package.Identity.MapFamily,
            package,
            manifest,
            "",
            manifestJson,
            packageHash);
    }
}
