/*
 * Installs, repairs or rebuilds a hydrated content store under ContentStores/0.9.0 of the install
 * root as a staged transaction. It checks the input contract and the original source, takes an
 * exclusive lock file, clears out earlier failed staging folders, and checks free space. It then
 * runs an external builder, or an injected delegate, into a fresh .staging-<id> folder, verifies
 * and compacts that folder, moves it to store-<id>, and rewrites hydration.current.json to point
 * at it as the last step. Failures inside this sequence come back as a FAIL report, and the
 * staging folder is kept with a hydration-attempt.json record in it. A later run recognises such
 * folders, copies a bounded set of diagnostics out, writes an inventory manifest, renames the
 * folder to .reclaiming-<id> and deletes exactly what the manifest lists, so an interrupted
 * deletion can be resumed.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FenviZa.ArenaRebuilt.Tool;

/// <summary>
/// Stateless; all shared state lives on disk under the content root and in the report object passed
/// between the private helpers.
/// </summary>
public static class HydrationTransaction
{
    /// <summary>
    /// Floor for the expected final store size (2 GiB) when no active store can be measured; a
    /// larger measured store replaces it.
    /// </summary>
    const long ExpectedFinalStoreBytesFallback = 2_147_483_648;
    /// <summary>
    /// Peak private work is estimated as this multiple of the final store size.
    /// </summary>
    const long PeakPrivateWorkSafetyMultiple = 2;
    /// <summary>
    /// Extra 2 GiB added on top of the estimate.
    /// </summary>
    const long AdditionalReserveBytes = 2_147_483_648;

    /// <summary>
    /// Returns a report on every path through the try block; the report's Result is PASS only if
    /// every step up to the pointer write succeeded. builderOverride replaces the external process
    /// and also switches the free-space check to a fixed 8 GiB floor.
    /// </summary>
    public static HydrationOperationReport Run(
        HydrationOperationOptions options, Func<HydrationBuilderContext, int>? builderOverride = null)
    {
        // UTC timestamp plus the first 12 lowercase hex digits of a GUID in "N" format. This is
        // exactly the shape the .staging- and .reclaiming- name patterns in the reclamation code
        // accept, so changing it would stop failed folders from being reclaimed.
        var transaction = DateTimeOffset.UtcNow.ToString("yyyyMMdd'T'HHmmss'Z'") + "-" +
            Guid.NewGuid().ToString("N")[..12];
        var result = new HydrationOperationReport { Operation = options.Operation.ToUpperInvariant(), TransactionId = transaction };
        // Stays empty until the staging path is chosen, so the catch block can tell whether a
        // staging folder may exist.
        var stage = string.Empty;
        try
        {
            // The contract checks run before anything is created on disk, so a bad contract leaves
            // the install root untouched.
            var requirements = JsonFile.Read<PublicContentHydrationRequirements>(options.RequirementsPath);
            ValidateInputContract(options, requirements);
            var sourceManifest = JsonFile.Read<SourceValidationManifest>(options.SourceManifestPath);
            // The source is validated here and again after the builder runs; the second pass
            // catches a source that changed while it was being read.
            var sourceValidation = ArenaSourceValidator.Validate(sourceManifest, options.SourceDirectory);
            result.SourceValidation = sourceValidation.Result;
            if (sourceValidation.Result!="PASS")
                throw new InvalidDataException("Original Arena source validation failed.");

            var installRoot = Path.GetFullPath(options.InstallRoot);
            var contentRoot = Path.Combine(installRoot, "ContentStores", "0.9.0");
            // Creating the content root before the chain check means each member from the install
            // root down exists and can be tested for the reparse flag.
            Directory.CreateDirectory(contentRoot); EnsureDirectoryChainNotReparse(installRoot, contentRoot);
            // The lock is held for the rest of the try block and released when it exits, before
            // the catch block runs. Reclamation happens only after the lock is held, so two runs
            // cannot reclaim the same folder.
            using var mutationLock = AcquireOperationLock(contentRoot);
            // Earlier failed attempts are cleared before the free-space check, so space they held
            // counts as available.
            ReclaimVerifiedFailedStaging(installRoot, contentRoot, result);

            result.DestinationAvailableBytesBeforeBuilder = EnginePayloadStager.AvailableBytes(contentRoot);
            if (builderOverride == null)
            {
                // Example: with no readable pointer, 2 GiB final + 4 GiB private work + 8 GiB + 2
                // GiB reserve requires 16 GiB free.
                var requiredAvailableBytes = EstimateRequiredBytesForHydration(contentRoot);
                if (result.DestinationAvailableBytesBeforeBuilder < requiredAvailableBytes)
                    throw new IOException(
                        $"Arena Rebuilt needs at least {BytesToGiB(requiredAvailableBytes):F1} GB free for installation. " +
                        $"Available: {BytesToGiB(result.DestinationAvailableBytesBeforeBuilder):F1} GB. " +
                        "Choose another destination or free additional space.");
            }
            else
            {
                // 8 × 1024³ = 8,589,934,592 bytes.
                const long fakeBuilderReserve = 8L * 1024 * 1024 * 1024;
                if (result.DestinationAvailableBytesBeforeBuilder < fakeBuilderReserve)
                    throw new IOException("DESTINATION_FREE_SPACE_INSUFFICIENT:required=" +
                        fakeBuilderReserve + ":available=" + result.DestinationAvailableBytesBeforeBuilder);
            }
            // The transaction ID makes the name unique per run; a collision is treated as an
            // error, not as a folder to reuse.
            stage = Path.Combine(contentRoot, ".staging-" + transaction);
            if (Directory.Exists(stage) || File.Exists(stage))
                throw new IOException("Transaction staging collision: " + stage);
            Directory.CreateDirectory(stage);
            result.StagingDirectory = stage;
            // Set before the builder runs so a failure at any later step reports the folder as
            // kept.
            result.StagingPreserved = true;

            // The builder must create this file; its absence after a zero exit is a failure.
            var materializationManifest = Path.Combine(stage, "hydrated-materialization.json");
            var context = new HydrationBuilderContext(
                transaction, sourceValidation.SourceDirectory, stage,
                Path.GetFullPath(options.SourceManifestPath),
                Path.GetFullPath(options.RuntimeRegistryPath),
                Path.GetFullPath(options.TargetManifestPath),
                materializationManifest, sourceValidation.SourceIdentity);

            // Both branches receive the same context; the external branch also writes the
            // builder's stdout and stderr logs into the stage.
            var exitCode = builderOverride == null
                ? RunExternalBuilder(options, context)
                : builderOverride(context);
            result.BuilderExitCode = exitCode;
            // Any non-zero exit code fails the run and leaves the stage for later reclamation.
            if (exitCode is not 0) throw new InvalidDataException("Hydration builder returned exit code " + exitCode + ".");
            if (!File.Exists(materializationManifest))
                throw new InvalidDataException("Hydration builder did not commit hydrated-materialization.json.");

            // SourceMetadataChangedDuringValidation must be exactly 0 as well as the result being
            // PASS.
            var postManifest = ArenaSourceValidator.Validate(sourceManifest, options.SourceDirectory);
            if (postManifest.Result is not "PASS" || postManifest.SourceMetadataChangedDuringValidation!=0)
                throw new InvalidDataException("Original Arena source changed during hydration.");

            // The store is verified three times: after building, after private work is removed,
            // and after the move. Each step can change what the verifier sees.
            var verification = HydratedStoreVerifier.Verify(stage, options.RuntimeRegistryPath, options.TargetManifestPath);
            result.Verification = verification;
            if (verification.Result is not "PASS")
                throw new InvalidDataException("Staged hydrated store verification failed.");


            // Deletes the builder's PrivateWork tree and records the counts; the compact layout
            // check below requires both its absence and the record file.
            ReclaimSuccessfulPrivateWork(stage, result);
            var compactVerification = HydratedStoreVerifier.Verify(
                stage, options.RuntimeRegistryPath, options.TargetManifestPath);
            result.Verification = compactVerification;
            if (compactVerification.Result is not "PASS")
                throw new InvalidDataException("Compacted staged hydrated store verification failed.");
            // hydration-state.json is not yet written, so the variant without it is checked here.
            ValidateCompactStoreLayout(stage, hydrationStateExpected: false);
            result.CompactStoreLayoutVerified = "PASS";

            // store-<id> shares the transaction ID with the stage, so a promoted store can be
            // matched to its attempt.
            var storeName = "store-" + transaction;
            var promoted = Path.Combine(contentRoot, storeName);
            if (Directory.Exists(promoted) || File.Exists(promoted))
                throw new IOException("Promoted store collision: " + promoted);

            // The content IDs come from the first verification, taken before compaction.
            var state = new HydrationState
            {
                Result = "PASS",
                TransactionId = transaction,
                SourceIdentity = sourceValidation.SourceIdentity,
                SourceDirectory = sourceValidation.SourceDirectory,
                StoreRelativePath = storeName,
                SourceManifestSha256 = HydrationFileSystem.Sha256(options.SourceManifestPath),
                RuntimeRegistrySha256 = HydrationFileSystem.Sha256(options.RuntimeRegistryPath),
                TargetManifestSha256 = HydrationFileSystem.Sha256(options.TargetManifestPath),
                RequiredHydratedContentIds = verification.ExpectedRequiredHydratedContentIds,
                VerifiedHydratedContentIds = verification.VerifiedRequiredHydratedContentIds,
                NormalizedHashMismatches = verification.NormalizedHashMismatches,
                PromotedAtUtc = DateTimeOffset.UtcNow
            };
            // The state file is written inside the stage so it moves with the store; the layout is
            // rechecked with it expected before the move.
            JsonFile.WriteAtomicRetained(Path.Combine(stage, "hydration-state.json"), state);
            ValidateCompactStoreLayout(stage, hydrationStateExpected: true);
            // A single directory move turns the stage into the store; from here the stage path no
            // longer exists, so the catch block takes the promoted-store branch.
            Directory.Move(stage, promoted);
            result.AtomicDirectoryPromotion = "PASS";
            result.PromotedStoreDirectory = promoted;
            // The stage has become the store, so nothing is left as a staging folder.
            result.StagingPreserved = false;
            var promotedVerification = HydratedStoreVerifier.Verify(
                promoted, options.RuntimeRegistryPath, options.TargetManifestPath);
            result.Verification = promotedVerification;
            if (promotedVerification.Result is not "PASS")
                throw new InvalidDataException("Promoted hydrated store verification failed before activation.");

            // The pointer names the store by relative path and carries the registry and manifest
            // hashes recorded in the state file.
            var pointer = new HydrationPointer
            {
                TransactionId = transaction, StoreRelativePath = storeName,
                RuntimeRegistrySha256 = state.RuntimeRegistrySha256, TargetManifestSha256 = state.TargetManifestSha256,
                ActivatedAtUtc = DateTimeOffset.UtcNow
            };
            // Written last: until this succeeds, the previously active store (if any) stays the
            // one the pointer names.
            JsonFile.WriteAtomicRetained(Path.Combine(contentRoot, "hydration.current.json"), pointer);
            result.AtomicPointerPromotion = "PASS";
            result.Result = "PASS";
            return result;
        }
        catch (Exception exception)
        {
            // The error text keeps only the exception type name and message.
            result.Result = "FAIL";
            result.Error = exception.GetType().Name + ": " + exception.Message;
            // A kept stage receives hydration-attempt.json, which the reclamation scan of a later
            // run needs before it will touch the folder.
            if (!string.IsNullOrWhiteSpace(stage) && Directory.Exists(stage))
            {
                result.StagingPreserved = true;
                TryWriteFailureRecord(stage, result);
            }
            else if (!string.IsNullOrWhiteSpace(result.PromotedStoreDirectory) &&
                     Directory.Exists(result.PromotedStoreDirectory))
            {
                // After the move there is no stage to write into, so the promoted store is only
                // flagged as kept and left as it is.
                result.StagingPreserved = true;
            }
            return result;
        }
    }

    /// <summary>
    /// Throws InvalidDataException on the first broken rule. Every rule must hold before any file
    /// under the install root is created.
    /// </summary>
    static void ValidateInputContract(
        HydrationOperationOptions options, PublicContentHydrationRequirements requirements)
    {
        // The contract must require a read-only source and must allow zero unresolved IDs and zero
        // hash mismatches; any looser value is rejected.
        if (!requirements.SourceReadOnly)
            throw new InvalidDataException("Hydration requirements do not enforce source_read_only.");
        if (requirements.Verification.UnresolvedRequiredIdsAllowed!=0 ||
            requirements.Verification.NormalizedHashMismatchesAllowed!=0)
            throw new InvalidDataException("Hydration requirements weaken required zero gates.");
        // Each of the three input files must exist and match the SHA-256 pinned in the
        // requirements.
        AssertHash(options.SourceManifestPath, requirements.Verification.SourceManifestSha256, "source manifest");
        AssertHash(options.RuntimeRegistryPath, requirements.Verification.RuntimeRegistrySha256, "runtime registry");
        AssertHash(options.TargetManifestPath, requirements.Verification.TargetManifestSha256, "target manifest");

        // Example: 10 rows, 7 marked REQUIRED_RUNTIME, 6 with HydrationRequired and 4 without
        // requires RuntimeContentIdCount 10, RequiredRuntimeContentIdCount 7, and requirement
        // counts of 7, 6 and 4. The last two counts always add up to the row count.
        var runtime = JsonFile.Read<PublicRuntimeContentRegistry>(options.RuntimeRegistryPath);
        var required = runtime.Rows.Count(row =>
            string.Equals(row.RequiredOptional, "REQUIRED_RUNTIME", StringComparison.Ordinal));
        var hydratable = runtime.Rows.Count(row => row.HydrationRequired);
        var engineOrTds = runtime.Rows.Count(row => !row.HydrationRequired);
        if (runtime.RuntimeContentIdCount!=runtime.Rows.Count ||
            runtime.RequiredRuntimeContentIdCount!=required ||
            requirements.RequiredRuntimeContentIds!=required ||
            requirements.HydrateOrImportRuntimeContentIds!=hydratable ||
            requirements.EngineOrTdsRuntimeContentIds!=engineOrTds)
            throw new InvalidDataException("Runtime content population does not match the hydration contract.");
        // IDs are compared ordinally, so IDs that differ only in case count as distinct.
        if (runtime.Rows.Select(row=>row.RuntimeContentId).Distinct(StringComparer.Ordinal).Count()!=runtime.Rows.Count)
            throw new InvalidDataException("Runtime content registry contains duplicate IDs.");

        var manifest = JsonFile.Read<PublicHydratorContentManifest>(options.TargetManifestPath);
        if (manifest.TargetCount!=manifest.Targets.Count)
            throw new InvalidDataException("Hydrator target manifest target_count mismatch.");
        // Each runtime ID must be referenced exactly once across all targets: the same total
        // count, no repeats, and the same set as the registry.
        var targetIds = manifest.Targets.SelectMany(target => target.RuntimeReferences)
            .Select(reference => reference.RuntimeContentId).ToList();
        if (targetIds.Count!=runtime.Rows.Count || targetIds.Distinct(StringComparer.Ordinal).Count()!=targetIds.Count ||
            !targetIds.ToHashSet(StringComparer.Ordinal).SetEquals(runtime.Rows.Select(row=>row.RuntimeContentId)))
            throw new InvalidDataException("Hydrator target references do not exactly cover the runtime registry.");
    }

    /// <summary>
    /// Fails if the file is missing, if the expected value does not pass IsSha256, or if the hashes
    /// differ when compared case-insensitively.
    /// </summary>
    static void AssertHash(string path, string expected, string label)
    {
        if (!File.Exists(path)) throw new FileNotFoundException("Required " + label + " is missing.", path);
        var actual = HydrationFileSystem.Sha256(path);
        if (!HydrationFileSystem.IsSha256(expected) || !string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Hydration contract " + label + " hash mismatch.");
    }

    /// <summary>
    /// Runs the builder and blocks until it exits. The return value is the builder's raw exit code;
    /// a process that cannot be started throws.
    /// </summary>
    static int RunExternalBuilder(HydrationOperationOptions options, HydrationBuilderContext context)
    {
        if (string.IsNullOrWhiteSpace(options.BuilderExecutable))
            throw new ArgumentException("A hydration builder executable is required.");
        var start = new ProcessStartInfo
        {
            FileName = options.BuilderExecutable, UseShellExecute = false,
            RedirectStandardOutput = true, RedirectStandardError = true
        };
        // ArgumentList passes each value as its own argument, so paths containing spaces need no
        // manual quoting. The optional command goes first, followed by name/value pairs.
        if (!string.IsNullOrWhiteSpace(options.BuilderCommand)) start.ArgumentList.Add(options.BuilderCommand);
        Add(start, "--source", context.SourceDirectory);
        Add(start, "--stage", context.StagingDirectory);
        Add(start, "--source-manifest", context.SourceManifestPath);
        Add(start, "--runtime-registry", context.RuntimeRegistryPath);
        Add(start, "--target-manifest", context.TargetManifestPath);
        Add(start, "--materialization-manifest", context.MaterializationManifestPath);
        Add(start, "--transaction-id", context.TransactionId);
        using var process = Process.Start(start) ?? throw new InvalidOperationException("Hydration builder process did not start.");
        // Both pipes are drained asynchronously before waiting for exit, so a builder that fills
        // one pipe's buffer cannot block forever.
        var stdout = process.StandardOutput.ReadToEndAsync(); var stderr = process.StandardError.ReadToEndAsync();
        process.WaitForExit(); Task.WaitAll(stdout, stderr);
        // The logs land in the stage, where the compact layout allows them and failed-staging
        // reclamation copies them as evidence.
        File.WriteAllText(Path.Combine(context.StagingDirectory, "builder.stdout.log"), stdout.Result);
        File.WriteAllText(Path.Combine(context.StagingDirectory, "builder.stderr.log"), stderr.Result);
        return process.ExitCode;
    }

    /// <summary>
    /// Appends a flag and its value as two separate arguments.
    /// </summary>
    static void Add(ProcessStartInfo start, string name, string value) { start.ArgumentList.Add(name); start.ArgumentList.Add(value); }

    /// <summary>
    /// Errors while writing are swallowed, so a failed record write cannot replace the original
    /// error in the report. Without the record, later runs skip the folder.
    /// </summary>
    static void TryWriteFailureRecord(string stage, HydrationOperationReport report)
    {
        try { JsonFile.WriteAtomicRetained(Path.Combine(stage, "hydration-attempt.json"), report); } catch { }
    }

    /// <summary>
    /// Never lowers the estimate below the fallback. Any error while reading the old pointer or
    /// sizing the old store leaves the fallback in place.
    /// </summary>
    static long EstimateRequiredBytesForHydration(string contentRoot)
    {
        var finalStoreBytes = ExpectedFinalStoreBytesFallback;
        try
        {
            var pointerPath = Path.Combine(contentRoot, "hydration.current.json");
            if (File.Exists(pointerPath))
            {
                var pointer = JsonFile.Read<HydrationPointer>(pointerPath);
                if (!string.IsNullOrWhiteSpace(pointer.StoreRelativePath))
                {
                    // SafeChildPath resolves the pointer's relative path under the content root;
                    // its exceptions fall into the catch below.
                    var oldStore = HydrationFileSystem.SafeChildPath(contentRoot, pointer.StoreRelativePath);
                    if (Directory.Exists(oldStore))
                        finalStoreBytes = Math.Max(finalStoreBytes, DirectorySize(oldStore));
                }
            }
        }
        catch
        {
            // The estimate remains deliberately conservative when old metadata is invalid.
        }

        // checked makes an impossibly large measured store raise OverflowException instead of
        // wrapping to a small or negative requirement.
        var privateWorkPeak = checked(finalStoreBytes * PeakPrivateWorkSafetyMultiple);
        return checked(
            finalStoreBytes + privateWorkPeak + 8_589_934_592 +
            AdditionalReserveBytes);
    }

    /// <summary>
    /// Sums the lengths of every file at any depth; folders add nothing themselves.
    /// </summary>
    static long DirectorySize(string directory)
    {
        long bytes = 0;
        foreach (var file in Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories))
            bytes = checked(bytes + new FileInfo(file).Length);
        return bytes;
    }

    /// <summary>
    /// Divides by 1024³, for the GB figures in the free-space message.
    /// </summary>
    static double BytesToGiB(long bytes) => bytes / 1_073_741_824.0;

    /// <summary>
    /// JSON record written into the stage after PrivateWork is removed. The compact layout requires
    /// its file name.
    /// </summary>
    sealed class SuccessfulPrivateWorkReclamation
    {
        [JsonPropertyName("schema_id")] public string SchemaId { get; set; } = "ARENA_REBUILT_0_9_0_SUCCESSFUL_PRIVATE_WORK_RECLAMATION_V01";
        [JsonPropertyName("result")] public string Result { get; set; } = "PASS";
        [JsonPropertyName("files_reclaimed")] public long FilesReclaimed { get; set; }
        [JsonPropertyName("bytes_reclaimed")] public long BytesReclaimed { get; set; }
        [JsonPropertyName("completed_at_utc")] public DateTimeOffset CompletedAtUtc { get; set; }
    }

    /// <summary>
    /// Snapshots and deletes the PrivateWork tree, then records what was removed in the report and
    /// in the stage.
    /// </summary>
    static void ReclaimSuccessfulPrivateWork(string stage, HydrationOperationReport result)
    {
        var privateWork = Path.Combine(stage, "PrivateWork");
        // PrivateWork must exist as a directory; a missing one is a failure, not an empty result.
        if (!Directory.Exists(privateWork) || File.Exists(privateWork))
            throw new InvalidDataException("SUCCESSFUL_PRIVATE_WORK_DIRECTORY_MISSING:" + privateWork);
        // The snapshot rejects reparse points and out-of-root paths before anything is deleted.
        var snapshot = SnapshotOwnedTree(privateWork);
        DeleteOwnedTree(snapshot);
        // Checked again after deletion, so a tree that reappeared or was only partly removed fails
        // the run.
        if (Directory.Exists(privateWork) || File.Exists(privateWork))
            throw new IOException("SUCCESSFUL_PRIVATE_WORK_RECLAMATION_INCOMPLETE:" + privateWork);
        result.TransientPrivateWorkFilesReclaimed = snapshot.Files.Count;
        result.TransientPrivateWorkBytesReclaimed = snapshot.Bytes;
        result.TransientPrivateWorkReclaimed = "PASS";
        JsonFile.WriteAtomicRetained(Path.Combine(stage, "private-work-reclamation.json"), new SuccessfulPrivateWorkReclamation
        {
            FilesReclaimed = snapshot.Files.Count,
            BytesReclaimed = snapshot.Bytes,
            CompletedAtUtc = DateTimeOffset.UtcNow
        });
    }

    /// <summary>
    /// Checks top-level entries only. An entry must be an allowed name, no entry may be a reparse
    /// point, and every required entry must exist.
    /// </summary>
    static void ValidateCompactStoreLayout(string stage, bool hydrationStateExpected)
    {
        var expectedDirectories = new[] { "Hydrated" };
        // Allowed names: hydration-proof-index.json and the two builder logs may be present but
        // are not required.
        var expectedFiles = hydrationStateExpected
            ? new[]
            {
                "builder.stderr.log",
                "builder.stdout.log",
                "hydrated-materialization.json",
                "hydration-proof-index.json",
                "hydration-state.json",
                "private-work-reclamation.json"
            }
            : new[]
            {
                "builder.stderr.log",
                "builder.stdout.log",
                "hydrated-materialization.json",
                "hydration-proof-index.json",
                "private-work-reclamation.json"
            };
        // Required subset; the Hydrated directory is required separately below.
        var requiredFiles = hydrationStateExpected
            ? new[] { "hydrated-materialization.json", "hydration-state.json", "private-work-reclamation.json" }
            : new[] { "hydrated-materialization.json", "private-work-reclamation.json" };
        var directoryNames = expectedDirectories.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var fileNames = expectedFiles.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Names are matched case-insensitively, so "hydrated" is accepted as the Hydrated
        // directory.
        foreach (var entry in new DirectoryInfo(stage).EnumerateFileSystemInfos())
        {
            // Checked first, so a linked entry is rejected even when its name is allowed.
            if (entry.Attributes.HasFlag(FileAttributes.ReparsePoint))
                throw new InvalidDataException("COMPACT_STORE_REPARSE_POINT_REJECTED:" + entry.FullName);
            if (entry is DirectoryInfo)
            {
                if (!directoryNames.Contains(entry.Name))
                    throw new InvalidDataException("COMPACT_STORE_UNEXPECTED_DIRECTORY:" + entry.Name);
            }
            else if (entry is FileInfo)
            {
                if (!fileNames.Contains(entry.Name))
                    throw new InvalidDataException("COMPACT_STORE_UNEXPECTED_FILE:" + entry.Name);
            }
            else
            {
                throw new InvalidDataException("COMPACT_STORE_UNKNOWN_ENTRY:" + entry.FullName);
            }
        }

        foreach (var directory in expectedDirectories)
        {
            if (!Directory.Exists(Path.Combine(stage, directory)))
                throw new InvalidDataException("COMPACT_STORE_REQUIRED_DIRECTORY_MISSING:" + directory);
        }

        foreach (var file in requiredFiles)
        {
            if (!File.Exists(Path.Combine(stage, file)))
                throw new InvalidDataException("COMPACT_STORE_REQUIRED_FILE_MISSING:" + file);
        }

        // PrivateWork must be gone after compaction, whether it is a folder or a file.
        if (Directory.Exists(Path.Combine(stage, "PrivateWork")) ||
            File.Exists(Path.Combine(stage, "PrivateWork")))
            throw new InvalidDataException("COMPACT_STORE_PRIVATE_WORK_RETAINED");
    }

    /// <summary>
    /// Returns the open stream; the lock lasts until the caller disposes it.
    /// </summary>
    static FileStream AcquireOperationLock(string contentRoot)
    {
        var path = Path.Combine(contentRoot, ".hydration-operation.lock");
        if (File.Exists(path) && IsReparsePoint(path))
            throw new InvalidDataException("HYDRATION_OPERATION_LOCK_REPARSE_POINT:" + path);
        try
        {
            // FileShare.None makes a second open of the same file fail while this stream is open.
            // OpenOrCreate reuses a lock file left by an earlier run.
            return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None,
                bufferSize: 1, FileOptions.WriteThrough);
        }
        catch (IOException exception)
        {
            // A sharing failure is reported as a concurrent run. Any other IOException from the
            // open is reported the same way.
            throw new IOException("ANOTHER_INSTALL_OR_REPAIR_IS_ALREADY_RUNNING", exception);
        }
    }

    /// <summary>
    /// Runs under the operation lock, before the new stage is created.
    /// </summary>
    static void ReclaimVerifiedFailedStaging(
        string installRoot, string contentRoot, HydrationOperationReport result)
    {
        // Evidence from reclaimed folders lives outside the content root, under the install root.
        var evidenceBase = Path.Combine(installRoot, ".arena-rebuilt", "failed-install-diagnostics");
        Directory.CreateDirectory(evidenceBase);
        EnsureDirectoryChainNotReparse(installRoot, evidenceBase);
        // Finishes interrupted deletions first, in name order, so a folder renamed by an earlier
        // run is deleted before new candidates are examined.
        foreach (var reclaiming in Directory.EnumerateDirectories(
            contentRoot, ".reclaiming-*", SearchOption.TopDirectoryOnly).OrderBy(value=>value,StringComparer.OrdinalIgnoreCase))
            ResumeReclaimingDirectory(contentRoot, evidenceBase, reclaiming, result);
        // Only top-level .staging-* folders are examined, in a fixed name order.
        foreach (var candidate in Directory.EnumerateDirectories(
            contentRoot, ".staging-*", SearchOption.TopDirectoryOnly).OrderBy(value=>value,StringComparer.OrdinalIgnoreCase))
        {
            var directoryName = Path.GetFileName(candidate);
            // Only names of exactly the form this class generates (for example
            // .staging-20240101T000000Z-0123456789ab) are considered; others are ignored.
            if (!System.Text.RegularExpressions.Regex.IsMatch(
                    directoryName, @"^\.staging-\d{8}T\d{6}Z-[0-9a-f]{12}$",
                    System.Text.RegularExpressions.RegexOptions.CultureInvariant))
                continue;
            EnsureNotReparsePoint(candidate);
            var reportPath = Path.Combine(candidate, "hydration-attempt.json");
            // A stage without a failure record, such as one from an interrupted run, is left
            // alone.
            if (!File.Exists(reportPath)) continue;
            // A record that is a link or a directory aborts the whole run rather than being
            // skipped.
            if (IsReparsePoint(reportPath) || (File.GetAttributes(reportPath) & FileAttributes.Directory)!=0)
                throw new InvalidDataException("FAILED_STAGING_ATTEMPT_NOT_REGULAR:" + reportPath);
            HydrationOperationReport attempt;
            // An unreadable or malformed record causes the folder to be skipped.
            try { attempt = JsonFile.Read<HydrationOperationReport>(reportPath); }
            catch { continue; }
            // The ID is taken from the folder name and must equal the ID inside the record.
            var transactionId = directoryName[".staging-".Length..];
            // Every field must describe an unpromoted failed attempt whose source validated and
            // whose recorded staging path is this folder. Any mismatch skips the folder.
            if (!string.Equals(attempt.SchemaId, "ARENA_REBUILT_0_9_0_HYDRATION_OPERATION_RESULTS_V01", StringComparison.Ordinal) ||
                !string.Equals(attempt.Result, "FAIL", StringComparison.Ordinal) ||
                !string.Equals(attempt.SourceValidation, "PASS", StringComparison.Ordinal) ||
                !new[] { "HYDRATE", "REPAIR", "REBUILD", "CHANGE_SOURCE" }.Contains(attempt.Operation,StringComparer.Ordinal) ||
                !string.Equals(attempt.TransactionId, transactionId, StringComparison.Ordinal) ||
                !attempt.StagingPreserved || !TryPathEquals(attempt.StagingDirectory, candidate) ||
                !string.Equals(attempt.AtomicDirectoryPromotion, "NOT_RUN", StringComparison.Ordinal) ||
                !string.Equals(attempt.AtomicPointerPromotion, "NOT_RUN", StringComparison.Ordinal) ||
                !string.IsNullOrWhiteSpace(attempt.PromotedStoreDirectory))
                continue;

            // The first snapshot decides the evidence and the inventory. The second, after the
            // evidence is copied, must match that inventory exactly.
            var snapshot = SnapshotOwnedTree(candidate);
            var reclaimingName = ".reclaiming-" + transactionId;
            FailedStagingReclamationManifest manifest;
            // A folder whose evidence set falls outside the limits is left in place.
            try
            {
                manifest = PrepareReclamationEvidence(
                    installRoot, evidenceBase, candidate, directoryName, reclaimingName,
                    attempt.TransactionId, snapshot);
            }
            catch (InvalidDataException exception) when (exception.Message.StartsWith(
                "FAILED_STAGING_EVIDENCE_SET_INVALID:", StringComparison.Ordinal))
            {
                continue;
            }
            // A file or folder added or removed since the manifest was prepared fails the run
            // here, before the rename.
            var exactSnapshot = SnapshotOwnedTree(candidate);
            ValidateExactSnapshot(manifest, candidate, exactSnapshot);
            // A .reclaiming-<id> that still exists now was not removed by the resume pass at the
            // start, so the run stops here.
            var reclaimingPath = Path.Combine(contentRoot, reclaimingName);
            if (Directory.Exists(reclaimingPath) || File.Exists(reclaimingPath))
                throw new IOException("FAILED_STAGING_RECLAIMING_COLLISION:" + reclaimingPath);
            // The rename comes after the manifest is on disk, so a crash after this line leaves a
            // .reclaiming folder that the next run can resume.
            Directory.Move(candidate, reclaimingPath);
            // Deletes the renamed folder through the same path used for interrupted runs.
            ResumeReclaimingDirectory(contentRoot, evidenceBase, reclaimingPath, result);
        }
    }

    /// <summary>
    /// Copies the evidence files and returns the manifest as stored on disk. A manifest left by an
    /// earlier try is reused only if its inventory matches.
    /// </summary>
    static FailedStagingReclamationManifest PrepareReclamationEvidence(
        string installRoot, string evidenceBase, string candidate,
        string stagingName, string reclaimingName, string transactionId,
        FailedStagingSnapshot snapshot)
    {
        // One diagnostics folder per failed transaction ID.
        var diagnosticDirectory = Path.Combine(evidenceBase, transactionId);
        if (File.Exists(diagnosticDirectory))
            throw new IOException("FAILED_STAGING_EVIDENCE_PATH_IS_FILE:" + diagnosticDirectory);
        Directory.CreateDirectory(diagnosticDirectory);
        EnsureDirectoryChainNotReparse(installRoot, diagnosticDirectory);
        // Files under this prefix are taken as evidence in full.
        var diagnosticPrefixes = new[] { "PrivateWork/orchestrator-logs/" };
        // Evidence is the attempt record, both builder logs, anything under the orchestrator-logs
        // prefix, and any file whose name contains SUMMARY or PROGRESS (case-sensitive).
        var evidenceFiles = snapshot.Files
            .Where(path =>
            {
                var relative = PortableRelative(candidate, path);
                var fileName = Path.GetFileName(path);
                return relative is "hydration-attempt.json" or "builder.stdout.log" or "builder.stderr.log" ||
                    relative.StartsWith(
                        diagnosticPrefixes[0], StringComparison.Ordinal) ||
                    fileName.Contains("SUMMARY", StringComparison.Ordinal) ||
                    fileName.Contains("PROGRESS", StringComparison.Ordinal);
            })
            .OrderBy(value => value, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Lengths are read again here rather than taken from the snapshot.
        long evidenceBytes = evidenceFiles.Sum(path => new FileInfo(path).Length);
        // Allowed range: 1 to 128 files and at most 64 MiB in total. Outside it, the specific
        // message prefix lets the caller skip the folder instead of failing.
        if (evidenceFiles.Count==0 || evidenceFiles.Count>128 || evidenceBytes>64L*1024*1024)
            throw new InvalidDataException("FAILED_STAGING_EVIDENCE_SET_INVALID:" + stagingName);
        foreach (var file in evidenceFiles)
        {
            var relative = PortableRelative(candidate, file);
            var destination = Path.Combine(
                diagnosticDirectory, relative.Replace('/', Path.DirectorySeparatorChar));
            var parent = Path.GetDirectoryName(destination)!;
            Directory.CreateDirectory(parent);
            EnsureDirectoryChainNotReparse(diagnosticDirectory, parent);
            CopyEvidenceFileIdempotent(file, destination, relative);
        }

        // The inventory lists every file with its size and every folder except the root, as
        // '/'-separated relative paths in case-insensitive order.
        var manifest = new FailedStagingReclamationManifest
        {
            FailedStagingName = stagingName,
            ReclaimingName = reclaimingName,
            FailedTransactionId = transactionId,
            ReclaimedFileCount = snapshot.Files.Count,
            ReclaimedBytes = snapshot.Bytes,
            OriginalDirectories = snapshot.Directories
                .Where(path => !PathEquals(path, snapshot.Root))
                .Select(path => PortableRelative(snapshot.Root, path))
                .OrderBy(path => path, StringComparer.OrdinalIgnoreCase).ToList(),
            OriginalFiles = snapshot.Files
                .Select(path => new FailedStagingInventoryRow
                {
                    Path = PortableRelative(snapshot.Root, path),
                    Bytes = new FileInfo(path).Length
                })
                .OrderBy(row => row.Path, StringComparer.OrdinalIgnoreCase).ToList(),
            EvidenceFileCount = evidenceFiles.Count,
            EvidenceBytes = evidenceBytes,
            PreparedAtUtc = DateTimeOffset.UtcNow
        };
        var manifestPath = Path.Combine(diagnosticDirectory, "FAILED_STAGING_RECLAMATION.json");
        // On a repeat after an interruption, the existing manifest must agree with the current
        // tree, which keeps the inventory fixed across retries.
        if (File.Exists(manifestPath))
        {
            if (IsReparsePoint(manifestPath))
                throw new InvalidDataException("FAILED_STAGING_MANIFEST_REPARSE_POINT:" + manifestPath);
            var existing = JsonFile.Read<FailedStagingReclamationManifest>(manifestPath);
            ValidateManifest(existing, stagingName, reclaimingName, transactionId);
            // The comparison covers counts, bytes, directory list and file rows in order;
            // timestamps are ignored.
            if (!ManifestInventoryEquals(existing, manifest))
                throw new IOException("FAILED_STAGING_EVIDENCE_INVENTORY_MISMATCH:" + stagingName);
            return existing;
        }
        // Reading back and validating confirms the file on disk parses and holds the same
        // inventory before anything is renamed.
        JsonFile.WriteAtomicRetained(manifestPath, manifest);
        var reread = JsonFile.Read<FailedStagingReclamationManifest>(manifestPath);
        ValidateManifest(reread, stagingName, reclaimingName, transactionId);
        if (!ManifestInventoryEquals(reread, manifest))
            throw new IOException("FAILED_STAGING_EVIDENCE_REPLAY_MISMATCH:" + stagingName);
        return reread;
    }

    /// <summary>
    /// Deletes a .reclaiming-&lt;id&gt; folder only when it is still a subset of the inventory in
    /// its manifest. Works whether deletion never started or stopped partway.
    /// </summary>
    static void ResumeReclaimingDirectory(
        string contentRoot, string evidenceBase, string reclaiming,
        HydrationOperationReport result)
    {
        // Names of any other shape are ignored.
        var reclaimingName = Path.GetFileName(reclaiming);
        if (!System.Text.RegularExpressions.Regex.IsMatch(
                reclaimingName, @"^\.reclaiming-\d{8}T\d{6}Z-[0-9a-f]{12}$",
                System.Text.RegularExpressions.RegexOptions.CultureInvariant))
            return;
        EnsureNotReparsePoint(reclaiming);
        // The ID from the folder name selects the diagnostics folder and must match the manifest's
        // names.
        var transactionId = reclaimingName[".reclaiming-".Length..];
        var failedStagingName = ".staging-" + transactionId;
        var diagnosticDirectory = Path.Combine(evidenceBase, transactionId);
        // Throws if the diagnostics folder is missing or linked, which fails the whole run.
        EnsureDirectoryChainNotReparse(evidenceBase, diagnosticDirectory);
        var manifestPath = Path.Combine(diagnosticDirectory, "FAILED_STAGING_RECLAMATION.json");
        if (!File.Exists(manifestPath) || IsReparsePoint(manifestPath))
            throw new InvalidDataException("FAILED_STAGING_RECLAIMING_MANIFEST_MISSING:" + reclaimingName);
        var manifest = JsonFile.Read<FailedStagingReclamationManifest>(manifestPath);
        ValidateManifest(manifest, failedStagingName, reclaimingName, transactionId);
        // Subset rather than exact match: files and folders already deleted by an interrupted pass
        // are allowed to be missing.
        var actual = SnapshotOwnedTree(reclaiming);
        ValidateSnapshotSubset(manifest, reclaiming, actual);
        DeleteOwnedTree(actual);
        // The totals come from the manifest, so a resumed deletion reports the full original size,
        // not what remained.
        result.VerifiedFailedStagingReclaimed++;
        result.FailedStagingFilesReclaimed = checked(
            result.FailedStagingFilesReclaimed + manifest.ReclaimedFileCount);
        result.FailedStagingBytesReclaimed = checked(
            result.FailedStagingBytesReclaimed + manifest.ReclaimedBytes);
        result.FailedStagingEvidenceRoot = evidenceBase;
        // The completion record is written only after the tree is confirmed gone.
        JsonFile.WriteAtomicRetained(
            Path.Combine(diagnosticDirectory, "FAILED_STAGING_RECLAMATION_COMPLETE.json"),
            new FailedStagingReclamationCompletion
            {
                FailedStagingName = manifest.FailedStagingName,
                FailedTransactionId = manifest.FailedTransactionId,
                ReclaimedFileCount = manifest.ReclaimedFileCount,
                ReclaimedBytes = manifest.ReclaimedBytes,
                CompletedAtUtc = DateTimeOffset.UtcNow
            });
    }

    /// <summary>
    /// Copies one evidence file so that repeating the copy is harmless. An existing destination
    /// must match byte-for-byte by length and SHA-256; otherwise the copy goes through a .partial
    /// file.
    /// </summary>
    static void CopyEvidenceFileIdempotent(string source, string destination, string relative)
    {
        // A folder at the destination path is an error, not something to replace.
        if (Directory.Exists(destination))
            throw new InvalidDataException("FAILED_STAGING_EVIDENCE_DESTINATION_IS_DIRECTORY:" + relative);
        if (File.Exists(destination))
        {
            if (IsReparsePoint(destination))
                throw new InvalidDataException("FAILED_STAGING_EVIDENCE_REPARSE_POINT:" + relative);
            // An identical file is accepted as already copied; a different one stops the run
            // rather than being overwritten.
            if (new FileInfo(source).Length!=new FileInfo(destination).Length ||
                !string.Equals(HydrationFileSystem.Sha256(source), HydrationFileSystem.Sha256(destination), StringComparison.Ordinal))
                throw new IOException("FAILED_STAGING_EVIDENCE_COPY_MISMATCH:" + relative);
            return;
        }
        // A leftover regular .partial file from an interrupted copy is overwritten by
        // FileMode.Create; a linked or directory .partial is rejected.
        var partial = destination + ".partial";
        if (Directory.Exists(partial) || (File.Exists(partial) && IsReparsePoint(partial)))
            throw new InvalidDataException("FAILED_STAGING_EVIDENCE_PARTIAL_INVALID:" + relative);
        // Read sharing lets other readers keep the source open; the .partial file is opened
        // exclusively.
        using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read))
        using (var output = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            input.CopyTo(output);
            output.Flush(flushToDisk: true);
        }
        // The copy is hashed before it is moved into place, so the final name only ever holds a
        // verified copy.
        if (new FileInfo(source).Length!=new FileInfo(partial).Length ||
            !string.Equals(HydrationFileSystem.Sha256(source), HydrationFileSystem.Sha256(partial), StringComparison.Ordinal))
            throw new IOException("FAILED_STAGING_EVIDENCE_PARTIAL_MISMATCH:" + relative);
        // The destination is known not to exist at this point, so the move puts the verified copy
        // under its final name.
        File.Move(partial, destination);
    }

    /// <summary>
    /// Rejects any manifest whose identity fields differ from the expected names, or whose totals,
    /// limits or paths break the rules used when it was written.
    /// </summary>
    static void ValidateManifest(
        FailedStagingReclamationManifest manifest, string stagingName,
        string reclaimingName, string transactionId)
    {
        if (!string.Equals(manifest.SchemaId, "ARENA_REBUILT_0_9_0_FAILED_STAGING_RECLAMATION_V01", StringComparison.Ordinal) ||
            !string.Equals(manifest.Result, "AUTHORIZED", StringComparison.Ordinal) ||
            !string.Equals(manifest.FailedStagingName, stagingName, StringComparison.Ordinal) ||
            !string.Equals(manifest.ReclaimingName, reclaimingName, StringComparison.Ordinal) ||
            !string.Equals(manifest.FailedTransactionId, transactionId, StringComparison.Ordinal) ||
            manifest.ReclaimedFileCount!=manifest.OriginalFiles.Count ||
            manifest.ReclaimedBytes!=manifest.OriginalFiles.Sum(row => row.Bytes) ||
            manifest.ReclaimedBytes<0 || manifest.EvidenceFileCount<1 || manifest.EvidenceFileCount>128 ||
            manifest.EvidenceBytes<0 || manifest.EvidenceBytes>64L*1024*1024 ||
            manifest.OriginalFiles.Any(row => row.Bytes<0 || !IsSafePortableRelativePath(row.Path)) ||
            manifest.OriginalDirectories.Any(path => !IsSafePortableRelativePath(path)) ||
            manifest.OriginalFiles.Select(row=>row.Path).Distinct(PathComparer).Count()!=manifest.OriginalFiles.Count ||
            manifest.OriginalDirectories.Distinct(PathComparer).Count()!=manifest.OriginalDirectories.Count)
            throw new InvalidDataException("FAILED_STAGING_RECLAMATION_MANIFEST_INVALID:" + transactionId);
    }

    /// <summary>
    /// Both manifests are sorted the same way when built, so an element-by-element comparison is
    /// enough.
    /// </summary>
    static bool ManifestInventoryEquals(
        FailedStagingReclamationManifest left, FailedStagingReclamationManifest right)
    {
        if (left.ReclaimedFileCount!=right.ReclaimedFileCount ||
            left.ReclaimedBytes!=right.ReclaimedBytes ||
            left.EvidenceFileCount!=right.EvidenceFileCount ||
            left.EvidenceBytes!=right.EvidenceBytes ||
            !left.OriginalDirectories.SequenceEqual(right.OriginalDirectories, PathComparer) ||
            left.OriginalFiles.Count!=right.OriginalFiles.Count) return false;
        // Zip pairs the rows in order; the counts were already shown to be equal.
        return left.OriginalFiles.Zip(right.OriginalFiles).All(pair =>
            PathComparer.Equals(pair.First.Path, pair.Second.Path) &&
            pair.First.Bytes==pair.Second.Bytes);
    }

    /// <summary>
    /// Subset checks plus equal counts mean the tree holds exactly the manifest's entries.
    /// </summary>
    static void ValidateExactSnapshot(
        FailedStagingReclamationManifest manifest, string root, FailedStagingSnapshot snapshot)
    {
        ValidateSnapshotSubset(manifest, root, snapshot);
        // The snapshot's directory list includes the root and the manifest's does not, hence the
        // minus one.
        if (snapshot.Files.Count!=manifest.OriginalFiles.Count ||
            snapshot.Directories.Count - 1!=manifest.OriginalDirectories.Count)
            throw new IOException("FAILED_STAGING_CHANGED_DURING_RECLAMATION:" + root);
    }

    /// <summary>
    /// Each file present must be listed with the same size, and each folder present must be listed.
    /// Entries may be missing but never extra.
    /// </summary>
    static void ValidateSnapshotSubset(
        FailedStagingReclamationManifest manifest, string root, FailedStagingSnapshot snapshot)
    {
        var expectedFiles = manifest.OriginalFiles
            .ToDictionary(row => row.Path, row => row.Bytes, PathComparer);
        var expectedDirectories = manifest.OriginalDirectories.ToHashSet(PathComparer);
        foreach (var file in snapshot.Files)
        {
            var relative = PortableRelative(root, file);
            // A size change counts as a mismatch even when the path matches.
            if (!expectedFiles.TryGetValue(relative, out var bytes) ||
                new FileInfo(file).Length!=bytes)
                throw new IOException("FAILED_STAGING_RECLAIMING_FILE_MISMATCH:" + relative);
        }
        // The root itself is not in the manifest's directory list.
        foreach (var directory in snapshot.Directories.Where(path => !PathEquals(path, snapshot.Root)))
        {
            var relative = PortableRelative(root, directory);
            if (!expectedDirectories.Contains(relative))
                throw new IOException("FAILED_STAGING_RECLAIMING_DIRECTORY_MISMATCH:" + relative);
        }
    }

    /// <summary>
    /// Walks the tree depth-first with an explicit stack and returns full paths of all files and
    /// folders (root included) plus their total size, sorted case-insensitively.
    /// </summary>
    static FailedStagingSnapshot SnapshotOwnedTree(string root)
    {
        var fullRoot = Path.GetFullPath(root);
        // The root and every entry below it must not be a reparse point, so the walk never follows
        // a link out of the tree.
        EnsureNotReparsePoint(fullRoot);
        var files = new List<string>();
        var directories = new List<string> { fullRoot };
        var pending = new Stack<string>();
        pending.Push(fullRoot);
        long bytes = 0;
        while (pending.Count > 0)
        {
            var directory = pending.Pop();
            foreach (var entry in new DirectoryInfo(directory).EnumerateFileSystemInfos()
                .OrderBy(value => value.Name, StringComparer.OrdinalIgnoreCase))
            {
                // Any linked entry aborts the snapshot; nothing is deleted afterwards.
                if ((entry.Attributes & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidDataException("FAILED_STAGING_REPARSE_POINT_REJECTED:" + entry.FullName);
                if (entry is DirectoryInfo child)
                {
                    // Each path must lie strictly under the root before it is recorded or
                    // descended into.
                    var childPath = RequireOwnedPath(fullRoot, child.FullName);
                    directories.Add(childPath);
                    pending.Push(childPath);
                }
                else if (entry is FileInfo file)
                {
                    var filePath = RequireOwnedPath(fullRoot, file.FullName);
                    files.Add(filePath);
                    bytes = checked(bytes + file.Length);
                }
                else
                {
                    throw new InvalidDataException("FAILED_STAGING_UNKNOWN_ENTRY_REJECTED:" + entry.FullName);
                }
            }
        }
        // Sorting makes the lists independent of the walk order.
        files.Sort(StringComparer.OrdinalIgnoreCase);
        directories.Sort(StringComparer.OrdinalIgnoreCase);
        return new FailedStagingSnapshot(fullRoot, files, directories, bytes);
    }

    /// <summary>
    /// Deletes exactly the snapshot's entries and nothing else, then confirms the root is gone.
    /// </summary>
    static void DeleteOwnedTree(FailedStagingSnapshot snapshot)
    {
        foreach (var file in snapshot.Files)
        {
            RequireOwnedPath(snapshot.Root, file);
            File.Delete(file);
        }
        // Longer paths go first, and a child's full path is always longer than its parent's, so
        // each folder is emptied before it is removed.
        foreach (var directory in snapshot.Directories
                     .OrderByDescending(value => value.Length)
                     .ThenByDescending(value => value, StringComparer.OrdinalIgnoreCase))
        {
            RequireOwnedPath(snapshot.Root, directory, allowRoot: true);
            // Non-recursive deletion throws on a folder that is not empty, so an entry that
            // appeared after the snapshot stops the run instead of being deleted.
            Directory.Delete(directory, recursive: false);
        }
        if (Directory.Exists(snapshot.Root) || File.Exists(snapshot.Root))
            throw new IOException("FAILED_STAGING_RECLAMATION_INCOMPLETE:" + snapshot.Root);
    }

    /// <summary>
    /// Returns the full path only if it lies under the root. The root itself passes only when
    /// allowRoot is set.
    /// </summary>
    static string RequireOwnedPath(string root, string path, bool allowRoot = false)
    {
        var fullRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        var full = Path.GetFullPath(path);
        var comparer = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        // The separator is appended before the prefix test, so for root /c/stage the path
        // /c/stage-x is rejected and /c/stage/x is accepted.
        if ((allowRoot && PathEquals(fullRoot, full)) ||
            full.StartsWith(fullRoot + Path.DirectorySeparatorChar, comparer))
            return full;
        throw new InvalidDataException("FAILED_STAGING_PATH_ESCAPE_REJECTED:" + full);
    }

    /// <summary>
    /// Example: root /c/s and path /c/s/PrivateWork/a.log give "PrivateWork/a.log"; a path outside
    /// the root throws.
    /// </summary>
    static string PortableRelative(string root, string path)
    {
        return Path.GetRelativePath(root, RequireOwnedPath(root, path))
            .Replace(Path.DirectorySeparatorChar, '/');
    }

    /// <summary>
    /// Compares full paths without trailing separators, case-insensitively on Windows and exactly
    /// elsewhere.
    /// </summary>
    static bool PathEquals(string left, string right) => string.Equals(
        Path.TrimEndingDirectorySeparator(Path.GetFullPath(left)),
        Path.TrimEndingDirectorySeparator(Path.GetFullPath(right)),
        OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal);

    /// <summary>
    /// Any exception while resolving either path, and a null or blank left side, give false.
    /// </summary>
    static bool TryPathEquals(string? left, string right)
    {
        try { return !string.IsNullOrWhiteSpace(left) && PathEquals(left, right); }
        catch { return false; }
    }

    /// <summary>
    /// Matches the case rule of PathEquals, for manifest lookups and duplicate checks.
    /// </summary>
    static StringComparer PathComparer => OperatingSystem.IsWindows()
        ? StringComparer.OrdinalIgnoreCase
        : StringComparer.Ordinal;

    /// <summary>
    /// Accepts only relative '/'-separated paths with no empty, "." or ".." segment. Example:
    /// "a/b.log" passes; "/a", "a//b", "a/../b" and "a\\b" fail.
    /// </summary>
    static bool IsSafePortableRelativePath(string value)
    {
        if (string.IsNullOrWhiteSpace(value) || value.StartsWith('/') ||
            value.Contains('\\') || value.Contains('\0')) return false;
        return value.Split('/').All(part =>
            part is not "" and not "." and not "..");
    }

    /// <summary>
    /// Reading attributes of a missing path throws, so callers check existence first.
    /// </summary>
    static bool IsReparsePoint(string path) => (File.GetAttributes(path) & FileAttributes.ReparsePoint)!=0;

    /// <summary>
    /// Requires the descendant to be the root or lie under it. Each folder from the root down must
    /// exist and be no reparse point.
    /// </summary>
    static void EnsureDirectoryChainNotReparse(string root, string descendant)
    {
        var fullRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        var fullDescendant = Path.TrimEndingDirectorySeparator(Path.GetFullPath(descendant));
        // The containment test is done on the paths alone, before anything on disk is checked.
        if (!PathEquals(fullRoot, fullDescendant) &&
            !fullDescendant.StartsWith(fullRoot + Path.DirectorySeparatorChar,
                OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
            throw new InvalidDataException("FAILED_STAGING_DIRECTORY_CHAIN_ESCAPE:" + fullDescendant);
        if (!Directory.Exists(fullRoot))
            throw new DirectoryNotFoundException("FAILED_STAGING_DIRECTORY_CHAIN_ROOT_MISSING:" + fullRoot);
        EnsureNotReparsePoint(fullRoot);
        if (PathEquals(fullRoot, fullDescendant)) return;
        var current = fullRoot;
        // Each component is added in turn, so a linked folder partway down is found even if the
        // final folder is a plain directory.
        foreach (var component in Path.GetRelativePath(fullRoot, fullDescendant)
                     .Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))
        {
            current = Path.Combine(current, component);
            if (!Directory.Exists(current))
                throw new DirectoryNotFoundException("FAILED_STAGING_DIRECTORY_CHAIN_MEMBER_MISSING:" + current);
            EnsureNotReparsePoint(current);
        }
    }

    /// <summary>
    /// Throws rather than returning a flag. A missing path also throws, from the attribute read.
    /// </summary>
    static void EnsureNotReparsePoint(string path)
    {
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint)!=0)
            throw new InvalidDataException("FAILED_STAGING_REPARSE_POINT_REJECTED:" + path);
    }

    /// <summary>
    /// Root is a full path; Files and Directories hold full paths sorted case-insensitively, and
    /// Directories includes Root; Bytes is the sum of file lengths.
    /// </summary>
    sealed record FailedStagingSnapshot(
        string Root, IReadOnlyList<string> Files,
        IReadOnlyList<string> Directories, long Bytes);

    /// <summary>
    /// Written before the rename to .reclaiming-; it authorises deleting exactly the listed entries
    /// and is checked again when deletion resumes.
    /// </summary>
    sealed class FailedStagingReclamationManifest
    {
        [JsonPropertyName("schema_id")] public string SchemaId { get; set; } =
            "ARENA_REBUILT_0_9_0_FAILED_STAGING_RECLAMATION_V01";
        /// <summary>
        /// ValidateManifest accepts only this value.
        /// </summary>
        [JsonPropertyName("result")] public string Result { get; set; } = "AUTHORIZED";
        [JsonPropertyName("failed_staging_name")] public string FailedStagingName { get; set; } = "";
        [JsonPropertyName("reclaiming_name")] public string ReclaimingName { get; set; } = "";
        [JsonPropertyName("failed_transaction_id")] public string FailedTransactionId { get; set; } = "";
        [JsonPropertyName("reclaimed_file_count")] public long ReclaimedFileCount { get; set; }
        [JsonPropertyName("reclaimed_bytes")] public long ReclaimedBytes { get; set; }
        [JsonPropertyName("original_directories")] public List<string> OriginalDirectories { get; set; } = new();
        [JsonPropertyName("original_files")] public List<FailedStagingInventoryRow> OriginalFiles { get; set; } = new();
        [JsonPropertyName("evidence_file_count")] public int EvidenceFileCount { get; set; }
        [JsonPropertyName("evidence_bytes")] public long EvidenceBytes { get; set; }
        [JsonPropertyName("prepared_at_utc")] public DateTimeOffset PreparedAtUtc { get; set; }
    }

    /// <summary>
    /// One file in the inventory: its '/'-separated path relative to the staging root and its
    /// length in bytes.
    /// </summary>
    sealed class FailedStagingInventoryRow
    {
        [JsonPropertyName("path")] public string Path { get; set; } = "";
        [JsonPropertyName("bytes")] public long Bytes { get; set; }
    }

    /// <summary>
    /// Written into the diagnostics folder once a .reclaiming- folder has been fully deleted.
    /// </summary>
    sealed class FailedStagingReclamationCompletion
    {
        [JsonPropertyName("schema_id")] public string SchemaId { get; set; } =
            "ARENA_REBUILT_0_9_0_FAILED_STAGING_RECLAMATION_COMPLETE_V01";
        [JsonPropertyName("result")] public string Result { get; set; } = "PASS";
        [JsonPropertyName("failed_staging_name")] public string FailedStagingName { get; set; } = "";
        [JsonPropertyName("failed_transaction_id")] public string FailedTransactionId { get; set; } = "";
        [JsonPropertyName("reclaimed_file_count")] public long ReclaimedFileCount { get; set; }
        [JsonPropertyName("reclaimed_bytes")] public long ReclaimedBytes { get; set; }
        [JsonPropertyName("completed_at_utc")] public DateTimeOffset CompletedAtUtc { get; set; }
    }
}
