/*
 * Resolves settlement interior map ids into runtime map products by sending each request through
 * the shared content service under a key of map id plus decoder variant, with the chosen decoder
 * passed along to build the product. The provider owns one default decoder and twelve palace
 * decoders, one per combination of variant 1–3, stairs on or off and dry-shaft layer on or off;
 * all of them share one lazily built source index. Persistent palace state is resolved in one of
 * two ways. It uses the stored MIF source binding when there is one; otherwise it tries decoders
 * until a package hash, or its cached historical Windows fingerprint, equals the stored hash.
 * Every product is checked against the session identity and the requested map id before it is
 * returned.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Text;
using System.Threading;

namespace TesArenaRemake.Foundation;

/// <summary>Sole v01 content owner for all 288 settlement interior maps. Raw BSA access remains serialized in the source session; a cache miss materializes a normalized package wholly in memory.</summary>
public sealed class ArenaSettlementInteriorContentProviderV01 : IArenaPersistentRuntimeMapProviderV01, IArenaRuntimeMapProviderV01
{
    public const string ProviderId = "ARENA_SETTLEMENT_INTERIOR_CONTENT_PROVIDER_V01";
    private const string DecoderId = "arena-r50-settlement-interior-runtime-decoder-v5-persistent-source-binding";
    private const int ArenaProvinceCount = 9;
    /// <summary>
    /// Accepts a two-digit province and slot followed by either an -L###-X###-Y### suffix or
    /// -PALACE, e.g. ARENA-MAP-INTERIOR-P03-S12-PALACE gives province 3 and slot 12; the numeric
    /// ranges are checked separately in CanProvide.
    /// </summary>
    private static readonly Regex MapIdPattern = new(@"^ARENA-MAP-INTERIOR-P(?<province>[0-9]{2})-S(?<slot>[0-9]{2})(?:-L[0-9]{3}-X[0-9]{3}-Y[0-9]{3}|-PALACE)$", RegexOptions.CultureInvariant | RegexOptions.Compiled);
    private readonly IArenaRuntimeContentService contentService;
    /// <summary>
    /// ExecutionAndPublication means concurrent first callers build the index once; every decoder
    /// holds this same Lazy, so building it is deferred until SourceIndex or a decode first needs
    /// it.
    /// </summary>
    private readonly Lazy<ArenaSettlementExactSourceIndexV01> sourceIndex;
    private readonly InteriorDecoder decoder;
    /// <summary>
    /// Filled completely in the constructor and only read afterwards, so lookups need no locking.
    /// </summary>
    private readonly Dictionary<(int Variant, bool Stairs, bool DryShaft), InteriorDecoder> palaceDecoders = new();
    /// <summary>
    /// Keyed by the current package SHA-256, so the historical fingerprint of an identical package
    /// is computed once per provider instance.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> historicalWindowsFingerprints = new(StringComparer.Ordinal);

    public ArenaSettlementInteriorContentProviderV01(
        IArenaRuntimeContentService contentService,
        bool retainCanonicalPayload = false)
    {
        this.contentService = contentService ?? throw new ArgumentNullException(nameof(contentService));
        // A session that failed validation is rejected at construction, before any index or
        // decoder exists.
        if (!contentService.SourceSession.Validation.IsValid)
        {
            throw new InvalidDataException("SETTLEMENT_INTERIOR_SOURCE_SESSION_NOT_VALIDATED");
        }
        sourceIndex = new Lazy<ArenaSettlementExactSourceIndexV01>(
            () => ArenaSettlementExactSourceIndexV01.GetOrBuild(contentService.SourceSession),
            LazyThreadSafetyMode.ExecutionAndPublication);
        decoder = new InteriorDecoder(sourceIndex, retainCanonicalPayload);
        // Three variants times two stairs settings times two dry-shaft settings gives the twelve
        // palace decoders.
        for (var variant = 1; variant <= 3; variant++)
        {
            foreach (var stairs in new[] { true, false })
            {
                foreach (var dryShaft in new[] { true, false })
                {
                    palaceDecoders.Add((variant, stairs, dryShaft), new InteriorDecoder(sourceIndex, retainCanonicalPayload, variant, stairs, dryShaft));
                }
            }
        }
    }

    public ArenaSettlementExactSourceIndexV01 SourceIndex => sourceIndex.Value;
    /// <summary>
    /// Totals decode runs across the default decoder and all twelve palace decoders.
    /// </summary>
    public long DecoderInvocationCount => decoder.InvocationCount + palaceDecoders.Values.Sum(value => value.InvocationCount);

    public bool CanProvide(string mapId)
    {
        // Only a syntactic check; whether the source index actually owns the id is checked later
        // in RequireProduct.
        if (string.IsNullOrWhiteSpace(mapId))
        {
            return false;
        }
        var match = MapIdPattern.Match(mapId);
        // P09 is rejected because provinces run 0–8, and S32 is rejected because slots run 0–31.
        return match.Success
            && int.TryParse(match.Groups["province"].Value, out var province)
            && int.TryParse(match.Groups["slot"].Value, out var slot)
            && province is >= 0 and < ArenaProvinceCount
            && slot is >= 0 and < 32;
    }

    public ArenaRuntimeMapProductV01 Require(string mapId)
    {
        // The default decoder uses variant key SETTLEMENT_INTERIOR_V01, so these products are
        // cached apart from palace variants.
        return RequireProduct(mapId, decoder);
    }

    public ArenaRuntimeMapProductV01 Require(string mapId, TesArenaRemake.Foundation.GameStart.ArenaPersistentMapStateV01 persistent)
    {
        if (persistent is null) throw new ArgumentNullException(nameof(persistent));
        persistent.ValidateStoredState();
        if (persistent.MapId != mapId) throw new InvalidDataException("PALACE_PERSISTENT_MAP_ID_MISMATCH");
        // Persistent state only changes the result for palace interiors; every other family is
        // decoded as if no state were given.
        if (persistent.MapFamily != "LOCATION_OWNED_PALACE_INTERIOR") return Require(mapId);
        // A stored source binding takes precedence over any hash search.
        if (persistent.SourceMapMifName.Length != 0) return RequireBound(mapId, persistent.SourceMapMifName, persistent.SourceMapMifSha256);
        var interior = SourceIndex.RequireInterior(mapId);
        if (interior.InteriorFamily is not "PALACE" and not "TOWNPAL" and not "VILPAL")
        {
            throw new InvalidDataException("PALACE_PERSISTENT_MAP_FAMILY_MISMATCH");
        }
        // The parent exterior's selector picks a location variant, e.g. selector 7 gives 7 % 3 + 1
        // = 2.
        var locationVariant = SourceIndex.RequireExterior(interior.ParentMapId).PackedLocationSelector % 3 + 1;
        var fallbackProducts = new List<(int Variant, ArenaRuntimeMapProductV01 Product)>();
        // Distinct collapses the two candidates when the interior's own variant equals the
        // location variant. The interior variant goes through the default decoder, and the other
        // variant goes through the stairs and dry-shaft palace decoder.
        foreach (var variant in ((IEnumerable<int>)[interior.InteriorVariant, locationVariant]).Distinct())
        {
            var product = variant == interior.InteriorVariant
                ? Require(mapId)
                : RequireProduct(mapId, palaceDecoders[(variant, true, true)]);
            if (MatchesHistoricalPackage(product, persistent.PackageSha256)) return product;
            fallbackProducts.Add((variant, product));
        }
        // Second pass decodes each candidate without stairs. On a hash match it returns the
        // current-format product from the first pass, so the older decode serves only as a
        // fingerprint.
        foreach (var rule in fallbackProducts)
        {
            if (MatchesHistoricalPackage(RequireProduct(mapId, palaceDecoders[(rule.Variant, false, true)]), persistent.PackageSha256))
            {
                return rule.Product;
            }
        }
        // Third pass drops the dry-shaft layer and tries both stairs settings, again returning the
        // current-format product of the matching variant.
        foreach (var rule in fallbackProducts)
        {
            foreach (var stairs in new[] { true, false })
            {
                if (MatchesHistoricalPackage(RequireProduct(mapId, palaceDecoders[(rule.Variant, stairs, false)]), persistent.PackageSha256))
                {
                    return rule.Product;
                }
            }
        }
        // Reached only when no candidate, under any stairs or dry-shaft setting, reproduces the
        // stored hash.
        throw new InvalidDataException($"PALACE_HISTORICAL_PACKAGE_NOT_RECOGNIZED:{mapId}");
    }

    public ArenaRuntimeMapProductV01 RequireMatching(ArenaRuntimeMapProductV01 product)
    {
        // Reuses the binding embedded in an existing product's package, so a palace is re-resolved
        // to the same variant it was built from.
        if (product.MapFamily != "LOCATION_OWNED_PALACE_INTERIOR") return Require(product.MapId);
        var (mifName, mifSha256) = ArenaRuntimeMapPersistenceV01.PalaceSourceBinding(product.Package);
        return RequireBound(product.MapId, mifName, mifSha256);
    }

    private ArenaRuntimeMapProductV01 RequireBound(string mapId, string mifName, string mifSha256)
    {
        var interior = SourceIndex.RequireInterior(mapId);
        // The name must be the interior family followed by a variant digit and four trailing
        // characters. For example, a name starting TOWNPAL2 gives family TOWNPAL, which must equal
        // the indexed family.
        if (!ArenaRuntimeMapPersistenceV01.IsPalaceSourceName(mifName) || mifName[..^5] != interior.InteriorFamily)
        {
            throw new InvalidDataException("PALACE_SOURCE_BINDING_FAMILY_MISMATCH");
        }
        // The character just before the last four is read as the variant digit; a digit outside
        // 1–3 would have no entry in palaceDecoders.
        var variant = mifName[^5] - '0';
        // Always decodes with stairs and the dry-shaft layer, then requires the rebuilt binding to
        // equal the requested name and hash exactly.
        var product = RequireProduct(mapId, palaceDecoders[(variant, true, true)]);
        var (actualName, actualSha256) = ArenaRuntimeMapPersistenceV01.PalaceSourceBinding(product.Package);
        if (actualName != mifName || actualSha256 != mifSha256)
        {
            throw new InvalidDataException("PALACE_SOURCE_BINDING_HASH_MISMATCH");
        }
        return product;
    }

    private bool MatchesHistoricalPackage(ArenaRuntimeMapProductV01 product, string expectedSha256)
    {
        // The exact hash is compared first, so the historical fingerprint is computed only when
        // that comparison fails, and then cached.
        return product.PackageSha256 == expectedSha256 || historicalWindowsFingerprints.GetOrAdd(product.PackageSha256, _ => ArenaCanonicalJsonHashV01.ComputeHistoricalWindowsSha256(product.Package)) == expectedSha256;
    }

    private ArenaRuntimeMapProductV01 RequireProduct(string mapId, InteriorDecoder selectedDecoder)
    {
        // The session is rechecked on every request, so an invalidated session fails here before
        // any cache or decode work.
        contentService.SourceSession.VerifyStillValid();
        // Ownership comes from the source index, which is stricter than the pattern accepted by
        // CanProvide.
        if (string.IsNullOrWhiteSpace(mapId) || !SourceIndex.CanProvideInterior(mapId))
        {
            throw new InvalidOperationException($"SETTLEMENT_INTERIOR_MAP_ID_NOT_OWNED:{mapId ?? "<null>"}");
        }
        // Including VariantKey in the key keeps each decoder's product for the same map id as a
        // separate content entry.
        var product = contentService.Require(
            new ArenaContentRequest<ArenaRuntimeMapProductV01>(
                new ArenaContentKey(ArenaContentKind.Map, mapId, selectedDecoder.VariantKey),
                selectedDecoder));
        ValidateProduct(product, mapId, contentService.SourceSession.Identity);
        return product;
    }

    private static void ValidateProduct(
        ArenaRuntimeMapProductV01 product,
        string mapId,
        string sourceIdentity)
    {
        // All four map id copies and the session identity must agree, whether the product was
        // freshly decoded or returned by the content service.
        if (!string.Equals(product.SourceSessionIdentity, sourceIdentity, StringComparison.Ordinal)
            || !string.Equals(product.MapId, mapId, StringComparison.Ordinal)
            || !string.Equals(product.Package.Identity.MapId, mapId, StringComparison.Ordinal)
            || !string.Equals(product.Manifest.MapId, mapId, StringComparison.Ordinal))
        {
            throw new InvalidDataException($"SETTLEMENT_INTERIOR_PRODUCT_IDENTITY_MISMATCH:{mapId}");
        }
    }

    /// <summary>Immutable per-MapId miss computation. The lazy index is a read-only materialized index, not a mutable source-file lifetime.</summary>
    private sealed class InteriorDecoder : IArenaContentDecoder<ArenaRuntimeMapProductV01>
    {
        private readonly Lazy<ArenaSettlementExactSourceIndexV01> sourceIndex;
        private readonly bool retainCanonicalPayload;
        private readonly int? retainedPalaceVariant;
        private readonly bool includeSourceStairs;
        private readonly bool includeSourceDryChasmLayer;
        private long invocationCount;

        public InteriorDecoder(
            Lazy<ArenaSettlementExactSourceIndexV01> sourceIndex,
            bool retainCanonicalPayload,
            int? retainedPalaceVariant = null,
            bool includeSourceStairs = true,
            bool includeSourceDryChasmLayer = true)
        {
            this.sourceIndex = sourceIndex;
            this.retainCanonicalPayload = retainCanonicalPayload;
            this.retainedPalaceVariant = retainedPalaceVariant;
            this.includeSourceStairs = includeSourceStairs;
            this.includeSourceDryChasmLayer = includeSourceDryChasmLayer;
        }
        /// <summary>
        /// For example, variant 2 without stairs and without the dry-shaft layer gives
        /// SETTLEMENT_PALACE_SOURCE_V01_2_PRE_STAIRS_PRE_DRY_SHAFT; the default decoder gives
        /// SETTLEMENT_INTERIOR_V01.
        /// </summary>
        public string VariantKey => retainedPalaceVariant is { } variant
            ? $"SETTLEMENT_PALACE_SOURCE_V01_{variant}{(includeSourceStairs ? "_STAIRS" : "_PRE_STAIRS")}{(includeSourceDryChasmLayer ? "" : "_PRE_DRY_SHAFT")}"
            : "SETTLEMENT_INTERIOR_V01";
        /// <summary>
        /// A default runtime decoder's identity is DecoderId plus -runtime; palace decoders append
        /// their variant key as well.
        /// </summary>
        public string Identity => $"{DecoderId}{(retainCanonicalPayload ? "-canonical" : "-runtime")}{(retainedPalaceVariant.HasValue ? $"-{VariantKey}" : "")}";
        /// <summary>
        /// Interlocked.Read keeps the 64-bit counter read atomic while other threads increment it.
        /// </summary>
        public long InvocationCount => Interlocked.Read(ref invocationCount);
        /// <summary>
        /// Snake-case, case-insensitive options used only to read back the materialized package and
        /// manifest JSON.
        /// </summary>
        private static readonly JsonSerializerOptions ReadOptions = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
            PropertyNameCaseInsensitive = true
        };

        public ArenaRuntimeMapProductV01 Decode(IArenaSourceSession source, ArenaContentKey key)
        {
            // Incremented before any check, so failed decodes are counted too.
            Interlocked.Increment(ref invocationCount);
            if (key.Kind != ArenaContentKind.Map)
            {
                throw new InvalidDataException("SETTLEMENT_INTERIOR_REQUEST_KIND_MISMATCH");
            }
            source.VerifyStillValid();
            var index = sourceIndex.Value;
            // The lazily built index must belong to the session doing the decode, or its records
            // could describe different source files.
            if (!string.Equals(index.SourceSessionIdentity, source.Identity, StringComparison.Ordinal))
            {
                throw new InvalidDataException("SETTLEMENT_INTERIOR_INDEX_SOURCE_IDENTITY_MISMATCH");
            }
            var target = index.RequireInterior(key.AssetId);
            ArenaWorldMapSourceRecordV01 record;
            // Palace decoders rebuild the parent location's slice for their fixed variant instead
            // of using the indexed record.
            if (retainedPalaceVariant is { } retainedVariant)
            {
                var parent = index.RequireExterior(target.ParentMapId);
                var lookup = ArenaSettlementInteriorInstanceCompilerV01.BuildLocationSliceFromSession(source, parent, retainedVariant);
                // Single throws unless the slice holds exactly one instance for the requested map
                // id.
                target = lookup.InteriorInstances.Single(value => value.InteriorMapId == key.AssetId);
                // A palace variant is one location-owned source graph, not one standalone MIF. Its
                // source-record catalog, level bounds, collision metadata, and marker validation are
                // therefore source-exact for the complete chain even when its interior MapId is requested.
                record = lookup.SourceRecords.Single(value => value.SourceRecordId == target.SourceRecordId);
            }
            else
            {
                record = index.RequireSourceRecord(target);
            }
            // Single-level caverns are also addressed as location-owned maps. Their real START
            // marker must not be overwritten with an absent LEVEL UP transition.
            var markers = !includeSourceStairs || record.Levels.Count <= 1 ? []
                : ArenaFixedMapLevelTransitionCompilerV01.BuildSingleMapRuntimeMarkers(
                    source.RootPath,
                    index.BuildSingleRecordCatalog(record),
                    record,
                    target.InteriorMapId,
                    target.InteriorLocationId,
                    target.SourceMifName,
                    source);
            // Record, target and markers become a descriptor, then a one-record catalog, then an
            // import request rooted at the session path.
            var descriptor = ArenaSettlementSourceIndexV01.BuildInteriorDescriptor(record, target, markers);
            var catalog = ArenaSettlementSourceIndexV01.BuildSingleRecordCatalog(index.GlobalBsaSha256, descriptor);
            var request = ArenaSettlementSourceIndexV01.BuildImportRequest(catalog, descriptor, source.RootPath);
            // The pre-dry-shaft import exists for the historical hash comparisons in Require with
            // persistent state.
            var package = includeSourceDryChasmLayer
                ? ArenaNormalizedMapImporterV02.ImportFromSession(request, source)
                : ArenaNormalizedMapImporterV02.ImportPreDryShaftPackageForFingerprint(request, source);
            var manifest = ArenaMapPackageCompilerV02.BuildRuntimeManifest(descriptor, package);
            var canonicalManifest = ArenaProductionMapPackageStoreCompilerV01.SerializeCanonical(manifest);
            string primarySourceAssetId;
            ArenaNormalizedMapPackage runtimePackage;
            ArenaMapPackageManifestV01 runtimeManifest;
            string packageJson;
            string manifestJson;
            string packageSha256;
            // The canonical branch keeps the materialized JSON and its hash. The runtime branch
            // keeps only objects and hashes the promoted package directly.
            if (retainCanonicalPayload)
            {
                var canonicalPackage = ArenaNormalizedMapImporterV02.SerializeCanonical(package);
                primarySourceAssetId = package.SourceRecords.Single(value => value.Role == "PRIMARY_MAP").SourceId;
                var materialization = ArenaSettlementInteriorPackageMaterializerV01.Describe(target, target, primarySourceAssetId);
                var materialized = ArenaSettlementInteriorPackageMaterializerV01.Materialize(canonicalPackage, canonicalManifest, materialization);
                runtimePackage = JsonSerializer.Deserialize<ArenaNormalizedMapPackage>(materialized.PackageJson, ReadOptions) ?? throw new InvalidDataException("SETTLEMENT_INTERIOR_MATERIALIZED_PACKAGE_NULL");
                runtimeManifest = JsonSerializer.Deserialize<ArenaMapPackageManifestV01>(materialized.ManifestJson, ReadOptions) ?? throw new InvalidDataException("SETTLEMENT_INTERIOR_MATERIALIZED_MANIFEST_NULL");
                packageJson = materialized.PackageJson;
                manifestJson = materialized.ManifestJson;
                packageSha256 = materialized.PackageSha256;
            }
            else
            {
                primarySourceAssetId = package.SourceRecords.Single(value => value.Role == "PRIMARY_MAP").SourceId;
                var promoted = ArenaSettlementInteriorPackageMaterializerV01.PromotePalaceRulerForDirectRuntime(
                    package,
                    manifest,
                    target,
                    primarySourceAssetId);
                runtimePackage = promoted.Value;
                runtimeManifest = promoted.Manifest;
                manifestJson = ArenaProductionMapPackageStoreCompilerV01.SerializeCanonical(runtimeManifest);
                // An empty package JSON is what MeasureBytes treats as the runtime, non-canonical
                // form.
                packageJson = "";
                packageSha256 = ArenaSettlementExactSourceIndexV01.ComputeCanonicalSha256(runtimePackage);
            }
            // Rechecked after decoding, so a session invalidated mid-decode raises instead of
            // yielding a product.
            source.VerifyStillValid();
            return new ArenaRuntimeMapProductV01(
                "ARENA_RUNTIME_MAP_PRODUCT_V01",
                ProviderId,
                source.Identity,
                key.AssetId,
                descriptor.MapFamily,
                runtimePackage,
                runtimeManifest,
                packageJson,
                manifestJson,
                packageSha256);
        }

        public long MeasureBytes(ArenaRuntimeMapProductV01 content)
        {
            // Runtime products are charged a flat 32 MiB. Canonical ones are charged four times
            // their UTF-8 JSON size, e.g. (1,000,000 + 20,000) × 4 = 4,080,000 bytes, and checked
            // makes an int overflow in the sum throw instead of wrapping.
            return content.CanonicalPackageJson.Length == 0
                ? 32L * 1024 * 1024
                : checked((Encoding.UTF8.GetByteCount(content.CanonicalPackageJson) + Encoding.UTF8.GetByteCount(content.CanonicalManifestJson)) * 4L);
        }
    }
}
