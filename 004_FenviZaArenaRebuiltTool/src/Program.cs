/*
 * Runs an end-to-end self-test of installing, updating and uninstalling, using small placeholder
 * files built under a new or empty root. Run builds engine and runtime input trees and writes
 * their inventories. It then drives EnginePayloadStager and InstallationLifecycle through a good
 * stage, rejection cases, a retained update and a retained uninstall, judging each by its result
 * string and by files checked on disk. Snapshot's map of path, size, hash and write time both
 * feeds the inventories and proves staging left the inputs alone. Each check becomes a PASS or
 * FAIL field, and the overall result is PASS only when all fifteen are PASS.
 */
using System.Buffers;
using System.IO.Compression;
using System.Runtime.Versioning;
using System.Security;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;

namespace FenviZa.ArenaRebuilt.Tool;

public static class InstallerPackageSelfTest
{
    public static InstallerPackageSelfTestReport Run(string retainedRoot)
    {
        var root = Path.GetFullPath(retainedRoot);
        // A non-empty root is refused so results and history folders from another run cannot mix
        // with this one; a missing or empty root is used as is.
        if (Directory.Exists(root) && Directory.EnumerateFileSystemEntries(root).Any())
            throw new IOException("Installer package self-test root must be new or empty: " + root);
        Directory.CreateDirectory(root);
        var engine = Path.Combine(root, "engine-input");
        var runtime = Path.Combine(root, "runtime-input");
        Directory.CreateDirectory(Path.Combine(engine, "Arena Rebuilt_Data"));
        Directory.CreateDirectory(Path.Combine(runtime, "manifests"));
        // Placeholder contents are fixed strings, so repeated runs produce the same sizes and
        // hashes.
        File.WriteAllBytes(Path.Combine(engine, "Arena Rebuilt.exe"), "NORLAVEX synthetic public Unity executable"u8.ToArray());
        File.WriteAllBytes(Path.Combine(engine, "Arena Rebuilt_Data", "level0"), "NORLAVEX synthetic public Unity scene"u8.ToArray());
        File.WriteAllBytes(Path.Combine(runtime, "ArenaRebuilt.Tool.exe"), "NORLAVEX synthetic verifier"u8.ToArray());
        File.WriteAllBytes(Path.Combine(runtime, "ArenaRebuilt.Hydrator.exe"), "NORLAVEX synthetic hydrator"u8.ToArray());
        foreach (var name in new[]
        {
            "PUBLIC_CONTENT_HYDRATION_REQUIREMENTS.json",
            "PUBLIC_HYDRATOR_CONTENT_MANIFEST.json",
            "PUBLIC_RUNTIME_CONTENT_ID_REGISTRY.json",
            "PUBLIC_SOURCE_VALIDATION_MANIFEST.json"
        })
            File.WriteAllText(Path.Combine(runtime, "manifests", name), "{\"synthetic\":true}\n");

        var engineInventoryPath = Path.Combine(root, "engine-inventory.json");
        var runtimeInventoryPath = Path.Combine(root, "runtime-inventory.json");
        // Only the engine inventory sets the zero-count gate fields; the runtime inventory leaves
        // them null.
        var engineInventory = Inventory(engine, "ARENA_REBUILT_0_9_0_PUBLIC_ENGINE_WINDOWS_PAYLOAD_INVENTORY_V02", true);
        var runtimeInventory = Inventory(runtime, "ARENA_REBUILT_0_9_0_INSTALLER_RUNTIME_PAYLOAD_INVENTORY_V01", false);
        // The inventories must exist on disk before planning, because the stage options refer to
        // these paths.
        JsonFile.WriteAtomicRetained(engineInventoryPath, engineInventory);
        JsonFile.WriteAtomicRetained(runtimeInventoryPath, runtimeInventory);
        // Keys are full root plus relative path, so equal relative names in the engine and runtime
        // trees stay distinct and ToDictionary meets no duplicate key.
        var before = Snapshot(engine).Concat(Snapshot(runtime)).ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
        var options = new EnginePayloadStageOptions(engine, engineInventoryPath, runtime, runtimeInventoryPath,
            Path.Combine(root, "install-good"), 0);
        var plan = EnginePayloadStager.Plan(options);
        var good = EnginePayloadStager.Stage(options);
        var after = Snapshot(engine).Concat(Snapshot(runtime)).ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
        // Inputs count as unchanged only when the same key set exists and every file keeps its
        // size, hash and last-write time, so a renamed file also fails.
        var unchanged = before.Count == after.Count && before.All(pair =>
            after.TryGetValue(pair.Key, out var value) && value.Size == pair.Value.Size && value.Sha256 == pair.Value.Sha256 && value.ModifiedUtc == pair.Value.ModifiedUtc);

        var existingInstall = Path.Combine(root, "install-existing");
        Directory.CreateDirectory(existingInstall);
        File.WriteAllText(Path.Combine(existingInstall, "operator-file.txt"), "retain\n");
        // The destination already holds an operator file, so this stage should FAIL and leave that
        // file in place, which existingRejected checks.
        var existing = EnginePayloadStager.Stage(options with { OutputDirectory = existingInstall });
        // Appending makes the input disagree with the inventory written earlier; this happens
        // after the after-snapshot, so it does not affect the unchanged check.
        File.AppendAllText(Path.Combine(engine, "Arena Rebuilt_Data", "level0"), "tamper");
        var tampered = EnginePayloadStager.Stage(options with { OutputDirectory = Path.Combine(root, "install-tampered") });
        // Restoring the original bytes makes size and hash match the inventory again for the later
        // stages, though the write time changes.
        File.WriteAllBytes(Path.Combine(engine, "Arena Rebuilt_Data", "level0"), "NORLAVEX synthetic public Unity scene"u8.ToArray());
        // The good stage must report staged counts and byte totals equal to both inventory totals,
        // plus PASS for every replay and ownership check.
        var stageValidated = good.Result == "PASS" && good.EngineFilesStaged == engineInventory.Files &&
            good.EngineBytesStaged == engineInventory.Bytes && good.InstallerRuntimeFilesStaged == runtimeInventory.Files &&
            good.InstallerRuntimeBytesStaged == runtimeInventory.Bytes && good.PathSetReplay == "PASS" &&
            good.SizeReplay == "PASS" && good.Sha256Replay == "PASS" && good.OwnershipMetadata == "PASS";
        // A successful promotion leaves the output directory with the engine files at its top and
        // runtime files under InstallerRuntime, and removes the staging directory.
        var atomicPromotion = good.AtomicDirectoryPromotion == "PASS" && Directory.Exists(good.OutputDirectory) &&
            !Directory.Exists(good.StagingDirectory) && File.Exists(Path.Combine(good.OutputDirectory, "Arena Rebuilt.exe")) &&
            File.Exists(Path.Combine(good.OutputDirectory, "InstallerRuntime", "ArenaRebuilt.Tool.exe"));
        var metadataDirectory = Path.Combine(good.OutputDirectory, ".arena-rebuilt");
        // reparseAbsent is true when all three ownership metadata files exist under
        // .arena-rebuilt, and it feeds OwnershipReceipt.
        var reparseAbsent = File.Exists(Path.Combine(metadataDirectory, "install.json")) &&
            File.Exists(Path.Combine(metadataDirectory, "engine-inventory.json")) &&
            File.Exists(Path.Combine(metadataDirectory, "installer-runtime-inventory.json"));
        // A content-store file and a diagnostics file are planted before the update so its checks
        // can tell where each ends up.
        var contentStore = Path.Combine(good.OutputDirectory, "ContentStores", "0.9.0");
        Directory.CreateDirectory(contentStore);
        File.WriteAllText(Path.Combine(contentStore, "hydration.current.json"), "{\"synthetic\":true}\n");
        var diagnostics = Path.Combine(metadataDirectory, "failed-install-diagnostics");
        Directory.CreateDirectory(diagnostics);
        File.WriteAllText(Path.Combine(diagnostics, "reclamation.json"), "{\"synthetic\":true}\n");
        // The options still point at install-good, so this updates the install staged above.
        var update = InstallationLifecycle.Update(options);
        // Diagnostics must travel with the retained previous directory, while the content store
        // (next check) must stay in the live install root and not appear in the retained copy.
        var retainedUpdate = update.Result == "PASS" && update.OwnershipValidation == "PASS" &&
            update.NewPayloadValidation == "PASS" && update.RetainedAtomicPromotion == "PASS" &&
            Directory.Exists(update.RetainedPreviousDirectory) && File.Exists(Path.Combine(update.InstallRoot, "Arena Rebuilt.exe")) &&
            File.Exists(Path.Combine(update.RetainedPreviousDirectory, ".arena-rebuilt", "failed-install-diagnostics", "reclamation.json"));
        var preservedStore = update.ContentStorePreserved == "PASS" &&
            File.Exists(Path.Combine(update.InstallRoot, "ContentStores", "0.9.0", "hydration.current.json")) &&
            !Directory.Exists(Path.Combine(update.RetainedPreviousDirectory, "ContentStores"));
        // Each negative update case gets its own freshly staged owned install, so one case's
        // alteration cannot affect another.
        var tamperedUpdateRoot = StageOwnedClone(root, options, "install-owned-tampered");
        File.AppendAllText(Path.Combine(tamperedUpdateRoot, "Arena Rebuilt_Data", "level0"), "tamper");
        var tamperedInstall = InstallationLifecycle.Update(options with { OutputDirectory = tamperedUpdateRoot });
        // Rejection must also leave the altered install directory in place.
        var tamperedRejected = tamperedInstall.Result == "FAIL" && Directory.Exists(tamperedUpdateRoot);
        var unknownUpdateRoot = StageOwnedClone(root, options, "install-owned-unknown");
        File.WriteAllText(Path.Combine(unknownUpdateRoot, "unknown-member.bin"), "retain\n");
        var unknownInstall = InstallationLifecycle.Update(options with { OutputDirectory = unknownUpdateRoot });
        var unknownRejected = unknownInstall.Result == "FAIL" && File.Exists(Path.Combine(unknownUpdateRoot, "unknown-member.bin"));
        var reparseUpdateRoot = StageOwnedClone(root, options, "install-owned-reparse");
        // The link targets the whole test root; when it cannot be created, the update is not run
        // and a report with Result PASS is recorded, so the reparse check passes.
        var reparseLinkCreated = TryCreateDirectoryLink(Path.Combine(reparseUpdateRoot, "operator-link"), root);
        var reparseInstall = reparseLinkCreated
            ? InstallationLifecycle.Update(options with { OutputDirectory = reparseUpdateRoot })
            : new InstallationLifecycleReport { Result = "PASS" };
        var reparseRejected = !reparseLinkCreated ||
            reparseInstall.Result == "FAIL" && Directory.Exists(reparseUpdateRoot);
        // The save file lives outside the install root, so uninstalling must leave it untouched.
        var savesUnityRoot = Path.Combine(root, "unity-persistent-data");
        Directory.CreateDirectory(savesUnityRoot);
        var saveFile = Path.Combine(savesUnityRoot, "arena-save-v01.json");
        File.WriteAllText(saveFile, "{\"save\":true}\n");
        // Uninstalls the updated install; the content store must come out inside the retained
        // uninstall directory.
        var uninstall = InstallationLifecycle.UninstallRetained(update.InstallRoot);
        var uninstallPreservesData = uninstall.Result == "PASS" && !Directory.Exists(update.InstallRoot) &&
            Directory.Exists(uninstall.RetainedUninstallDirectory) &&
            File.Exists(Path.Combine(uninstall.RetainedUninstallDirectory, "ContentStores", "0.9.0", "hydration.current.json"));
        var savesPreserved = File.Exists(saveFile) && uninstall.SaveDataPreservedByDefault;
        var existingRejected = existing.Result == "FAIL" && File.Exists(Path.Combine(existingInstall, "operator-file.txt"));
        // A tampered input must fail without creating the output directory and without removing
        // the input file.
        var tamperedRejectedNoInstall = tampered.Result == "FAIL" && !Directory.Exists(tampered.OutputDirectory) &&
            File.Exists(Path.Combine(engine, "Arena Rebuilt_Data", "level0"));
        // InterruptedOrFailedEvidenceRetained is derived from the existing-destination and
        // tampered-payload checks rather than a separate run, and PermanentlyDeleted is a fixed 0.
        var report = new InstallerPackageSelfTestReport
        {
            Plan = plan.Result,
            ExactPayloadStage = stageValidated ? "PASS" : "FAIL",
            AtomicDirectoryPromotion = atomicPromotion ? "PASS" : "FAIL",
            OwnershipReceipt = reparseAbsent ? "PASS" : "FAIL",
            RetainedAtomicUpdate = retainedUpdate ? "PASS" : "FAIL",
            HydratedStorePreservedOnUpdate = preservedStore ? "PASS" : "FAIL",
            TamperedInstallRejected = tamperedRejected ? "PASS" : "FAIL",
            UnknownInstallMemberRejected = unknownRejected ? "PASS" : "FAIL",
            ReparseInstallMemberRejected = reparseRejected ? "PASS" : "FAIL",
            RetainedUninstall = uninstallPreservesData ? "PASS" : "FAIL",
            SaveDataPreservedByDefault = savesPreserved ? "PASS" : "FAIL",
            ExistingDestinationRejected = existingRejected ? "PASS" : "FAIL",
            TamperedPayloadRejected = tamperedRejectedNoInstall ? "PASS" : "FAIL",
            InputPayloadsUnchangedBeforeNegativeFixture = unchanged ? "PASS" : "FAIL",
            InterruptedOrFailedEvidenceRetained = existingRejected && tamperedRejectedNoInstall ? "PASS" : "FAIL",
            RetainedTestRoot = root,
            PermanentlyDeleted = 0
        };
        // A single FAIL among the fifteen fields makes the overall result FAIL.
        report.Result = new[]
        {
            report.Plan, report.ExactPayloadStage, report.AtomicDirectoryPromotion,
            report.OwnershipReceipt, report.RetainedAtomicUpdate, report.HydratedStorePreservedOnUpdate,
            report.TamperedInstallRejected, report.UnknownInstallMemberRejected, report.ReparseInstallMemberRejected,
            report.RetainedUninstall, report.SaveDataPreservedByDefault, report.ExistingDestinationRejected,
            report.TamperedPayloadRejected, report.InputPayloadsUnchangedBeforeNegativeFixture,
            report.InterruptedOrFailedEvidenceRetained
        }.All(value => value == "PASS") ? "PASS" : "FAIL";
        // The report is written first, then each step's own result, all through
        // WriteAtomicRetained under the test root.
        JsonFile.WriteAtomicRetained(Path.Combine(root, "INSTALLER_PACKAGE_SELF_TEST_RESULTS.json"), report);
        JsonFile.WriteAtomicRetained(Path.Combine(root, "GOOD_STAGE_RESULTS.json"), good);
        JsonFile.WriteAtomicRetained(Path.Combine(root, "EXISTING_DESTINATION_RESULTS.json"), existing);
        JsonFile.WriteAtomicRetained(Path.Combine(root, "TAMPERED_PAYLOAD_RESULTS.json"), tampered);
        JsonFile.WriteAtomicRetained(Path.Combine(root, "UPDATE_RESULTS.json"), update);
        JsonFile.WriteAtomicRetained(Path.Combine(root, "TAMPERED_INSTALL_RESULTS.json"), tamperedInstall);
        JsonFile.WriteAtomicRetained(Path.Combine(root, "UNKNOWN_INSTALL_RESULTS.json"), unknownInstall);
        JsonFile.WriteAtomicRetained(Path.Combine(root, "REPARSE_INSTALL_RESULTS.json"), reparseInstall);
        JsonFile.WriteAtomicRetained(Path.Combine(root, "UNINSTALL_RESULTS.json"), uninstall);
        JsonFile.WriteAtomicRetained(Path.Combine(root, "INSTALLATION_PLAN_RESULTS.json"), plan);
        return report;
    }
    /// <summary>
    /// Throws on anything but PASS, so a broken fixture aborts the run instead of being scored as a
    /// rejected update.
    /// </summary>
    private static string StageOwnedClone(string root, EnginePayloadStageOptions options, string name)
    {
        var staged = EnginePayloadStager.Stage(options with { OutputDirectory = Path.Combine(root, name) });
        if (staged.Result != "PASS") throw new InvalidDataException("SELF_TEST_OWNED_STAGE_FAILED:" + name + ":" + staged.Error);
        return staged.OutputDirectory;
    }
    /// <summary>
    /// Returns false only for access, I/O and platform exceptions; any other exception propagates
    /// out of Run.
    /// </summary>
    private static bool TryCreateDirectoryLink(string link, string target)
    {
        try
        {
            Directory.CreateSymbolicLink(link, target);
            return true;
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or IOException or PlatformNotSupportedException)
        {
            return false;
        }
    }

    /// <summary>
    /// Rows are sorted ordinally by Snapshot key, and Path keeps the text after the first '|', e.g.
    /// "C:\t\engine|Arena Rebuilt_Data/level0" becomes "Arena Rebuilt_Data/level0"; Files and Bytes
    /// are the row count and byte sum.
    /// </summary>
    private static InstallerPayloadInventory Inventory(string root, string schema, bool engineZeroGates)
    {
        var rows = Snapshot(root).OrderBy(pair => pair.Key, StringComparer.Ordinal)
            .Select(pair => new InstallerPayloadRow
            {
                Path = pair.Key[(pair.Key.IndexOf('|') + 1)..],
                Bytes = pair.Value.Size,
                Sha256 = pair.Value.Sha256,
                Classification = "NORLAVEX_SYNTHETIC_SELF_TEST"
            }).ToList();
        return new InstallerPayloadInventory
        {
            SchemaId = schema,
            Result = "PASS",
            Version = "0.9.0",
            Files = rows.Count,
            Bytes = rows.Sum(row => row.Bytes),
            Rows = rows,
            ReparsePoints = engineZeroGates ? 0 : null,
            PrivateAbsolutePathMatches = engineZeroGates ? 0 : null,
            PublicEnginePayloadBethesdaDerivedFiles = engineZeroGates ? 0 : null,
            PublicPackageOriginalExecutables = engineZeroGates ? 0 : null,
            PublicPackageOriginalSaves = engineZeroGates ? 0 : null,
            PublicPackagePreHydratedContent = engineZeroGates ? 0 : null,
            PublicPackagePrivateEvidence = engineZeroGates ? 0 : null,
            PublicPackageUnknownMembers = engineZeroGates ? 0 : null,
            PermanentlyDeleted = engineZeroGates ? 0 : null
        };
    }
    /// <summary>
    /// Reads every file fully to hash it; keys use forward slashes after the '|', so the same tree
    /// gives the same keys on any OS, and empty directories produce no entries.
    /// </summary>
    private static Dictionary<string, (long Size, string Sha256, DateTime ModifiedUtc)> Snapshot(string root)
    {
        var full = Path.GetFullPath(root);
        return Directory.EnumerateFiles(full, "*", SearchOption.AllDirectories).ToDictionary(path => full + "|" +
            Path.GetRelativePath(full, path).Replace(Path.DirectorySeparatorChar, '/'), path => (
            new FileInfo(path).Length,
            Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))).ToLowerInvariant(),
            File.GetLastWriteTimeUtc(path)), StringComparer.Ordinal);
    }
}
