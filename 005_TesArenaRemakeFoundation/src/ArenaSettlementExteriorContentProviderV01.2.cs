/*
 * Serves settlement exterior maps on demand. CanProvide screens a map id by pattern and range
 * alone. Require re-verifies the source session and asks the shared source index whether it owns
 * the id. It then hands a typed request carrying the nested decoder to the content service, and
 * checks that the returned product carries the current session and map identities. The provider
 * and its decoder share one lazily built index, so nothing is indexed until SourceIndex is read or
 * a first decode runs. The decoder turns one exterior plan into a normalized package and runtime
 * manifest, optionally keeps canonical JSON, and reports a byte measure for the product.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;

namespace TesArenaRemake.Foundation
{
    /// <summary>
    /// Ordinary-content provider for settlement exteriors described by the
    /// exact settlement contract. Opening validates the source session and
    /// builds the source index lazily; a typed request decodes only the
    /// selected exterior, compiles its manifest, and caches the product
    /// through IArenaRuntimeContentService.
    /// </summary>
    public sealed class ArenaSettlementExteriorContentProviderV01 : IArenaRuntimeMapProviderV01
    {
        /// <summary>
        /// Passed into each product this decoder builds as its provider id.
        /// </summary>
        public const string ProviderId = "ARENA_SETTLEMENT_EXTERIOR_CONTENT_PROVIDER_V01";

        /// <summary>
        /// Base of the decoder identity; Identity appends "-canonical" or "-runtime", so the two
        /// payload modes never report the same identity string.
        /// </summary>
        private const string DecoderId = "arena-r50-settlement-exterior-runtime-decoder-v1";
        private const int ArenaProvinceCount = 9;
        /// <summary>
        /// Matches only ARENA-MAP-LOCATION-Pnn-Snn with exactly two digits each; the numeric limits
        /// are applied in CanProvide, not by the pattern.
        /// </summary>
        private static readonly Regex MapIdPattern = new(
            @"^ARENA-MAP-LOCATION-P(?<province>[0-9]{2})-S(?<slot>[0-9]{2})$",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        private readonly IArenaRuntimeContentService contentService;
        /// <summary>
        /// Shared with the decoder. ExecutionAndPublication lets the factory run once even when
        /// several threads read it first at the same time.
        /// </summary>
        private readonly Lazy<ArenaSettlementExactSourceIndexV01> sourceIndex;
        private readonly ExteriorDecoder decoder;

        public ArenaSettlementExteriorContentProviderV01(
            IArenaRuntimeContentService contentService,
            bool retainCanonicalPayload = false)
        {
            this.contentService = contentService
                ?? throw new ArgumentNullException(nameof(contentService));
            // Construction fails on a session whose validation did not pass. Later calls still
            // re-check the session through VerifyStillValid.
            if (!contentService.SourceSession.Validation.IsValid)
                throw new InvalidDataException(
                    "SETTLEMENT_EXTERIOR_SOURCE_SESSION_NOT_VALIDATED");
            sourceIndex = new Lazy<ArenaSettlementExactSourceIndexV01>(
                () => ArenaSettlementExactSourceIndexV01.GetOrBuild(
                    contentService.SourceSession),
                LazyThreadSafetyMode.ExecutionAndPublication);
            // The decoder receives the same Lazy instance, so provider and decoder always see one
            // index.
            decoder = new ExteriorDecoder(sourceIndex, retainCanonicalPayload);
        }

        /// <summary>
        /// Reading this forces the index build on first use.
        /// </summary>
        public ArenaSettlementExactSourceIndexV01 SourceIndex => sourceIndex.Value;
        public long DecoderInvocationCount => decoder.InvocationCount;

        /// <summary>
        /// Syntax and range check only, with no index lookup. For example, P03-S17 passes, P09-S00
        /// fails the province limit of 9, and P00-S32 fails the slot limit of 32. Require applies
        /// the stricter ownership test.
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
        /// Order matters. The session is re-verified before the index is touched, and ownership is
        /// checked before any request is made. The product, whether newly decoded or supplied by
        /// the content service, is matched against the current session and id before it is
        /// returned. A null id reports "&lt;null&gt;" in the message.
        /// </summary>
        public ArenaRuntimeMapProductV01 Require(string mapId)
        {
            contentService.SourceSession.VerifyStillValid();
            if (string.IsNullOrWhiteSpace(mapId) || !SourceIndex.CanProvideExterior(mapId))
                throw new InvalidOperationException(
                    "SETTLEMENT_EXTERIOR_MAP_ID_NOT_OWNED:" + (mapId ?? "<null>"));

            // The key combines map kind, the id and a variant tag that keeps exterior products
            // apart from interior ones of the same kind.
            var key = new ArenaContentKey(
                ArenaContentKind.Map, mapId, "SETTLEMENT_EXTERIOR_V01");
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
            // All four identities must match ordinally; a product from another session or stored
            // under a different id throws instead of being returned.
            if (!string.Equals(product.SourceSessionIdentity, sourceIdentity,
                    StringComparison.Ordinal)
                || !string.Equals(product.MapId, mapId, StringComparison.Ordinal)
                || !string.Equals(product.Package.Identity.MapId, mapId,
                    StringComparison.Ordinal)
                || !string.Equals(product.Manifest.MapId, mapId,
                    StringComparison.Ordinal))
                throw new InvalidDataException(
                    "SETTLEMENT_EXTERIOR_PRODUCT_IDENTITY_MISMATCH:" + mapId);
        }

        /// <summary>
        /// Builds one exterior product per call from the shared index and the session passed in by
        /// the content service.
        /// </summary>
        private sealed class ExteriorDecoder
            : IArenaContentDecoder<ArenaRuntimeMapProductV01>
        {
            private readonly Lazy<ArenaSettlementExactSourceIndexV01> sourceIndex;
            private readonly bool retainCanonicalPayload;
            private long invocationCount;

            public ExteriorDecoder(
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
                        "SETTLEMENT_EXTERIOR_REQUEST_KIND_MISMATCH");
                // The session is verified at entry and again before returning, so a session
                // invalidated mid-decode throws instead of yielding a product.
                source.VerifyStillValid();
                ArenaSettlementExactSourceIndexV01 index = sourceIndex.Value;
                // The lazily built index must belong to the same session the content service
                // passed in.
                if (!string.Equals(index.SourceSessionIdentity, source.Identity,
                        StringComparison.Ordinal))
                    throw new InvalidDataException(
                        "SETTLEMENT_EXTERIOR_INDEX_SOURCE_IDENTITY_MISMATCH");

                // The plan and descriptor are looked up by the requested asset id, while the
                // composite and interior slice are looked up by the plan's map id.
                ArenaSettlementLocationPlanV01 plan =
                    index.RequireExterior(key.AssetId);
                ArenaWorldMapSourceRecordV01 record =
                    index.RequireExteriorDescriptor(key.AssetId);
                ArenaSettlementCompositeResultV01 composite =
                    index.RequireComposite(plan.MapId);
                // Exterior transitions are bound to the interior slice before
                // the package is imported and the manifest is serialized.
                ArenaPreparedMapImportV01 runtimeImport =
                    ArenaSettlementInteriorInstanceCompilerV01.BindExteriorTransitions(
                        plan,
                        composite.PreparedImport,
                        index.RequireInteriorSlice(plan.MapId));
                // The catalog holds only this one record, tagged with index.GlobalBsaSha256.
                ArenaWorldMapSourceCatalogV01 catalog =
                    ArenaSettlementSourceIndexV01.BuildSingleRecordCatalog(
                        index.GlobalBsaSha256, record);
                MapFormatCatalogRequest request =
                    ArenaSettlementSourceIndexV01.BuildImportRequest(
                        catalog, record, source.RootPath, plan);
                ArenaNormalizedMapPackage package =
                    ArenaNormalizedMapImporterV02.ImportPreparedLayersFromSession(
                        request, runtimeImport, source);
                ArenaMapPackageManifestV01 manifest =
                    ArenaMapPackageCompilerV02.BuildRuntimeManifest(record, package);
                // Canonical package JSON is built only when retention is on. Otherwise an empty
                // string marks its absence, and MeasureBytes tests for exactly that.
                string packageJson = retainCanonicalPayload
                    ? ArenaNormalizedMapImporterV02.SerializeCanonical(package)
                    : string.Empty;
                string manifestJson = ArenaProductionMapPackageStoreCompilerV01
                    .SerializeCanonical(manifest);
                // With retention, the hash is SHA-256 of the UTF-8 JSON just built. Without it,
                // the index hashes the package directly, so no package JSON is kept.
                string packageHash = retainCanonicalPayload
                    ? Hashing.Sha256Hex(Encoding.UTF8.GetBytes(packageJson))
                    : ArenaSettlementExactSourceIndexV01.ComputeCanonicalSha256(
                        package);
                source.VerifyStillValid();
                return new ArenaRuntimeMapProductV01(
                    "ARENA_RUNTIME_MAP_PRODUCT_V01",
                    ProviderId,
                    source.Identity,
                    key.AssetId,
                    record.MapFamily,
                    package,
                    manifest,
                    packageJson,
                    manifestJson,
                    packageHash);
            }

            /// <summary>
            /// With package JSON present, the measure is four times the combined UTF-8 byte count.
            /// For example, 1,000 package bytes plus 200 manifest bytes gives 4,800. Checked
            /// arithmetic throws OverflowException instead of wrapping.
            /// </summary>
            public long MeasureBytes(ArenaRuntimeMapProductV01 content)
            {
                if (content.CanonicalPackageJson.Length != 0)
                    return checked((Encoding.UTF8.GetByteCount(
                        content.CanonicalPackageJson)
                                    + Encoding.UTF8.GetByteCount(
                                        content.CanonicalManifestJson)) * 4L);
                // Without package JSON, a fixed figure is used for every map: 16·64·64·64·4 =
                // 16,777,216 plus 224 << 20 = 234,881,024, for 251,658,240.
                return 16L * 64 * 64 * 64 * 4 + (224L << 20);
            }
        }
    }
}
