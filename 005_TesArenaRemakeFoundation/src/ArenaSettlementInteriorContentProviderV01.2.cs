/*
 * Serves settlement interior maps with the same outer flow as exteriors. CanProvide is
 * pattern-only. Require re-verifies the session, checks ownership against a lazily built shared
 * index, routes a typed request with the nested decoder through the content service, and checks
 * the identities on the returned product. The decoder looks up one interior instance, derives a
 * per-instance descriptor from its stored source record, imports that single map and builds a
 * producer manifest. With canonical retention it materializes package and manifest JSON and reads
 * them back. Otherwise it promotes the package and manifest in memory and keeps no package JSON.
 * The file also declares a plain record of menu dispatch rule fields.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;

namespace TesArenaRemake.Foundation
{
    public sealed record ArenaSettlementMenuDispatchRuleV01(
        int MenuSlot,
        string DispatchRoutine,
        string DispatchDisposition,
        string InteriorFamily,
        string VariantAuthority,
        string SourceAuthority);

    /// <summary>
    /// Ordinary-content provider for settlement interiors described by the
    /// same exact settlement contract. Requesting an interior instance decodes
    /// its single source map and caches the product through
    /// IArenaRuntimeContentService.
    /// </summary>
    public sealed class ArenaSettlementInteriorContentProviderV01 : IArenaRuntimeMapProviderV01
    {
        /// <summary>
        /// Passed into each interior product this decoder builds as its provider id.
        /// </summary>
        public const string ProviderId = "ARENA_SETTLEMENT_INTERIOR_CONTENT_PROVIDER_V01";
        /// <summary>
        /// Base of the decoder identity; the "-canonical" or "-runtime" suffix separates the two
        /// payload modes.
        /// </summary>
        private const string DecoderId = "arena-r50-settlement-interior-runtime-decoder-v1";
        private const int ArenaProvinceCount = 9;
        /// <summary>
        /// Ids are ARENA-MAP-INTERIOR-Pnn-Snn followed by either -Lnnn-Xnnn-Ynnn with three digits
        /// each, as in P02-S05-L001-X010-Y020, or -PALACE. Only province and slot are range-checked
        /// later; the suffix digits are not.
        /// </summary>
        private static readonly Regex MapIdPattern = new(
            @"^ARENA-MAP-INTERIOR-P(?<province>[0-9]{2})-S(?<slot>[0-9]{2})" +
            @"(?:-L[0-9]{3}-X[0-9]{3}-Y[0-9]{3}|-PALACE)$",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);
        private readonly IArenaRuntimeContentService contentService;
        /// <summary>
        /// One index build is shared by the provider and its decoder; ExecutionAndPublication lets
        /// the factory run once under concurrent first reads.
        /// </summary>
        private readonly Lazy<ArenaSettlementExactSourceIndexV01> sourceIndex;
        private readonly InteriorDecoder decoder;

        public ArenaSettlementInteriorContentProviderV01(
            IArenaRuntimeContentService contentService,
            bool retainCanonicalPayload = false)
        {
            this.contentService = contentService
                ?? throw new ArgumentNullException(nameof(contentService));
            // A session that failed validation cannot back a provider; each later call re-checks
            // it with VerifyStillValid.
            if (!contentService.SourceSession.Validation.IsValid)
                throw new InvalidDataException("SETTLEMENT_INTERIOR_SOURCE_SESSION_NOT_VALIDATED");
            sourceIndex = new Lazy<ArenaSettlementExactSourceIndexV01>(
                () => ArenaSettlementExactSourceIndexV01.GetOrBuild(contentService.SourceSession),
                LazyThreadSafetyMode.ExecutionAndPublication);
            decoder = new InteriorDecoder(sourceIndex, retainCanonicalPayload);
        }
        public ArenaSettlementExactSourceIndexV01 SourceIndex => sourceIndex.Value;
        public long DecoderInvocationCount => decoder.InvocationCount;

        /// <summary>
        /// For example, P08-S31-PALACE passes, while P09 or S32 fail the limits of 9 provinces and
        /// 32 slots. Whether the index actually owns the id is left to Require.
        /// </summary>
        public bool CanProvide(string mapId)
        {
            if (string.IsNullOrWhiteSpace(mapId)) return false;
            Match match = MapIdPattern.Match(mapId);
            return match.Success
                && int.TryParse(match.Groups["province"].Value, out int province)
                && int.TryParse(match.Groups["slot"].Value, out int slot)
                && province >= 0 && province < ArenaProvinceCount
                && slot >= 0 && slot < 32;
        }

        /// <summary>
        /// The session is re-verified first, and ownership is tested against the index before any
        /// request reaches the content service. The returned product is identity-checked before
        /// use.
        /// </summary>
        public ArenaRuntimeMapProductV01 Require(string mapId)
        {
            contentService.SourceSession.VerifyStillValid();
            if (string.IsNullOrWhiteSpace(mapId) || !SourceIndex.CanProvideInterior(mapId))
                throw new InvalidOperationException(
                    "SETTLEMENT_INTERIOR_MAP_ID_NOT_OWNED:" + (mapId ?? "<null>"));
            // The variant tag keeps interior products apart from exterior products of the same map
            // kind.
            var key = new ArenaContentKey(
                ArenaContentKind.Map, mapId, "SETTLEMENT_INTERIOR_V01");
            ArenaRuntimeMapProductV01 product = contentService.Require(
                new ArenaContentRequest<ArenaRuntimeMapProductV01>(key, decoder));
            ValidateProduct(product, mapId, contentService.SourceSession.Identity);
            return product;
        }

        private static void ValidateProduct(
            ArenaRuntimeMapProductV01 product,
            string mapId,
            string sourceIdentity)
        {
            // The session identity and all three map ids must match ordinally, so a mismatched or
            // stale product throws instead of being returned.
            if (!string.Equals(product.SourceSessionIdentity, sourceIdentity,
                    StringComparison.Ordinal)
                || !string.Equals(product.MapId, mapId, StringComparison.Ordinal)
                || !string.Equals(product.Package.Identity.MapId, mapId,
                    StringComparison.Ordinal)
                || !string.Equals(product.Manifest.MapId, mapId,
                    StringComparison.Ordinal))
                throw new InvalidDataException(
                    "SETTLEMENT_INTERIOR_PRODUCT_IDENTITY_MISMATCH:" + mapId);
        }

        /// <summary>
        /// Builds one interior product per call; its retention flag picks between the materialized
        /// path and the direct-promotion path.
        /// </summary>
        private sealed class InteriorDecoder
            : IArenaContentDecoder<ArenaRuntimeMapProductV01>
        {
            private readonly Lazy<ArenaSettlementExactSourceIndexV01> sourceIndex;
            private readonly bool retainCanonicalPayload;
            private long invocationCount;

            public InteriorDecoder(
                Lazy<ArenaSettlementExactSourceIndexV01> sourceIndex,
                bool retainCanonicalPayload)
            {
                this.sourceIndex = sourceIndex;
                this.retainCanonicalPayload = retainCanonicalPayload;
            }
            public string Identity => DecoderId
                                       + (retainCanonicalPayload
                                           ? "-canonical" : "-runtime");
            public long InvocationCount => Interlocked.Read(ref invocationCount);

            public ArenaRuntimeMapProductV01 Decode(
                IArenaSourceSession source,
                ArenaContentKey key)
            {
                // Counted before any check, so rejected requests also raise
                // DecoderInvocationCount.
                Interlocked.Increment(ref invocationCount);
                if (key.Kind != ArenaContentKind.Map)
                    throw new InvalidDataException(
                        "SETTLEMENT_INTERIOR_REQUEST_KIND_MISMATCH");
                // This check and the one before returning bracket the decode, so a session
                // invalidated meanwhile throws instead of producing a product.
                source.VerifyStillValid();
                ArenaSettlementExactSourceIndexV01 index = sourceIndex.Value;
                if (!string.Equals(index.SourceSessionIdentity, source.Identity,
                        StringComparison.Ordinal))
                    throw new InvalidDataException(
                        "SETTLEMENT_INTERIOR_INDEX_SOURCE_IDENTITY_MISMATCH");
                // The instance is found by asset id, and its stored source record by the instance.
                // BuildInteriorDescriptor turns the pair into a descriptor for this instance,
                // whose MapFamily ends up on the product.
                ArenaSettlementInteriorInstanceV01 instance =
                    index.RequireInterior(key.AssetId);
                ArenaWorldMapSourceRecordV01 original =
                    index.RequireSourceRecord(instance);
                ArenaWorldMapSourceRecordV01 record =
                    ArenaSettlementSourceIndexV01.BuildInteriorDescriptor(
                        original, instance);
                ArenaWorldMapSourceCatalogV01 catalog =
                    ArenaSettlementSourceIndexV01.BuildSingleRecordCatalog(
                        index.GlobalBsaSha256, record);
                // This is a plain session import with no settlement plan, unlike the exterior
                // path, which imports prepared layers.
                ArenaNormalizedMapPackage package =
                    ArenaNormalizedMapImporterV02.ImportFromSession(
                        ArenaSettlementSourceIndexV01.BuildImportRequest(
                            catalog, record, source.RootPath, null), source);
                // The producer manifest and its canonical JSON are the input to materialization in
                // the retained branch.
                ArenaMapPackageManifestV01 producerManifest =
                    ArenaMapPackageCompilerV02.BuildRuntimeManifest(record, package);
                string producerManifestJson = ArenaProductionMapPackageStoreCompilerV01
                    .SerializeCanonical(producerManifest);
                ArenaNormalizedMapPackage exactPackage;
                ArenaMapPackageManifestV01 exactManifest;
                string packageJson;
                string manifestJson;
                string packageHash;
                if (retainCanonicalPayload)
                {
                    string producerPackageJson =
                        ArenaNormalizedMapImporterV02.SerializeCanonical(package);
                    // Single throws unless exactly one source record has role PRIMARY_MAP; its id
                    // ties the payload to that source map.
                    string sourceId = package.SourceRecords
                        .Single(value => value.Role == "PRIMARY_MAP").SourceId;
                    // The same instance is passed as both of the first two arguments to Describe.
                    var descriptor = ArenaSettlementInteriorPackageMaterializerV01
                        .Describe(instance, instance, sourceId);
                    ArenaSettlementInteriorMaterializedPayloadV01 materialized =
                        ArenaSettlementInteriorPackageMaterializerV01.Materialize(
                            producerPackageJson, producerManifestJson, descriptor);
                    // Read the materialized artifact back with snake_case names
                    // before exposing it as a canonical runtime row.
                    exactPackage = JsonSerializer.Deserialize<ArenaNormalizedMapPackage>(
                        materialized.PackageJson, ReadOptions)
                        ?? throw new InvalidDataException(
                            "SETTLEMENT_INTERIOR_MATERIALIZED_PACKAGE_NULL");
                    exactManifest = JsonSerializer.Deserialize<ArenaMapPackageManifestV01>(
                        materialized.ManifestJson, ReadOptions)
                        ?? throw new InvalidDataException(
                            "SETTLEMENT_INTERIOR_MATERIALIZED_MANIFEST_NULL");
                    // The product carries the materialized JSON verbatim and the hash the
                    // materializer computed, rather than rehashing here.
                    packageJson = materialized.PackageJson;
                    manifestJson = materialized.ManifestJson;
                    packageHash = materialized.PackageSha256;
                }
                else
                {
                    // Without retention, PromotePalaceRulerForDirectRuntime produces the package
                    // and manifest in memory. Package JSON stays empty, so MeasureBytes falls back
                    // to its fixed figure.
                    string sourceId = package.SourceRecords
                        .Single(value => value.Role == "PRIMARY_MAP").SourceId;
                    (exactPackage, exactManifest) = ArenaSettlementInteriorPackageMaterializerV01
                        .PromotePalaceRulerForDirectRuntime(
                            package, producerManifest, instance, sourceId);
                    packageJson = string.Empty;
                    // The manifest JSON is still serialized, from the promoted manifest. The hash
                    // is computed from the promoted package, not the producer one.
                    manifestJson = ArenaProductionMapPackageStoreCompilerV01
                        .SerializeCanonical(exactManifest);
                    packageHash = ArenaSettlementExactSourceIndexV01.ComputeCanonicalSha256(
                        exactPackage);
                }
                source.VerifyStillValid();
                // The product carries the exact package and manifest, not the producer ones;
                // Require then checks their MapId values against the requested id.
                return new ArenaRuntimeMapProductV01(
                    "ARENA_RUNTIME_MAP_PRODUCT_V01", ProviderId,
                    source.Identity, key.AssetId, record.MapFamily, exactPackage,
                    exactManifest, packageJson, manifestJson, packageHash);
            }

            /// <summary>
            /// With package JSON present, the measure is four times the combined UTF-8 byte count.
            /// For example, 3,000 plus 500 bytes gives 14,000. Checked arithmetic throws
            /// OverflowException rather than wrapping.
            /// </summary>
            public long MeasureBytes(ArenaRuntimeMapProductV01 content)
            {
                if (content.CanonicalPackageJson.Length != 0)
                    return checked((Encoding.UTF8.GetByteCount(
                        content.CanonicalPackageJson)
                                    + Encoding.UTF8.GetByteCount(
                                        content.CanonicalManifestJson)) * 4L);
                // Without package JSON, every interior gets 128·64·64·4 = 2,097,152 plus 30 << 20
                // = 31,457,280, for 33,554,432.
                return 128L * 64 * 64 * 4 + (30L << 20);
            }

            /// <summary>
            /// Static and shared by every decoder. Property names map to lower snake_case and match
            /// case-insensitively, so the materialized JSON binds onto the package and manifest
            /// types.
            /// </summary>
            private static readonly JsonSerializerOptions ReadOptions = new()
            {
                PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
                PropertyNameCaseInsensitive = true
            };
        }
    }
}
