/*
 * Builds a throwaway hydration environment with fake source files and synthetic JSON inputs, then
 * drives HydrationTransaction.Run and HydrationLaunchGate.Evaluate through several scenarios and
 * turns each expected outcome into a PASS or FAIL string. Run writes the inputs in a fixed order
 * because the requirements file pins SHA-256 hashes of the three earlier files. The scenarios are
 * a gate check before hydration, an interrupted build, a bad-hash build, a good build, a gate
 * check after hydration, a retry that meets seeded staging directories, and a run blocked by a
 * held lock. Materialize is the builder callback that the bad-hash and good runs share. The other
 * helpers build manifest rows.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FenviZa.ArenaRebuilt.Tool;

/// <summary>
/// Every fixture, input, install root and result file stays under the given root, so a run can be
/// inspected afterwards.
/// </summary>
public static class HydrationSelfTest
{
    /// <summary>
    /// Returns the report after writing it and the raw per-scenario results into the root; the
    /// overall Result is PASS only when all sixteen checks pass.
    /// </summary>
    public static HydrationSelfTestReport Run(string retainedRoot)
    {
        var root = Path.GetFullPath(retainedRoot);
        // A non-empty root would let leftover stores or staging directories from an earlier run
        // change the reclamation counts and existence checks below, so it is refused rather than
        // reused.
        if (Directory.Exists(root) && Directory.EnumerateFileSystemEntries(root).Any())
            throw new IOException("Hydration self-test root must be new or empty: " + root);

        Directory.CreateDirectory(root);
        var inputs = Path.Combine(root, "inputs");
        var sourceRoot = Path.Combine(root, "original-source");
        var arena = Path.Combine(sourceRoot, "ARENA");
        Directory.CreateDirectory(inputs);
        Directory.CreateDirectory(arena);

        // 192 bytes holding the values 0 to 191; the two records declared below cover bytes 0–47
        // and 96–143, and bytes 48–95 and 144–191 belong to no record.
        var fakeBsa = Enumerable.Range(0, 192).Select(value => (byte)value).ToArray();
        var exe = "TDS synthetic Arena hydration fixture"u8.ToArray();
        var bsaPath = Path.Combine(arena, "GLOBAL.BSA");
        var exePath = Path.Combine(arena, "ACD.EXE");
        File.WriteAllBytes(bsaPath, fakeBsa);
        File.WriteAllBytes(exePath, exe);
        // Captured right after writing, so the later comparison shows whether anything touched the
        // source files during the hydration runs.
        var bsaTimestamp = File.GetLastWriteTimeUtc(bsaPath);
        var exeTimestamp = File.GetLastWriteTimeUtc(exePath);

        var sourceManifestPath = Path.Combine(inputs, "source-manifest.json");
        // Declares both fake files with their exact size and hash, and describes GLOBAL.BSA as two
        // records whose hashes come from the same byte slices, so the declaration matches the
        // written bytes by construction.
        var sourceManifest = new SourceValidationManifest
        {
            SchemaId = "SYNTHETIC_HYDRATION_SOURCE_MANIFEST_V01",
            Version = "0.9.0",
            Channel = "SELF_TEST",
            ValidationPolicy = "EXACT_SYNTHETIC_HASHES",
            SourceReadOnly = true,
            AcceptedContentIdentity = "SYNTHETIC_HYDRATION_SELF_TEST_ONLY",
            SelectedSourceFileCount = 2,
            RequiredSelectedSourceFileCount = 2,
            SelectedSourceFiles = new List<SourceFileRequirement>
            {
                FileRequirement("ARENA/GLOBAL.BSA", fakeBsa, "SYNTHETIC-BSA"),
                FileRequirement("ARENA/ACD.EXE", exe, "SYNTHETIC-ACD")
            },
            GlobalBsa = new GlobalBsaRequirement
            {
                RelativePath = "ARENA/GLOBAL.BSA",
                Sha256 = Hash(fakeBsa),
                RequiredRecordCount = 2,
                Records = new List<BsaRecordRequirement>
                {
                    RecordRequirement(0, "FIRST.BIN", 0, 48, fakeBsa.AsSpan(0, 48).ToArray()),
                    RecordRequirement(1, "SECOND.BIN", 96, 48, fakeBsa.AsSpan(96, 48).ToArray())
                }
            }
        };
        JsonFile.WriteAtomicRetained(sourceManifestPath, sourceManifest);

        // Content of the three hydrated artifacts; their hashes become the expected normalized
        // hashes in both the registry and the target manifest.
        var artifactOne = "normalized-one"u8.ToArray();
        var artifactTwo = "{\"normalized\":\"two\"}\n"u8.ToArray();
        var artifactOptional = "normalized-original-unused-optional"u8.ToArray();
        var oneHash = Hash(artifactOne);
        var twoHash = Hash(artifactTwo);
        var optionalHash = Hash(artifactOptional);
        // Engine content is only hashed, never written, because its row is not produced by
        // hydration.
        var engineHash = Hash("TDS synthetic engine content"u8.ToArray());

        var runtimeRegistryPath = Path.Combine(inputs, "runtime-registry.json");
        // Four rows: three are REQUIRED_RUNTIME (one, two and engine) and one is
        // ORIGINAL_UNUSED_OPTIONAL, which gives the counts 4, 3 and 1; Row sets the engine row's
        // distribution action from its false flag.
        var registry = new PublicRuntimeContentRegistry
        {
            SchemaId = "SYNTHETIC_RUNTIME_REGISTRY_V01",
            Version = "0.9.0",
            Channel = "SELF_TEST",
            RuntimeContentIdCount = 4,
            RequiredRuntimeContentIdCount = 3,
            OptionalRuntimeContentIdCount = 1,
            Rows = new List<PublicRuntimeContentRow>
            {
                Row("SELF-TEST-HYDRATED-ONE", true, oneHash, "Hydrated/one.bin", "REQUIRED_RUNTIME"),
                Row("SELF-TEST-HYDRATED-TWO", true, twoHash, "Registry:SELF_TEST_TWO", "REQUIRED_RUNTIME"),
                Row("SELF-TEST-HYDRATED-OPTIONAL", true, optionalHash, "Hydrated/optional.bin",
                    "ORIGINAL_UNUSED_OPTIONAL"),
                Row("SELF-TEST-ENGINE", false, engineHash, "Engine/SELF_TEST_ENGINE", "REQUIRED_RUNTIME")
            }
        };
        // Written before the requirements for the same hashing reason as the source manifest.
        JsonFile.WriteAtomicRetained(runtimeRegistryPath, registry);

        var targetManifestPath = Path.Combine(inputs, "target-manifest.json");
        // Mirrors the registry row by row with the same target path, id and hash; only the
        // optional target passes required=false, and the Registry: prefix on the second path makes
        // Target mark it as a registry binding.
        var targetManifest = new PublicHydratorContentManifest
        {
            SchemaId = "SYNTHETIC_TARGET_MANIFEST_V01",
            Version = "0.9.0",
            TargetCount = 4,
            Targets = new List<PublicHydrationTarget>
            {
                Target("Hydrated/one.bin", "GENERATE_LOCALLY_FROM_USER_ARENA", "SELF-TEST-HYDRATED-ONE", oneHash),
                Target("Registry:SELF_TEST_TWO", "GENERATE_LOCALLY_FROM_USER_ARENA", "SELF-TEST-HYDRATED-TWO",
                    twoHash),
                Target("Hydrated/optional.bin", "GENERATE_LOCALLY_FROM_USER_ARENA", "SELF-TEST-HYDRATED-OPTIONAL",
                    optionalHash, false),
                Target("Engine/SELF_TEST_ENGINE", "INCLUDE_ENGINE_OR_TDS_CONTENT", "SELF-TEST-ENGINE", engineHash)
            }
        };
        JsonFile.WriteAtomicRetained(targetManifestPath, targetManifest);

        var requirementsPath = Path.Combine(inputs, "requirements.json");
        // HydrateOrImport is 3 because three rows have HydrationRequired true (one, two, optional)
        // and the engine row supplies the single EngineOrTds id; the verification block allows
        // zero unresolved ids and zero hash mismatches.
        var requirements = new PublicContentHydrationRequirements
        {
            SchemaId = "SYNTHETIC_HYDRATION_REQUIREMENTS_V01",
            Version = "0.9.0",
            RequiredRuntimeContentIds = 3,
            HydrateOrImportRuntimeContentIds = 3,
            EngineOrTdsRuntimeContentIds = 1,
            SourceReadOnly = true,
            Verification = new PublicHydrationVerificationContract
            {
                SourceManifestSha256 = HydrationFileSystem.Sha256(sourceManifestPath),
                RuntimeRegistrySha256 = HydrationFileSystem.Sha256(runtimeRegistryPath),
                TargetManifestSha256 = HydrationFileSystem.Sha256(targetManifestPath),
                UnresolvedRequiredIdsAllowed = 0,
                NormalizedHashMismatchesAllowed = 0
            }
        };
        JsonFile.WriteAtomicRetained(requirementsPath, requirements);

        // Every scenario shares the source root and the four input paths; only the operation name
        // and the install root change between runs.
        HydrationOperationOptions Options(string operation, string installRoot)
        {
            return new HydrationOperationOptions(operation, sourceRoot, installRoot, requirementsPath,
                sourceManifestPath, runtimeRegistryPath, targetManifestPath, null, string.Empty);
        }

        // Evaluated against an install root that no run has hydrated; the test expects BLOCKED
        // with launch not allowed.
        var prehydrationGate = HydrationLaunchGate.Evaluate(Path.Combine(root, "install-unhydrated"),
            runtimeRegistryPath, targetManifestPath, null, null, false, false);

        // The builder leaves a 3-byte partial.bin in staging and then throws, standing in for a
        // power loss mid-build; the check expects FAIL with that staging directory and file kept.
        var interrupted = HydrationTransaction.Run(Options("HYDRATE", Path.Combine(root, "install-interrupted")),
            context =>
            {
                Directory.CreateDirectory(Path.Combine(context.StagingDirectory, "Hydrated"));
                File.WriteAllBytes(Path.Combine(context.StagingDirectory, "Hydrated", "partial.bin"), new byte[] { 1, 2, 3 });
                throw new IOException("Synthetic power interruption after partial materialization.");
            });

        // Item two claims an all-f hash that differs from twoHash, while the optional hash falls
        // back to hashing artifactOptional; the check expects exactly one normalized hash
        // mismatch.
        var badHash =
            HydrationTransaction.Run(Options("HYDRATE", Path.Combine(root, "install-bad-hash")),
                context => Materialize(context, artifactOne, artifactTwo, artifactOptional, oneHash,
                    "ffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffff"));

        var goodInstall = Path.Combine(root, "install-good");
        // The success path: all three claimed hashes equal the actual artifact hashes.
        var good = HydrationTransaction.Run(Options("HYDRATE", goodInstall),
            context => Materialize(context, artifactOne, artifactTwo, artifactOptional, oneHash, twoHash,
                optionalHash));
        // Evaluated against the same registry and target manifest as the first gate, so a
        // different result can only come from the hydrated install.
        var posthydrationGate = HydrationLaunchGate.Evaluate(goodInstall, runtimeRegistryPath, targetManifestPath,
            null, null, false, false);

        // Timestamps and lengths give the read-only evidence; the bytes themselves are not
        // re-read.
        var sourceMetadataUnchanged = File.GetLastWriteTimeUtc(bsaPath) == bsaTimestamp &&
                                      File.GetLastWriteTimeUtc(exePath) == exeTimestamp &&
                                      new FileInfo(bsaPath).Length == fakeBsa.Length &&
                                      new FileInfo(exePath).Length == exe.Length;
        // The null-forgiving operator is used because Directory.Exists has already returned true
        // for the same path.
        var interruptedPass = interrupted.Result == "FAIL" && interrupted.StagingPreserved &&
                              Directory.Exists(interrupted.StagingDirectory) && File.Exists(Path.Combine(
                                  interrupted.StagingDirectory!, "Hydrated", "partial.bin"));

        // The store directory for version 0.9.0, the version written into every input; the stages
        // seeded here sit beside the interrupted run's preserved staging so the next run in this
        // install root meets all of them.
        var interruptedStoreRoot = Path.Combine(root, "install-interrupted", "ContentStores", "0.9.0");
        // Named like a staging directory but holding no failure record, so nothing proves it
        // failed; the check expects it to survive the retry.
        var unverifiedPreservedStage = Path.Combine(interruptedStoreRoot,
            ".staging-20000101T000000Z-000000000000");
        Directory.CreateDirectory(unverifiedPreservedStage);
        File.WriteAllText(Path.Combine(unverifiedPreservedStage, "unverified.bin"), "keep");

        // An innocent process can be interrupted after its verified failure record. That second failed stage now
        // becomes removable evidence, while unrelated and malformed stages remain untouched.
        var secondTransactionId = "20000101T000000Z-111111111111";
        // The record's TransactionId matches the directory suffix and its StagingDirectory points
        // back at this directory, which is what makes it a proven failure.
        var verifiedFailedStage = Path.Combine(interruptedStoreRoot, ".staging-" + secondTransactionId);
        Directory.CreateDirectory(verifiedFailedStage);
        File.WriteAllText(Path.Combine(verifiedFailedStage, "second-partial.bin"),
            "second verified failed staging fixture");
        JsonFile.WriteAtomicRetained(Path.Combine(verifiedFailedStage, "hydration-attempt.json"),
            new HydrationOperationReport
            {
                Result = "FAIL",
                Operation = "HYDRATE",
                TransactionId = secondTransactionId,
                SourceValidation = "PASS",
                StagingDirectory = verifiedFailedStage,
                StagingPreserved = true,
                Error = "Synthetic second verified failed staging fixture."
            });

        // Holds a failure record that is only an empty JSON object, with no result, id or
        // directory; the check expects the retry to leave it in place.
        var malformedPreservedStage = Path.Combine(interruptedStoreRoot,
            ".staging-20000101T000000Z-222222222222");
        Directory.CreateDirectory(malformedPreservedStage);
        File.WriteAllText(Path.Combine(malformedPreservedStage, "hydration-attempt.json"), "{}\n");

        // The first retry removes the two exact proven failures before preflight. Its materializer then fails.
        var retry = HydrationTransaction.Run(Options("HYDRATE", Path.Combine(root, "install-interrupted")),
            context => throw new IOException("Synthetic retry stop after failed-stage reclamation."));
        // Expects exactly two stages removed: the interrupted run's stage and verifiedFailedStage.
        // The file and byte counts are lower bounds, since partial.bin alone is 3 bytes and
        // verifiedFailedStage holds two files.
        var reclaimedPass = retry.Result == "FAIL" && retry.VerifiedFailedStagingReclaimed == 2 &&
                            retry.FailedStagingFilesReclaimed >= 4 && retry.FailedStagingBytesReclaimed >= 3 &&
                            !Directory.Exists(interrupted.StagingDirectory) &&
                            !Directory.Exists(verifiedFailedStage);
        // One completion marker per reclaimed stage must be under the evidence root, so a count
        // other than two fails even when both directories are gone.
        var reclamationEvidencePass = retry.VerifiedFailedStagingReclaimed == 2 &&
                                      !string.IsNullOrWhiteSpace(retry.FailedStagingEvidenceRoot) &&
                                      Directory.Exists(retry.FailedStagingEvidenceRoot) &&
                                      Directory.EnumerateFiles(retry.FailedStagingEvidenceRoot,
                                          "FAILED_STAGING_RECLAMATION_COMPLETE.json", SearchOption.AllDirectories)
                                          .Count() == 2;
        // Besides the per-stage reclamation record, both failure records must be found under the
        // evidence root after their staging directories were deleted, so the diagnostics outlive
        // the stages.
        var reclamationBridgePass = !string.IsNullOrWhiteSpace(retry.FailedStagingEvidenceRoot) &&
                                    Directory.Exists(retry.FailedStagingEvidenceRoot) &&
                                    Directory.EnumerateFiles(retry.FailedStagingEvidenceRoot,
                                        "FAILED_STAGING_RECLAMATION.json", SearchOption.AllDirectories).Count() == 2 &&
                                    Directory.EnumerateFiles(retry.FailedStagingEvidenceRoot,
                                        "hydration-attempt.json", SearchOption.AllDirectories).Count() == 2;
        // The two untouched stages are checked by the file each one held, not only by the
        // directory.
        var unverifiedPass = Directory.Exists(unverifiedPreservedStage) &&
                             File.Exists(Path.Combine(unverifiedPreservedStage, "unverified.bin"));
        var malformedPass = Directory.Exists(malformedPreservedStage) &&
                            File.Exists(Path.Combine(malformedPreservedStage, "hydration-attempt.json"));

        // The store directory is created by hand so the lock file can be opened before any
        // transaction runs in this install root.
        var lockedRoot = Path.Combine(root, "install-locked");
        var lockedStore = Path.Combine(lockedRoot, "ContentStores", "0.9.0");
        Directory.CreateDirectory(lockedStore);
        HydrationOperationReport lockedAttempt;
        // FileShare.None keeps the handle exclusive for the whole Run call; the using block
        // releases it only after Run returns.
        using (var lockFile = new FileStream(Path.Combine(lockedStore, ".hydration-operation.lock"),
                   FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
        {
            // If the builder ran anyway, Error would hold its own message instead of the lock code
            // and lockPass would fail.
            lockedAttempt = HydrationTransaction.Run(Options("HYDRATE", lockedRoot),
                context =>
                    throw new InvalidOperationException(
                        "Builder must not start while the operation lock is held."));
        }

        // Also expects that no .staging-* directory was left, i.e. the rejection happened before
        // any staging was created.
        var lockPass = lockedAttempt.Result == "FAIL" &&
                       lockedAttempt.Error.Contains("ANOTHER_INSTALL_OR_REPAIR_IS_ALREADY_RUNNING",
                           StringComparison.Ordinal) &&
                       !Directory.EnumerateDirectories(lockedStore, ".staging-*",
                           SearchOption.TopDirectoryOnly).Any();

        // The property pattern is false when Verification is null, so a missing verification block
        // counts as a failure.
        var badHashPass = badHash.Result == "FAIL" && badHash.StagingPreserved &&
                          badHash.Verification is { NormalizedHashMismatches: 1 };
        // Materialize writes a 4096-byte file under PrivateWork, so at least one file and a
        // non-zero byte count must be reclaimed, and PrivateWork must be gone from the promoted
        // store.
        var privateWorkPass = good.TransientPrivateWorkReclaimed == "PASS" &&
                              good.TransientPrivateWorkFilesReclaimed >= 1 &&
                              good.TransientPrivateWorkBytesReclaimed > 0 &&
                              !Directory.Exists(Path.Combine(good.PromotedStoreDirectory, "PrivateWork"));
        // A compact store keeps the reclamation record and has no PrivateWork directory at its top
        // level.
        var compactLayoutPass = good.CompactStoreLayoutVerified == "PASS" &&
                                File.Exists(Path.Combine(good.PromotedStoreDirectory,
                                    "private-work-reclamation.json")) &&
                                Directory.EnumerateDirectories(good.PromotedStoreDirectory,
                                    "PrivateWork", SearchOption.TopDirectoryOnly).Count() == 0;
        // The expected and verified counts must both be 3, matching
        // HydrateOrImportRuntimeContentIds; the staging directory must be gone once the store is
        // promoted.
        var directoryPass = good.Result == "PASS" && good.AtomicDirectoryPromotion == "PASS" &&
                            good.Verification?.ExpectedRequiredHydratedContentIds == 3 &&
                            good.Verification.VerifiedRequiredHydratedContentIds == 3 &&
                            Directory.Exists(good.PromotedStoreDirectory) &&
                            !Directory.Exists(good.StagingDirectory);
        // The pointer is the hydration.current.json file in the same version store directory used
        // by the lock and staging checks.
        var pointerPass = good.AtomicPointerPromotion == "PASS" && File.Exists(Path.Combine(goodInstall,
            "ContentStores", "0.9.0", "hydration.current.json"));

        // Each scenario flag becomes a PASS or FAIL string; SourceValidation is copied as-is from
        // the good run.
        var report = new HydrationSelfTestReport
        {
            SourceValidation = good.SourceValidation,
            InterruptedStagingPreserved = interruptedPass ? "PASS" : "FAIL",
            VerifiedFailedStagingReclaimedOnRetry = reclaimedPass ? "PASS" : "FAIL",
            MultipleFailedStagesReclaimed = reclamationEvidencePass ? "PASS" : "FAIL",
            FailureDiagnosticsRetained = reclamationBridgePass ? "PASS" : "FAIL",
            UnverifiedStagingUntouched = unverifiedPass ? "PASS" : "FAIL",
            MalformedFailureRecordUntouched = malformedPass ? "PASS" : "FAIL",
            OperationLockRejected = lockPass ? "PASS" : "FAIL",
            BadNormalizedHashRejected = badHashPass ? "PASS" : "FAIL",
            SuccessfulPrivateWorkReclaimed = privateWorkPass ? "PASS" : "FAIL",
            CommittedStoreLayoutCompact = compactLayoutPass ? "PASS" : "FAIL",
            AtomicDirectoryPromotion = directoryPass ? "PASS" : "FAIL",
            AtomicPointerPromotion = pointerPass ? "PASS" : "FAIL",
            LaunchBlockedBeforeHydration = prehydrationGate.Result == "BLOCKED" &&
                                           !prehydrationGate.LaunchAllowed
                ? "PASS"
                : "FAIL",
            LaunchEnabledAfterHydration =
                posthydrationGate.Result == "PASS" && posthydrationGate.LaunchAllowed ? "PASS" : "FAIL",
            SourceMetadataUnchanged = sourceMetadataUnchanged ? "PASS" : "FAIL",
            RetainedTestRoot = root
        };
        // Any value other than PASS among the sixteen, including an unexpected SourceValidation
        // string, makes the overall result FAIL.
        report.Result = new[]
        {
            report.SourceValidation, report.InterruptedStagingPreserved,
            report.VerifiedFailedStagingReclaimedOnRetry,
            report.MultipleFailedStagesReclaimed,
            report.FailureDiagnosticsRetained,
            report.UnverifiedStagingUntouched,
            report.MalformedFailureRecordUntouched,
            report.OperationLockRejected,
            report.BadNormalizedHashRejected, report.SuccessfulPrivateWorkReclaimed,
            report.CommittedStoreLayoutCompact,
            report.AtomicDirectoryPromotion, report.AtomicPointerPromotion,
            report.LaunchBlockedBeforeHydration,
            report.LaunchEnabledAfterHydration, report.SourceMetadataUnchanged
        }.All(value => value == "PASS")
            ? "PASS"
            : "FAIL";

        // Written after Result is set so the saved report holds the final verdict; the raw results
        // of four runs and both gates are kept next to it.
        JsonFile.WriteAtomicRetained(Path.Combine(root, "HYDRATION_SELF_TEST_RESULTS.json"), report);
        JsonFile.WriteAtomicRetained(Path.Combine(root, "INTERRUPTED_OPERATION_RESULTS.json"), interrupted);
        JsonFile.WriteAtomicRetained(Path.Combine(root, "BAD_HASH_OPERATION_RESULTS.json"), badHash);
        JsonFile.WriteAtomicRetained(Path.Combine(root, "GOOD_OPERATION_RESULTS.json"), good);
        JsonFile.WriteAtomicRetained(Path.Combine(root, "PREHYDRATION_LAUNCH_GATE_RESULTS.json"), prehydrationGate);
        JsonFile.WriteAtomicRetained(Path.Combine(root, "POSTHYDRATION_LAUNCH_GATE_RESULTS.json"), posthydrationGate);
        return report;
    }

    /// <summary>
    /// Builder callback for the bad-hash and good runs: it writes three artifacts and a PrivateWork
    /// file into staging, then a materialization manifest whose claimed normalized hashes come from
    /// the caller, so a mismatch can be injected. It returns 0.
    /// </summary>
    private static int Materialize(HydrationBuilderContext context, byte[] artifactOne, byte[] artifactTwo,
        byte[] artifactOptional, string oneNormalizedHash, string twoNormalizedHash,
        string? optionalNormalizedHash = null)
    {
        var hydratedRoot = Path.Combine(context.StagingDirectory, "Hydrated");
        var registryRoot = Path.Combine(hydratedRoot, "Registries");
        Directory.CreateDirectory(registryRoot);
        var oneHydratedPath = Path.Combine(hydratedRoot, "one.bin");
        var twoRegistryPath = Path.Combine(registryRoot, "self-test-two.json");
        var optionalHydratedPath = Path.Combine(hydratedRoot, "optional.bin");
        // Scratch output outside Hydrated; after a good run the checks expect it reclaimed, not
        // promoted.
        var transientPath = Path.Combine(context.StagingDirectory, "PrivateWork", "map-compiler", "normalized");
        Directory.CreateDirectory(transientPath);
        // 4096 ASCII 'x' characters, which gives a non-zero size for the byte reclamation check.
        File.WriteAllText(Path.Combine(transientPath, "synthetic-transient.json"), new string('x', 4096));
        File.WriteAllBytes(oneHydratedPath, artifactOne);
        File.WriteAllBytes(twoRegistryPath, artifactTwo);
        File.WriteAllBytes(optionalHydratedPath, artifactOptional);

        // The three input hashes are read back from the paths in the context, so they match what
        // the transaction was given.
        var result = new HydratedMaterializationManifest
        {
            Result = "PASS",
            TransactionId = context.TransactionId,
            SourceIdentity = context.SourceIdentity,
            SourceManifestSha256 = HydrationFileSystem.Sha256(context.SourceManifestPath),
            RuntimeRegistrySha256 = HydrationFileSystem.Sha256(context.RuntimeRegistryPath),
            TargetManifestSha256 = HydrationFileSystem.Sha256(context.TargetManifestPath),
            RuntimeContentItems = new List<HydratedRuntimeContentItem>
            {
                new()
                {
                    // Each item ties a runtime id to the target path used in the registry and the
                    // artifact files that satisfy it; for the Registry: target the artifact is a
                    // JSON file under Hydrated/Registries.
                    RuntimeContentId = "SELF-TEST-HYDRATED-ONE",
                    NormalizedHash = oneNormalizedHash,
                    TargetHydratedContentIdPath = "Hydrated/one.bin",
                    ArtifactRelativePaths = new List<string> { "Hydrated/one.bin" }
                },
                new()
                {
                    RuntimeContentId = "SELF-TEST-HYDRATED-TWO",
                    NormalizedHash = twoNormalizedHash,
                    TargetHydratedContentIdPath = "Registry:SELF_TEST_TWO",
                    ArtifactRelativePaths = new List<string> { "Hydrated/Registries/self-test-two.json" }
                },
                new()
                {
                    RuntimeContentId = "SELF-TEST-HYDRATED-OPTIONAL",
                    NormalizedHash = optionalNormalizedHash ?? Hash(artifactOptional),
                    TargetHydratedContentIdPath = "Hydrated/optional.bin",
                    ArtifactRelativePaths = new List<string> { "Hydrated/optional.bin" }
                }
            },
            Artifacts = new List<HydratedArtifact>
            {
                Artifact(context.StagingDirectory, oneHydratedPath),
                Artifact(context.StagingDirectory, twoRegistryPath),
                Artifact(context.StagingDirectory, optionalHydratedPath)
            }
        };
        // Written to the path the context supplies.
        JsonFile.WriteAtomicRetained(context.MaterializationManifestPath, result);
        return 0;
    }

    /// <summary>
    /// Every file is marked required for hydration, and its size and hash come from the same bytes
    /// written to disk.
    /// </summary>
    private static SourceFileRequirement FileRequirement(string relative, byte[] bytes, string id)
    {
        return new SourceFileRequirement
        {
            Bytes = bytes.Length,
            DecoderId = "SYNTHETIC_HYDRATION_SELF_TEST",
            Domain = "SYNTHETIC_HYDRATION_SELF_TEST",
            RelativePath = relative,
            RequiredForHydration = true,
            Sha256 = Hash(bytes),
            SourceFileId = id
        };
    }

    /// <summary>
    /// SourceRecordId pads the index to four digits, for example index 1 gives SYNTHETIC-BSA-0001.
    /// </summary>
    private static BsaRecordRequirement RecordRequirement(int index, string name, int offset, int length,
        byte[] bytes)
    {
        return new BsaRecordRequirement
        {
            RecordIndex = index,
            RecordName = name,
            RecordOffset = offset,
            RecordLength = length,
            Sha256 = Hash(bytes),
            SourceRecordId = $"SYNTHETIC-BSA-{index:D4}",
            DecoderId = "SYNTHETIC_HYDRATION_SELF_TEST",
            Domain = "SYNTHETIC_HYDRATION_SELF_TEST"
        };
    }

    /// <summary>
    /// The distribution action follows hydrationRequired: true gives
    /// GENERATE_LOCALLY_FROM_USER_ARENA, false gives INCLUDE_ENGINE_OR_TDS_CONTENT.
    /// </summary>
    private static PublicRuntimeContentRow Row(string id, bool hydrationRequired, string hash, string target,
        string requiredOptional = "REQUIRED_RUNTIME")
    {
        return new PublicRuntimeContentRow
        {
            RuntimeContentId = id,
            RequiredOptional = requiredOptional,
            HydrationRequired = hydrationRequired,
            DistributionAction = hydrationRequired
                ? "GENERATE_LOCALLY_FROM_USER_ARENA"
                : "INCLUDE_ENGINE_OR_TDS_CONTENT",
            Domain = "SYNTHETIC_HYDRATION_SELF_TEST",
            NormalizedHash = hash,
            TargetHydratedContentIdPath = target
        };
    }

    /// <summary>
    /// The kind depends only on an ordinal Registry: prefix: Registry:SELF_TEST_TWO becomes
    /// RUNTIME_REGISTRY_BINDING, while Hydrated/one.bin becomes LOOSE_HYDRATED_FILE.
    /// </summary>
    private static PublicHydrationTarget Target(string target, string action, string id, string hash,
        bool required = true)
    {
        return new PublicHydrationTarget
        {
            TargetHydratedContentIdPath = target,
            TargetKind = target.StartsWith("Registry:", StringComparison.Ordinal)
                ? "RUNTIME_REGISTRY_BINDING"
                : "LOOSE_HYDRATED_FILE",
            DistributionAction = action,
            Required = required,
            RuntimeReferences = new List<PublicHydrationRuntimeReference>
            {
                new() { RuntimeContentId = id, NormalizedHash = hash }
            }
        };
    }

    /// <summary>
    /// Size and hash are measured from the file on disk after it was written, not from the source
    /// bytes.
    /// </summary>
    private static HydratedArtifact Artifact(string root, string path)
    {
        return new HydratedArtifact
        {
            RelativePath = HydrationFileSystem.RelativePortable(root, path),
            Bytes = new FileInfo(path).Length,
            Sha256 = HydrationFileSystem.Sha256(path)
        };
    }

    /// <summary>
    /// Returns 64 lowercase hex characters of the SHA-256 digest; ToLowerInvariant is needed
    /// because Convert.ToHexString returns uppercase.
    /// </summary>
    private static string Hash(byte[] bytes)
    {
        return Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    }
}
