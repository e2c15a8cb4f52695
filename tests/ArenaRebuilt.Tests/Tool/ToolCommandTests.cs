/*
 * Drives the command-line tool end to end through Program.Main, with arguments built by a
 * ToolFixture that holds a made-up game folder, manifests and an install payload under a temporary
 * root. Tests check exit codes and read back the JSON reports that commands write: 0 means
 * success, 2 a failed validation or a blocked gate, and 3 a usage error. Some commands need an
 * earlier step: verify-store, launch-gate and launch need a hydration first, and update-install
 * and uninstall-retained need stage-engine first. The collection keeps these tests from running in
 * parallel with each other, since one of them swaps Console.Error.
 */
using FenviZa.ArenaRebuilt.Tool;
using Xunit;

namespace ArenaRebuilt.Tests.Tool;

/// <summary>
/// One run of each tool command through Program.Main on made-up inputs.
/// </summary>
[Collection("Tool console")]
public sealed class ToolCommandTests : IDisposable
{
    /// <summary>
    /// xUnit creates a class instance per test, so each test gets a fresh fixture, released in
    /// Dispose.
    /// </summary>
    readonly ToolFixture fixture = new();

    public void Dispose() => fixture.Dispose();

    /// <summary>
    /// Puts every output path inside the fixture's root, so tests never share or collide on files.
    /// </summary>
    string Temp(string name) => Path.Combine(fixture.Root, name);

    [Fact]
    public void Help_ExitsZero() => Assert.Equal(0, Program.Main(["help"]));

    [Theory]
    [InlineData("no-such-command")]
    [InlineData("validate", "--manifest", "x.json")]
    public void UnknownCommandOrMissingOption_Exits3WithJsonError(params string[] args)
    {
        var error = new StringWriter();
        var previous = Console.Error;
        // Console.Error is process-wide, so it is restored in finally; without that, a failed
        // assert would leave it redirected for later tests.
        Console.SetError(error);
        try { Assert.Equal(3, Program.Main(args)); }
        finally { Console.SetError(previous); }
        // Even a usage failure is written to standard error as JSON with a FAIL result.
        Assert.Contains("\"result\": \"FAIL\"", error.ToString());
    }

    [Fact]
    public void Detect_ReportsExplicitCandidate()
    {
        // The candidate passed is the game folder, but the report names the fixture's Arena
        // subfolder as the directory found.
        Assert.Equal(0, Program.Main(["detect", "--candidate", fixture.Game, "--report", Temp("detect.json")]));
        var report = JsonFile.Read<SourceDiscoveryReport>(Temp("detect.json"));
        var candidate = Assert.Single(report.Candidates);
        Assert.Equal("EXPLICIT_OR_MANUAL", candidate.DetectionMethod);
        Assert.Equal(fixture.Arena, candidate.ArenaDirectory);
    }

    [Fact]
    public void Validate_PassesThenFailsAfterAFileChanges()
    {
        string[] args = ["validate", "--manifest", fixture.SourceManifest, "--source", fixture.Game, "--report", Temp("validate.json")];
        Assert.Equal(0, Program.Main(args));
        var bsa = Path.Combine(fixture.Arena, "GLOBAL.BSA");
        var bytes = File.ReadAllBytes(bsa);
        // Flipping one byte of GLOBAL.BSA changes its file hash, and the report expects exactly
        // one record hash mismatch as well.
        bytes[10] ^= 0xFF;
        File.WriteAllBytes(bsa, bytes);
        // The same arguments run again now exit 2, and the rewritten report holds the mismatch
        // counts.
        Assert.Equal(2, Program.Main(args));
        var report = JsonFile.Read<SourceValidationReport>(Temp("validate.json"));
        Assert.Equal(1, report.FileHashMismatches);
        Assert.Equal(1, report.BsaRecordHashMismatches);
    }

    [Fact]
    public void ExtractSource_CopiesFilesAndRecords()
    {
        var output = Temp("extract");
        Assert.Equal(0, Program.Main(["extract-source", "--manifest", fixture.SourceManifest, "--source", fixture.Game, "--output", output]));
        Assert.Equal(File.ReadAllBytes(Path.Combine(fixture.Arena, "GLOBAL.BSA")), File.ReadAllBytes(Path.Combine(output, "SelectedFiles", "ARENA", "GLOBAL.BSA")));
        // Each BSA record lands as its own file under BsaRecords; the first one is expected to be
        // 64 bytes.
        Assert.Equal(64, new FileInfo(Path.Combine(output, "BsaRecords", "0000-FIRST.BIN")).Length);
    }

    [Fact]
    public void UnpackAcd_WritesTheLoadImage()
    {
        var output = Temp("acd.bin");
        Assert.Equal(0, Program.Main(["unpack-acd", "--source", Path.Combine(fixture.Arena, "ACD.EXE"), "--output", output]));
        Assert.Equal(ToolFixture.LoadImage, File.ReadAllBytes(output));
    }

    [Fact]
    public void SelfTest_Passes() => Assert.Equal(0, Program.Main(["self-test", "--root", Temp("self-test")]));

    [Theory]
    [InlineData("hydrate")]
    [InlineData("repair")]
    [InlineData("rebuild")]
    [InlineData("change-source")]
    public void StoreOperation_PromotesAVerifiedStore(string command)
    {
        var install = Temp("install");
        Assert.Equal(0, Program.Main(fixture.HydrateArgs(command, install)));
        var report = fixture.Report<HydrationOperationReport>(command);
        Assert.Equal(0, report.BuilderExitCode);
        Assert.Equal(2, report.Verification.VerifiedRequiredHydratedContentIds);
        Assert.True(File.Exists(Path.Combine(install, "ContentStores", "0.9.0", "hydration.current.json")));
        Assert.True(File.Exists(Path.Combine(report.PromotedStoreDirectory, "Hydrated", "Registries", "second-record.json")));
    }

    [Fact]
    public void VerifyStagedStore_PassesOnAHydratedStore()
    {
        // Hydrate returns its operation report, which carries the promoted store's path to verify
        // directly.
        var store = fixture.Hydrate(Temp("install")).PromotedStoreDirectory;
        Assert.Equal(0, Program.Main(["verify-staged-store", "--store", store, .. fixture.StoreArgs]));
    }

    [Fact]
    public void VerifyStore_PassesOnTheCurrentStore()
    {
        fixture.Hydrate(Temp("install"));
        // Unlike verify-staged-store, this finds the store through the install root's current
        // pointer.
        Assert.Equal(0, Program.Main(["verify-store", "--install-root", Temp("install"), .. fixture.StoreArgs]));
    }

    [Fact]
    public void LaunchGate_BlocksBeforeHydrationAndAllowsAfter()
    {
        var install = Temp("install");
        string[] args = ["launch-gate", "--install-root", install, .. fixture.StoreArgs, "--report", Temp("gate.json")];
        // Before any hydration the gate exits 2 with a BLOCKED report; the same arguments pass
        // once Hydrate has run.
        Assert.Equal(2, Program.Main(args));
        Assert.Equal("BLOCKED", JsonFile.Read<LaunchGateReport>(Temp("gate.json")).Result);
        fixture.Hydrate(install);
        Assert.Equal(0, Program.Main(args));
        Assert.True(JsonFile.Read<LaunchGateReport>(Temp("gate.json")).LaunchAllowed);
    }

    [Fact]
    public void Launch_StartsTheGameWithItsArguments()
    {
        var install = Temp("install");
        fixture.Hydrate(install);
        var marker = Temp("game-ran.txt");
        string game;
        // A platform script stands in for the game, writing its first two arguments to the marker
        // file so the test can see what launch passed on.
        if (OperatingSystem.IsWindows())
        {
            game = Temp("game.cmd");
            File.WriteAllText(game, $"@echo %1 %2> \"{marker}\"\r\n");
        }
        else
        {
            game = Temp("game.sh");
            File.WriteAllText(game, $"#!/bin/sh\necho \"$1 $2\" > '{marker}'\n");
            // The shell script must be executable to be started directly as the game.
            File.SetUnixFileMode(game, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
        // With --wait the test expects the report to carry the game's exit code, which a launch
        // that returned at once could not report.
        Assert.Equal(0, Program.Main(["launch", "--install-root", install, .. fixture.StoreArgs, "--game", game,
            "--game-arg", "one", "--game-arg", "two", "--wait", "--report", Temp("launch.json")]));
        var report = JsonFile.Read<LaunchGateReport>(Temp("launch.json"));
        Assert.True(report.GameStarted);
        Assert.Equal(0, report.GameExitCode);
        // Trim drops the line ending that both scripts' echo appends.
        Assert.Equal("one two", File.ReadAllText(marker).Trim());
    }

    [Fact]
    public void HydrationSelfTest_Passes() => Assert.Equal(0, Program.Main(["hydration-self-test", "--root", Temp("hydration-self-test")]));

    [Fact]
    public void PlanInstall_PassesWithoutWriting()
    {
        var output = Temp("install-plan");
        Assert.Equal(0, Program.Main(fixture.InstallerArgs("plan-install", output)));
        // A plan only checks; the output folder must not exist afterwards.
        Assert.False(Directory.Exists(output));
    }

    [Fact]
    public void StageEngine_InstallsThePayload()
    {
        var output = Temp("installed");
        Assert.Equal(0, Program.Main(fixture.InstallerArgs("stage-engine", output)));
        Assert.True(File.Exists(Path.Combine(output, "Arena Rebuilt.exe")));
    }

    [Fact]
    public void StageEngine_AcceptsAnOutputFolderTypedWithATrailingSeparator()
    {
        var output = Temp("installed");
        // The trailing separator must not change where the payload lands: the executable is
        // checked under the plain path.
        Assert.Equal(0, Program.Main(fixture.InstallerArgs("stage-engine", output + Path.DirectorySeparatorChar)));
        Assert.True(File.Exists(Path.Combine(output, "Arena Rebuilt.exe")));
    }

    [Fact]
    public void UpdateInstall_UpdatesAnOwnedInstall()
    {
        var output = Temp("installed");
        Assert.Equal(0, Program.Main(fixture.InstallerArgs("stage-engine", output)));
        // The update runs over the install that stage-engine just made, and its report must read
        // PASS.
        Assert.Equal(0, Program.Main(fixture.InstallerArgs("update-install", output)));
        Assert.Equal("PASS", fixture.Report<InstallationLifecycleReport>("update-install").Result);
    }

    [Fact]
    public void UninstallRetained_PassesOnAnOwnedInstall()
    {
        var output = Temp("installed");
        Assert.Equal(0, Program.Main(fixture.InstallerArgs("stage-engine", output)));
        // Uninstalling keeps retained data and is expected to succeed only because stage-engine
        // made the install owned.
        Assert.Equal(0, Program.Main(["uninstall-retained", "--install-root", output]));
    }

    [Fact]
    public void InstallerPackageSelfTest_Passes() => Assert.Equal(0, Program.Main(["installer-package-self-test", "--root", Temp("installer-self-test")]));
}
