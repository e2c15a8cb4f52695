/*
 * Builds a throwaway game source, its manifests and installer inputs in a unique temp folder, then
 * hands the tests argument arrays and report readers for the tool's commands. The constructor
 * writes the two source files first, then three manifests that hash those bytes, and last the
 * requirements file that pins the hashes of those three manifests, so this order has to be kept.
 * Hydrate and Report read back the JSON report whose path HydrateArgs and InstallerArgs derive
 * from the command name. Dispose removes the whole folder.
 */
using System.Security.Cryptography;
using FenviZa.ArenaRebuilt.Tool;
using Xunit;

namespace ArenaRebuilt.Tests.Tool;

/// <summary>
/// A made-up Arena source (ARENA/GLOBAL.BSA with two records, ARENA/ACD.EXE) and the manifests that
/// pin it, in a fresh temp folder. Nothing here is original game data.
/// </summary>
public sealed class ToolFixture : IDisposable
{
    public string Root { get; }
    public string Game => Path.Combine(Root, "game");
    public string Arena => Path.Combine(Game, "ARENA");
    public string Inputs => Path.Combine(Root, "inputs");
    public string SourceManifest => Path.Combine(Inputs, "source-manifest.json");
    public string RuntimeRegistry => Path.Combine(Inputs, "runtime-registry.json");
    public string TargetManifest => Path.Combine(Inputs, "target-manifest.json");
    public string Requirements => Path.Combine(Inputs, "requirements.json");
    public static readonly byte[] LoadImage = "made-up load image bytes"u8.ToArray();

    public ToolFixture()
    {
        // The GUID in "N" format is 32 hex digits with no hyphens, so each fixture instance gets
        // its own folder and parallel or repeated runs do not share files.
        Root = Path.Combine(Path.GetTempPath(), "arena-tool-tests", Guid.NewGuid().ToString("N"));
        // Creating Arena also creates Game and Root, because Directory.CreateDirectory makes every
        // missing parent.
        Directory.CreateDirectory(Arena);
        Directory.CreateDirectory(Inputs);
        // The cast to byte wraps at 256, so the 512 bytes are 0–255 twice; record 0 is bytes 0–63
        // and record 1 is bytes 128–227, each hashed below from the same array.
        var bsa = Enumerable.Range(0, 512).Select(value => (byte)value).ToArray();
        var exe = DosExecutable(LoadImage, packed: false);
        File.WriteAllBytes(Path.Combine(Arena, "GLOBAL.BSA"), bsa);
        File.WriteAllBytes(Path.Combine(Arena, "ACD.EXE"), exe);
        JsonFile.WriteAtomicRetained(SourceManifest, new SourceValidationManifest
        {
            Version = "0.9.0",
            SourceReadOnly = true,
            AcceptedContentIdentity = "MADE_UP_TEST_SOURCE",
            SelectedSourceFileCount = 2,
            RequiredSelectedSourceFileCount = 2,
            SelectedSourceFiles =
            [
                new() { SourceFileId = "BSA", RelativePath = "ARENA/GLOBAL.BSA", Bytes = bsa.Length, Sha256 = Hash(bsa), RequiredForHydration = true },
                new() { SourceFileId = "ACD", RelativePath = "ARENA/ACD.EXE", Bytes = exe.Length, Sha256 = Hash(exe), RequiredForHydration = true }
            ],
            GlobalBsa = new GlobalBsaRequirement
            {
                Sha256 = Hash(bsa),
                RequiredRecordCount = 2,
                Records =
                [
                    new() { RecordIndex = 0, RecordName = "FIRST.BIN", RecordOffset = 0, RecordLength = 64, SourceRecordId = "REC-0", Sha256 = Hash(bsa[..64]) },
                    new() { RecordIndex = 1, RecordName = "SECOND.BIN", RecordOffset = 128, RecordLength = 100, SourceRecordId = "REC-1", Sha256 = Hash(bsa[128..228]) }
                ]
            }
        });
        // The engine hash comes from a literal and not from any file, and its row is marked as not
        // needing hydration, so nothing in the source has to produce it.
        string first = Hash(bsa[..64]), second = Hash(bsa[128..228]), engine = Hash("engine"u8.ToArray());
        JsonFile.WriteAtomicRetained(RuntimeRegistry, new PublicRuntimeContentRegistry
        {
            Version = "0.9.0",
            RuntimeContentIdCount = 3,
            RequiredRuntimeContentIdCount = 3,
            Rows =
            [
                Row("ID-FIRST", true, first, "Hydrated/first.bin"),
                Row("ID-SECOND", true, second, "Registry:SECOND_RECORD"),
                Row("ID-ENGINE", false, engine, "Engine/X")
            ]
        });
        JsonFile.WriteAtomicRetained(TargetManifest, new PublicHydratorContentManifest
        {
            Version = "0.9.0",
            TargetCount = 3,
            Targets = [Target("Hydrated/first.bin", "ID-FIRST", first), Target("Registry:SECOND_RECORD", "ID-SECOND", second), Target("Engine/X", "ID-ENGINE", engine)]
        });
        // The verification block hashes the three manifests already on disk, so it has to be
        // written after them; changing any of those files later breaks the pin, which the rule
        // tests rely on.
        JsonFile.WriteAtomicRetained(Requirements, new PublicContentHydrationRequirements
        {
            Version = "0.9.0",
            RequiredRuntimeContentIds = 3,
            HydrateOrImportRuntimeContentIds = 2,
            EngineOrTdsRuntimeContentIds = 1,
            SourceReadOnly = true,
            Verification = new PublicHydrationVerificationContract
            {
                SourceManifestSha256 = HydrationFileSystem.Sha256(SourceManifest),
                RuntimeRegistrySha256 = HydrationFileSystem.Sha256(RuntimeRegistry),
                TargetManifestSha256 = HydrationFileSystem.Sha256(TargetManifest)
            }
        });
    }

    /// <summary>
    /// The stand-in builder (stubs/ArenaContentBuilder), copied beside the tests by its project
    /// reference.
    /// </summary>
    public static string Builder => Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "ArenaContentBuilder.exe" : "ArenaContentBuilder");

    /// <summary>
    /// The report path is Root plus the command name plus "-report.json", which is the same path
    /// Report&lt;T&gt; reads back.
    /// </summary>
    public string[] HydrateArgs(string command, string installRoot) =>
    [
        command, "--source", Game, "--install-root", installRoot, "--requirements", Requirements,
        "--source-manifest", SourceManifest, "--runtime-registry", RuntimeRegistry, "--target-manifest", TargetManifest,
        "--builder", Builder, "--report", Path.Combine(Root, command + "-report.json")
    ];

    public string[] StoreArgs => ["--runtime-registry", RuntimeRegistry, "--target-manifest", TargetManifest];

    /// <summary>
    /// Hydrates installRoot through the tool and returns the operation report.
    /// </summary>
    public HydrationOperationReport Hydrate(string installRoot)
    {
        // The exit code is checked before the report is read, so a failing run stops here with the
        // exit code rather than with a later error about report contents.
        Assert.Equal(0, Program.Main(HydrateArgs("hydrate", installRoot)));
        return JsonFile.Read<HydrationOperationReport>(Path.Combine(Root, "hydrate-report.json"));
    }

    /// <summary>
    /// An engine payload and installer runtime with their inventories, as plan-install,
    /// stage-engine and update-install take them.
    /// </summary>
    public string[] InstallerArgs(string command, string output)
    {
        var engine = Path.Combine(Root, "engine-input");
        var runtime = Path.Combine(Root, "runtime-input");
        // Only the engine folder is checked, so the payloads and inventories are built on the
        // first call and reused unchanged by every later call on the same fixture.
        if (!Directory.Exists(engine))
        {
            Directory.CreateDirectory(Path.Combine(engine, "Arena Rebuilt_Data"));
            Directory.CreateDirectory(Path.Combine(runtime, "manifests"));
            File.WriteAllText(Path.Combine(engine, "Arena Rebuilt.exe"), "made-up engine executable");
            File.WriteAllText(Path.Combine(engine, "Arena Rebuilt_Data", "level0"), "made-up scene");
            File.WriteAllText(Path.Combine(runtime, "ArenaRebuilt.Tool.exe"), "made-up tool");
            File.WriteAllText(Path.Combine(runtime, "ArenaRebuilt.Hydrator.exe"), "made-up hydrator");
            // Each runtime manifest holds just an empty JSON object.
            foreach (var name in new[] { "PUBLIC_CONTENT_HYDRATION_REQUIREMENTS", "PUBLIC_HYDRATOR_CONTENT_MANIFEST", "PUBLIC_RUNTIME_CONTENT_ID_REGISTRY", "PUBLIC_SOURCE_VALIDATION_MANIFEST" })
                File.WriteAllText(Path.Combine(runtime, "manifests", name + ".json"), "{}\n");
            // Both inventories sit in Root, outside the folders they list, so they never appear as
            // rows in themselves; they are written after every payload file so the recorded sizes
            // and hashes match.
            JsonFile.WriteAtomicRetained(Path.Combine(Root, "engine-inventory.json"), Inventory(engine, "ARENA_REBUILT_0_9_0_PUBLIC_ENGINE_WINDOWS_PAYLOAD_INVENTORY_V02", true));
            JsonFile.WriteAtomicRetained(Path.Combine(Root, "runtime-inventory.json"), Inventory(runtime, "ARENA_REBUILT_0_9_0_INSTALLER_RUNTIME_PAYLOAD_INVENTORY_V01", false));
        }
        return
        [
            command, "--engine-payload", engine, "--engine-inventory", Path.Combine(Root, "engine-inventory.json"),
            "--installer-runtime", runtime, "--installer-runtime-inventory", Path.Combine(Root, "runtime-inventory.json"),
            "--output", output, "--report", Path.Combine(Root, command + "-report.json")
        ];
    }

    public T Report<T>(string command) => JsonFile.Read<T>(Path.Combine(Root, command + "-report.json"));

    /// <summary>
    /// A DOS executable: a four-paragraph MZ header, then the load image. A packed one carries the
    /// PKLITE mark where PKLITE writes it (offset 0x1E).
    /// </summary>
    public static byte[] DosExecutable(byte[] image, bool packed)
    {
        // The 64 header bytes are zero apart from the signature, the paragraph count at offset 8
        // (4 × 16 = 64) and, when packed, the mark.
        var header = new byte[64];
        header[0] = (byte)'M';
        header[1] = (byte)'Z';
        header[8] = 4;
        if (packed) "PKLITE Copr."u8.CopyTo(header.AsSpan(0x1E));
        return [.. header, .. image];
    }

    /// <summary>
    /// Gives the 64-character lowercase hex form of the SHA-256 digest, which is the form the
    /// manifests store.
    /// </summary>
    public static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    /// <summary>
    /// Every row is marked REQUIRED_RUNTIME; only the hydrated flag, hash and target path differ.
    /// </summary>
    static PublicRuntimeContentRow Row(string id, bool hydrated, string hash, string target) => new()
    {
        RuntimeContentId = id, RequiredOptional = "REQUIRED_RUNTIME", HydrationRequired = hydrated,
        NormalizedHash = hash, TargetHydratedContentIdPath = target
    };

    static PublicHydrationTarget Target(string target, string id, string hash) => new()
    {
        TargetHydratedContentIdPath = target, Required = true,
        RuntimeReferences = [new() { RuntimeContentId = id, NormalizedHash = hash }]
    };

    static InstallerPayloadInventory Inventory(string root, string schema, bool engine)
    {
        // Paths are made relative to the payload root with forward slashes and sorted ordinally,
        // so the rows do not depend on enumeration order or on the platform separator.
        var rows = Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
            .Select(path => new InstallerPayloadRow
            {
                Path = Path.GetRelativePath(root, path).Replace(Path.DirectorySeparatorChar, '/'),
                Bytes = new FileInfo(path).Length,
                Sha256 = HydrationFileSystem.Sha256(path),
                Classification = "MADE_UP_TEST"
            }).OrderBy(row => row.Path, StringComparer.Ordinal).ToList();
        // The engine inventory sets every audit count to zero, while the runtime inventory leaves
        // them null.
        int? zero = engine ? 0 : null;
        return new InstallerPayloadInventory
        {
            SchemaId = schema, Result = "PASS", Files = rows.Count, Bytes = rows.Sum(row => row.Bytes), Rows = rows,
            ReparsePoints = zero, PrivateAbsolutePathMatches = zero, PublicEnginePayloadBethesdaDerivedFiles = zero,
            PublicPackageOriginalExecutables = zero, PublicPackageOriginalSaves = zero, PublicPackagePreHydratedContent = zero,
            PublicPackagePrivateEvidence = zero, PublicPackageUnknownMembers = zero, PermanentlyDeleted = zero
        };
    }

    public void Dispose()
    {
        // Only IO and access errors are swallowed, so a file that is still locked leaves the temp
        // folder behind rather than failing the test.
        try { Directory.Delete(Root, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
