/*
 * Checks an engine payload and an installer runtime payload against their JSON inventories, then
 * installs them by copying into a hidden staging directory beside the destination and renaming it
 * into place. Plan validates both payloads and the required layout, refuses an existing
 * destination, and compares the summed bytes plus a reserve with free space on the destination
 * drive. Stage reruns Plan, validates again, copies the engine into the staging root and the
 * runtime under InstallerRuntime, re-hashes every copy, writes ownership metadata and then moves
 * staging to the final path. Both entry points catch failures and record them in the report they
 * return.
 */
namespace FenviZa.ArenaRebuilt.Tool;

public static class EnginePayloadStager
{
    public const string EngineInventorySchema =
        "ARENA_REBUILT_0_9_0_PUBLIC_ENGINE_WINDOWS_PAYLOAD_INVENTORY_V02";
    public const string InstallerRuntimeInventorySchema =
        "ARENA_REBUILT_0_9_0_INSTALLER_RUNTIME_PAYLOAD_INVENTORY_V01";
    /// <summary>
    /// 8 × 1024 × 1024 × 1024 = 8,589,934,592 bytes; the leading 8L keeps the product in long
    /// arithmetic, where int would overflow.
    /// </summary>
    public const long DefaultHydratedContentReserveBytes = 8L * 1024 * 1024 * 1024;
    /// <summary>
    /// Each entry is matched ordinally against the runtime inventory's normalized keys, so it must
    /// use forward slashes and exact case.
    /// </summary>
    private static readonly string[] RequiredRuntimePaths =
    [
        "ArenaRebuilt.Tool.exe",
        "ArenaRebuilt.Hydrator.exe",
        "manifests/PUBLIC_CONTENT_HYDRATION_REQUIREMENTS.json",
        "manifests/PUBLIC_HYDRATOR_CONTENT_MANIFEST.json",
        "manifests/PUBLIC_RUNTIME_CONTENT_ID_REGISTRY.json",
        "manifests/PUBLIC_SOURCE_VALIDATION_MANIFEST.json"
    ];

    /// <summary>
    /// Only the full-path resolution in the initializer runs outside the try. Everything after it
    /// is caught and turned into a FAIL report with the exception text as an issue.
    /// </summary>
    public static InstallationPlanReport Plan(EnginePayloadStageOptions options)
    {
        var report = new InstallationPlanReport
        {
            InstallRoot = Path.GetFullPath(options.OutputDirectory),
            HydratedContentReserveBytes = options.HydratedContentReserveBytes
        };
        try
        {
            if (options.HydratedContentReserveBytes < 0)
                throw new ArgumentOutOfRangeException(nameof(options.HydratedContentReserveBytes));
            // A fresh destination is required so that Stage's final Directory.Move never merges
            // into or overwrites existing content.
            if (Directory.Exists(report.InstallRoot) || File.Exists(report.InstallRoot))
                throw new IOException("Install destination already exists: " + report.InstallRoot);
            var engine = ValidatePayload(
                options.EnginePayloadDirectory,
                options.EngineInventoryPath,
                EngineInventorySchema);
            var runtime = ValidatePayload(
                options.InstallerRuntimeDirectory,
                options.InstallerRuntimeInventoryPath,
                InstallerRuntimeInventorySchema);
            ValidateRequiredLayout(engine, runtime);
            report.EngineFiles = engine.Inventory.Files;
            report.EngineBytes = engine.Inventory.Bytes;
            report.InstallerRuntimeFiles = runtime.Inventory.Files;
            report.InstallerRuntimeBytes = runtime.Inventory.Bytes;
            // Example: 2 GiB engine + 100 MiB runtime + 8 GiB reserve = 10,842,275,840 bytes. If
            // the sum overflows, checked throws OverflowException, which the catch records as
            // FAIL.
            report.TotalRequiredBytes = checked(report.EngineBytes + report.InstallerRuntimeBytes +
                report.HydratedContentReserveBytes);
            // The destination does not exist yet, so free space is resolved by matching drive
            // roots against the path string, not by probing the directory.
            report.DestinationAvailableBytes = AvailableBytes(report.InstallRoot);
            report.DestinationHasRequiredSpace = report.DestinationAvailableBytes >= report.TotalRequiredBytes;
            if (!report.DestinationHasRequiredSpace)
            {
                report.Issues.Add("DESTINATION_FREE_SPACE_INSUFFICIENT:" +
                    $"required={report.TotalRequiredBytes}:" +
                    $"available={report.DestinationAvailableBytes}");
            }
            // PASS requires an empty issue list. The only issue added outside the catch is
            // insufficient space.
            report.Result = report.Issues.Count == 0 ? "PASS" : "FAIL";
        }
        catch (Exception ex)
        {
            report.Result = "FAIL";
            report.Issues.Add(ex.GetType().Name + ": " + ex.Message);
        }
        return report;
    }

    public static EnginePayloadStageReport Stage(EnginePayloadStageOptions options)
    {
        // UTC time to the second plus the first 12 hex digits of a hyphen-free GUID, so two runs
        // started in the same second still get distinct staging names.
        string txid = DateTimeOffset.UtcNow.ToString("yyyyMMdd'T'HHmmss'Z'") + "-" +
            Guid.NewGuid().ToString("N")[..12];
        // Trimming a trailing separator matters for GetDirectoryName. With the separator left on,
        // the parent of "D:\Games\Arena\" would come back as "D:\Games\Arena" itself.
        string final = Path.TrimEndingDirectorySeparator(Path.GetFullPath(options.OutputDirectory));
        var report = new EnginePayloadStageReport { TransactionId = txid, OutputDirectory = final };
        try
        {
            var plan = Plan(options);
            if (plan.Result != "PASS")
            {
                throw new InvalidDataException("Installation plan rejected staging: " +
                    string.Join(" | ", plan.Issues));
            }
            // Plan keeps its validated payloads to itself, so both are validated again here,
            // re-reading and re-hashing every source file.
            var engine = ValidatePayload(
                options.EnginePayloadDirectory,
                options.EngineInventoryPath,
                EngineInventorySchema);
            var runtime = ValidatePayload(
                options.InstallerRuntimeDirectory,
                options.InstallerRuntimeInventoryPath,
                InstallerRuntimeInventorySchema);
            ValidateRequiredLayout(engine, runtime);
            string? parent = Path.GetDirectoryName(final);
            // A drive or filesystem root has no parent, so it cannot be an install destination.
            if (string.IsNullOrWhiteSpace(parent))
                throw new ArgumentException("Install destination must have a parent directory.");
            Directory.CreateDirectory(parent);
            string finalName = Path.GetFileName(final.TrimEnd(Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar));
            // Example: final "D:\Games\Arena" gives staging "D:\Games\.Arena.installing-<txid>".
            // Keeping it in the same parent lets the later Directory.Move be a rename.
            string staging = Path.Combine(parent, "." + finalName + ".installing-" + txid);
            report.StagingDirectory = staging;
            if (Directory.Exists(staging) || File.Exists(staging))
                throw new IOException("Install staging collision: " + staging);
            Directory.CreateDirectory(staging);
            // This flag is set as soon as the staging directory exists and cleared only after
            // promotion, so any failure in between reports the leftover directory.
            report.StagingPreserved = true;
            CopyPayload(engine, staging);
            string runtimeParent = Path.Combine(staging, "InstallerRuntime");
            Directory.CreateDirectory(runtimeParent);
            CopyPayload(runtime, runtimeParent);
            // Passing "InstallerRuntime" drops the runtime copies from the engine replay;
            // otherwise they would count as unexpected extra engine files.
            ReplayCopiedPayload(engine, staging, "InstallerRuntime");
            ReplayCopiedPayload(runtime, runtimeParent);
            report.EngineFilesStaged = engine.Inventory.Files;
            report.EngineBytesStaged = engine.Inventory.Bytes;
            report.InstallerRuntimeFilesStaged = runtime.Inventory.Files;
            report.InstallerRuntimeBytesStaged = runtime.Inventory.Bytes;
            // These three are set only because both replays returned without throwing; each replay
            // checks path set, size and SHA-256 together.
            report.PathSetReplay = "PASS";
            report.SizeReplay = "PASS";
            report.Sha256Replay = "PASS";
            // Metadata is written inside staging before the move, so it is promoted together with
            // the payload.
            InstallationLifecycle.WriteOwnershipMetadata(
                staging, txid, options.EngineInventoryPath, engine.Inventory,
                options.InstallerRuntimeInventoryPath, runtime.Inventory);
            report.OwnershipMetadata = "PASS";
            // This throws if something has appeared at the final path since Plan ran. The catch
            // then leaves the staging directory in place.
            Directory.Move(staging, final);
            report.AtomicDirectoryPromotion = "PASS";
            report.StagingPreserved = false;
            report.Result = "PASS";
        }
        catch (Exception ex)
        {
            report.Result = "FAIL";
            report.Error = ex.GetType().Name + ": " + ex.Message;
            // Staging is never deleted on failure; the report just flags it when it still exists
            // on disk.
            if (!string.IsNullOrWhiteSpace(report.StagingDirectory) &&
                Directory.Exists(report.StagingDirectory))
            {
                report.StagingPreserved = true;
            }
        }
        return report;
    }

    /// <summary>
    /// Rows is keyed by the normalized relative path that SafeRelative returns, and Root is the
    /// fully resolved payload directory.
    /// </summary>
    internal sealed record ValidatedPayload(
        string Root,
        InstallerPayloadInventory Inventory,
        IReadOnlyDictionary<string, InstallerPayloadRow> Rows);

    internal static ValidatedPayload ValidatePayload(
        string rootValue,
        string inventoryValue,
        string expectedSchema)
    {
        string root = Path.GetFullPath(rootValue);
        string inventoryPath = Path.GetFullPath(inventoryValue);
        // A reparse-backed root or inventory is rejected outright, as are reparse points anywhere
        // below the root during enumeration.
        if (!Directory.Exists(root) || IsReparsePoint(root))
            throw new DirectoryNotFoundException("Payload root is missing or reparse-backed: " + root);
        if (!File.Exists(inventoryPath) || IsReparsePoint(inventoryPath))
            throw new FileNotFoundException("Payload inventory is missing or reparse-backed.", inventoryPath);
        var inventory = JsonFile.Read<InstallerPayloadInventory>(inventoryPath);
        // The declared file count must equal the row count and be positive, and the declared byte
        // total must be non-negative; the actual sum is checked below.
        if (!string.Equals(inventory.SchemaId, expectedSchema, StringComparison.Ordinal) ||
            !string.Equals(inventory.Result, "PASS", StringComparison.Ordinal) ||
            !string.Equals(inventory.Version, "0.9.0", StringComparison.Ordinal) ||
            inventory.Files != inventory.Rows.Count || inventory.Files <= 0 || inventory.Bytes < 0)
        {
            throw new InvalidDataException("Payload inventory contract mismatch: " + expectedSchema);
        }
        // This gate applies only to the engine schema. The pattern "is not 0" also matches null,
        // so a missing counter fails just as a nonzero one does.
        if (expectedSchema == EngineInventorySchema &&
            new int?[]
            {
                inventory.ReparsePoints,
                inventory.PrivateAbsolutePathMatches,
                inventory.PublicEnginePayloadBethesdaDerivedFiles,
                inventory.PublicPackageOriginalExecutables,
                inventory.PublicPackageOriginalSaves,
                inventory.PublicPackagePreHydratedContent,
                inventory.PublicPackagePrivateEvidence,
                inventory.PublicPackageUnknownMembers,
                inventory.PermanentlyDeleted
            }.Any(value => value is not 0))
        {
            throw new InvalidDataException("Public engine inventory zero gate mismatch.");
        }
        var rows = new Dictionary<string, InstallerPayloadRow>(StringComparer.Ordinal);
        // Rows are keyed ordinally, but seen ignores case, so "Data/a.bin" and "data/A.BIN" are
        // rejected as duplicates even though they are distinct dictionary keys.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long bytes = 0;
        foreach (var row in inventory.Rows)
        {
            string relative = SafeRelative(row.Path);
            if (!rows.TryAdd(relative, row) || !seen.Add(relative))
                throw new InvalidDataException("Duplicate payload inventory path: " + relative);
            if (row.Bytes < 0 || !HydrationFileSystem.IsSha256(row.Sha256) ||
                string.IsNullOrWhiteSpace(row.Classification))
            {
                throw new InvalidDataException("Invalid payload inventory row: " + relative);
            }
            bytes = checked(bytes + row.Bytes);
        }
        // The per-row sizes, summed with overflow checking, must exactly equal the inventory's
        // declared Bytes.
        if (bytes != inventory.Bytes)
            throw new InvalidDataException("Payload inventory byte denominator mismatch.");
        var actual = EnumerateFiles(root);
        // The files on disk must match the inventory exactly, compared ordinally; any extra or
        // missing file fails, and the message reports only the two counts.
        if (!actual.Keys.ToHashSet(StringComparer.Ordinal).SetEquals(rows.Keys))
        {
            throw new InvalidDataException(
                $"Payload path set mismatch: expected={rows.Count};actual={actual.Count}");
        }
        foreach (var (relative, row) in rows)
        {
            // This lookup cannot miss, because the set comparison above proved that both key sets
            // are identical.
            string path = actual[relative];
            if (new FileInfo(path).Length != row.Bytes)
                throw new InvalidDataException("Payload size mismatch: " + relative);
            // The hex digest is compared case-insensitively, so uppercase and lowercase inventory
            // hashes both match.
            if (!string.Equals(HydrationFileSystem.Sha256(path), row.Sha256,
                StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Payload SHA-256 mismatch: " + relative);
            }
        }
        return new ValidatedPayload(root, inventory, rows);
    }

    internal static void ValidateRequiredLayout(ValidatedPayload engine, ValidatedPayload runtime)
    {
        // The engine payload needs the root executable and at least one file under the Arena
        // Rebuilt_Data/ tree.
        if (!engine.Rows.ContainsKey("Arena Rebuilt.exe") ||
            !engine.Rows.Keys.Any(path => path.StartsWith("Arena Rebuilt_Data/", StringComparison.Ordinal)))
        {
            throw new InvalidDataException("Public engine payload layout is incomplete.");
        }
        foreach (string path in RequiredRuntimePaths)
        {
            if (!runtime.Rows.ContainsKey(path))
                throw new InvalidDataException("Installer runtime member missing: " + path);
        }
    }

    internal static void CopyPayload(ValidatedPayload payload, string destinationRoot)
    {
        // Files are copied in ordinal path order, so the copy sequence is the same on every run.
        foreach (var (relative, row) in payload.Rows.OrderBy(pair => pair.Key, StringComparer.Ordinal))
        {
            string source = HydrationFileSystem.SafeChildPath(payload.Root, relative);
            string destination = HydrationFileSystem.SafeChildPath(destinationRoot, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            using var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read);
            // CreateNew throws if the destination file already exists, so a copy never overwrites
            // anything inside staging.
            using var output = new FileStream(destination, FileMode.CreateNew,
                FileAccess.Write, FileShare.None);
            input.CopyTo(output, 1024 * 1024);
            // Flushing with true pushes the data through to disk before the length check and the
            // later hash replay.
            output.Flush(true);
            if (output.Length != row.Bytes)
                throw new IOException("Copied payload size mismatch: " + relative);
        }
    }

    internal static void ReplayCopiedPayload(
        ValidatedPayload payload,
        string destinationRoot,
        string? separatelyInventoriedTopLevel = null)
    {
        var actual = EnumerateFiles(destinationRoot);
        if (!string.IsNullOrWhiteSpace(separatelyInventoriedTopLevel))
        {
            // The prefix is normalized to exactly one trailing slash, so "InstallerRuntime" and
            // "InstallerRuntime/" both filter on "InstallerRuntime/".
            string prefix = separatelyInventoriedTopLevel.TrimEnd('/') + "/";
            actual = actual.Where(pair => !pair.Key.StartsWith(prefix, StringComparison.Ordinal))
                .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
        }
        if (!actual.Keys.ToHashSet(StringComparer.Ordinal).SetEquals(payload.Rows.Keys))
            throw new InvalidDataException("Copied payload path replay mismatch.");
        foreach (var (relative, row) in payload.Rows)
        {
            string path = actual[relative];
            if (new FileInfo(path).Length != row.Bytes)
                throw new InvalidDataException("Copied payload size replay mismatch: " + relative);
            if (!string.Equals(HydrationFileSystem.Sha256(path), row.Sha256,
                StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Copied payload hash replay mismatch: " + relative);
            }
        }
    }

    internal static Dictionary<string, string> EnumerateFiles(string root)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        var collisions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Directories are enumerated as well as files, so a reparse-point subdirectory is rejected
        // before it is skipped as a directory.
        foreach (var path in Directory.EnumerateFileSystemEntries(
            root, "*", SearchOption.AllDirectories))
        {
            if (IsReparsePoint(path))
                throw new InvalidDataException("Payload reparse point rejected: " + path);
            if ((File.GetAttributes(path) & FileAttributes.Directory) != 0)
                continue;
            // Relative paths use '/' so they compare directly with inventory keys, which
            // SafeRelative also normalizes to '/'.
            string relative = Path.GetRelativePath(root, path).Replace(
                Path.DirectorySeparatorChar, '/');
            relative = SafeRelative(relative);
            // The case-insensitive set rejects, on case-sensitive filesystems, two files whose
            // names differ only in case.
            if (!result.TryAdd(relative, path) || !collisions.Add(relative))
                throw new InvalidDataException("Case-insensitive payload path collision: " + relative);
        }
        return result;
    }

    internal static string SafeRelative(string value)
    {
        string relative = value.Replace('\\', '/');
        // Example: "a\..\b" becomes "a/../b" and fails on "..". "a//b" and a trailing "/" fail
        // because they produce an empty segment.
        if (string.IsNullOrWhiteSpace(relative) || relative.StartsWith('/') ||
            relative.Contains('\0') ||
            relative.Split('/').Any(part => string.IsNullOrWhiteSpace(part) || part is "." or ".."))
        {
            throw new InvalidDataException("Unsafe payload path: " + value);
        }
        return relative;
    }

    internal static bool IsReparsePoint(string path)
    {
        // File.GetAttributes throws for a missing path, so callers check existence first or
        // enumerate only existing entries.
        return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
    }

    internal static long AvailableBytes(string destination)
    {
        string full = Path.GetFullPath(destination);
        // Of the ready drives whose root prefixes the path, the longest root wins, so a mount at
        // "/mnt/data" beats "/". The prefix test ignores case only on Windows.
        var drive = DriveInfo.GetDrives()
            .Where(candidate => candidate.IsReady && full.StartsWith(
                Path.GetFullPath(candidate.RootDirectory.FullName),
                OperatingSystem.IsWindows()
                    ? StringComparison.OrdinalIgnoreCase
                    : StringComparison.Ordinal))
            .OrderByDescending(candidate => Path.GetFullPath(candidate.RootDirectory.FullName).Length)
            .FirstOrDefault()
            ?? throw new DriveNotFoundException("Destination storage identity could not be resolved.");
        return drive.AvailableFreeSpace;
    }
}
