/*
 * Checks single rules of the tool in isolation: path containment, merging of source folders,
 * refusal of manifests or sources that no longer match their pins, tolerance of a leftover failed
 * staging folder, store verification, the launch gate and the unpacker's need for a decoder. Every
 * test gets a fresh fixture and breaks one file or input before calling the tool, then asserts the
 * exit code, the report fields or the exception. The collection attribute keeps these tests from
 * running in parallel with others in the same collection.
 */
using FenviZa.ArenaRebuilt.Tool;
using Xunit;

namespace ArenaRebuilt.Tests.Tool;

/// <summary>
/// Rules of the tool's own classes: paths stay under their root, pinned hashes are enforced, a
/// changed store fails verification, a folder and its ARENA folder are one source.
/// </summary>
[Collection("Tool console")]
public sealed class ToolRuleTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so every test gets its own fixture folder,
    /// which Dispose deletes.
    /// </summary>
    readonly ToolFixture fixture = new();

    public void Dispose() => fixture.Dispose();

    /// <summary>
    /// The cases are parent traversal, traversal after a descent, and rooted paths in both Unix and
    /// drive-letter form.
    /// </summary>
    [Theory]
    [InlineData("../outside.bin")]
    [InlineData("Hydrated/../../outside.bin")]
    [InlineData("/etc/passwd")]
    [InlineData("C:/Windows/win.ini")]
    public void SafeChildPath_RefusesRootedAndEscapingPaths(string relative)
    {
        Assert.Throws<InvalidDataException>(() => HydrationFileSystem.SafeChildPath(fixture.Root, relative));
    }

    [Fact]
    public void SafeChildPath_ResolvesUnderTheRoot()
    {
        // The input uses a backslash while the expected value uses the platform separator, so
        // SafeChildPath has to normalise separators on every platform.
        Assert.Equal(Path.Combine(fixture.Root, "Hydrated", "a.bin"), HydrationFileSystem.SafeChildPath(fixture.Root, "Hydrated\\a.bin"));
    }

    [Fact]
    public void Discover_MergesAFolderWithItsArenaFolder()
    {
        // Passing the game folder and its own ARENA subfolder has to yield one candidate, not two.
        var report = ArenaSourceDiscovery.Discover([fixture.Game, fixture.Arena]);
        var candidate = Assert.Single(report.Candidates);
        Assert.True(candidate.GlobalBsaPresent);
        Assert.Equal("CANDIDATES_FOUND", report.Result);
    }

    [Fact]
    public void Hydrate_RefusesAManifestThatDiffersFromItsPinnedHash()
    {
        // A trailing space leaves the JSON meaning unchanged, so only the pinned hash in the
        // requirements file can detect the edit.
        File.AppendAllText(fixture.RuntimeRegistry, " ");
        var install = Path.Combine(fixture.Root, "install");
        Assert.Equal(2, Program.Main(fixture.HydrateArgs("hydrate", install)));
        var report = fixture.Report<HydrationOperationReport>("hydrate");
        Assert.Contains("runtime registry hash mismatch", report.Error);
        // A null builder exit code shows the run stopped before the builder was started.
        Assert.Null(report.BuilderExitCode);
    }

    [Fact]
    public void Hydrate_RefusesASourceThatFailsValidation()
    {
        // One extra byte changes both the size and the hash recorded in the source manifest.
        File.AppendAllText(Path.Combine(fixture.Arena, "ACD.EXE"), "x");
        Assert.Equal(2, Program.Main(fixture.HydrateArgs("hydrate", Path.Combine(fixture.Root, "install"))));
        Assert.Equal("FAIL", fixture.Report<HydrationOperationReport>("hydrate").SourceValidation);
    }

    [Fact]
    public void Hydrate_LeavesAFailedStagingWithMoreThan128LogsAndStillSucceeds()
    {
        var install = Path.Combine(fixture.Root, "install");
        // The staging path is install/ContentStores/0.9.0/.staging- plus the transaction ID, and
        // 129 logs is one more than 128.
        const string transaction = "20000101T000000Z-aaaaaaaaaaaa";
        var stage = Path.Combine(install, "ContentStores", "0.9.0", ".staging-" + transaction);
        var logs = Path.Combine(stage, "PrivateWork", "orchestrator-logs");
        Directory.CreateDirectory(logs);
        for (int i = 0; i < 129; i++) File.WriteAllText(Path.Combine(logs, i + ".log"), "log");
        JsonFile.WriteAtomicRetained(Path.Combine(stage, "hydration-attempt.json"), new HydrationOperationReport
        {
            Result = "FAIL", Operation = "HYDRATE", TransactionId = transaction, SourceValidation = "PASS",
            StagingDirectory = stage, StagingPreserved = true
        });
        fixture.Hydrate(install);
        // After a successful hydration the earlier failed staging folder is still present.
        Assert.True(Directory.Exists(stage));
    }

    [Fact]
    public void Verify_FailsWhenAHydratedFileChanges()
    {
        var store = fixture.Hydrate(Path.Combine(fixture.Root, "install")).PromotedStoreDirectory;
        // A single appended byte should count as exactly one artifact failure.
        File.AppendAllText(Path.Combine(store, "Hydrated", "first.bin"), "x");
        var report = HydratedStoreVerifier.Verify(store, fixture.RuntimeRegistry, fixture.TargetManifest);
        Assert.Equal("FAIL", report.Result);
        Assert.Equal(1, report.ArtifactFailures);
    }

    [Fact]
    public void LaunchGate_BlocksWhenTheCurrentStoreNoLongerVerifies()
    {
        var install = Path.Combine(fixture.Root, "install");
        var store = fixture.Hydrate(install).PromotedStoreDirectory;
        File.Delete(Path.Combine(store, "Hydrated", "first.bin"));
        var report = HydrationLaunchGate.Evaluate(install, fixture.RuntimeRegistry, fixture.TargetManifest, null, null, false, false);
        Assert.Equal("BLOCKED", report.Result);
        Assert.False(report.LaunchAllowed);
    }

    [Fact]
    public void UnpackAcd_PackedExecutableNeedsThePinnedDecoder()
    {
        var packed = Path.Combine(fixture.Root, "PACKED.EXE");
        File.WriteAllBytes(packed, ToolFixture.DosExecutable(ToolFixture.LoadImage, packed: true));
        var output = Path.Combine(fixture.Root, "packed.bin");
        // Without the decoder the unpacker throws FileNotFoundException, and the output file must
        // not have been created.
        Assert.Throws<FileNotFoundException>(() => ArenaExeUnpacker.Unpack(packed, output));
        Assert.False(File.Exists(output));
    }
}
