/*
 * Updates and uninstalls an owned installation directory, using ownership metadata (a receipt plus
 * copies of the engine and installer-runtime inventories) to prove the tree is exactly what was
 * installed. Update validates the current install, validates the new payloads and free space, and
 * builds a complete replacement in a sibling staging directory. It then swaps by directory moves:
 * the old tree goes to a sibling "previous" directory, the content store moves into staging, and
 * staging moves into place. Flags recording how far the swap got drive rollback on failure.
 * Uninstall moves the validated root to a sibling directory instead of deleting it, and both
 * operations report PASS or FAIL rather than throwing.
 */
namespace FenviZa.ArenaRebuilt.Tool;

public static class InstallationLifecycle
{
    /// <summary>
    /// Files under this directory are the only non-payload files the ownership check accepts. Its
    /// failed-install-diagnostics subdirectory is skipped during that check.
    /// </summary>
    public const string MetadataDirectoryName = ".arena-rebuilt";
    public const string ReceiptFileName = "install.json";
    public const string EngineInventoryFileName = "engine-inventory.json";
    public const string RuntimeInventoryFileName = "installer-runtime-inventory.json";
    public const string FailedInstallDiagnosticsDirectoryName = "failed-install-diagnostics";
    /// <summary>
    /// ValidateOwnedInstall rejects any receipt whose SchemaId differs from this value.
    /// </summary>
    public const string ReceiptSchema = "ARENA_REBUILT_0_9_0_INSTALLATION_OWNERSHIP_RECEIPT_V01";

    /// <summary>
    /// The runtime payload lives under this top-level directory. Engine payload paths may not begin
    /// with it.
    /// </summary>
    private const string RuntimeDirectoryName = "InstallerRuntime";
    /// <summary>
    /// This is the one top-level directory that no inventory lists. Update carries it across by
    /// moving it, and the ownership check confirms it is a directory without inspecting its
    /// contents.
    /// </summary>
    private const string ContentStoresDirectoryName = "ContentStores";

    /// <summary>
    /// All exceptions are caught and turned into a FAIL report. The caller checks report.Result
    /// instead of handling exceptions.
    /// </summary>
    public static InstallationLifecycleReport Update(EnginePayloadStageOptions options)
    {
        var transactionId = TransactionId();
        var output = Path.GetFullPath(options.OutputDirectory);
        var report = NewReport("UPDATE", transactionId, output);
        // These three flags are set immediately after each directory move succeeds. They tell
        // TryRestoreAfterFailedUpdate exactly which moves to undo.
        var oldMoved = false;
        var contentMoved = false;
        var newPromoted = false;
        try
        {
            // The existing tree must pass full validation before anything is touched.
            // owned.ContentStorePresent is kept to detect the content store vanishing later.
            var owned = ValidateOwnedInstall(output);
            report.OwnershipValidation = "PASS";
            var engine = EnginePayloadStager.ValidatePayload(options.EnginePayloadDirectory, options.EngineInventoryPath, "ARENA_REBUILT_0_9_0_PUBLIC_ENGINE_WINDOWS_PAYLOAD_INVENTORY_V02");
            var runtime = EnginePayloadStager.ValidatePayload(options.InstallerRuntimeDirectory, options.InstallerRuntimeInventoryPath, "ARENA_REBUILT_0_9_0_INSTALLER_RUNTIME_PAYLOAD_INVENTORY_V01");
            EnginePayloadStager.ValidateRequiredLayout(engine, runtime);
            report.NewPayloadValidation = "PASS";
            if (options.HydratedContentReserveBytes < 0)
                throw new ArgumentOutOfRangeException(nameof(options.HydratedContentReserveBytes));
            // checked makes an overflowing sum throw OverflowException, which becomes a FAIL
            // report. Example: 2,000,000,000 engine bytes plus 100,000,000 runtime bytes plus a
            // 1,000,000,000 reserve requires 3,100,000,000 free bytes.
            var required = checked(engine.Inventory.Bytes + runtime.Inventory.Bytes + options.HydratedContentReserveBytes);
            var available = EnginePayloadStager.AvailableBytes(output);
            if (available < required)
                throw new IOException($"DESTINATION_FREE_SPACE_INSUFFICIENT:required={required}:available={available}");
            // Example: output C:\Games\Arena gives parent C:\Games and leaf Arena, so staging is
            // C:\Games\.Arena.updating-<id>. Keeping every working directory beside the install
            // keeps each swap a move within the same parent.
            var (parent, leaf) = ParentAndLeaf(output);
            var staging = Path.Combine(parent, "." + leaf + ".updating-" + transactionId);
            var previous = Path.Combine(parent, "." + leaf + ".previous-" + transactionId);
            report.StagingDirectory = staging;
            report.RetainedPreviousDirectory = previous;
            // Both paths embed the transaction id. A collision throws here, before anything is
            // created.
            RequireAbsent(staging, "Update staging");
            RequireAbsent(previous, "Retained previous install");
            // Staging is a full new tree: the engine payload at its root and the runtime payload
            // under InstallerRuntime. It starts without ContentStores so the existing store can be
            // moved in later instead of copied.
            Directory.CreateDirectory(staging);
            EnginePayloadStager.CopyPayload(engine, staging);
            var stagedRuntime = Path.Combine(staging, RuntimeDirectoryName);
            Directory.CreateDirectory(stagedRuntime);
            EnginePayloadStager.CopyPayload(runtime, stagedRuntime);
            EnginePayloadStager.ReplayCopiedPayload(engine, staging, RuntimeDirectoryName);
            EnginePayloadStager.ReplayCopiedPayload(runtime, stagedRuntime, null);
            // Metadata is written before validating staging so the staged tree must pass the same
            // ownership check as a real install. A failure up to here leaves output untouched.
            WriteOwnershipMetadata(staging, transactionId, options.EngineInventoryPath, engine.Inventory, options.InstallerRuntimeInventoryPath, runtime.Inventory);
            ValidateOwnedInstall(staging);
            // From this point the original install is no longer at output. Any failure must move
            // it back, which is why oldMoved is set right after.
            Directory.Move(output, previous);
            oldMoved = true;
            var oldContentStore = Path.Combine(previous, ContentStoresDirectoryName);
            var newContentStore = Path.Combine(staging, ContentStoresDirectoryName);
            if (Directory.Exists(oldContentStore))
            {
                // Moving the content store, rather than copying it, leaves the old tree without
                // it. Rollback therefore has to move it back before restoring previous.
                Directory.Move(oldContentStore, newContentStore);
                contentMoved = true;
                report.ContentStorePreserved = "PASS";
            }
            else
            {
                // If the install had a content store when validated but it is now gone, the throw
                // sends control to rollback instead of promoting an install that silently lost it.
                report.ContentStorePreserved = owned.ContentStorePresent ? throw new IOException("Content store disappeared during update.") : "NOT_PRESENT";
            }
            // Promotion. After this, a failure means output holds the new tree, and rollback must
            // first move that tree aside.
            Directory.Move(staging, output);
            newPromoted = true;
            // Revalidating at the final location catches anything the move disturbed. A failure
            // here triggers the newPromoted rollback path.
            ValidateOwnedInstall(output);
            report.RetainedAtomicPromotion = "PASS";
            report.Result = "PASS";
            return report;
        }
        catch (Exception exception)
        {
            report.Result = "FAIL";
            report.Error = exception.GetType().Name + ": " + exception.Message;
            // Rollback runs only after Result and Error are set, so it can append a rollback error
            // to the original one.
            TryRestoreAfterFailedUpdate(report, output, oldMoved, contentMoved, newPromoted);
            return report;
        }
    }

    /// <summary>
    /// Nothing is deleted. The validated root is renamed to .&lt;leaf&gt;.uninstalled-&lt;id&gt;
    /// beside it, and the content store and metadata go with it. A failure before the move leaves
    /// the root in place.
    /// </summary>
    public static InstallationLifecycleReport UninstallRetained(string installRoot)
    {
        var transactionId = TransactionId();
        var root = Path.GetFullPath(installRoot);
        var report = NewReport("UNINSTALL_RETAINED", transactionId, root);
        try
        {
            var owned = ValidateOwnedInstall(root);
            report.OwnershipValidation = "PASS";
            var (parent, leaf) = ParentAndLeaf(root);
            var destination = Path.Combine(parent, "." + leaf + ".uninstalled-" + transactionId);
            RequireAbsent(destination, "Retained uninstall destination");
            Directory.Move(root, destination);
            report.RetainedUninstallDirectory = destination;
            // The content store is not separated out; it stays inside the retained directory, so
            // the report labels it preserved there.
            report.ContentStorePreserved = owned.ContentStorePresent ? "PRESERVED_IN_RETAINED_UNINSTALL" : "NOT_PRESENT";
            report.RetainedAtomicPromotion = "PASS";
            report.Result = "PASS";
            return report;
        }
        catch (Exception exception)
        {
            report.Result = "FAIL";
            report.Error = exception.GetType().Name + ": " + exception.Message;
            return report;
        }
    }

    /// <summary>
    /// The directory must not already exist, so this never merges into or overwrites earlier
    /// metadata. Receipt fields not set here, such as SchemaId, Result, Version and the policies,
    /// come from the receipt type itself. ValidateOwnedInstall compares them against fixed values.
    /// </summary>
    internal static void WriteOwnershipMetadata(string installRoot, string transactionId, string engineInventoryPath, InstallerPayloadInventory engineInventory, string runtimeInventoryPath, InstallerPayloadInventory runtimeInventory)
    {
        var metadata = Path.Combine(Path.GetFullPath(installRoot), MetadataDirectoryName);
        if (Directory.Exists(metadata) || File.Exists(metadata)) throw new IOException("Installation ownership metadata already exists: " + metadata);
        Directory.CreateDirectory(metadata);
        var sourceEngine = RequireRegularFile(engineInventoryPath, "Engine inventory");
        var sourceRuntime = RequireRegularFile(runtimeInventoryPath, "Installer runtime inventory");
        var destinationEngine = Path.Combine(metadata, EngineInventoryFileName);
        var destinationRuntime = Path.Combine(metadata, RuntimeInventoryFileName);
        // Byte-for-byte copies into new files. The receipt then records hashes of these copies,
        // not of the sources, so it matches what is on disk.
        CopyExactNew(sourceEngine, destinationEngine);
        CopyExactNew(sourceRuntime, destinationRuntime);
        var receipt = new InstallationOwnershipReceipt
        {
            TransactionId = transactionId,
            InstalledAtUtc = DateTimeOffset.UtcNow.ToString("O"),
            EngineInventorySha256 = HydrationFileSystem.Sha256(destinationEngine),
            InstallerRuntimeInventorySha256 = HydrationFileSystem.Sha256(destinationRuntime),
            EngineFiles = engineInventory.Files,
            EngineBytes = engineInventory.Bytes,
            InstallerRuntimeFiles = runtimeInventory.Files,
            InstallerRuntimeBytes = runtimeInventory.Bytes,
            PermanentlyDeleted = 0
        };
        // The receipt is written last. If an earlier step fails, the metadata has no receipt and
        // validation rejects the tree at RequireRegularFile.
        JsonFile.WriteAtomicRetained(Path.Combine(metadata, ReceiptFileName), receipt);
    }

    /// <summary>
    /// Checks the root and metadata, then the receipt against fixed values and both inventories. It
    /// then walks the whole tree, rejecting unknown files, unknown directories and reparse points,
    /// and finally compares every payload file's size and hash. Any mismatch throws.
    /// </summary>
    private static OwnedInstallation ValidateOwnedInstall(string installRoot)
    {
        var root = Path.GetFullPath(installRoot);
        if (!Directory.Exists(root) || EnginePayloadStager.IsReparsePoint(root)) throw new DirectoryNotFoundException("Owned installation is missing or reparse-backed: " + root);
        var metadata = Path.Combine(root, MetadataDirectoryName);
        if (!Directory.Exists(metadata) || EnginePayloadStager.IsReparsePoint(metadata)) throw new InvalidDataException("INSTALLATION_OWNERSHIP_METADATA_MISSING");
        var receiptPath = RequireRegularFile(Path.Combine(metadata, ReceiptFileName), "Installation receipt");
        var engineInventoryPath = RequireRegularFile(Path.Combine(metadata, EngineInventoryFileName), "Installed engine inventory");
        var runtimeInventoryPath = RequireRegularFile(Path.Combine(metadata, RuntimeInventoryFileName), "Installed runtime inventory");
        var receipt = JsonFile.Read<InstallationOwnershipReceipt>(receiptPath);
        var engine = ReadInventory(engineInventoryPath, "ARENA_REBUILT_0_9_0_PUBLIC_ENGINE_WINDOWS_PAYLOAD_INVENTORY_V02");
        var runtime = ReadInventory(runtimeInventoryPath, "ARENA_REBUILT_0_9_0_INSTALLER_RUNTIME_PAYLOAD_INVENTORY_V01");
        // Counts and byte totals in the receipt must equal those in the installed inventories.
        // This ties the receipt to the exact inventories it was written with.
        if (receipt.SchemaId != ReceiptSchema || receipt.Result != "PASS" || receipt.Version != "0.9.0" ||
            string.IsNullOrWhiteSpace(receipt.TransactionId) || string.IsNullOrWhiteSpace(receipt.InstalledAtUtc) ||
            receipt.PermanentlyDeleted != 0 || receipt.ContentStoreRelativePath != ContentStoresDirectoryName ||
            receipt.SaveDataPolicy != "UNITY_APPLICATION_PERSISTENT_DATA_PATH_OUTSIDE_INSTALL_ROOT" ||
            receipt.UninstallPolicy != "RETAINED_ATOMIC_MOVE_KEEP_SAVES_NO_DELETE" ||
            receipt.EngineFiles != engine.Files || receipt.EngineBytes != engine.Bytes ||
            receipt.InstallerRuntimeFiles != runtime.Files || receipt.InstallerRuntimeBytes != runtime.Bytes)
            throw new InvalidDataException("INSTALLATION_OWNERSHIP_RECEIPT_INVALID");
        // Inventory hashes recorded in the receipt guard against the inventory files being edited
        // while keeping their counts.
        RequireHash(engineInventoryPath, receipt.EngineInventorySha256, "INSTALLED_ENGINE_INVENTORY_HASH_MISMATCH");
        RequireHash(runtimeInventoryPath, receipt.InstallerRuntimeInventorySha256, "INSTALLED_RUNTIME_INVENTORY_HASH_MISMATCH");
        // The ordinal map keys exact paths. The case-insensitive set makes paths that differ only
        // in case, such as Data/a.txt and data/A.txt, collide.
        var expected = new Dictionary<string, InstallerPayloadRow>(StringComparer.Ordinal);
        var expectedFolded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in engine.Rows)
        {
            var relative = EnginePayloadStager.SafeRelative(row.Path);
            // Stops engine rows from landing inside the runtime, content store or metadata areas.
            RequireUnreservedEnginePath(relative);
            AddExpected(expected, expectedFolded, relative, row);
        }
        foreach (var row in runtime.Rows)
        {
            // Runtime rows are recorded relative to their own root, so they are prefixed here to
            // match where Update copies them.
            var relative = EnginePayloadStager.SafeRelative("InstallerRuntime/" + row.Path);
            AddExpected(expected, expectedFolded, relative, row);
        }
        var metadataRelatives = new HashSet<string>(StringComparer.Ordinal)
        {
            MetadataDirectoryName + "/" + ReceiptFileName,
            MetadataDirectoryName + "/" + EngineInventoryFileName,
            MetadataDirectoryName + "/" + RuntimeInventoryFileName
        };
        // Allowed directories are every ancestor of an expected payload or metadata file. Any
        // other directory, apart from ContentStores and the diagnostics directory, fails the tree
        // walk.
        var expectedDirectories = ExpectedDirectories(expected.Keys.Concat(metadataRelatives).Append(ContentStoresDirectoryName));
        var actualPayload = new HashSet<string>(StringComparer.Ordinal);
        var actualFolded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        EnumerateOwnedTree(root, expected, metadataRelatives, expectedDirectories, actualPayload, actualFolded);
        // Unknown files already threw during enumeration. This catches expected files that are
        // missing.
        if (!actualPayload.SetEquals(expected.Keys))
            throw new InvalidDataException($"INSTALLED_PAYLOAD_PATH_SET_MISMATCH:expected={expected.Count};actual={actualPayload.Count}");
        foreach (var (relative, row) in expected)
        {
            var path = HydrationFileSystem.SafeChildPath(root, relative);
            // Size is compared before hashing so a truncated or grown file fails without reading
            // its full contents.
            if (new FileInfo(path).Length != row.Bytes) throw new InvalidDataException("INSTALLED_PAYLOAD_SIZE_MISMATCH:" + relative);
            RequireHash(path, row.Sha256, "INSTALLED_PAYLOAD_HASH_MISMATCH:" + relative);
        }
        var contentStorePresent = Directory.Exists(Path.Combine(root, ContentStoresDirectoryName));
        return new OwnedInstallation(root, receipt, engine, runtime, contentStorePresent);
    }

    /// <summary>
    /// Validates the inventory's own consistency: fixed schema, result and version, at least one
    /// file, a row count equal to Files, and row bytes summing exactly to Bytes.
    /// </summary>
    private static InstallerPayloadInventory ReadInventory(string path, string schema)
    {
        var inventory = JsonFile.Read<InstallerPayloadInventory>(path);
        if (inventory.SchemaId != schema || inventory.Result != "PASS" || inventory.Version != "0.9.0" || inventory.Files <= 0 || inventory.Files != inventory.Rows.Count || inventory.Bytes < 0)
            throw new InvalidDataException("INSTALLED_PAYLOAD_INVENTORY_INVALID:" + schema);
        // The engine inventory must additionally report zero for every listed counter. Any nonzero
        // value rejects the install.
        if (schema == "ARENA_REBUILT_0_9_0_PUBLIC_ENGINE_WINDOWS_PAYLOAD_INVENTORY_V02" && new[]
            {
                inventory.ReparsePoints, inventory.PrivateAbsolutePathMatches, inventory.PublicEnginePayloadBethesdaDerivedFiles,
                inventory.PublicPackageOriginalExecutables, inventory.PublicPackageOriginalSaves, inventory.PublicPackagePreHydratedContent,
                inventory.PublicPackagePrivateEvidence, inventory.PublicPackageUnknownMembers, inventory.PermanentlyDeleted
            }.Any(value => value != 0))
            throw new InvalidDataException("INSTALLED_ENGINE_INVENTORY_ZERO_GATE_FAILED");
        long bytes = 0;
        var relatives = new HashSet<string>(StringComparer.Ordinal);
        var folded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in inventory.Rows)
        {
            var relative = EnginePayloadStager.SafeRelative(row.Path);
            // folded rejects rows differing from an earlier row only by case. Each row also needs
            // non-negative bytes, a well-formed SHA-256 and a non-blank classification.
            if (!relatives.Add(relative) || !folded.Add(relative) || row.Bytes < 0 || !HydrationFileSystem.IsSha256(row.Sha256) || string.IsNullOrWhiteSpace(row.Classification))
                throw new InvalidDataException("INSTALLED_PAYLOAD_INVENTORY_ROW_INVALID:" + relative);
            // checked makes an overflowing total throw instead of wrapping to a value that might
            // match inventory.Bytes.
            bytes = checked(bytes + row.Bytes);
        }
        if (bytes != inventory.Bytes) throw new InvalidDataException("INSTALLED_PAYLOAD_INVENTORY_BYTES_MISMATCH");
        return inventory;
    }

    /// <summary>
    /// Uses an explicit stack instead of recursion. Reparse points are rejected before they are
    /// classified, so linked directories are never followed. Only allowed directories are pushed,
    /// so ContentStores and the diagnostics directory are never descended into.
    /// </summary>
    private static void EnumerateOwnedTree(string root, IReadOnlyDictionary<string, InstallerPayloadRow> expected, IReadOnlySet<string> expectedMetadata, IReadOnlySet<string> allowedDirectories, ISet<string> actualPayload, ISet<string> actualFolded)
    {
        var pending = new Stack<string>();
        pending.Push(root);
        while (pending.Count > 0)
        {
            foreach (var entry in Directory.EnumerateFileSystemEntries(pending.Pop()))
            {
                if (EnginePayloadStager.IsReparsePoint(entry)) throw new InvalidDataException("INSTALLED_REPARSE_POINT_REJECTED:" + entry);
                // The relative path is normalized to forward slashes to match inventory paths and
                // the allowed-directory set.
                var relative = EnginePayloadStager.SafeRelative(Path.GetRelativePath(root, entry).Replace(Path.DirectorySeparatorChar, '/'));
                var isDirectory = (File.GetAttributes(entry) & FileAttributes.Directory) != 0;
                if (relative == ContentStoresDirectoryName)
                {
                    if (!isDirectory) throw new InvalidDataException("CONTENT_STORE_ROOT_NOT_DIRECTORY");
                }
                else if (isDirectory)
                {
                    if (relative == MetadataDirectoryName + "/" + FailedInstallDiagnosticsDirectoryName)
                        continue;
                    if (!allowedDirectories.Contains(relative))
                        throw new InvalidDataException("UNKNOWN_INSTALLED_DIRECTORY:" + relative);
                    pending.Push(entry);
                }
                else
                {
                    // A single case-insensitive set covers payload and metadata files alike, so
                    // two on-disk names differing only in case are rejected even if one is
                    // expected.
                    if (!actualFolded.Add(relative)) throw new InvalidDataException("INSTALLED_CASE_COLLISION:" + relative);
                    if (expected.ContainsKey(relative)) actualPayload.Add(relative);
                    else if (!expectedMetadata.Contains(relative)) throw new InvalidDataException("UNKNOWN_INSTALLED_FILE:" + relative);
                }
            }
        }
    }

    /// <summary>
    /// Example: InstallerRuntime/bin/x.dll adds InstallerRuntime and InstallerRuntime/bin. A
    /// single-segment path adds nothing.
    /// </summary>
    private static HashSet<string> ExpectedDirectories(IEnumerable<string> filePaths)
    {
        var directories = new HashSet<string>(StringComparer.Ordinal);
        foreach (var path in filePaths)
        {
            var parts = path.Split('/');
            for (var index = 1; index < parts.Length; index++) directories.Add(string.Join('/', parts.Take(index)));
        }
        return directories;
    }

    private static void AddExpected(IDictionary<string, InstallerPayloadRow> expected, ISet<string> folded, string relative, InstallerPayloadRow row)
    {
        // Paths from the engine and runtime inventories share both sets, so a clash across the two
        // inventories is caught as well as one within an inventory.
        if (!expected.TryAdd(relative, row) || !folded.Add(relative))
            throw new InvalidDataException("INSTALLED_PAYLOAD_PATH_COLLISION:" + relative);
    }

    private static void RequireUnreservedEnginePath(string relative)
    {
        // Example: InstallerRuntime/foo.dll has first segment InstallerRuntime and is rejected.
        // Matching is ordinal, so a differently cased first segment is not caught by this check.
        var first = relative.Split('/')[0];
        if (first is RuntimeDirectoryName or ContentStoresDirectoryName or MetadataDirectoryName)
            throw new InvalidDataException("ENGINE_PAYLOAD_RESERVED_PATH:" + relative);
    }

    /// <summary>
    /// Undoes the update in reverse order. If promotion happened, the new tree is moved aside to
    /// .&lt;leaf&gt;.failed-update-&lt;id&gt;, the content store is returned to previous, and
    /// previous is moved back. If only the old tree was moved, the content store is pulled back
    /// from staging and previous returns. If oldMoved is false, output was never touched and
    /// nothing is moved.
    /// </summary>
    private static void TryRestoreAfterFailedUpdate(InstallationLifecycleReport report, string output, bool oldMoved, bool contentMoved, bool newPromoted)
    {
        try
        {
            var previous = report.RetainedPreviousDirectory;
            if (newPromoted && Directory.Exists(output))
            {
                var (parent, leaf) = ParentAndLeaf(output);
                var failed = Path.Combine(parent, "." + leaf + ".failed-update-" + report.TransactionId);
                RequireAbsent(failed, "Retained failed update");
                Directory.Move(output, failed);
                report.RetainedFailedDirectory = failed;
                if (contentMoved) RestoreContentStore(failed, previous);
                if (Directory.Exists(previous)) Directory.Move(previous, output);
            }
            else if (oldMoved && Directory.Exists(previous) && !Directory.Exists(output))
            {
                if (contentMoved && Directory.Exists(report.StagingDirectory))
                    RestoreContentStore(report.StagingDirectory, previous);
                Directory.Move(previous, output);
            }
        }
        catch (Exception exception)
        {
            // Rollback errors are appended, never thrown, so the caller still gets a report
            // carrying both the update failure and the rollback failure.
            report.Error = (report.Error ?? "") + " | ROLLBACK_FAILED:" + exception.GetType().Name + ": " + exception.Message;
        }
    }

    private static void RestoreContentStore(string fromRoot, string previous)
    {
        var current = Path.Combine(fromRoot, ContentStoresDirectoryName);
        var old = Path.Combine(previous, ContentStoresDirectoryName);
        // Moves only when the destination has no store. It never merges two content stores.
        if (Directory.Exists(current) && !Directory.Exists(old)) Directory.Move(current, old);
    }

    /// <summary>
    /// Both operations start from these defaults. The receipt and report fields for permanent
    /// deletion stay zero.
    /// </summary>
    private static InstallationLifecycleReport NewReport(string operation, string transactionId, string installRoot) => new()
    {
        Operation = operation,
        TransactionId = transactionId,
        InstallRoot = installRoot,
        PermanentlyDeleted = 0,
        SourcePayloadsModified = 0,
        SaveDataPreservedByDefault = true
    };

    private static (string Parent, string Leaf) ParentAndLeaf(string path)
    {
        // Trailing separators are trimmed so C:\Games\Arena\ still yields leaf Arena. A path
        // without both a parent and a leaf, such as a filesystem root, throws.
        var trimmed = path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var parent = Path.GetDirectoryName(trimmed);
        var leaf = Path.GetFileName(trimmed);
        if (string.IsNullOrWhiteSpace(parent) || string.IsNullOrWhiteSpace(leaf)) throw new InvalidDataException("INSTALL_ROOT_MUST_HAVE_PARENT_AND_LEAF");
        return (parent, leaf);
    }

    private static void RequireAbsent(string path, string label)
    {
        if (Directory.Exists(path) || File.Exists(path)) throw new IOException(label + " already exists: " + path);
    }

    private static string RequireRegularFile(string value, string label)
    {
        var path = Path.GetFullPath(value);
        // Returns the full path so later copies and hashes use an absolute location.
        if (!File.Exists(path) || EnginePayloadStager.IsReparsePoint(path)) throw new FileNotFoundException(label + " is missing or reparse-backed.", path);
        return path;
    }

    private static void RequireHash(string path, string expected, string label)
    {
        // The expected value must be a well-formed SHA-256 before comparison. The comparison
        // ignores case, so upper- and lowercase hex both match.
        if (!HydrationFileSystem.IsSha256(expected) || !string.Equals(HydrationFileSystem.Sha256(path), expected, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException(label);
    }

    private static void CopyExactNew(string source, string destination)
    {
        using var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read);
        // FileMode.CreateNew throws if the destination exists, so metadata files are never
        // overwritten.
        using var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        input.CopyTo(output, 1048576);
        // Flush(true) asks the OS to write the data to disk before the length check and the
        // hashing that follows.
        output.Flush(true);
        if (input.Length != output.Length) throw new IOException("Ownership inventory copy size mismatch.");
    }

    private static string TransactionId()
        => DateTimeOffset.UtcNow.ToString("yyyyMMdd'T'HHmmss'Z'") + "-" + Guid.NewGuid().ToString("N")[..12];

    private sealed record OwnedInstallation(string Root, InstallationOwnershipReceipt Receipt, InstallerPayloadInventory EngineInventory, InstallerPayloadInventory RuntimeInventory, bool ContentStorePresent);
}
