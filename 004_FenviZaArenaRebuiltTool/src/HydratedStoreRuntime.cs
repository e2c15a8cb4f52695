/*
 * Defines the JSON documents that record hydration state, the current-store pointer, operation,
 * self-test and launch-gate results, plus two immutable records that carry paths and identifiers
 * into those steps. Each class maps every property to a fixed snake_case JSON name through
 * JsonPropertyName, so the serialized field names do not follow the C# property names. Every
 * document class seeds schema_id with its own constant string, letting a reader tell the document
 * kinds apart after loading. State and pointer share transaction_id, store_relative_path and the
 * registry and target manifest hashes, so one transaction's values can be written to both.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FenviZa.ArenaRebuilt.Tool;

/// <summary>
/// Describes one hydrated store: where its source came from, where it sits relative to the install,
/// how many content ids were required and verified, and the manifest hashes it was built against.
/// </summary>
public sealed class HydrationState
{
    [JsonPropertyName("schema_id")] public string SchemaId { get; set; } = "ARENA_REBUILT_0_9_0_HYDRATION_STATE_V01";
    [JsonPropertyName("result")] public string Result { get; set; } = string.Empty;
    [JsonPropertyName("version")] public string Version { get; set; } = "0.9.0";
    [JsonPropertyName("transaction_id")] public string TransactionId { get; set; } = string.Empty;
    [JsonPropertyName("source_identity")] public string SourceIdentity { get; set; } = string.Empty;
    [JsonPropertyName("source_directory")] public string SourceDirectory { get; set; } = string.Empty;
    [JsonPropertyName("store_relative_path")] public string StoreRelativePath { get; set; } = string.Empty;
    /// <summary>
    /// Both counts and the mismatch count are plain ints that default to 0, so an unfilled state
    /// reads as zero of zero with no mismatches until a caller sets them.
    /// </summary>
    [JsonPropertyName("required_hydrated_content_ids")] public int RequiredHydratedContentIds { get; set; }
    [JsonPropertyName("verified_hydrated_content_ids")] public int VerifiedHydratedContentIds { get; set; }
    [JsonPropertyName("normalized_hash_mismatches")] public int NormalizedHashMismatches { get; set; }
    [JsonPropertyName("source_manifest_sha256")] public string SourceManifestSha256 { get; set; } = string.Empty;
    [JsonPropertyName("runtime_registry_sha256")] public string RuntimeRegistrySha256 { get; set; } = string.Empty;
    [JsonPropertyName("target_manifest_sha256")] public string TargetManifestSha256 { get; set; } = string.Empty;
    /// <summary>
    /// Non-nullable, so a state that is never stamped serializes DateTimeOffset's default value
    /// rather than omitting the field.
    /// </summary>
    [JsonPropertyName("promoted_at_utc")] public DateTimeOffset PromotedAtUtc { get; set; }
}

/// <summary>
/// A smaller companion to HydrationState that names one store by transaction id and relative path
/// and repeats its two target-side hashes, without counts or source details.
/// </summary>
public sealed class HydrationPointer
{
    [JsonPropertyName("schema_id")] public string SchemaId { get; set; } = "ARENA_REBUILT_0_9_0_HYDRATION_CURRENT_POINTER_V01";
    [JsonPropertyName("version")] public string Version { get; set; } = "0.9.0";
    [JsonPropertyName("transaction_id")] public string TransactionId { get; set; } = string.Empty;
    [JsonPropertyName("store_relative_path")] public string StoreRelativePath { get; set; } = string.Empty;
    [JsonPropertyName("runtime_registry_sha256")] public string RuntimeRegistrySha256 { get; set; } = string.Empty;
    [JsonPropertyName("target_manifest_sha256")] public string TargetManifestSha256 { get; set; } = string.Empty;
    [JsonPropertyName("activated_at_utc")] public DateTimeOffset ActivatedAtUtc { get; set; }
}

/// <summary>
/// Collects the outcome of one hydration operation, including reclaim totals, builder exit,
/// promotion steps and an optional nested verification result.
/// </summary>
public sealed class HydrationOperationReport
{
    [JsonPropertyName("schema_id")] public string SchemaId { get; set; } = "ARENA_REBUILT_0_9_0_HYDRATION_OPERATION_RESULTS_V01";
    [JsonPropertyName("result")] public string Result { get; set; } = string.Empty;
    [JsonPropertyName("operation")] public string Operation { get; set; } = string.Empty;
    [JsonPropertyName("transaction_id")] public string TransactionId { get; set; } = string.Empty;
    [JsonPropertyName("source_validation")] public string SourceValidation { get; set; } = string.Empty;
    [JsonPropertyName("failed_staging_evidence_root")] public string FailedStagingEvidenceRoot { get; set; } = string.Empty;
    /// <summary>
    /// The number of reclaimed stages is an int, while file and byte totals are longs, so byte sums
    /// above Int32.MaxValue still fit.
    /// </summary>
    [JsonPropertyName("verified_failed_staging_reclaimed")] public int VerifiedFailedStagingReclaimed { get; set; }
    [JsonPropertyName("failed_staging_files_reclaimed")] public long FailedStagingFilesReclaimed { get; set; }
    [JsonPropertyName("failed_staging_bytes_reclaimed")] public long FailedStagingBytesReclaimed { get; set; }
    [JsonPropertyName("destination_available_bytes_before_builder")] public long DestinationAvailableBytesBeforeBuilder { get; set; }
    /// <summary>
    /// Step status strings start as NOT_RUN, so a step that never ran stays distinguishable from
    /// one that set an empty or other value.
    /// </summary>
    [JsonPropertyName("transient_private_work_reclaimed")] public string TransientPrivateWorkReclaimed { get; set; } = "NOT_RUN";
    [JsonPropertyName("transient_private_work_files_reclaimed")] public long TransientPrivateWorkFilesReclaimed { get; set; }
    [JsonPropertyName("transient_private_work_bytes_reclaimed")] public long TransientPrivateWorkBytesReclaimed { get; set; }
    [JsonPropertyName("compact_store_layout_verified")] public string CompactStoreLayoutVerified { get; set; } = "NOT_RUN";
    /// <summary>
    /// Nullable so that a report where the builder never ran carries null instead of 0, which would
    /// read as a normal exit.
    /// </summary>
    [JsonPropertyName("builder_exit_code")] public int? BuilderExitCode { get; set; }
    [JsonPropertyName("staging_directory")] public string StagingDirectory { get; set; } = string.Empty;
    [JsonPropertyName("promoted_store_directory")] public string PromotedStoreDirectory { get; set; } = string.Empty;
    [JsonPropertyName("atomic_directory_promotion")] public string AtomicDirectoryPromotion { get; set; } = "NOT_RUN";
    [JsonPropertyName("atomic_pointer_promotion")] public string AtomicPointerPromotion { get; set; } = "NOT_RUN";
    /// <summary>
    /// Plain bool defaulting to false, so the staging directory is reported as not preserved unless
    /// a caller sets it.
    /// </summary>
    [JsonPropertyName("staging_preserved")] public bool StagingPreserved { get; set; }
    /// <summary>
    /// Nullable here, unlike LaunchGateReport.HydrationVerification, so an operation report may
    /// carry no verification at all.
    /// </summary>
    [JsonPropertyName("verification")] public HydratedStoreVerificationReport? Verification { get; set; }
    [JsonPropertyName("error")] public string Error { get; set; } = string.Empty;
}

/// <summary>
/// Holds one string outcome per self-test scenario; all start empty rather than NOT_RUN, so an
/// unfilled check serializes as an empty string.
/// </summary>
public sealed class HydrationSelfTestReport
{
    [JsonPropertyName("schema_id")] public string SchemaId { get; set; } = "ARENA_REBUILT_0_9_0_HYDRATION_SELF_TEST_RESULTS_V01";
    [JsonPropertyName("result")] public string Result { get; set; } = string.Empty;
    [JsonPropertyName("source_validation")] public string SourceValidation { get; set; } = string.Empty;
    [JsonPropertyName("interrupted_staging_preserved")] public string InterruptedStagingPreserved { get; set; } = string.Empty;
    [JsonPropertyName("verified_failed_staging_reclaimed_on_retry")] public string VerifiedFailedStagingReclaimedOnRetry { get; set; } = string.Empty;
    [JsonPropertyName("multiple_failed_stages_reclaimed")] public string MultipleFailedStagesReclaimed { get; set; } = string.Empty;
    [JsonPropertyName("failure_diagnostics_retained")] public string FailureDiagnosticsRetained { get; set; } = string.Empty;
    [JsonPropertyName("unverified_staging_untouched")] public string UnverifiedStagingUntouched { get; set; } = string.Empty;
    [JsonPropertyName("malformed_failure_record_untouched")] public string MalformedFailureRecordUntouched { get; set; } = string.Empty;
    [JsonPropertyName("operation_lock_rejected")] public string OperationLockRejected { get; set; } = string.Empty;
    [JsonPropertyName("bad_normalized_hash_rejected")] public string BadNormalizedHashRejected { get; set; } = string.Empty;
    [JsonPropertyName("successful_private_work_reclaimed")] public string SuccessfulPrivateWorkReclaimed { get; set; } = string.Empty;
    [JsonPropertyName("committed_store_layout_compact")] public string CommittedStoreLayoutCompact { get; set; } = string.Empty;
    [JsonPropertyName("atomic_directory_promotion")] public string AtomicDirectoryPromotion { get; set; } = string.Empty;
    [JsonPropertyName("atomic_pointer_promotion")] public string AtomicPointerPromotion { get; set; } = string.Empty;
    [JsonPropertyName("launch_blocked_before_hydration")] public string LaunchBlockedBeforeHydration { get; set; } = string.Empty;
    [JsonPropertyName("launch_enabled_after_hydration")] public string LaunchEnabledAfterHydration { get; set; } = string.Empty;
    [JsonPropertyName("source_metadata_unchanged")] public string SourceMetadataUnchanged { get; set; } = string.Empty;
    [JsonPropertyName("retained_test_root")] public string RetainedTestRoot { get; set; } = string.Empty;
}

/// <summary>
/// Records whether launch was allowed, whether the game process started, its id and exit code, and
/// the verification it was judged on.
/// </summary>
public sealed class LaunchGateReport
{
    [JsonPropertyName("schema_id")] public string SchemaId { get; set; } = "ARENA_REBUILT_0_9_0_LAUNCH_GATE_RESULTS_V01";
    [JsonPropertyName("result")] public string Result { get; set; } = string.Empty;
    [JsonPropertyName("launch_allowed")] public bool LaunchAllowed { get; set; }
    /// <summary>
    /// Kept apart from LaunchAllowed because permission and an actual start are separate facts;
    /// both default to false.
    /// </summary>
    [JsonPropertyName("game_started")] public bool GameStarted { get; set; }
    [JsonPropertyName("game_executable")] public string GameExecutable { get; set; } = string.Empty;
    /// <summary>
    /// Process id and exit code are nullable so an unstarted game, or one without an exit code,
    /// writes null instead of a fake 0.
    /// </summary>
    [JsonPropertyName("game_process_id")] public int? GameProcessId { get; set; }
    [JsonPropertyName("game_exit_code")] public int? GameExitCode { get; set; }
    /// <summary>
    /// Initialized with new() so a freshly built gate report never holds a null verification unless
    /// one is assigned.
    /// </summary>
    [JsonPropertyName("hydration_verification")] public HydratedStoreVerificationReport HydrationVerification { get; set; } = new();
    [JsonPropertyName("error")] public string Error { get; set; } = string.Empty;
}

/// <summary>
/// Positional record, so its members are init-only and two option sets with equal strings compare
/// equal by value.
/// </summary>
public sealed record HydrationOperationOptions(
    string Operation,
    string SourceDirectory,
    string InstallRoot,
    string RequirementsPath,
    string SourceManifestPath,
    string RuntimeRegistryPath,
    string TargetManifestPath,
    string BuilderExecutable,
    string BuilderCommand);

/// <summary>
/// Immutable bundle of the transaction id, source and staging directories, the four manifest and
/// registry paths and the source identity, packed together for one builder run.
/// </summary>
public sealed record HydrationBuilderContext(
    string TransactionId,
    string SourceDirectory,
    string StagingDirectory,
    string SourceManifestPath,
    string RuntimeRegistryPath,
    string TargetManifestPath,
    string MaterializationManifestPath,
    string SourceIdentity);
