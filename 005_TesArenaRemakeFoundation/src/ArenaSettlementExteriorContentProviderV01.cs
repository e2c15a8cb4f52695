/*
 * Serves settlement exterior maps through a shared runtime content service and decodes them on
 * demand from the validated source session. Require checks the id against a lazily built exact
 * source index, then asks the content service for a Map key paired with the private decoder. The
 * provider and decoder share one Lazy index, so it is built once. The decoder binds exterior
 * transitions, imports the prepared layers, builds a manifest and hashes the package, checking the
 * session before and after. Each returned product is checked so its identity fields match the
 * requested id and session.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace TesArenaRemake.Foundation
{
    /// <summary>Streams and decodes exterior settlement maps from the active source session only.</summary>
    public sealed class ArenaSettlementExteriorContentProviderV01 : IArenaRuntimeMapProviderV01
    {
        public const string ProviderId = "ARENA_SETTLEMENT_EXTERIOR_CONTENT_PROVIDER_V01";
        private const string DecoderId = "arena-r50-settlement-exterior-runtime-decoder-v3-canonical-package-hash";
        private const int ArenaProvinceCount = 9;
        /// <summary>
        /// Both numbers must be exactly two digits. For example, "ARENA-MAP-LOCATION-P03-S17"
        /// yields province 3 and slot 17.
        /// </summary>
        private static readonly Regex MapIdPattern = new Regex("^ARENA-MAP-LOCATION-P(?<province>[0-9]{2})-S(?<slot>[0-9]{2})$", RegexOptions.CultureInvariant | RegexOptions.Compiled);

        private sealed class ExteriorDecoder : IArenaContentDecoder<ArenaRuntimeMapProductV01>
        {
            private readonly Lazy<ArenaSettlementExactSourceIndexV01> sourceIndex;
            /// <summary>
            /// When false, the package JSON stays empty and the hash is computed straight from the
            /// package. Identity then ends in "-runtime" instead of "-canonical".
            /// </summary>
            private readonly bool retainCanonicalPayload;
            private long invocationCount;
            public ExteriorDecoder(Lazy<ArenaSettlementExactSourceIndexV01> sourceIndex, bool retainCanonicalPayload) { this.sourceIndex = sourceIndex; this.retainCanonicalPayload = retainCanonicalPayload; }
            public string Identity { get { return DecoderId + (retainCanonicalPayload ? "-canonical" : "-runtime"); } }
            public long InvocationCount { get { return Interlocked.Read(ref invocationCount); } }
            public ArenaRuntimeMapProductV01 Decode(IArenaSourceSession source, ArenaContentKey key)
            {
                // The count is raised before any check, so calls that are rejected or throw are
                // counted too.
                Interlocked.Increment(ref invocationCount);
                if (key.Kind != ArenaContentKind.Map) throw new InvalidDataException("SETTLEMENT_EXTERIOR_REQUEST_KIND_MISMATCH");
                source.VerifyStillValid();
                ArenaSettlementExactSourceIndexV01 index = sourceIndex.Value;
                // The index was built from the provider's own session, so a decode against any
                // other session identity is refused.
                if (!String.Equals(index.SourceSessionIdentity, source.Identity, StringComparison.Ordinal)) throw new InvalidDataException("SETTLEMENT_EXTERIOR_INDEX_SOURCE_IDENTITY_MISMATCH");
                ArenaSettlementLocationPlanV01 plan = index.RequireExterior(key.AssetId);
                ArenaWorldMapSourceRecordV01 descriptor = index.RequireExteriorDescriptor(key.AssetId);
                ArenaSettlementCompositeResultV01 composite = index.RequireComposite(plan.MapId);
                // Exterior transitions are bound to the interior slice of the same map id before
                // the layers are imported.
                ArenaPreparedMapImportV01 bridged = ArenaSettlementInteriorInstanceCompilerV01.BindExteriorTransitions(plan, composite.PreparedImport, index.RequireInteriorSlice(plan.MapId));
                ArenaNormalizedMapPackage package = ArenaNormalizedMapImporterV02.ImportPreparedLayersFromSession(
                    ArenaSettlementSourceIndexV01.BuildImportRequest(ArenaSettlementSourceIndexV01.BuildSingleRecordCatalog(index.GlobalBsaSha256, descriptor), descriptor, source.RootPath, plan), bridged, source);
                ArenaMapPackageManifestV01 manifest = ArenaMapPackageCompilerV02.BuildRuntimeManifest(descriptor, package);
                string packageJson = retainCanonicalPayload ? ArenaNormalizedMapImporterV02.SerializeCanonical(package) : String.Empty;
                string manifestJson = ArenaProductionMapPackageStoreCompilerV01.SerializeCanonical(manifest);
                // Both branches yield a SHA-256 hex string. One hashes the UTF-8 bytes of the
                // retained JSON, and the other lets the index helper hash the package without
                // keeping the string.
                string sha256 = retainCanonicalPayload ? Hashing.Sha256Hex(Encoding.UTF8.GetBytes(packageJson)) : ArenaSettlementExactSourceIndexV01.ComputeCanonicalSha256(package);
                // The session is checked again after decoding, so a session that became invalid
                // mid-decode never yields a product.
                source.VerifyStillValid();
                return new ArenaRuntimeMapProductV01("ARENA_RUNTIME_MAP_PRODUCT_V01", ProviderId, source.Identity, key.AssetId, descriptor.MapFamily, package, manifest, packageJson, manifestJson, sha256);
            }
            public long MeasureBytes(ArenaRuntimeMapProductV01 content)
            {
                // The estimate is the UTF-8 byte count of both JSON strings times four. For
                // example, 1,000,000 + 50,000 bytes gives 4,200,000. The checked context throws on
                // overflow. Products without retained JSON get a fixed estimate instead.
                if (content.CanonicalPackageJson.Length != 0) return checked((Encoding.UTF8.GetByteCount(content.CanonicalPackageJson) + Encoding.UTF8.GetByteCount(content.CanonicalManifestJson)) * 4L);
                else return 251658240L;
            }
        }
        private readonly IArenaRuntimeContentService contentService;
        private readonly Lazy<ArenaSettlementExactSourceIndexV01> sourceIndex;
        private readonly ExteriorDecoder decoder;
        public ArenaSettlementExteriorContentProviderV01(IArenaRuntimeContentService contentService, bool retainCanonicalPayload = false)
        {
            this.contentService = contentService ?? throw new ArgumentNullException("contentService");
            // Construction fails unless the session's validation has already succeeded.
            if (!contentService.SourceSession.Validation.IsValid) throw new InvalidDataException("SETTLEMENT_EXTERIOR_SOURCE_SESSION_NOT_VALIDATED");
            // ExecutionAndPublication lets only one thread run GetOrBuild while the others wait
            // for the same result. The build is deferred until SourceIndex or a decode first needs
            // it.
            sourceIndex = new Lazy<ArenaSettlementExactSourceIndexV01>(() => ArenaSettlementExactSourceIndexV01.GetOrBuild(contentService.SourceSession), LazyThreadSafetyMode.ExecutionAndPublication);
            decoder = new ExteriorDecoder(sourceIndex, retainCanonicalPayload);
        }
        public ArenaSettlementExactSourceIndexV01 SourceIndex { get { return sourceIndex.Value; } }
        public long DecoderInvocationCount { get { return decoder.InvocationCount; } }
        public bool CanProvide(string mapId)
        {
            if (String.IsNullOrWhiteSpace(mapId)) return false;
            Match match = MapIdPattern.Match(mapId);
            int province;
            int slot;
            // This check is purely syntactic: province 0–8 and slot 0–31. For example, P09 or S32
            // is rejected. Unlike Require, it never consults the index.
            return match.Success && Int32.TryParse(match.Groups["province"].Value, out province) && Int32.TryParse(match.Groups["slot"].Value, out slot) && province >= 0 && province < ArenaProvinceCount && slot >= 0 && slot < 32;
        }
        public ArenaRuntimeMapProductV01 Require(string mapId)
        {
            contentService.SourceSession.VerifyStillValid();
            // Ownership is decided by the index, so this line forces the index to be built on the
            // first call.
            if (String.IsNullOrWhiteSpace(mapId) || !SourceIndex.CanProvideExterior(mapId)) throw new InvalidOperationException("SETTLEMENT_EXTERIOR_MAP_ID_NOT_OWNED:" + (mapId ?? "<null>"));
            ArenaContentKey key = new ArenaContentKey(ArenaContentKind.Map, mapId, "SETTLEMENT_EXTERIOR_V01");
            ArenaRuntimeMapProductV01 product = contentService.Require(new ArenaContentRequest<ArenaRuntimeMapProductV01>(key, decoder));
            // The product is checked against the current session identity whatever way the service
            // produced it.
            ValidateProduct(product, mapId, contentService.SourceSession.Identity);
            return product;
        }
        private static void ValidateProduct(ArenaRuntimeMapProductV01 product, string mapId, string sourceIdentity)
        {
            // All four comparisons are ordinal, so an id that differs only by case is a mismatch.
            if (!String.Equals(product.SourceSessionIdentity, sourceIdentity, StringComparison.Ordinal) || !String.Equals(product.MapId, mapId, StringComparison.Ordinal) || !String.Equals(product.Package.Identity.MapId, mapId, StringComparison.Ordinal) || !String.Equals(product.Manifest.MapId, mapId, StringComparison.Ordinal)) throw new InvalidDataException("SETTLEMENT_EXTERIOR_PRODUCT_IDENTITY_MISMATCH:" + mapId);
        }
    }
}
