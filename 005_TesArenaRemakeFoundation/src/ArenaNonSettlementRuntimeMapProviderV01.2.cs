/*
 * Supplies runtime map products for map ids outside settlements: the Imperial Palace quest map,
 * world-bound location slots 32 to 47, and wilderness windows when a route resolver is supplied.
 * Require checks ownership, then obtains the product from the content service through a private
 * decoder, verifying that the source session is still valid before and after. The decoder picks a
 * compile route from the map id, and each route imports a normalized package and builds a
 * manifest. BuildProduct then wraps the package and manifest with a canonical package digest. The
 * product's session identity and map id must match the request.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TesArenaRemake.Foundation
{
    /// <summary>Authoritative on-demand product provider for non-settlement maps.</summary>
    public sealed class ArenaNonSettlementRuntimeMapProviderV01 : IArenaRuntimeMapProviderV01
    {
        public const string ProviderId = "ARENA_NON_SETTLEMENT_RUNTIME_MAP_PROVIDER_V01";
        public const string CanonicalPayloadDisposition = "IN_MEMORY_PRODUCT_CANONICAL_SHA256_WITHOUT_RETAINED_JSON";

        private const string ImperialPalaceMapId = "ARENA-MAP-QUEST-IMPERIAL-PALACE-V01";

        private readonly IArenaRuntimeContentService contentService;
        private readonly Decoder decoder;

        /// <summary>
        /// Missing overrides become the Empty state. Validate runs before the decoder is built,
        /// because the decoder's identity is derived from the serialized overrides.
        /// </summary>
        public ArenaNonSettlementRuntimeMapProviderV01(IArenaRuntimeContentService contentService, ArenaProceduralDungeonFourLevelOverrideStateV01 fourLevelOverrides = null, IArenaWildernessRuntimeRouteResolverV01 wildernessResolver = null)
        {
            this.contentService = contentService ?? throw new ArgumentNullException(nameof(contentService));
            ArenaProceduralDungeonFourLevelOverrideStateV01 overrides = fourLevelOverrides ?? ArenaProceduralDungeonFourLevelOverrideStateV01.Empty;
            overrides.Validate();
            decoder = new Decoder(overrides, wildernessResolver);
        }

        /// <summary>
        /// Example: "ARENA-MAP-LOCATION-P03-S40" parses to province 3 and slot 40, so it is
        /// accepted. "ARENA-MAP-LOCATION-P09-S40" also parses, but province 9 is out of range, so
        /// it is rejected without falling through to the wilderness check. The wilderness form is
        /// tried only when the id does not match the world-bound pattern and a resolver exists.
        /// </summary>
        public bool CanProvide(string mapId) => string.Equals(mapId, ImperialPalaceMapId, StringComparison.Ordinal)
            || (TryParseWorldBoundMapId(mapId, out int provinceIndex, out int sourceSlot)
                ? provinceIndex >= 0 && provinceIndex < 9 && sourceSlot >= 32 && sourceSlot <= 47
                : decoder.HasWildernessResolver && ArenaWildernessProductRuntimeV01.TryParseMapId(mapId, out _, out _, out _));

        public ArenaRuntimeMapProductV01 Require(string mapId)
        {
            // Ownership is checked first, so ids this provider does not accept never reach the
            // content service.
            if (!CanProvide(mapId)) throw new InvalidDataException("NON_SETTLEMENT_RUNTIME_MAP_ROUTE_UNRESOLVED:" + mapId);
            contentService.SourceSession.VerifyStillValid();
            ArenaContentKey key = new ArenaContentKey(ArenaContentKind.Map, mapId, ProviderId);
            // The key joins the map kind, the map id and ProviderId, and the decoder performs the
            // compile.
            ArenaRuntimeMapProductV01 product = contentService.Require(new ArenaContentRequest<ArenaRuntimeMapProductV01>(key, decoder));
            contentService.SourceSession.VerifyStillValid();
            // A product tied to another source session or another map id is rejected rather than
            // returned.
            if (!string.Equals(product.SourceSessionIdentity, contentService.SourceSession.Identity, StringComparison.Ordinal)
                || !string.Equals(product.MapId, mapId, StringComparison.Ordinal)) throw new InvalidDataException("NON_SETTLEMENT_RUNTIME_MAP_PRODUCT_IDENTITY_MISMATCH");
            return product;
        }

        /// <summary>
        /// Each field takes exactly two digits, so "P3" or "S123" does not match.
        /// </summary>
        private static readonly Regex WorldBoundMapPattern = new Regex(
            "^ARENA-MAP-LOCATION-P(?<province>[0-9]{2})-S(?<slot>[0-9]{2})$", RegexOptions.CultureInvariant | RegexOptions.Compiled);

        private static bool TryParseWorldBoundMapId(string mapId, out int provinceIndex, out int sourceSlot)
        {
            // Both outputs are -1 whenever parsing fails, and a null id is matched as an empty
            // string, which does not match the pattern.
            provinceIndex = sourceSlot = -1;
            Match match = WorldBoundMapPattern.Match(mapId ?? "");
            return match.Success
                && int.TryParse(match.Groups["province"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out provinceIndex)
                && int.TryParse(match.Groups["slot"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out sourceSlot);
        }
        /// <summary>
        /// Single throws unless the fixed-story catalog for this map holds exactly one record.
        /// </summary>
        private static ArenaRuntimeMapProductV01 CompileFixedStory(IArenaSourceSession source, string mapId)
        {
            ArenaWorldMapSourceCatalogV01 catalog = ArenaWorldDungeonLocationCompilerV01.BuildFixedStoryProductionCatalogForMap(source, mapId);
            ArenaWorldMapSourceRecordV01 descriptor = catalog.Records.Single();
            ArenaNormalizedMapPackage package = ArenaNormalizedMapImporterV02.ImportFromSession(ArenaWorldMapSourceCatalogBuilderV01.ToImportRequest(catalog, descriptor, source.RootPath), source);
            ArenaMapPackageManifestV01 manifest = ArenaMapPackageCompilerV02.BuildRuntimeManifest(descriptor, package);
            return BuildProduct(source, package, manifest);
        }

        /// <summary>
        /// Rebuilds the procedural dungeon from the source plus the four-level overrides. It
        /// composes the layers and imports those prepared layers instead of reading map files
        /// directly.
        /// </summary>
        private static ArenaRuntimeMapProductV01 CompileProcedural(IArenaSourceSession source, string mapId, ArenaProceduralDungeonFourLevelOverrideStateV01 overrides)
        {
            ArenaProceduralDungeonOnDemandSourceV01 replay = ArenaWorldDungeonLocationCompilerV01
                .BuildProceduralDungeonOnDemandSource(source, mapId, overrides);
            ArenaRandomDungeonCompositeResultV01 composite = ArenaRandomDungeonMapCompositorV01.Compose(source.RootPath,
                replay.CompositionRequest, source);
            ArenaNormalizedMapPackage package = ArenaNormalizedMapImporterV02.ImportPreparedLayersFromSession(
                ArenaWorldMapSourceCatalogBuilderV01.ToImportRequest(replay.ProductionCatalog, replay.Descriptor, source.RootPath),
                composite.PreparedImport, source);
            ArenaMapPackageManifestV01 manifest = ArenaMapPackageCompilerV02.BuildRuntimeManifest(replay.Descriptor, package);
            return BuildProduct(source, package, manifest);
        }

        /// <summary>
        /// Builds a catalog containing only IMPPAL.MIF. The palace compiler's
        /// ValidateCompiledPackage check must pass before a manifest is built.
        /// </summary>
        private static ArenaRuntimeMapProductV01 CompileImperialPalace(IArenaSourceSession source)
        {
            ArenaWorldMapSourceCatalogV01 selected = ArenaWorldMapSourceCatalogBuilderV01
                .BuildSelectedFromSession(source, new[] { "IMPPAL.MIF" });
            ArenaWorldMapSourceCatalogV01 catalog = ArenaQuestPalaceMapCompilerV01.BuildProductionCatalog(
                source.RootPath, selected, source);
            ArenaWorldMapSourceRecordV01 descriptor = catalog.Records.Single();
            ArenaImportedMapRequest request = ArenaWorldMapSourceCatalogBuilderV01.ToImportRequest(
                catalog, descriptor, source.RootPath);
            ArenaNormalizedMapPackage package = ArenaNormalizedMapImporterV02.ImportFromSession(request, source);
            ArenaQuestPalaceMapCompilerV01.ValidateCompiledPackage(package);
            ArenaMapPackageManifestV01 manifest = ArenaMapPackageCompilerV02.BuildRuntimeManifest(descriptor, package);
            return BuildProduct(source, package, manifest);
        }

        /// <summary>
        /// The resolved route must agree with the coordinates parsed from the id, and its
        /// settlement product must come from the same session. The settlement map id is derived by
        /// replacing the "ARENA-LOCATION-" prefix, so location "ARENA-LOCATION-X" must pair with
        /// "ARENA-MAP-LOCATION-X". The package digest comes from the streaming window rather than
        /// being recomputed here.
        /// </summary>
        private static ArenaRuntimeMapProductV01 CompileWilderness(
            IArenaSourceSession source, string mapId, IArenaWildernessRuntimeRouteResolverV01 resolver)
        {
            ArenaWildernessRuntimeRouteV01 route = resolver.Resolve(source, mapId)
                ?? throw new InvalidDataException("WILDERNESS_RUNTIME_ROUTE_IS_NULL");
            if (!ArenaWildernessProductRuntimeV01.TryParseMapId(mapId, out string parsedLocation, out int parsedX, out int parsedY)
                || route.Request.LocationId != parsedLocation || route.Request.WindowBlockX != parsedX || route.Request.WindowBlockY != parsedY
                || route.SettlementProduct.SourceSessionIdentity != source.Identity || route.SettlementProduct.Package.Identity.MapId !=
                "ARENA-MAP-LOCATION-" + parsedLocation.Substring("ARENA-LOCATION-".Length))
                throw new InvalidDataException("WILDERNESS_RUNTIME_ROUTE_IDENTITY_MISMATCH");
            var window = ArenaWildernessProductRuntimeV01.CompileStreamingWindow(
                source, route.Request, route.SettlementProduct.Package);
            if (window.MapId != mapId) throw new InvalidDataException("WILDERNESS_RUNTIME_PRODUCT_MAP_ID_MISMATCH");
            string manifestJson = ArenaNormalizedMapImporterV02.SerializeCanonical(window.Manifest);
            return new ArenaRuntimeMapProductV01("ARENA_RUNTIME_MAP_PRODUCT_V01", ProviderId, source.Identity, mapId,
                window.Package.Identity.MapFamily, window.Package, window.Manifest, "", manifestJson, window.PackageSha256);
        }

        /// <summary>
        /// Hashes the package through ArenaCanonicalJsonHashV01 and keeps only the canonical
        /// manifest JSON. The package JSON slot is an empty string. The map id comes from the
        /// package identity, which Require later compares with the requested id.
        /// </summary>
        private static ArenaRuntimeMapProductV01 BuildProduct(IArenaSourceSession source, ArenaNormalizedMapPackage package, ArenaMapPackageManifestV01 manifest)
        {
            string packageSha = ArenaCanonicalJsonHashV01.ComputeSha256(package);
            string manifestJson = ArenaNormalizedMapImporterV02.SerializeCanonical(manifest);
            return new ArenaRuntimeMapProductV01(
                "ARENA_RUNTIME_MAP_PRODUCT_V01",
                ProviderId,
                source.Identity,
                package.Identity.MapId,
                package.Identity.MapFamily,
                package,
                manifest,
                "",
                manifestJson,
                packageSha);
        }

        private sealed class Decoder : IArenaContentDecoder<ArenaRuntimeMapProductV01>
        {
            private readonly ArenaProceduralDungeonFourLevelOverrideStateV01 overrides;
            private readonly IArenaWildernessRuntimeRouteResolverV01 wildernessResolver;

            /// <summary>
            /// Identity has the form "ARENA_NON_SETTLEMENT_RUNTIME_MAP_PROVIDER_V01:&lt;sha256 of
            /// override JSON&gt;:&lt;resolver identity or NO_WILDERNESS_RESOLVER&gt;". Decoders
            /// built with different overrides or resolvers therefore report different identities.
            /// </summary>
            public Decoder(ArenaProceduralDungeonFourLevelOverrideStateV01 overrides, IArenaWildernessRuntimeRouteResolverV01 wildernessResolver)
            {
                this.overrides = overrides;
                this.wildernessResolver = wildernessResolver;
                string overrideJson = ArenaWorldDungeonLocationCompilerV01.SerializeCanonical(overrides);
                Identity = "ARENA_NON_SETTLEMENT_RUNTIME_MAP_PROVIDER_V01:"
                    + Hashing.Sha256Hex(System.Text.Encoding.UTF8.GetBytes(overrideJson)).ToLowerInvariant()
                    + ":" + (wildernessResolver?.Identity ?? "NO_WILDERNESS_RESOLVER");
            }

            public string Identity { get; }
            public bool HasWildernessResolver => wildernessResolver != null;

            /// <summary>
            /// The routes are tried in a fixed order: Palace, then slots 32 and 33 as fixed story,
            /// then slots 34 to 47 as procedural, then wilderness. Province range is not rechecked
            /// here. A wilderness id without a resolver throws, and the session is verified again
            /// after compiling.
            /// </summary>
            public ArenaRuntimeMapProductV01 Decode(IArenaSourceSession source, ArenaContentKey key)
            {
                source.VerifyStillValid();
                string mapId = key.AssetId;
                ArenaRuntimeMapProductV01 product;
                if (string.Equals(mapId, ImperialPalaceMapId, StringComparison.Ordinal))
                    product = CompileImperialPalace(source);
                else if (TryParseWorldBoundMapId(mapId, out _, out int slot)
                    && (slot == 32 || slot == 33))
                    product = CompileFixedStory(source, mapId);
                else if (TryParseWorldBoundMapId(mapId, out _, out slot)
                    && slot >= 34 && slot <= 47)
                    product = CompileProcedural(source, mapId, overrides);
                else if (ArenaWildernessProductRuntimeV01.TryParseMapId(mapId, out _, out _, out _))
                    product = CompileWilderness(source, mapId, wildernessResolver ?? throw new InvalidDataException("WILDERNESS_RUNTIME_ROUTE_RESOLVER_REQUIRED"));
                else throw new InvalidDataException("NON_SETTLEMENT_RUNTIME_MAP_DECODE_ROUTE_UNRESOLVED:" + mapId);
                source.VerifyStillValid();
                return product;
            }

            /// <summary>
            /// Gives an approximate size, not exact memory. Each cell counts 4096 bytes, each
            /// surface binding 384, each collision or interaction descriptor 256, and each anchor
            /// 512, plus the UTF-8 length of both JSON strings. For example, 2 cells and 10
            /// bindings give 8192 + 3840 = 12032 bytes before text, and the result is never below
            /// 1.
            /// </summary>
            public long MeasureBytes(ArenaRuntimeMapProductV01 content)
            {
                if (content == null) throw new ArgumentNullException(nameof(content));
                ArenaNormalizedMapPackage package = content.Package;
                long packageBytes = package.CellRegistry.Count * 4096L
                    + package.SurfaceBindings.Count * 384L + package.CollisionDescriptors.Count * 256L + package.InteractionDescriptors.Count * 256L
                    + package.MonsterSpawnAnchors.Count * 512L + package.NpcAnchors.Count * 512L + package.ItemAnchors.Count * 512L
                    + package.LootAnchors.Count * 512L + package.QuestAnchors.Count * 512L + package.TriggerAnchors.Count * 512L;
                long embeddedTextBytes = System.Text.Encoding.UTF8.GetByteCount(content.CanonicalManifestJson)
                    + System.Text.Encoding.UTF8.GetByteCount(content.CanonicalPackageJson);
                return Math.Max(1L, packageBytes + embeddedTextBytes);
            }
        }
    }
}
