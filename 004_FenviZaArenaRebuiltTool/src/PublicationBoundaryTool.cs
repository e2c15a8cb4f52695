/*
 * Defines the JSON shapes this tool reads and writes: a file inventory with one row per file, the
 * options for staging engine and installer runtime payloads, and the reports and receipt for
 * planning, staging, install lifecycle and package self-tests. Every property carries a
 * JsonPropertyName attribute that fixes its snake_case key. Renaming a C# property leaves the JSON
 * unchanged, but editing an attribute changes the format that existing files and readers depend
 * on. The types have no methods and share no state. Their initializers decide what an unset field
 * serializes as.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Microsoft.Win32.SafeHandles;

namespace FenviZa.ArenaRebuilt.Tool;

/// <summary>
/// One inventory document: stored totals plus one row per file. SchemaId and Result default to
/// empty strings, unlike the report classes, which carry a fixed schema id. An inventory read from
/// JSON without those keys therefore keeps empty strings.
/// </summary>
public sealed class InstallerPayloadInventory
{
    [JsonPropertyName("schema_id")]
    public string SchemaId { get; set; } = string.Empty;

    [JsonPropertyName("result")]
    public string Result { get; set; } = string.Empty;

    [JsonPropertyName("version")]
    public string Version { get; set; } = "0.9.0";

    /// <summary>
    /// Files and Bytes are stored values. Nothing in this type keeps them equal to Rows.Count or to
    /// the sum of the row byte counts.
    /// </summary>
    [JsonPropertyName("files")]
    public int Files { get; set; }

    [JsonPropertyName("bytes")]
    public long Bytes { get; set; }

    /// <summary>
    /// The counters from here through PermanentlyDeleted are nullable ints. When a key is missing
    /// from the JSON they stay null, so a reader can tell a count that was never recorded from one
    /// recorded as zero.
    /// </summary>
    [JsonPropertyName("reparse_points")]
    public int? ReparsePoints { get; set; }

    [JsonPropertyName("private_absolute_path_matches")]
    public int? PrivateAbsolutePathMatches { get; set; }

    [JsonPropertyName("public_engine_payload_bethesda_derived_files")]
    public int? PublicEnginePayloadBethesdaDerivedFiles { get; set; }

    [JsonPropertyName("public_package_original_executables")]
    public int? PublicPackageOriginalExecutables { get; set; }

    [JsonPropertyName("public_package_original_saves")]
    public int? PublicPackageOriginalSaves { get; set; }

    [JsonPropertyName("public_package_pre_hydrated_content")]
    public int? PublicPackagePreHydratedContent { get; set; }

    [JsonPropertyName("public_package_private_evidence")]
    public int? PublicPackagePrivateEvidence { get; set; }

    [JsonPropertyName("public_package_unknown_members")]
    public int? PublicPackageUnknownMembers { get; set; }

    [JsonPropertyName("permanently_deleted")]
    public int? PermanentlyDeleted { get; set; }

    /// <summary>
    /// Rows starts as an empty list, so a newly constructed inventory can be iterated without a
    /// null check. An explicit JSON null for rows is still assigned as null by the deserializer.
    /// </summary>
    [JsonPropertyName("rows")]
    public List<InstallerPayloadRow> Rows { get; set; } = [];
}

/// <summary>
/// One file entry with path, byte size, SHA-256 text and a classification label. The type checks
/// none of them, so the path form and hash casing are whatever the writer produced.
/// </summary>
public sealed class InstallerPayloadRow
{
    [JsonPropertyName("path")]
    public string Path { get; set; } = string.Empty;

    [JsonPropertyName("bytes")]
    public long Bytes { get; set; }

    [JsonPropertyName("sha256")]
    public string Sha256 { get; set; } = string.Empty;

    [JsonPropertyName("classification")]
    public string Classification { get; set; } = string.Empty;
}

/// <summary>
/// A positional record, so its properties take the parameter names and two instances compare equal
/// when all six values match. Engine payload and installer runtime each come as a directory paired
/// with an inventory path. HydratedContentReserveBytes is a separate byte count carried alongside
/// them.
/// </summary>
public sealed record EnginePayloadStageOptions(
    string EnginePayloadDirectory,
    string EngineInventoryPath,
    string InstallerRuntimeDirectory,
    string InstallerRuntimeInventoryPath,
    string OutputDirectory,
    long HydratedContentReserveBytes);

/// <summary>
/// Result of a pre-install check. SourceReadOnly and AtomicInstallPromotion default to true and are
/// written as true unless code sets them to false.
/// </summary>
public sealed class InstallationPlanReport
{
    [JsonPropertyName("schema_id")]
    public string SchemaId { get; set; } = "ARENA_REBUILT_0_9_0_INSTALLATION_PLAN_RESULTS_V01";

    [JsonPropertyName("result")]
    public string Result { get; set; } = string.Empty;

    [JsonPropertyName("version")]
    public string Version { get; set; } = "0.9.0";

    [JsonPropertyName("install_root")]
    public string InstallRoot { get; set; } = string.Empty;

    [JsonPropertyName("source_read_only")]
    public bool SourceReadOnly { get; set; } = true;

    [JsonPropertyName("atomic_install_promotion")]
    public bool AtomicInstallPromotion { get; set; } = true;

    [JsonPropertyName("engine_files")]
    public int EngineFiles { get; set; }

    [JsonPropertyName("engine_bytes")]
    public long EngineBytes { get; set; }

    [JsonPropertyName("installer_runtime_files")]
    public int InstallerRuntimeFiles { get; set; }

    [JsonPropertyName("installer_runtime_bytes")]
    public long InstallerRuntimeBytes { get; set; }

    [JsonPropertyName("hydrated_content_reserve_bytes")]
    public long HydratedContentReserveBytes { get; set; }

    /// <summary>
    /// This type does not derive the total from the byte fields above. Whoever fills the report
    /// must set it, along with the available-space figure and the DestinationHasRequiredSpace flag.
    /// </summary>
    [JsonPropertyName("total_required_bytes")]
    public long TotalRequiredBytes { get; set; }

    [JsonPropertyName("destination_available_bytes")]
    public long DestinationAvailableBytes { get; set; }

    [JsonPropertyName("destination_has_required_space")]
    public bool DestinationHasRequiredSpace { get; set; }

    /// <summary>
    /// Issues starts as an empty list, so a report with no problems serializes as an empty array
    /// rather than null.
    /// </summary>
    [JsonPropertyName("issues")]
    public List<string> Issues { get; set; } = [];
}

/// <summary>
/// Report of one staging run. Check fields are strings that default to "NOT_RUN", so a report
/// written after an early failure still shows which checks never ran.
/// </summary>
public sealed class EnginePayloadStageReport
{
    [JsonPropertyName("schema_id")]
    public string SchemaId { get; set; } = "ARENA_REBUILT_0_9_0_ENGINE_PAYLOAD_STAGE_RESULTS_V01";

    [JsonPropertyName("result")]
    public string Result { get; set; } = string.Empty;

    [JsonPropertyName("version")]
    public string Version { get; set; } = "0.9.0";

    [JsonPropertyName("transaction_id")]
    public string TransactionId { get; set; } = string.Empty;

    [JsonPropertyName("output_directory")]
    public string OutputDirectory { get; set; } = string.Empty;

    [JsonPropertyName("staging_directory")]
    public string StagingDirectory { get; set; } = string.Empty;

    /// <summary>
    /// StagingPreserved defaults to false. It stays false in the output unless the staging code
    /// sets it.
    /// </summary>
    [JsonPropertyName("staging_preserved")]
    public bool StagingPreserved { get; set; }

    [JsonPropertyName("engine_files_staged")]
    public int EngineFilesStaged { get; set; }

    [JsonPropertyName("engine_bytes_staged")]
    public long EngineBytesStaged { get; set; }

    [JsonPropertyName("installer_runtime_files_staged")]
    public int InstallerRuntimeFilesStaged { get; set; }

    [JsonPropertyName("installer_runtime_bytes_staged")]
    public long InstallerRuntimeBytesStaged { get; set; }

    /// <summary>
    /// Path-set, size and SHA-256 replay, promotion and ownership are strings rather than bools.
    /// This lets them hold a not-run state as well as outcomes.
    /// </summary>
    [JsonPropertyName("path_set_replay")]
    public string PathSetReplay { get; set; } = "NOT_RUN";

    [JsonPropertyName("size_replay")]
    public string SizeReplay { get; set; } = "NOT_RUN";

    [JsonPropertyName("sha256_replay")]
    public string Sha256Replay { get; set; } = "NOT_RUN";

    [JsonPropertyName("atomic_directory_promotion")]
    public string AtomicDirectoryPromotion { get; set; } = "NOT_RUN";

    [JsonPropertyName("ownership_metadata")]
    public string OwnershipMetadata { get; set; } = "NOT_RUN";

    /// <summary>
    /// SourcePayloadsModified and PermanentlyDeleted are counts that default to zero.
    /// </summary>
    [JsonPropertyName("source_payloads_modified")]
    public int SourcePayloadsModified { get; set; }

    [JsonPropertyName("permanently_deleted")]
    public int PermanentlyDeleted { get; set; }

    /// <summary>
    /// Error is null by default. With default serializer options it is still written, as a JSON
    /// null.
    /// </summary>
    [JsonPropertyName("error")]
    public string? Error { get; set; }
}

/// <summary>
/// Receipt describing an installed payload. Unlike the other reports, Result defaults to "PASS".
/// The content store path, save data policy and uninstall policy are fixed default strings that
/// appear in every receipt unless overwritten.
/// </summary>
public sealed class InstallationOwnershipReceipt
{
    [JsonPropertyName("schema_id")]
    public string SchemaId { get; set; } = "ARENA_REBUILT_0_9_0_INSTALLATION_OWNERSHIP_RECEIPT_V01";

    [JsonPropertyName("result")]
    public string Result { get; set; } = "PASS";

    [JsonPropertyName("version")]
    public string Version { get; set; } = "0.9.0";

    [JsonPropertyName("transaction_id")]
    public string TransactionId { get; set; } = string.Empty;

    /// <summary>
    /// InstalledAtUtc is a string, not a DateTime, so its format is whatever the writer stores.
    /// Readers must parse it themselves.
    /// </summary>
    [JsonPropertyName("installed_at_utc")]
    public string InstalledAtUtc { get; set; } = string.Empty;

    [JsonPropertyName("engine_files")]
    public int EngineFiles { get; set; }

    [JsonPropertyName("engine_bytes")]
    public long EngineBytes { get; set; }

    [JsonPropertyName("installer_runtime_files")]
    public int InstallerRuntimeFiles { get; set; }

    [JsonPropertyName("installer_runtime_bytes")]
    public long InstallerRuntimeBytes { get; set; }

    /// <summary>
    /// The two inventory hash fields are plain strings. Comparing them against freshly computed
    /// hashes requires the same text format on both sides.
    /// </summary>
    [JsonPropertyName("engine_inventory_sha256")]
    public string EngineInventorySha256 { get; set; } = string.Empty;

    [JsonPropertyName("installer_runtime_inventory_sha256")]
    public string InstallerRuntimeInventorySha256 { get; set; } = string.Empty;

    [JsonPropertyName("content_store_relative_path")]
    public string ContentStoreRelativePath { get; set; } = "ContentStores";

    [JsonPropertyName("save_data_policy")]
    public string SaveDataPolicy { get; set; } = "UNITY_APPLICATION_PERSISTENT_DATA_PATH_OUTSIDE_INSTALL_ROOT";

    [JsonPropertyName("uninstall_policy")]
    public string UninstallPolicy { get; set; } = "RETAINED_ATOMIC_MOVE_KEEP_SAVES_NO_DELETE";

    [JsonPropertyName("permanently_deleted")]
    public int PermanentlyDeleted { get; set; }
}

/// <summary>
/// Report of one lifecycle operation. Operation is free text that defaults to empty. The three
/// retained directory fields default to empty strings, so an unused one serializes as "" rather
/// than being omitted.
/// </summary>
public sealed class InstallationLifecycleReport
{
    [JsonPropertyName("schema_id")]
    public string SchemaId { get; set; } = "ARENA_REBUILT_0_9_0_INSTALLATION_LIFECYCLE_RESULTS_V01";

    [JsonPropertyName("result")]
    public string Result { get; set; } = string.Empty;

    [JsonPropertyName("version")]
    public string Version { get; set; } = "0.9.0";

    [JsonPropertyName("operation")]
    public string Operation { get; set; } = string.Empty;

    [JsonPropertyName("transaction_id")]
    public string TransactionId { get; set; } = string.Empty;

    [JsonPropertyName("install_root")]
    public string InstallRoot { get; set; } = string.Empty;

    [JsonPropertyName("staging_directory")]
    public string StagingDirectory { get; set; } = string.Empty;

    [JsonPropertyName("retained_previous_directory")]
    public string RetainedPreviousDirectory { get; set; } = string.Empty;

    [JsonPropertyName("retained_uninstall_directory")]
    public string RetainedUninstallDirectory { get; set; } = string.Empty;

    [JsonPropertyName("retained_failed_directory")]
    public string RetainedFailedDirectory { get; set; } = string.Empty;

    /// <summary>
    /// These status fields default to "NOT_RUN", as in the staging report.
    /// </summary>
    [JsonPropertyName("ownership_validation")]
    public string OwnershipValidation { get; set; } = "NOT_RUN";

    [JsonPropertyName("new_payload_validation")]
    public string NewPayloadValidation { get; set; } = "NOT_RUN";

    [JsonPropertyName("content_store_preserved")]
    public string ContentStorePreserved { get; set; } = "NOT_RUN";

    [JsonPropertyName("retained_atomic_promotion")]
    public string RetainedAtomicPromotion { get; set; } = "NOT_RUN";

    /// <summary>
    /// A bool that defaults to true here. The self-test report uses a string for its field of the
    /// same JSON name.
    /// </summary>
    [JsonPropertyName("save_data_preserved_by_default")]
    public bool SaveDataPreservedByDefault { get; set; } = true;

    [JsonPropertyName("source_payloads_modified")]
    public int SourcePayloadsModified { get; set; }

    [JsonPropertyName("permanently_deleted")]
    public int PermanentlyDeleted { get; set; }

    [JsonPropertyName("error")]
    public string? Error { get; set; }
}

/// <summary>
/// Self-test summary with no Version property. Every check field is a string that defaults to empty
/// rather than "NOT_RUN". An unset check therefore serializes as "", unlike in the staging and
/// lifecycle reports.
/// </summary>
public sealed class InstallerPackageSelfTestReport
{
    [JsonPropertyName("schema_id")]
    public string SchemaId { get; set; } = "ARENA_REBUILT_0_9_0_INSTALLER_PACKAGE_SELF_TEST_RESULTS_V01";

    [JsonPropertyName("result")]
    public string Result { get; set; } = string.Empty;

    [JsonPropertyName("plan")]
    public string Plan { get; set; } = string.Empty;

    [JsonPropertyName("exact_payload_stage")]
    public string ExactPayloadStage { get; set; } = string.Empty;

    [JsonPropertyName("atomic_directory_promotion")]
    public string AtomicDirectoryPromotion { get; set; } = string.Empty;

    [JsonPropertyName("ownership_receipt")]
    public string OwnershipReceipt { get; set; } = string.Empty;

    [JsonPropertyName("retained_atomic_update")]
    public string RetainedAtomicUpdate { get; set; } = string.Empty;

    [JsonPropertyName("hydrated_store_preserved_on_update")]
    public string HydratedStorePreservedOnUpdate { get; set; } = string.Empty;

    [JsonPropertyName("tampered_install_rejected")]
    public string TamperedInstallRejected { get; set; } = string.Empty;

    [JsonPropertyName("unknown_install_member_rejected")]
    public string UnknownInstallMemberRejected { get; set; } = string.Empty;

    [JsonPropertyName("reparse_install_member_rejected")]
    public string ReparseInstallMemberRejected { get; set; } = string.Empty;

    [JsonPropertyName("retained_uninstall")]
    public string RetainedUninstall { get; set; } = string.Empty;

    [JsonPropertyName("save_data_preserved_by_default")]
    public string SaveDataPreservedByDefault { get; set; } = string.Empty;

    [JsonPropertyName("existing_destination_rejected")]
    public string ExistingDestinationRejected { get; set; } = string.Empty;

    [JsonPropertyName("tampered_payload_rejected")]
    public string TamperedPayloadRejected { get; set; } = string.Empty;

    /// <summary>
    /// Uses the same string form as the other checks. Its JSON key is the long name given in the
    /// attribute, not the C# property name.
    /// </summary>
    [JsonPropertyName("input_payloads_unchanged_before_negative_fixture")]
    public string InputPayloadsUnchangedBeforeNegativeFixture { get; set; } = string.Empty;

    [JsonPropertyName("interrupted_or_failed_evidence_retained")]
    public string InterruptedOrFailedEvidenceRetained { get; set; } = string.Empty;

    /// <summary>
    /// RetainedTestRoot is an empty string unless set.
    /// </summary>
    [JsonPropertyName("retained_test_root")]
    public string RetainedTestRoot { get; set; } = string.Empty;

    /// <summary>
    /// PermanentlyDeleted is an int count that defaults to zero, matching the other reports.
    /// </summary>
    [JsonPropertyName("permanently_deleted")]
    public int PermanentlyDeleted { get; set; }
}
