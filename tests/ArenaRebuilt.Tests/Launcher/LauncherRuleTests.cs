/*
 * Exercises the launcher's own rule classes directly, without running a process, against files
 * made in a unique temp root that is created per test and removed afterwards. Package() and
 * MakeSource() build the package folder and a three-file ARENA source. Receipt() issues a receipt
 * over that source with real SHA-256 hashes and captured file stamps, but its manifest hashes are
 * not the pinned ones, so any step that checks receipt identity refuses it. WritePointer
 * serializes a pointer into GameFiles/direct-source.json for ValidatePrepared. Each test changes
 * one input, such as a hash's case, a file's timestamp or contents, or a pointer's schema, and
 * checks the exact error text.
 */
using System.Security.Cryptography;
using System.Text.Json;
using FenviZa.ArenaRebuilt.Bootstrap;
using Xunit;

namespace ArenaRebuilt.Tests.Launcher;

/// <summary>
/// The rules the launcher's jobs rest on, through its own classes compiled for net10.0: the
/// prepared-state policy, the selection state, the validation receipt, and the pointer and launch
/// checks in DirectSourcePreparation. The files are made up in a temp folder.
/// </summary>
public sealed class LauncherRuleTests : IDisposable
{
    readonly string root = Path.Combine(Path.GetTempPath(), "arena-launcher-rules", Guid.NewGuid().ToString("N"));

    public LauncherRuleTests() => Directory.CreateDirectory(root);

    public void Dispose()
    {
        try { Directory.Delete(root, true); } catch (IOException) { }
    }

    /// <summary>
    /// Only the row with all four inputs true gives Ready with no preparation needed, and all four
    /// false gives Unprepared. Every other row here, including cache evidence without a valid
    /// reference, gives RepairRequired.
    /// </summary>
    [Theory]
    [InlineData(true, true, true, true, "Ready", false)]
    [InlineData(false, false, false, false, "Unprepared", true)]
    [InlineData(false, true, false, false, "RepairRequired", true)]
    [InlineData(true, false, false, false, "RepairRequired", true)]
    [InlineData(true, true, true, false, "RepairRequired", true)]
    public void PreparedStatePolicy_ReusesOnlyAValidPointerOfThisSource(
        bool referenceValid, bool cacheEvidence, bool preparedValid, bool preparedComplete, string phase, bool preparationRequired)
    {
        var decision = LauncherPreparedStatePolicyV01.Assess(referenceValid, cacheEvidence, preparedValid, preparedComplete);

        Assert.Equal(phase, decision.Phase.ToString());
        Assert.Equal(preparationRequired, decision.PreparationRequired);
    }

    [Fact]
    public void ValidationState_DropsAResultForAnEarlierSelection()
    {
        var state = new LauncherSourceValidationStateV01();
        state.SelectSource("/games/first");
        // The attempt value ties a completion to the selection that was active when validation
        // began.
        var attempt = state.BeginValidation();
        // Changing the selection while validation is running makes the pending attempt stale.
        state.SelectSource("/games/second");

        // The successful result for the stale attempt is dropped, so the state stays at Selected
        // and play is refused for the new folder.
        state.CompleteValidation(attempt, true, string.Empty);

        Assert.Equal(LauncherSourceValidationPhaseV01.Selected, state.Phase);
        Assert.False(state.CanPlay("/games/second"));
    }

    [Fact]
    public void ValidationState_AllowsOnePlayOnlyForTheValidatedFolder()
    {
        var state = new LauncherSourceValidationStateV01();
        // The folder is selected with a trailing slash, and play is later asked for without it, so
        // the comparison must accept that difference.
        state.SelectSource("/games/arena/");
        state.CompleteValidation(state.BeginValidation(), true, string.Empty);

        Assert.False(state.CanPlay("/games/other"));
        Assert.True(state.TryBeginPlay("/games/arena"));
        // A second start for the same validated folder is refused, so one validation allows only
        // one play.
        Assert.False(state.TryBeginPlay("/games/arena"));
    }

    [Fact]
    public void Receipt_RefusesAnUppercaseHash()
    {
        var source = MakeSource();
        // Sixty-four uppercase A characters are rejected because hashes must be lowercase hex, the
        // form Receipt's Hash produces.
        var error = Assert.Throws<InvalidDataException>(() => Receipt(source, startMif: new string('A', 64)));
        Assert.Equal("START_MIF_HASH_INVALID", error.Message);
    }

    [Fact]
    public void Receipt_FastRecheckFailsWhenAValidatedFileChanges()
    {
        var receipt = Receipt(MakeSource());
        // Only the write time changes. The fast recheck compares the stored stamps and reports the
        // file by its ARENA/ relative name.
        File.SetLastWriteTimeUtc(Path.Combine(receipt.SourceRoot, "START.MIF"), new DateTime(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc));

        Assert.False(receipt.TryRecheckFast(Package(), receipt.SourceRoot, out var failure));
        Assert.Equal("VALIDATED_SOURCE_FILE_METADATA_CHANGED:ARENA/START.MIF", failure);
    }

    [Fact]
    public void ValidatePrepared_PointerDefaultsPassTheIdentityCheckButAnUnpinnedManifestFails()
    {
        var package = Package();
        // The other pointer fields keep their defaults, which pass the identity check; only the
        // manifest hash differs from DirectSourcePreparation.SourceManifestSha256.
        WritePointer(package, new DirectSourcePointerV01 { SourceManifestSha256 = new string('a', 64) });

        var report = DirectSourcePreparation.ValidatePrepared(package);

        Assert.Equal("FAIL", report.Result);
        Assert.Equal("InvalidDataException:DIRECT_SOURCE_POINTER_MANIFEST_MISMATCH", report.Error);
    }

    [Fact]
    public void ValidatePrepared_RefusesAPointerOfAnotherSchema()
    {
        var package = Package();
        // The manifest hash here is the pinned one, so the schema id alone causes the refusal.
        WritePointer(package, new DirectSourcePointerV01 { SchemaId = "ANOTHER_POINTER", SourceManifestSha256 = DirectSourcePreparation.SourceManifestSha256 });

        var report = DirectSourcePreparation.ValidatePrepared(package);

        Assert.Equal("InvalidDataException:DIRECT_SOURCE_POINTER_IDENTITY_MISMATCH", report.Error);
    }

    [Fact]
    public void Prepare_RefusesAReceiptNotFromThePinnedManifest()
    {
        var receipt = Receipt(MakeSource());

        // The receipt's manifest hashes are b and c repeated, not the pinned value.
        var report = DirectSourcePreparation.Prepare(receipt, Package());

        Assert.Equal("FAIL", report.Result);
        Assert.Equal("InvalidDataException:VALIDATED_SOURCE_RECEIPT_IDENTITY_MISMATCH", report.Error);
        // No GameFiles folder is created when the receipt is refused.
        Assert.False(Directory.Exists(Path.Combine(Package(), "GameFiles")));
    }

    [Fact]
    public void LaunchGame_RehashesTheCriticalFilesEvenWhenTheirMetadataIsUnchanged()
    {
        var receipt = Receipt(MakeSource());
        var startMif = Path.Combine(receipt.SourceRoot, "START.MIF");
        var written = File.GetLastWriteTimeUtc(startMif);
        // The new contents have the same 15-byte length as the old ones, and the next line
        // restores the write time. Size and timestamp therefore look unchanged, so only a rehash
        // can detect the change.
        File.WriteAllBytes(startMif, "START-MIF-BYTEZ"u8.ToArray());
        File.SetLastWriteTimeUtc(startMif, written);

        var error = Assert.Throws<InvalidDataException>(() => DirectSourcePreparation.LaunchGame(Package(), receipt));

        Assert.Equal("VALIDATED_SOURCE_CRITICAL_HASH_CHANGED:START.MIF", error.Message);
    }

    [Fact]
    public void ResolvePackageRoot_AcceptsThePackageOrOneLevelBelowIt()
    {
        var package = Package();
        // An empty file with the engine executable's name is enough to mark this folder as the
        // package root.
        File.WriteAllBytes(Path.Combine(package, DirectSourcePreparation.EngineExecutableName), []);
        var launcherFolder = Directory.CreateDirectory(Path.Combine(package, "Launcher")).FullName;

        // From the Launcher child folder, resolution climbs one level to the package. A folder
        // outside the package with no marker throws.
        Assert.Equal(package, DirectSourcePreparation.ResolvePackageRoot(launcherFolder));
        Assert.Throws<DirectoryNotFoundException>(() => DirectSourcePreparation.ResolvePackageRoot(Path.Combine(root, "elsewhere")));
    }

    /// <summary>
    /// CreateDirectory returns the existing folder when called again, so every call yields the same
    /// package path.
    /// </summary>
    string Package() => Directory.CreateDirectory(Path.Combine(root, "package")).FullName;

    string MakeSource()
    {
        var arena = Directory.CreateDirectory(Path.Combine(root, "source", "ARENA")).FullName;
        File.WriteAllBytes(Path.Combine(arena, "START.MIF"), "START-MIF-BYTES"u8.ToArray());
        File.WriteAllBytes(Path.Combine(arena, "GLOBAL.BSA"), "GLOBAL-BSA-BYTES"u8.ToArray());
        File.WriteAllBytes(Path.Combine(arena, "ACD.EXE"), "ACD-EXE-BYTES"u8.ToArray());
        return arena;
    }

    /// <summary>
    /// A receipt for the made-up source with its real file hashes, as validation would issue it
    /// from a manifest; the manifest hash here is not the pinned one.
    /// </summary>
    LauncherValidatedSourceReceiptV01 Receipt(string arena, string startMif = null)
    {
        // Lowercase hex SHA-256 of the file's current bytes, the form the receipt accepts.
        string Hash(string name) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Path.Combine(arena, name)))).ToLowerInvariant();
        // Stamp names carry the ARENA/ prefix that the fast recheck reports in its failure
        // messages.
        var stamps = new[] { "START.MIF", "GLOBAL.BSA", "ACD.EXE" }
            .Select(name => LauncherSourceFileStampV01.Capture("ARENA/" + name, Path.Combine(arena, name)));
        // When startMif is given, it replaces the real START.MIF hash, so the receipt
        // constructor's hash format check can be exercised.
        return new LauncherValidatedSourceReceiptV01(
            Package(), arena, new string('b', 64), new string('c', 64),
            startMif ?? Hash("START.MIF"), Hash("GLOBAL.BSA"), Hash("ACD.EXE"),
            3, 45, 3, stamps);
    }

    static void WritePointer(string package, DirectSourcePointerV01 pointer)
    {
        var gameFiles = Directory.CreateDirectory(Path.Combine(package, "GameFiles")).FullName;
        // Written with snake_case_lower property names into GameFiles/direct-source.json, the
        // pointer location ValidatePrepared reads in these tests.
        File.WriteAllText(Path.Combine(gameFiles, "direct-source.json"),
            JsonSerializer.Serialize(pointer, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower }));
    }
}
