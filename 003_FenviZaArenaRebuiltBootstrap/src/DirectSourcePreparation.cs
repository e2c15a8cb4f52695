/*
 * Prepares and checks a launch setup in which the original game files stay in an external
 * directory and only a per-user derived cache under the local application data folder is written.
 * ValidateCurrentSourceSession checks a submitted directory against an embedded pinned manifest
 * and returns a receipt of hashes and file stamps. Prepare takes that receipt and either reuses a
 * matching cache or stages a new one and promotes it together with a pointer file under GameFiles.
 * ValidatePrepared re-reads that pointer to judge readiness, and LaunchGame repeats the checks
 * before it writes a one-time launch receipt and starts the engine. All shared state lives on disk
 * (the pointer, the cache shard directories and the Retained folders), and every failed check
 * raises InvalidDataException through Require.
 */
namespace FenviZa.ArenaRebuilt.Bootstrap;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using FenviZa.ArenaRebuilt.Tool;

/// <summary>
/// Holds no mutable state apart from the read-only serializer options; every method works from its
/// arguments, the constants below and the file system.
/// </summary>
internal static class DirectSourcePreparation
{
    internal const string PointerSchema = "ARENA_REBUILT_0_9_0_DIRECT_SOURCE_POINTER_V07";
    internal const string LaunchReceiptSchema = "ARENA_REBUILT_0_9_0_DIRECT_LAUNCH_RECEIPT_V02";
    internal const string LaunchNonceEnvironmentVariable = "ARENA_REBUILT_LAUNCH_SESSION_NONCE";
    internal const string OnDemandArchitecture = "DIRECT_CLASSIC_SOURCE_WITH_ON_DEMAND_CACHE_V04";
    internal const string OnDemandCacheStorageDirectoryName = "ArenaRebuilt090";
    internal const string OnDemandCacheBaseRelativePath = "AR";
    internal const string CacheSessionMarkerSchema = "ARENA_REBUILT_0_9_0_DIRECT_CACHE_SESSION_V01";
    internal const string CacheSessionMarkerName = ".session-v01";
    internal const int CacheSessionShardCharacters = 4;
    /// <summary>
    /// Sixteen alternates of four hex characters each span 16 × 4 = 64 characters, so the shard
    /// candidates use every character of a 64-character session identity.
    /// </summary>
    internal const int CacheSessionShardAlternates = 16;
    /// <summary>
    /// Upper bound on the absolute length of any cache path that RequireCachePathPreflight builds
    /// from its maximum-length role examples.
    /// </summary>
    internal const int LegacySafePathCharacterLimit = 240;
    /// <summary>
    /// The longest asset key in the pinned routing index must equal this value exactly, not merely
    /// stay under it.
    /// </summary>
    internal const int MaximumRoutedAssetRelativePathCharacters = 125;
    /// <summary>
    /// ValidatePrepared compares this role string and the next two against the pointer file's
    /// fields by exact ordinal equality.
    /// </summary>
    internal const string ExternalSourceRole = "VALIDATED_EXTERNAL_ORIGINAL_ARENA_REQUIRED_EVERY_LAUNCH";
    internal const string CacheRole = "USER_LOCAL_OWNED_DERIVED_ON_DEMAND_CACHE_EMPTY_ALLOWED";
    internal const string SourceIdentityRole = "PINNED_MANIFEST_AND_CRITICAL_FILE_HASHES";
    internal const string OnDemandRoutingIndexRelativePath = "Runtime/hydrator-runtime/manifests/ARENA_ON_DEMAND_ROUTING_INDEX_V01.json";
    internal const string OnDemandRoutingIndexSchema = "ARENA_REBUILT_0_9_0_ON_DEMAND_ROUTING_INDEX_V01";
    /// <summary>
    /// Pinned digests are compared against the lowercase hex output of Sha256, so a single changed
    /// byte in the shipped file fails validation.
    /// </summary>
    internal const string ExpectedOnDemandRoutingIndexSha256 = "937e8df0e696c8c89ee839dd0ac8dc4b2532e583ffb86d5e5418b1a74b32c4d6";
    internal const string OnDemandVisualRoutingIndexRelativePath = "Runtime/hydrator-runtime/manifests/ARENA_ON_DEMAND_VISUAL_ROUTING_V01.json";
    internal const string OnDemandVisualRoutingIndexSchema = "ARENA_REBUILT_0_9_0_ON_DEMAND_VISUAL_ROUTING_V01";
    internal const string ExpectedOnDemandVisualRoutingIndexSha256 = "508c3662acd4155d1c7d4a0b441ff0976e70431184da2e0ecf57e2a93c206301";
    internal const string ExpectedRuntimeRegistrySha256 = "bb7af0b66dd4e6f0f308a34c7c342f5d740ba1e987cabd3a91f27b80290444b3";
    internal const string ExpectedTargetManifestSha256 = "6670cd15fcb32115a35ea1d400318839dbdb2e58837fe820db295317961210c8";
    internal const string SourceManifestResource = "ArenaRebuilt.DirectSource.PUBLIC_SOURCE_VALIDATION_MANIFEST.json";
    /// <summary>
    /// The embedded manifest and the copy shipped under Runtime/manifests must both hash to this
    /// same value.
    /// </summary>
    internal const string SourceManifestSha256 =
        "36a565dc58f93e4bb2c074ae0c41c636eb68c9bf5c2e6959a9cedfca5edb3cb0";
    /// <summary>
    /// Used both to detect the package root and as the process launched by LaunchGame.
    /// </summary>
    internal const string EngineExecutableName = "Arena Rebuilt Game.exe";
    /// <summary>
    /// Snake-case lower naming turns a property such as CacheRelativePath into cache_relative_path;
    /// the pointer and the launch receipt are written and read with these same options so that they
    /// round-trip.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
    };

    /// <summary>
    /// Carries the three digests that Prepare copies into a new pointer and that ValidatePrepared
    /// compares against an existing one.
    /// </summary>
    private sealed record ShippedOnDemandRuntimeValidation(
        string RuntimeRegistrySha256,
        string TargetManifestSha256,
        string RoutingIndexSha256);

    /// <summary>
    /// Accepts either the package root itself or a directory exactly one level beneath it; for a
    /// base of root/bin where the executable sits in root, the result is root.
    /// </summary>
    internal static string ResolvePackageRoot(string baseDirectoryValue)
    {
        // Trimming a trailing separator matters because Directory.GetParent on a path ending in a
        // separator returns that same directory rather than its parent.
        var baseDirectory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(baseDirectoryValue));
        var gameFilesRoot = Path.Combine(baseDirectory, EngineExecutableName);
        if (File.Exists(gameFilesRoot))
            return baseDirectory;

        var parent = Directory.GetParent(baseDirectory);
        if (parent is not null &&
            File.Exists(Path.Combine(parent.FullName, EngineExecutableName)))
            return parent.FullName;

        // Only one parent level is searched; an executable two levels up is not found.
        throw new DirectoryNotFoundException("DIRECT_PACKAGE_ROOT_UNRESOLVED");
    }

    /// <summary>
    /// Reports progress at 12, 25, 38, 50, 63, 88, 94 and 100 percent, returns a READY report on
    /// success, and turns every exception into a FAIL report instead of throwing.
    /// </summary>
    internal static DirectSourcePreparationReport Prepare(
        LauncherValidatedSourceReceiptV01 validatedReceipt,
        string packageRootValue,
        Action<int, string, string>? progress = null)
    {
        var stopwatch = Stopwatch.StartNew();
        var packageRoot = Path.GetFullPath(packageRootValue);
        // The token combines a UTC timestamp down to 100-nanosecond ticks with eight hex
        // characters from a new Guid, and it names both the staging directory and every Retained
        // entry made in this run.
        var token = DateTimeOffset.UtcNow.ToString("yyyyMMdd'T'HHmmssfffffff'Z'") +
            "-" + Guid.NewGuid().ToString("N")[..8];
        // Declared outside the try so that the catch block can tell whether a staging directory is
        // left to be moved aside.
        string? stagingPath = null;
        string? cacheBaseRoot = null;
        try
        {
            // A failed recheck throws with the reason supplied by the receipt, so the FAIL report
            // carries that reason as its message.
            Require(validatedReceipt.TryRecheckFast(
                packageRoot,
                validatedReceipt.SourceRoot,
                out var freshReason),
                freshReason);
            // The receipt must refer to the pinned manifest, and its stored session identity must
            // recompute from its own four hashes; a receipt whose fields disagree is rejected
            // before anything is written.
            Require(
                validatedReceipt.SourceManifestSha256 == SourceManifestSha256 &&
                validatedReceipt.SourceSessionIdentity == ComputeSourceSessionIdentity(
                    validatedReceipt.SourceManifestSha256,
                    validatedReceipt.StartMifSha256,
                    validatedReceipt.GlobalBsaSha256,
                    validatedReceipt.AcdExeSha256),
                "VALIDATED_SOURCE_RECEIPT_IDENTITY_MISMATCH");
            Report(progress, 12, "Original Arena session rechecked",
                "The current pointer-window validation receipt still matches the source metadata.");

            var gameFiles = Path.Combine(packageRoot, "GameFiles");
            var pointerPath = Path.Combine(gameFiles, "direct-source.json");
            // Unlike the validation-only path, this creates the storage root and the AR base and
            // writes the writable marker before any state decision is made.
            cacheBaseRoot = RequireWritableCacheBase();
            // Returns the shard this session already owns if one exists, otherwise the first
            // unused candidate.
            var cacheRelativePath = SelectCacheRelativePath(
                cacheBaseRoot,
                validatedReceipt.SourceSessionIdentity);
            var cacheRoot = OwnedPath(cacheBaseRoot, cacheRelativePath);
            // Rejects cache roots whose deepest expected file path would exceed the path character
            // limit, before any staging is created.
            RequireCachePathPreflight(cacheRoot);
            var currentReport = ValidatePrepared(packageRoot);
            var referenceValid = File.Exists(pointerPath);
            // Leftover staging directories count as cache evidence even when the shard directory
            // itself is absent.
            var cacheEvidencePresent =
                Directory.Exists(cacheRoot) || InterruptedStagingPresent(cacheBaseRoot);
            var preparedComplete = false;
            if (currentReport.Result == "PASS")
            {
                // LoadPointer is called only after ValidatePrepared has passed, so the pointer
                // file exists and parses at this point.
                preparedComplete = PointerMatchesReceipt(
                    LoadPointer(packageRoot),
                    validatedReceipt);
            }

            var decision = LauncherPreparedStatePolicyV01.Assess(
                referenceValid,
                cacheEvidencePresent,
                currentReport.Result == "PASS",
                preparedComplete);
            Report(progress, 25, "Derived session state classified", decision.Disposition);
            // Reuse path: nothing is created or moved, but the source is rechecked once more just
            // before the report is returned.
            if (decision.Phase == LauncherPreparedStatePhaseV01.Ready)
            {
                Require(validatedReceipt.TryRecheckFast(
                    packageRoot,
                    validatedReceipt.SourceRoot,
                    out freshReason),
                    freshReason);
                currentReport.Disposition = "EXISTING_ON_DEMAND_CACHE_REUSED";
                currentReport.PreparedState = "READY";
                currentReport.PreparedStateError = null;
                currentReport.OriginalSourceRoot = validatedReceipt.SourceRoot;
                currentReport.ExternalSourceRoot = validatedReceipt.SourceRoot;
                // RuntimeRoot here is the cache root that ValidatePrepared resolved from the
                // pointer.
                currentReport.OnDemandCacheRoot = currentReport.RuntimeRoot;
                currentReport.SourceSessionIdentity = validatedReceipt.SourceSessionIdentity;
                currentReport.SourceFiles = validatedReceipt.SourceFiles;
                currentReport.SourceBytes = validatedReceipt.SourceBytes;
                currentReport.ValidationChecksExpected = validatedReceipt.ValidationChecksExpected;
                // Completed checks are set to the expected count because the receipt only exists
                // after a passing full validation.
                currentReport.ValidationChecksCompleted = validatedReceipt.ValidationChecksExpected;
                currentReport.TotalMilliseconds = stopwatch.ElapsedMilliseconds;
                Report(progress, 100, "Ready to play",
                    "External Arena files and the on-demand session are verified.");
                return currentReport;
            }

            Report(progress, 38, "Validating on-demand runtime",
                "Checking the shipped helper, runtime, and authority manifests.");
            // Runs before any staging exists, so a shipped-runtime mismatch throws with nothing to
            // recover in the catch block.
            var shippedRuntime = ValidateShippedOnDemandRuntime(packageRoot);
            Directory.CreateDirectory(gameFiles);
            // Any .staging-* directories left by earlier runs are moved into Retained before the
            // new one is made, so they are no longer detected as interrupted staging afterwards.
            RetainInterruptedStaging(cacheBaseRoot, token);
            // Staging sits next to the shard directories under the same AR base, so the later
            // Directory.Move is a rename within one volume.
            var stagingRelative = OnDemandCacheBaseRelativePath +
                "/.staging-" + token;
            stagingPath = OwnedPath(cacheBaseRoot, stagingRelative);
            // The token makes a clash unlikely; if one happens, preparation stops rather than
            // reuse a foreign directory.
            Require(!Directory.Exists(stagingPath) && !File.Exists(stagingPath),
                "ON_DEMAND_STAGING_COLLISION");
            Directory.CreateDirectory(stagingPath);
            // The marker is written inside staging so that the directory carries its session
            // marker from the moment it is promoted.
            WriteCacheSessionMarker(
                stagingPath,
                validatedReceipt.SourceSessionIdentity);
            Report(progress, 50, "Fresh on-demand cache staged",
                "No original files were copied and no full hydration was run.");

            // Rechecked again because staging may take time, and the source must still match
            // before the pointer commits to it.
            Require(validatedReceipt.TryRecheckFast(
                packageRoot,
                validatedReceipt.SourceRoot,
                out freshReason),
                freshReason);
            Report(progress, 63, "Original Arena session rechecked",
                "All validated source-file metadata remains unchanged.");

            // Fields not assigned here keep the values the pointer type gives them; post-promotion
            // validation requires the schema, version, architecture and role fields to equal this
            // class's constants.
            var pointer = new DirectSourcePointerV01
            {
                CacheRelativePath = cacheRelativePath,
                SourceSessionIdentity = validatedReceipt.SourceSessionIdentity,
                SourceManifestSha256 = validatedReceipt.SourceManifestSha256,
                StartMifSha256 = validatedReceipt.StartMifSha256,
                GlobalBsaSha256 = validatedReceipt.GlobalBsaSha256,
                AcdExeSha256 = validatedReceipt.AcdExeSha256,
                SourceFiles = validatedReceipt.SourceFiles,
                SourceBytes = validatedReceipt.SourceBytes,
                RuntimeRegistrySha256 = shippedRuntime.RuntimeRegistrySha256,
                TargetManifestSha256 = shippedRuntime.TargetManifestSha256,
                RoutingIndexRelativePath = OnDemandRoutingIndexRelativePath,
                RoutingIndexSha256 = shippedRuntime.RoutingIndexSha256,
            };
            // Any existing directory at the target shard, such as a stale session that failed
            // validation, is moved to AR/Retained/on-demand-cache-<token> so that the rename below
            // has a free destination.
            RetainExisting(
                OwnedPath(cacheBaseRoot, OnDemandCacheBaseRelativePath),
                cacheRoot,
                "on-demand-cache",
                token);
            // After a successful move the staging path is cleared so that the catch block does not
            // try to retain the promoted cache.
            Directory.Move(stagingPath, cacheRoot);
            stagingPath = null;
            // The old pointer must be moved aside first because WriteBytesAtomic uses File.Move
            // without overwrite, which fails if the destination already exists.
            RetainExisting(gameFiles, pointerPath, "direct-source-pointer", token);
            WriteJsonAtomic(pointerPath, pointer);
            Report(progress, 88, "On-demand session promoted",
                "The fresh cache and source pointer were promoted through owned paths.");

            Report(progress, 94, "Validating on-demand session",
                "Replaying source identity, cache ownership, and runtime authority checks.");
            // Replays the same validation a later launch would run, using the just-written pointer
            // and cache.
            var report = ValidatePrepared(packageRoot);
            Require(report.Result == "PASS", "DIRECT_SOURCE_POST_PROMOTION_VALIDATION_FAILED");
            // Confirms the promoted pointer describes this receipt's session and not merely some
            // valid session.
            Require(PointerMatchesReceipt(
                LoadPointer(packageRoot),
                validatedReceipt),
                "DIRECT_SOURCE_POST_PROMOTION_RECEIPT_MISMATCH");
            // Repair-required runs report a rebuild; other non-ready phases report a fresh
            // preparation.
            report.Disposition = decision.Phase == LauncherPreparedStatePhaseV01.RepairRequired
                ? "STALE_ON_DEMAND_SOURCE_SESSION_REBUILT"
                : "ON_DEMAND_SOURCE_SESSION_PREPARED";
            report.PreparedState = "READY";
            // On a rebuild the earlier validation error is kept, falling back to the policy's
            // disposition text when that error is null.
            report.PreparedStateError = decision.Phase == LauncherPreparedStatePhaseV01.RepairRequired
                ? currentReport.Error ?? decision.Disposition
                : null;
            report.OriginalSourceRoot = validatedReceipt.SourceRoot;
            report.ExternalSourceRoot = validatedReceipt.SourceRoot;
            report.OnDemandCacheRoot = cacheRoot;
            report.SourceSessionIdentity = validatedReceipt.SourceSessionIdentity;
            report.SourceFiles = validatedReceipt.SourceFiles;
            report.SourceBytes = validatedReceipt.SourceBytes;
            report.ValidationChecksExpected = validatedReceipt.ValidationChecksExpected;
            report.ValidationChecksCompleted = validatedReceipt.ValidationChecksExpected;
            report.TotalMilliseconds = stopwatch.ElapsedMilliseconds;
            Report(progress, 100, "Ready to play",
                "The external source is validated; content will materialize only when requested.");
            return report;
        }
        catch (Exception exception)
        {
            // Only staging that still exists is recovered; once it has been promoted, stagingPath
            // is null and this block is skipped.
            if (!string.IsNullOrWhiteSpace(stagingPath) && Directory.Exists(stagingPath))
            {
                try
                {
                    // When the cache base could not be resolved, the package's GameFiles directory
                    // serves as the Retained parent instead.
                    var recoveryRoot = cacheBaseRoot is null
                        ? Path.Combine(packageRoot, "GameFiles")
                        : OwnedPath(cacheBaseRoot, OnDemandCacheBaseRelativePath);
                    Directory.CreateDirectory(recoveryRoot);
                    // Moves the partial staging to Retained/interrupted-on-demand-staging-<token>
                    // so that the next run finds it under Retained rather than as live staging.
                    RetainExisting(recoveryRoot, stagingPath, "interrupted-on-demand-staging", token);
                }
                catch { /* original error remains authoritative */ }
            }
            // The error text is the exception type name and message joined by a colon, for example
            // InvalidDataException:ON_DEMAND_STAGING_COLLISION.
            return new DirectSourcePreparationReport
            {
                Result = "FAIL",
                Disposition = "DIRECT_SOURCE_PREPARATION_REJECTED",
                PackageRoot = packageRoot,
                TotalMilliseconds = stopwatch.ElapsedMilliseconds,
                SourceReadOnly = true,
                SourceModified = false,
                PrehydratedContentUsed = false,
                PermanentlyDeleted = 0,
                ValidationChecksExpected = validatedReceipt?.ValidationChecksExpected ?? 0,
                Error = $"{exception.GetType().Name}:{exception.Message}"
            };
        }
    }

    /// <summary>
    /// Validates a submitted source and classifies the prepared state without creating cache
    /// directories itself; it returns a PASS report plus receipt, or a FAIL report with a null
    /// receipt.
    /// </summary>
    internal static DirectSourceValidationOutcomeV01 ValidateCurrentSourceSession(
        string submittedSource,
        string packageRootValue,
        Action<int, int, string>? progress = null)
    {
        var stopwatch = Stopwatch.StartNew();
        var packageRoot = Path.GetFullPath(packageRootValue);
        try
        {
            // Returns the resolved source directory, the embedded manifest's hash and the parsed
            // manifest, or throws if any check fails.
            var (source, sourceIdentity, manifest) = ValidateOriginalSource(
                submittedSource,
                packageRoot,
                progress);
            // Each critical hash must come from exactly one required manifest entry; these three
            // feed the session identity.
            var startMifSha256 = RequiredManifestSourceHash(manifest, "ARENA/START.MIF");
            var globalBsaSha256 = RequiredManifestSourceHash(manifest, "ARENA/GLOBAL.BSA");
            var acdExeSha256 = RequiredManifestSourceHash(manifest, "ARENA/ACD.EXE");
            var sourceSessionIdentity = ComputeSourceSessionIdentity(
                sourceIdentity,
                startMifSha256,
                globalBsaSha256,
                acdExeSha256);
            // Stamps for every required file are stored in the receipt that later rechecks compare
            // against.
            var sourceStamps = CaptureRequiredSourceStamps(source, manifest);
            // Counts every file under the source directory recursively, not only the files listed
            // in the manifest.
            var (sourceFiles, sourceBytes) = Inventory(source);
            // For example, 10 required selected files and 100 GLOBAL.BSA records give 110 expected
            // checks.
            var expectedChecks = manifest.SelectedSourceFiles.Count(
                value => value.RequiredForHydration) + manifest.GlobalBsa.Records.Count;
            var receipt = new LauncherValidatedSourceReceiptV01(
                packageRoot,
                source,
                sourceIdentity,
                sourceSessionIdentity,
                startMifSha256,
                globalBsaSha256,
                acdExeSha256,
                sourceFiles,
                sourceBytes,
                expectedChecks,
                sourceStamps);
            var pointerPath = Path.Combine(packageRoot, "GameFiles", "direct-source.json");
            // Stays empty unless the existing pointer both validates and matches this receipt.
            var runtimeRoot = string.Empty;
            var currentReport = ValidatePrepared(packageRoot);
            var referenceValid = File.Exists(pointerPath);
            // Resolves the storage root without creating it, so a missing root simply gives no
            // cache evidence.
            var cacheStorageRoot = ResolveCacheStorageRoot();
            var cacheRelativePath = SelectCacheRelativePath(
                cacheStorageRoot,
                sourceSessionIdentity);
            var cacheEvidencePresent =
                Directory.Exists(OwnedPath(cacheStorageRoot, cacheRelativePath)) ||
                InterruptedStagingPresent(cacheStorageRoot);
            var preparedComplete = false;
            if (currentReport.Result == "PASS")
            {
                preparedComplete = PointerMatchesReceipt(
                    LoadPointer(packageRoot),
                    receipt);
                if (preparedComplete)
                    runtimeRoot = currentReport.RuntimeRoot;
            }

            var decision = LauncherPreparedStatePolicyV01.Assess(
                referenceValid,
                cacheEvidencePresent,
                currentReport.Result == "PASS",
                preparedComplete);
            // PreparedState is the phase name in upper case, so a phase named Ready becomes READY;
            // an error is attached only when the policy says preparation is required.
            return new DirectSourceValidationOutcomeV01(
                new DirectSourcePreparationReport
                {
                    Result = "PASS",
                    Disposition = decision.Disposition,
                    PreparedState = decision.Phase.ToString().ToUpperInvariant(),
                    PreparedStateError = decision.PreparationRequired ? currentReport.Error : null,
                    PackageRoot = packageRoot,
                    RuntimeRoot = runtimeRoot,
                    OriginalSourceRoot = source,
                    ExternalSourceRoot = source,
                    SourceSessionIdentity = sourceSessionIdentity,
                    SourceFiles = sourceFiles,
                    SourceBytes = sourceBytes,
                    ValidationChecksExpected = expectedChecks,
                    ValidationChecksCompleted = expectedChecks,
                    TotalMilliseconds = stopwatch.ElapsedMilliseconds,
                    SourceReadOnly = true,
                    SourceModified = false,
                    PrehydratedContentUsed = false,
                    PermanentlyDeleted = 0
                },
                receipt);
        }
        catch (Exception exception)
        {
            // A null receipt tells the caller that it cannot proceed to Prepare or LaunchGame with
            // this result.
            return new DirectSourceValidationOutcomeV01(
                new DirectSourcePreparationReport
                {
                    Result = "FAIL",
                    Disposition = "CURRENT_ORIGINAL_SOURCE_VALIDATION_REJECTED",
                    PackageRoot = packageRoot,
                    TotalMilliseconds = stopwatch.ElapsedMilliseconds,
                    SourceReadOnly = true,
                    SourceModified = false,
                    PrehydratedContentUsed = false,
                    PermanentlyDeleted = 0,
                    Error = $"{exception.GetType().Name}:{exception.Message}"
                },
                null);
        }
    }

    /// <summary>
    /// Never throws: any missing file, parse error or mismatch becomes a FAIL report whose Error
    /// holds the exception type and message.
    /// </summary>
    public static DirectSourcePreparationReport ValidatePrepared(string packageRootValue)
    {
        var packageRoot = Path.GetFullPath(packageRootValue);
        var pointerPath = Path.Combine(packageRoot, "GameFiles", "direct-source.json");
        try
        {
            if (!File.Exists(pointerPath))
                throw new FileNotFoundException("DIRECT_SOURCE_POINTER_MISSING", pointerPath);
            var pointer = JsonSerializer.Deserialize<DirectSourcePointerV01>(
                File.ReadAllText(pointerPath, Encoding.UTF8),
                JsonOptions) ?? throw new InvalidDataException("DIRECT_SOURCE_POINTER_EMPTY");
            // Every identity field must match its constant exactly, including the version string
            // 0.9.0.
            Require(
                pointer.SchemaId == PointerSchema &&
                pointer.Version == "0.9.0" &&
                pointer.Architecture == OnDemandArchitecture &&
                pointer.ExternalSourceRole == ExternalSourceRole &&
                pointer.CacheRole == CacheRole &&
                pointer.SourceIdentityRole == SourceIdentityRole,
                "DIRECT_SOURCE_POINTER_IDENTITY_MISMATCH");
            Require(pointer.SourceManifestSha256 == SourceManifestSha256,
                "DIRECT_SOURCE_POINTER_MANIFEST_MISMATCH");
            // The session identity is recomputed from the pointer's own hashes, so changing any
            // one of them without the others fails validation.
            var expectedSourceSessionIdentity = ComputeSourceSessionIdentity(
                pointer.SourceManifestSha256,
                pointer.StartMifSha256,
                pointer.GlobalBsaSha256,
                pointer.AcdExeSha256);
            // The cache path must be one of the sixteen shard candidates derived from this
            // identity, which ties the directory name to the session.
            Require(
                IsLowerHexSha256(pointer.SourceSessionIdentity) &&
                pointer.SourceSessionIdentity == expectedSourceSessionIdentity &&
                IsCacheRelativePathForSourceSession(
                    pointer.CacheRelativePath,
                    pointer.SourceSessionIdentity),
                "DIRECT_SOURCE_SESSION_OR_CACHE_IDENTITY_MISMATCH");
            var cacheStorageRoot = ResolveCacheStorageRoot();
            // OwnedPath rejects a pointer whose relative path is rooted or resolves outside the
            // storage root.
            var cacheRoot = OwnedPath(cacheStorageRoot, pointer.CacheRelativePath);
            Require(Directory.Exists(cacheRoot), "DIRECT_SOURCE_ON_DEMAND_CACHE_MISSING");
            // The shard directory must hold this session's exact marker, which stops one session
            // from adopting another session's directory.
            RequireCacheSessionMarker(cacheRoot, pointer.SourceSessionIdentity);
            RequireCachePathPreflight(cacheRoot);
            // The shipped manifests and both routing indexes are re-read and rehashed on every
            // call.
            var shippedRuntime = ValidateShippedOnDemandRuntime(packageRoot);
            Require(
                pointer.RuntimeRegistrySha256 == shippedRuntime.RuntimeRegistrySha256 &&
                pointer.TargetManifestSha256 == shippedRuntime.TargetManifestSha256 &&
                pointer.RoutingIndexRelativePath == OnDemandRoutingIndexRelativePath &&
                pointer.RoutingIndexSha256 == shippedRuntime.RoutingIndexSha256,
                "DIRECT_SOURCE_ON_DEMAND_RUNTIME_IDENTITY_MISMATCH");

            return new DirectSourcePreparationReport
            {
                Result = "PASS",
                Disposition = "DIRECT_SOURCE_READY",
                PackageRoot = packageRoot,
                RuntimeRoot = cacheRoot,
                OnDemandCacheRoot = cacheRoot,
                SourceSessionIdentity = pointer.SourceSessionIdentity,
                SourceFiles = pointer.SourceFiles,
                SourceBytes = pointer.SourceBytes,
                SourceReadOnly = true,
                SourceModified = false,
                PrehydratedContentUsed = false,
                PermanentlyDeleted = 0
            };
        }
        catch (Exception exception)
        {
            return new DirectSourcePreparationReport
            {
                Result = "FAIL",
                Disposition = "DIRECT_SOURCE_NOT_READY",
                PackageRoot = packageRoot,
                SourceReadOnly = true,
                SourceModified = false,
                PrehydratedContentUsed = false,
                PermanentlyDeleted = 0,
                Error = $"{exception.GetType().Name}:{exception.Message}"
            };
        }
    }

    /// <summary>
    /// Discovery results that were not found through the explicit or manual method are ignored, and
    /// the match must also report GLOBAL.BSA as present.
    /// </summary>
    public static string ResolveArenaDirectory(string submitted)
    {
        var discovery = ArenaSourceDiscovery.Discover([submitted]);
        var candidate = discovery.Candidates.FirstOrDefault(value =>
            string.Equals(value.DetectionMethod, "EXPLICIT_OR_MANUAL", StringComparison.Ordinal) &&
            value.GlobalBsaPresent &&
            !string.IsNullOrWhiteSpace(value.ArenaDirectory));
        if (candidate?.ArenaDirectory is null)
            throw new DirectoryNotFoundException("SUPPORTED_ARENA_SOURCE_NOT_FOUND");
        // The returned path is made absolute so that later containment and equality checks compare
        // normalized paths.
        return Path.GetFullPath(candidate.ArenaDirectory);
    }

    /// <summary>
    /// Runs discovery with no submitted paths and returns the first candidate reporting GLOBAL.BSA,
    /// whatever its detection method; the result is not normalized, and null means no candidate
    /// matched.
    /// </summary>
    public static string? AutoDetectArenaDirectory()
    {
        var discovery = ArenaSourceDiscovery.Discover([]);
        return discovery.Candidates.FirstOrDefault(value =>
            value.GlobalBsaPresent && !string.IsNullOrWhiteSpace(value.ArenaDirectory))?.ArenaDirectory;
    }

    /// <summary>
    /// Throws on any failed check instead of returning a report, and returns as soon as the engine
    /// process starts without waiting for it.
    /// </summary>
    internal static void LaunchGame(
        string packageRootValue,
        LauncherValidatedSourceReceiptV01 validatedReceipt)
    {
        var packageRoot = Path.GetFullPath(packageRootValue);
        Require(validatedReceipt.TryRecheckFast(
            packageRoot,
            validatedReceipt.SourceRoot,
            out var freshReason),
            freshReason);
        // Reads and rehashes the full contents of the three critical files, on top of the
        // receipt's own recheck.
        VerifyCriticalFilesStillMatchReceipt(validatedReceipt);
        var report = ValidatePrepared(packageRoot);
        // Surfaces ValidatePrepared's own error text when one is present.
        Require(report.Result == "PASS", report.Error ?? "DIRECT_SOURCE_NOT_READY");
        var pointer = LoadPointer(packageRoot);
        Require(PointerMatchesReceipt(pointer, validatedReceipt),
            "ORIGINAL_ARENA_SOURCE_DOES_NOT_MATCH_PREPARED_GAME");

        var enginePath = Path.Combine(packageRoot, EngineExecutableName);
        if (!File.Exists(enginePath))
            throw new FileNotFoundException("DIRECT_GAME_EXECUTABLE_MISSING", enginePath);

        // The receipt is written before the process starts, so it already exists on disk when the
        // engine begins.
        var launchNonce = IssueLaunchReceipt(
            packageRoot,
            validatedReceipt.SourceRoot,
            pointer,
            enginePath);
        var startInfo = new ProcessStartInfo
        {
            FileName = enginePath,
            WorkingDirectory = packageRoot,
            UseShellExecute = false
        };
        // The raw nonce reaches the child only through its environment; on disk it appears only as
        // its SHA-256.
        startInfo.Environment[LaunchNonceEnvironmentVariable] = launchNonce;
        var process = Process.Start(startInfo);
        if (process is null)
            throw new InvalidOperationException("DIRECT_GAME_PROCESS_NOT_STARTED");
    }

    /// <summary>
    /// The manifest hash is checked before the directory is resolved, so a wrong embedded manifest
    /// fails before any source file is read.
    /// </summary>
    private static (
        string Source,
        string SourceIdentity,
        SourceValidationManifest Manifest) ValidateOriginalSource(
        string submittedSource,
        string packageRoot,
        Action<int, int, string>? progress = null)
    {
        var manifest = LoadSourceManifest(out var manifestBytes);
        var sourceIdentity = Sha256(manifestBytes);
        Require(
            string.Equals(sourceIdentity, SourceManifestSha256, StringComparison.Ordinal),
            "DIRECT_SOURCE_MANIFEST_IDENTITY_MISMATCH");
        var source = ResolveArenaDirectory(submittedSource);
        // Rejects a source that is the package root itself or sits inside it.
        Require(!IsPathWithin(packageRoot, source),
            "ORIGINAL_ARENA_SOURCE_MUST_BE_EXTERNAL_TO_ARENA_REBUILT");
        // The third argument is passed through to the validator as true, and the progress callback
        // receives the validator's two integer values and a message.
        var validation = ArenaSourceValidator.Validate(
            manifest,
            source,
            true,
            progress);
        Require(validation.Result == "PASS", "DIRECT_SOURCE_VALIDATION_FAILED");
        return (source, sourceIdentity, manifest);
    }

    /// <summary>
    /// Compares the four source hashes and the session identity, and requires the pointer's cache
    /// path to be a shard of this receipt's identity; the source root and the file counts are not
    /// compared.
    /// </summary>
    private static bool PointerMatchesReceipt(
        DirectSourcePointerV01 pointer,
        LauncherValidatedSourceReceiptV01 receipt)
    {
        return pointer.SourceManifestSha256 == receipt.SourceManifestSha256 &&
               pointer.StartMifSha256 == receipt.StartMifSha256 &&
               pointer.GlobalBsaSha256 == receipt.GlobalBsaSha256 &&
               pointer.AcdExeSha256 == receipt.AcdExeSha256 &&
               pointer.SourceSessionIdentity == receipt.SourceSessionIdentity &&
               IsCacheRelativePathForSourceSession(
                   pointer.CacheRelativePath,
                   receipt.SourceSessionIdentity);
    }

    /// <summary>
    /// These files are read directly under the source root, matching how manifest paths are
    /// resolved once their ARENA/ prefix is removed.
    /// </summary>
    private static void VerifyCriticalFilesStillMatchReceipt(
        LauncherValidatedSourceReceiptV01 receipt)
    {
        Require(Sha256File(Path.Combine(receipt.SourceRoot, "START.MIF")) == receipt.StartMifSha256,
            "VALIDATED_SOURCE_CRITICAL_HASH_CHANGED:START.MIF");
        Require(Sha256File(Path.Combine(receipt.SourceRoot, "GLOBAL.BSA")) == receipt.GlobalBsaSha256,
            "VALIDATED_SOURCE_CRITICAL_HASH_CHANGED:GLOBAL.BSA");
        Require(Sha256File(Path.Combine(receipt.SourceRoot, "ACD.EXE")) == receipt.AcdExeSha256,
            "VALIDATED_SOURCE_CRITICAL_HASH_CHANGED:ACD.EXE");
    }

    /// <summary>
    /// Throws rather than reporting; callers reach it only after ValidatePrepared has passed, or
    /// after requiring that it did.
    /// </summary>
    private static DirectSourcePointerV01 LoadPointer(string packageRoot)
    {
        return JsonSerializer.Deserialize<DirectSourcePointerV01>(
                File.ReadAllText(
                    OwnedPath(packageRoot, "GameFiles/direct-source.json"),
                    Encoding.UTF8),
                JsonOptions)
            ?? throw new InvalidDataException("DIRECT_SOURCE_POINTER_EMPTY");
    }

    /// <summary>
    /// Matching ignores case, and zero or several required entries for the path both fail, as does
    /// a hash that is not lowercase hex.
    /// </summary>
    private static string RequiredManifestSourceHash(
        SourceValidationManifest manifest,
        string relativePath)
    {
        var matches = manifest.SelectedSourceFiles
            .Where(value => value.RequiredForHydration &&
                string.Equals(value.RelativePath, relativePath, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        Require(matches.Length == 1 && IsLowerHexSha256(matches[0].Sha256),
            "REQUIRED_SOURCE_MANIFEST_HASH_UNRESOLVED:" + relativePath);
        return matches[0].Sha256;
    }

    /// <summary>
    /// Ordinal ordering by relative path gives the stamp list a stable order whatever order the
    /// manifest uses.
    /// </summary>
    private static IReadOnlyList<LauncherSourceFileStampV01> CaptureRequiredSourceStamps(
        string source,
        SourceValidationManifest manifest)
    {
        return manifest.SelectedSourceFiles
            .Where(value => value.RequiredForHydration)
            .OrderBy(value => value.RelativePath, StringComparer.Ordinal)
            .Select(value => LauncherSourceFileStampV01.Capture(
                value.RelativePath,
                ResolveManifestSourcePath(source, value.RelativePath)))
            .ToArray();
    }

    /// <summary>
    /// For example, ARENA\GLOBAL.BSA becomes ARENA/GLOBAL.BSA, then GLOBAL.BSA, and finally
    /// &lt;source&gt;/GLOBAL.BSA.
    /// </summary>
    private static string ResolveManifestSourcePath(string source, string manifestRelative)
    {
        var sourceRelative = manifestRelative.Replace('\\', '/');
        const string arenaPrefix = "ARENA/";
        if (sourceRelative.StartsWith(arenaPrefix, StringComparison.OrdinalIgnoreCase))
            sourceRelative = sourceRelative[arenaPrefix.Length..];
        // Empty segments, as produced by a doubled slash, and any . or .. segment are rejected
        // before the path is combined.
        Require(!Path.IsPathRooted(sourceRelative) &&
                sourceRelative.Split('/').All(part =>
                    part.Length > 0 && part is not "." and not ".."),
            "SOURCE_MANIFEST_RELATIVE_PATH_UNSAFE:" + manifestRelative);
        var sourceRoot = Path.GetFullPath(source).TrimEnd(
            Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar) +
            Path.DirectorySeparatorChar;
        var candidate = Path.GetFullPath(Path.Combine(
            source,
            sourceRelative.Replace('/', Path.DirectorySeparatorChar)));
        // The prefix check runs on the fully resolved path with a trailing separator, so a sibling
        // directory that only shares the source's name prefix does not pass; case is ignored only
        // on Windows.
        Require(candidate.StartsWith(
            sourceRoot,
            OperatingSystem.IsWindows()
                ? StringComparison.OrdinalIgnoreCase
                : StringComparison.Ordinal),
            "SOURCE_MANIFEST_PATH_ESCAPE:" + manifestRelative);
        return candidate;
    }

    /// <summary>
    /// Only directories directly under the AR base count; files that happen to match .staging-* are
    /// ignored.
    /// </summary>
    private static bool InterruptedStagingPresent(string cacheStorageRoot)
    {
        var gameFiles = OwnedPath(cacheStorageRoot, OnDemandCacheBaseRelativePath);
        return Directory.Exists(gameFiles) &&
               Directory.EnumerateDirectories(
                   gameFiles,
                   ".staging-*",
                   SearchOption.TopDirectoryOnly).Any();
    }

    /// <summary>
    /// Alternate 0 yields AR/0- followed by identity characters 0 to 3, and alternate 15 yields
    /// AR/f- followed by characters 60 to 63; the x1 format gives one lowercase hex digit for each
    /// index from 0 to 15.
    /// </summary>
    private static string[] CacheRelativePathCandidates(string sourceSessionIdentity)
    {
        Require(IsLowerHexSha256(sourceSessionIdentity),
            "DIRECT_SOURCE_SESSION_IDENTITY_INVALID");
        var candidates = new string[CacheSessionShardAlternates];
        for (var alternate = 0; alternate < candidates.Length; alternate++)
        {
            var sourceShard = sourceSessionIdentity.Substring(alternate * 4, 4);
            candidates[alternate] = OnDemandCacheBaseRelativePath + "/" +
                alternate.ToString("x1") + "-" + sourceShard;
        }
        return candidates;
    }

    /// <summary>
    /// A null path is treated as empty and therefore never matches; backslashes are normalized and
    /// case is ignored.
    /// </summary>
    private static bool IsCacheRelativePathForSourceSession(
        string relativePath,
        string sourceSessionIdentity)
    {
        return CacheRelativePathCandidates(sourceSessionIdentity)
            .Contains(
                (relativePath ?? string.Empty).Replace('\\', '/'),
                StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Scans all sixteen candidates: absent entries mark the first free slot, and entries holding
    /// this session's valid marker count as owned; entries belonging to another session or damaged
    /// are skipped. For example, if alternate 0 holds another session and alternate 1 is absent,
    /// AR/1-&lt;chars 4..7&gt; is returned.
    /// </summary>
    private static string SelectCacheRelativePath(
        string cacheStorageRoot,
        string sourceSessionIdentity)
    {
        string? firstFree = null;
        var owners = new List<string>();
        foreach (var candidate in CacheRelativePathCandidates(sourceSessionIdentity))
        {
            var absolute = OwnedPath(cacheStorageRoot, candidate);
            if (!PathEntryExists(absolute))
            {
                firstFree ??= candidate;
                continue;
            }
            if (TryValidateCacheSessionMarker(absolute, sourceSessionIdentity))
                owners.Add(candidate);
        }
        // Two shards carrying the same session marker make ownership ambiguous, so selection stops
        // instead of picking one.
        Require(owners.Count <= 1, "DIRECT_SOURCE_CACHE_SESSION_DUPLICATE");
        if (owners.Count == 1)
            return owners[0];
        // Throws only when all sixteen candidates exist and none belongs to this session.
        return firstFree ?? throw new InvalidDataException("DIRECT_SOURCE_CACHE_SHARD_EXHAUSTED");
    }

    /// <summary>
    /// The marker is the schema line, a newline, the identity and a final newline, compared byte
    /// for byte by RequireCacheSessionMarker.
    /// </summary>
    private static byte[] CacheSessionMarkerBytes(string sourceSessionIdentity)
    {
        Require(IsLowerHexSha256(sourceSessionIdentity),
            "DIRECT_SOURCE_SESSION_IDENTITY_INVALID");
        return Encoding.UTF8.GetBytes(
            CacheSessionMarkerSchema + "\n" + sourceSessionIdentity + "\n");
    }

    private static void WriteCacheSessionMarker(
        string cacheRoot,
        string sourceSessionIdentity)
    {
        var markerPath = OwnedPath(cacheRoot, CacheSessionMarkerName);
        var bytes = CacheSessionMarkerBytes(sourceSessionIdentity);
        // CreateNew makes writing fail if a marker already exists, and write-through plus the
        // flush to disk push the bytes out before the directory is promoted.
        using (var stream = new FileStream(
            markerPath,
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.None,
            bufferSize: 4096,
            options: FileOptions.WriteThrough))
        {
            stream.Write(bytes);
            stream.Flush(flushToDisk: true);
        }
        // Reads the marker back so that a short or altered write fails here and not at a later
        // launch.
        RequireCacheSessionMarker(cacheRoot, sourceSessionIdentity);
    }

    /// <summary>
    /// Turns I/O, access and content failures into false, so a missing, foreign or damaged
    /// candidate is skipped during shard selection; other exception types still propagate.
    /// </summary>
    private static bool TryValidateCacheSessionMarker(
        string cacheRoot,
        string sourceSessionIdentity)
    {
        try
        {
            RequireCacheSessionMarker(cacheRoot, sourceSessionIdentity);
            return true;
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            return false;
        }
    }

    /// <summary>
    /// The root must be a real directory and not a reparse point, and the marker must be a plain
    /// file whose bytes equal this session's marker exactly.
    /// </summary>
    private static void RequireCacheSessionMarker(
        string cacheRoot,
        string sourceSessionIdentity)
    {
        var rootAttributes = File.GetAttributes(cacheRoot);
        Require((rootAttributes & FileAttributes.Directory) != 0 &&
            (rootAttributes & FileAttributes.ReparsePoint) == 0,
            "DIRECT_SOURCE_CACHE_ROOT_UNSAFE");
        var markerPath = OwnedPath(cacheRoot, CacheSessionMarkerName);
        Require(File.Exists(markerPath), "DIRECT_SOURCE_CACHE_SESSION_MARKER_MISSING");
        var markerAttributes = File.GetAttributes(markerPath);
        Require((markerAttributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) == 0,
            "DIRECT_SOURCE_CACHE_SESSION_MARKER_UNSAFE");
        Require(File.ReadAllBytes(markerPath).SequenceEqual(
            CacheSessionMarkerBytes(sourceSessionIdentity)),
            "DIRECT_SOURCE_CACHE_SESSION_COLLISION");
    }

    /// <summary>
    /// Resolves the storage directory under the local application data folder without creating it,
    /// and fails if that folder is empty or not rooted.
    /// </summary>
    private static string ResolveCacheStorageRoot()
    {
        var localAppData = Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData);
        Require(
            !string.IsNullOrWhiteSpace(localAppData) && Path.IsPathRooted(localAppData),
            "DIRECT_SOURCE_LOCAL_APP_DATA_UNAVAILABLE");
        return Path.GetFullPath(Path.Combine(
            localAppData,
            OnDemandCacheStorageDirectoryName));
    }

    /// <summary>
    /// Creates the storage root and the AR base, rejects either one if it is a reparse point, and
    /// writes a fixed marker once; the returned value is the storage root, not the AR base.
    /// </summary>
    private static string RequireWritableCacheBase()
    {
        var root = ResolveCacheStorageRoot();
        Directory.CreateDirectory(root);
        var rootAttributes = File.GetAttributes(root);
        Require((rootAttributes & FileAttributes.Directory) != 0 &&
            (rootAttributes & FileAttributes.ReparsePoint) == 0,
            "DIRECT_SOURCE_CACHE_STORAGE_UNSAFE");
        var gameFiles = OwnedPath(root, OnDemandCacheBaseRelativePath);
        Directory.CreateDirectory(gameFiles);
        var gameFilesAttributes = File.GetAttributes(gameFiles);
        Require((gameFilesAttributes & FileAttributes.Directory) != 0 &&
            (gameFilesAttributes & FileAttributes.ReparsePoint) == 0,
            "DIRECT_SOURCE_CACHE_BASE_UNSAFE");
        var markerPath = OwnedPath(gameFiles, ".writable-v01");
        var marker = Encoding.ASCII.GetBytes(
            "ARENA_REBUILT_0_9_0_WRITABLE_CACHE_BASE_V01\n");
        // The existence check and CreateNew leave a window in which two launcher instances can
        // race; the filtered catch below covers that case.
        if (!File.Exists(markerPath))
        {
            try
            {
                using var stream = new FileStream(
                    markerPath,
                    FileMode.CreateNew,
                    FileAccess.Write,
                    FileShare.None,
                    bufferSize: 4096,
                    options: FileOptions.WriteThrough);
                stream.Write(marker);
                stream.Flush(flushToDisk: true);
            }
            catch (IOException) when (File.Exists(markerPath))
            {
                // Another instance raced the same owned marker. Exact validation
                // below remains authoritative.
            }
        }
        // Whether this process wrote the marker or found one, its bytes must match exactly or
        // preparation stops.
        Require(File.Exists(markerPath) &&
            File.ReadAllBytes(markerPath).SequenceEqual(marker),
            "DIRECT_SOURCE_CACHE_BASE_NOT_WRITABLE_OR_MARKER_INVALID");
        return root;
    }

    /// <summary>
    /// The tightest example is STAGING: s/ffff/ (7 characters) plus 64 plus -ffffffff (9) plus .a
    /// (2) is 82, plus one joining separator is 83, so a cache root longer than 240 − 83 = 157
    /// characters fails.
    /// </summary>
    private static void RequireCachePathPreflight(string cacheRoot)
    {
        var normalizedRoot = Path.GetFullPath(cacheRoot).TrimEnd(
            Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar);
        // These are deliberately maximum-length owned examples.
        var maximumNamesHash = new string('f', 64);
        var roleExamples = new[]
        {
            ("SESSION", CacheSessionMarkerName),
            ("LOCK", "l/" + maximumNamesHash + ".l"),
            ("RECEIPT", "r/a/" + maximumNamesHash + ".j"),
            ("GROUP", "g/ff/" + maximumNamesHash + ".m"),
            (
                "STAGING",
                "s/ffff/" + maximumNamesHash + "-ffffffff.a"),
            ("ASSET", "a/ff/" + maximumNamesHash + ".a")
        };
        foreach (var role in roleExamples)
        {
            // OwnedPath inserts the separator between the root and the example and converts the
            // forward slashes, so the measured length is that of the final absolute path.
            var absolutePath = OwnedPath(normalizedRoot, role.Item2);
            Require(
                absolutePath.Length <= LegacySafePathCharacterLimit,
                "DIRECT_CONTENT_CACHE_PATH_TOO_LONG:" + role.Item1 + ":" +
                absolutePath.Length + ":" + LegacySafePathCharacterLimit);
        }
    }

    /// <summary>
    /// True for both files and directories; exceptions other than not-found, such as access denied,
    /// propagate to the caller.
    /// </summary>
    private static bool PathEntryExists(string path)
    {
        try
        {
            _ = File.GetAttributes(path);
            return true;
        }
        catch (FileNotFoundException)
        {
            return false;
        }
        catch (DirectoryNotFoundException)
        {
            return false;
        }
    }

    /// <summary>
    /// Each leftover staging directory moves to
    /// AR/Retained/interrupted-on-demand-staging-000-&lt;token&gt;, then -001 and so on, so several
    /// retained in one run never collide.
    /// </summary>
    private static void RetainInterruptedStaging(
        string cacheStorageRoot,
        string transactionToken)
    {
        var gameFiles = OwnedPath(cacheStorageRoot, OnDemandCacheBaseRelativePath);
        if (!Directory.Exists(gameFiles))
            return;
        var stagingOrdinal = 0;
        // The list is sorted and copied into an array before any directory is moved, so moving
        // entries does not disturb the enumeration.
        foreach (var staging in Directory.EnumerateDirectories(
            gameFiles,
            ".staging-*",
            SearchOption.TopDirectoryOnly)
            .OrderBy(value => value, StringComparer.OrdinalIgnoreCase)
            .ToArray())
        {
            RetainExisting(
                gameFiles,
                staging,
                "interrupted-on-demand-staging-" + stagingOrdinal.ToString("D3"),
                transactionToken);
            stagingOrdinal++;
        }
    }

    /// <summary>
    /// Requires six shipped files and the helper runtime directory, pins three manifest digests,
    /// then checks both routing indexes; the visual index is validated, but its digest is not
    /// returned.
    /// </summary>
    private static ShippedOnDemandRuntimeValidation ValidateShippedOnDemandRuntime(
        string packageRoot)
    {
        var requiredMembers = new[]
        {
            "Runtime/hydrator-runtime-inventory.json",
            "Runtime/manifests/PUBLIC_SOURCE_VALIDATION_MANIFEST.json",
            "Runtime/manifests/PUBLIC_RUNTIME_CONTENT_ID_REGISTRY.json",
            "Runtime/manifests/PUBLIC_HYDRATOR_CONTENT_MANIFEST.json",
            OnDemandRoutingIndexRelativePath,
            OnDemandVisualRoutingIndexRelativePath
        };
        foreach (var relative in requiredMembers)
        {
            var absolute = OwnedPath(packageRoot, relative);
            if (!File.Exists(absolute))
                throw new FileNotFoundException(
                    "ON_DEMAND_SHIPPED_RUNTIME_MEMBER_MISSING:" + relative,
                    absolute);
        }
        Require(
            Directory.Exists(OwnedPath(packageRoot, "Runtime/hydrator-runtime")),
            "ON_DEMAND_SHIPPED_HELPER_RUNTIME_MISSING");
        // The shipped copy of the source manifest must hash to the same pinned value as the
        // embedded one, so the two cannot drift apart.
        var sourceManifestSha256 = Sha256File(OwnedPath(
            packageRoot,
            "Runtime/manifests/PUBLIC_SOURCE_VALIDATION_MANIFEST.json"));
        var runtimeRegistrySha256 = Sha256File(OwnedPath(
            packageRoot,
            "Runtime/manifests/PUBLIC_RUNTIME_CONTENT_ID_REGISTRY.json"));
        var targetManifestSha256 = Sha256File(OwnedPath(
            packageRoot,
            "Runtime/manifests/PUBLIC_HYDRATOR_CONTENT_MANIFEST.json"));
        Require(
            sourceManifestSha256 == SourceManifestSha256 &&
            runtimeRegistrySha256 == ExpectedRuntimeRegistrySha256 &&
            targetManifestSha256 == ExpectedTargetManifestSha256,
            "ON_DEMAND_SHIPPED_RUNTIME_AUTHORITY_MISMATCH");
        var routingIndexSha256 = ValidatePinnedOnDemandRoutingIndex(packageRoot);
        _ = ValidatePinnedOnDemandVisualRoutingIndex(packageRoot);
        return new ShippedOnDemandRuntimeValidation(
            runtimeRegistrySha256,
            targetManifestSha256,
            routingIndexSha256);
    }

    /// <summary>
    /// Verifies the pinned digest before parsing, so only the exact expected bytes are ever read as
    /// JSON; the digest is returned for storage in the pointer.
    /// </summary>
    private static string ValidatePinnedOnDemandRoutingIndex(string packageRoot)
    {
        var path = OwnedPath(packageRoot, OnDemandRoutingIndexRelativePath);
        if (!File.Exists(path))
            throw new FileNotFoundException("ON_DEMAND_ROUTING_INDEX_MISSING", path);
        var bytes = File.ReadAllBytes(path);
        var actual = Sha256(bytes);
        Require(actual == ExpectedOnDemandRoutingIndexSha256,
            "ON_DEMAND_ROUTING_INDEX_HASH_MISMATCH");
        using var document = JsonDocument.Parse(bytes);
        var root = document.RootElement;
        // GetProperty throws KeyNotFoundException when a property is missing, which the calling
        // reports record as a failure.
        Require(
            root.GetProperty("schema_id").GetString() == OnDemandRoutingIndexSchema &&
            root.GetProperty("version").GetString() == "0.9.0",
            "ON_DEMAND_ROUTING_INDEX_IDENTITY_MISMATCH");
        // Max over an empty assets object throws InvalidOperationException instead of returning
        // zero.
        var longestRoutePath = root.GetProperty("assets").EnumerateObject()
            .Max(route => route.Name.Length);
        Require(
            longestRoutePath == MaximumRoutedAssetRelativePathCharacters,
            "ON_DEMAND_ROUTING_INDEX_PATH_BUDGET_MISMATCH");
        return actual;
    }

    /// <summary>
    /// Besides its pinned digest, the visual index must name the main routing index's pinned digest
    /// as its authority, contain exactly 344 groups, and report zero in both byte-count fields.
    /// </summary>
    private static string ValidatePinnedOnDemandVisualRoutingIndex(string packageRoot)
    {
        var path = OwnedPath(packageRoot, OnDemandVisualRoutingIndexRelativePath);
        if (!File.Exists(path))
            throw new FileNotFoundException("ON_DEMAND_VISUAL_ROUTING_INDEX_MISSING", path);
        var bytes = File.ReadAllBytes(path);
        var actual = Sha256(bytes);
        Require(actual == ExpectedOnDemandVisualRoutingIndexSha256,
            "ON_DEMAND_VISUAL_ROUTING_INDEX_HASH_MISMATCH");
        using var document = JsonDocument.Parse(bytes);
        var root = document.RootElement;
        Require(
            root.GetProperty("schema_id").GetString() ==
                OnDemandVisualRoutingIndexSchema &&
            root.GetProperty("version").GetString() == "0.9.0" &&
            root.GetProperty("authority").GetProperty("main_routing_index_sha256")
                .GetString() == ExpectedOnDemandRoutingIndexSha256 &&
            root.GetProperty("groups").EnumerateObject().Count() == 344 &&
            root.GetProperty("bethesda_payload_bytes").GetInt64() == 0L &&
            root.GetProperty("prehydrated_content_bytes").GetInt64() == 0L,
            "ON_DEMAND_VISUAL_ROUTING_INDEX_IDENTITY_MISMATCH");
        return actual;
    }

    /// <summary>
    /// All four inputs must be lowercase 64-character hex, so an uppercase digest is rejected
    /// rather than normalized.
    /// </summary>
    private static string ComputeSourceSessionIdentity(
        string sourceManifestSha256,
        string startMifSha256,
        string globalBsaSha256,
        string acdExeSha256)
    {
        foreach (var value in new[]
        {
            sourceManifestSha256,
            startMifSha256,
            globalBsaSha256,
            acdExeSha256
        })
        {
            Require(IsLowerHexSha256(value), "DIRECT_SOURCE_IDENTITY_HASH_INVALID");
        }
        // The hashes are joined with newlines after a fixed header line and have no trailing
        // newline, so the same four values always give the same identity.
        var canonical = "ARENA_REBUILT_0_9_0_SOURCE_SESSION_IDENTITY_V01\n" +
            sourceManifestSha256 + "\n" +
            startMifSha256 + "\n" +
            globalBsaSha256 + "\n" +
            acdExeSha256;
        return Sha256(Encoding.UTF8.GetBytes(canonical));
    }

    /// <summary>
    /// Exactly 64 characters drawn from 0 to 9 and a to f; any uppercase letter fails.
    /// </summary>
    private static bool IsLowerHexSha256(string value)
    {
        return value.Length == 64 && value.All(character =>
            (character is >= '0' and <= '9') ||
            (character is >= 'a' and <= 'f'));
    }

    /// <summary>
    /// Makes a 64-character lowercase hex nonce from 32 random bytes, stores only its SHA-256 both
    /// as the file name and in the receipt, and returns the raw nonce to the caller.
    /// </summary>
    private static string IssueLaunchReceipt(
        string packageRoot,
        string originalSource,
        DirectSourcePointerV01 pointer,
        string enginePath)
    {
        var bytes = RandomNumberGenerator.GetBytes(32);
        var nonce = Convert.ToHexString(bytes).ToLowerInvariant();
        var nonceSha256 = Sha256(Encoding.UTF8.GetBytes(nonce));
        var issuedUtc = DateTimeOffset.UtcNow;
        var receipt = new DirectLaunchReceiptV01
        {
            NonceSha256 = nonceSha256,
            OriginalSourceRoot = Path.GetFullPath(originalSource),
            SourceManifestSha256 = SourceManifestSha256,
            SourceSessionIdentity = pointer.SourceSessionIdentity,
            OnDemandCacheRelativePath = pointer.CacheRelativePath,
            RoutingIndexSha256 = pointer.RoutingIndexSha256,
            StartMifSha256 = pointer.StartMifSha256,
            GlobalBsaSha256 = pointer.GlobalBsaSha256,
            AcdExeSha256 = pointer.AcdExeSha256,
            EngineSha256 = Sha256File(enginePath),
            IssuedUtc = issuedUtc.ToString("O"),
            ExpiresUtc = issuedUtc.AddMinutes(5).ToString("O")
        };
        var pendingDirectory = OwnedPath(packageRoot,
            "GameFiles/Runtime/PrivateWork/launch-sessions/pending");
        Directory.CreateDirectory(pendingDirectory);
        // Each launch writes its own file under the pending folder, named after the nonce hash.
        WriteJsonAtomic(Path.Combine(pendingDirectory, nonceSha256 + ".json"), receipt);
        return nonce;
    }

    /// <summary>
    /// True when the candidate equals the owner or starts with the owner plus a separator, so root2
    /// is not within root; case is ignored only on Windows.
    /// </summary>
    private static bool IsPathWithin(string ownerRoot, string candidatePath)
    {
        var owner = Path.GetFullPath(ownerRoot).TrimEnd(
            Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar);
        var candidate = Path.GetFullPath(candidatePath);
        var comparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        return string.Equals(owner, candidate, comparison) ||
               candidate.StartsWith(
                   owner + Path.DirectorySeparatorChar,
                   comparison);
    }

    /// <summary>
    /// The raw bytes are returned as well so that the caller hashes exactly what was parsed;
    /// parsing uses default serializer options, not the snake-case ones.
    /// </summary>
    private static SourceValidationManifest LoadSourceManifest(out byte[] bytes)
    {
        using Stream resource =
            Assembly.GetExecutingAssembly().GetManifestResourceStream(SourceManifestResource)
            ?? throw new FileNotFoundException(
                "EMBEDDED_SOURCE_MANIFEST_MISSING",
                SourceManifestResource);
        using var memory = new MemoryStream();
        resource.CopyTo(memory);
        bytes = memory.ToArray();
        return JsonSerializer.Deserialize<SourceValidationManifest>(bytes)
            ?? throw new InvalidDataException("EMBEDDED_SOURCE_MANIFEST_INVALID");
    }

    private static void Report(
        Action<int, string, string>? progress,
        int percent,
        string phase,
        string detail)
    {
        // A null callback is ignored, and percentages are clamped to the range 0 to 100.
        progress?.Invoke(Math.Clamp(percent, 0, 100), phase, detail);
    }

    /// <summary>
    /// Moves the file or directory to &lt;gameFiles&gt;/Retained/&lt;label&gt;-&lt;token&gt; and
    /// does nothing when the path is absent; the first parameter is only the parent of Retained,
    /// whatever directory that is.
    /// </summary>
    private static void RetainExisting(
        string gameFiles,
        string path,
        string label,
        string token)
    {
        if (!Directory.Exists(path) && !File.Exists(path))
            return;
        // Both Move calls fail if the destination already exists, so the token keeps each
        // transaction's destinations distinct.
        var destination = Path.Combine(gameFiles, "Retained", label + "-" + token);
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        if (Directory.Exists(path))
            Directory.Move(path, destination);
        else
            File.Move(path, destination);
    }

    /// <summary>
    /// Enumerates every file recursively and adds up their lengths as a long.
    /// </summary>
    private static (int Files, long Bytes) Inventory(string root)
    {
        var files = new DirectoryInfo(root)
            .EnumerateFiles("*", SearchOption.AllDirectories)
            .ToArray();
        return (files.Length, files.Sum(value => value.Length));
    }

    /// <summary>
    /// Rejects rooted relative paths, converts forward slashes, and requires the resolved path to
    /// start with the root plus a separator; for example, ../x resolves outside the root and
    /// throws.
    /// </summary>
    private static string OwnedPath(string root, string relative)
    {
        if (Path.IsPathRooted(relative))
            throw new InvalidDataException("DIRECT_SOURCE_PATH_ROOTED:" + relative);
        var rootPath = Path.GetFullPath(root).TrimEnd(
            Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var path = Path.GetFullPath(Path.Combine(
            root,
            relative.Replace('/', Path.DirectorySeparatorChar)));
        if (!path.StartsWith(rootPath, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("DIRECT_SOURCE_PATH_ESCAPE:" + relative);
        return path;
    }

    private static void WriteJsonAtomic<T>(string path, T value)
    {
        // A trailing newline is appended, and the text is encoded as UTF-8 without a byte-order
        // mark.
        WriteTextAtomic(path, JsonSerializer.Serialize(value, JsonOptions) + "\n");
    }

    private static void WriteTextAtomic(string path, string value)
    {
        WriteBytesAtomic(path, new UTF8Encoding(false).GetBytes(value));
    }

    /// <summary>
    /// The temporary file sits in the target's directory and is named with the process id and eight
    /// Guid hex characters, so concurrent writers never share a temporary file.
    /// </summary>
    private static void WriteBytesAtomic(string path, byte[] value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = Path.Combine(
            Path.GetDirectoryName(path)!,
            "." + Path.GetFileName(path) + ".partial-" +
            Environment.ProcessId + "-" + Guid.NewGuid().ToString("N")[..8]);
        using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            stream.Write(value);
            stream.Flush(flushToDisk: true);
        }
        // Moves without overwrite, so callers must clear an existing target first.
        File.Move(temp, path);
    }

    private static string Sha256File(string path)
    {
        using var stream = File.OpenRead(path);
        // Output is lowercase hex so that it compares directly with the pinned constants and
        // passes IsLowerHexSha256.
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    private static string Sha256(byte[] value)
    {
        return Convert.ToHexString(SHA256.HashData(value)).ToLowerInvariant();
    }

    /// <summary>
    /// Every failed check becomes an InvalidDataException carrying the message, which the
    /// report-building callers turn into their Error text.
    /// </summary>
    private static void Require(bool condition, string message)
    {
        if (!condition)
            throw new InvalidDataException(message);
    }
}
