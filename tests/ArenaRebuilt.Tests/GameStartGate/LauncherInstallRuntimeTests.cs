/*
 * Checks the launcher's install validation on throwaway folders under the system temp directory: a
 * blank path, a parent folder holding a partial ARENA subfolder, and a folder with every required
 * name filled with zero bytes. Each test instance gets its own unique root, which the constructor
 * creates and Dispose deletes.
 */
using TesArenaRemake.UnityPrototype.GameStart;
using Xunit;

namespace ArenaRebuilt.Tests.GameStartGate;

/// <summary>
/// The in-game launcher's check of an original Arena folder, on made-up folders: nothing here is
/// the supported executable, so nothing is playable.
/// </summary>
public sealed class LauncherInstallRuntimeTests : IDisposable
{
    readonly string root = Path.Combine(Path.GetTempPath(), "arena-install-tests", Guid.NewGuid().ToString("N"));

    public LauncherInstallRuntimeTests() => Directory.CreateDirectory(root);

    public void Dispose()
    {
        // An IOException during cleanup is swallowed, so a locked or already removed temp folder
        // does not fail a test that passed.
        try { Directory.Delete(root, true); } catch (IOException) { }
    }

    [Fact]
    public void ABlankPath_AsksForTheOriginalFolder()
    {
        // The path is two spaces, so a whitespace-only path is treated the same as an empty one.
        var result = ArenaLauncherInstallRuntimeV01.Validate("  ");

        Assert.False(result.CanPlay);
        Assert.Equal("ORIGINAL_ARENA_PATH_REQUIRED", result.Disposition);
    }

    [Fact]
    public void AParentFolder_ResolvesToItsArenaFolderAndListsWhatIsMissing()
    {
        var arena = Directory.CreateDirectory(Path.Combine(root, "ARENA")).FullName;
        File.WriteAllBytes(Path.Combine(arena, "GLOBAL.BSA"), new byte[16]);

        // The path given is the parent folder, and the resolved path is expected to be its ARENA
        // child.
        var result = ArenaLauncherInstallRuntimeV01.Validate(root);

        Assert.Equal(arena, result.ResolvedPath);
        Assert.False(result.RequiredFilesPresent);
        // The missing list is compared as a sequence, so its order matters: START.MIF comes before
        // ACD.EXE.
        Assert.Equal(["START.MIF", "ACD.EXE"], result.MissingRequirements);
    }

    [Fact]
    public void AnExecutableThatIsNotThePinnedOne_IsFoundButNotPlayable()
    {
        // Every required file exists, so the presence check passes, but sixteen zero bytes cannot
        // match the supported executable's contents.
        foreach (var name in new[] { "GLOBAL.BSA", "START.MIF", "ACD.EXE" })
            File.WriteAllBytes(Path.Combine(root, name), new byte[16]);

        var result = ArenaLauncherInstallRuntimeV01.Validate(root);

        Assert.True(result.RequiredFilesPresent);
        Assert.False(result.CanPlay);
        Assert.Equal("ORIGINAL_ARENA_DATA_VERSION_UNSUPPORTED", result.Disposition);
        // Auto-detection over the same folder reports nothing found instead of returning the
        // unsupported install.
        Assert.Equal("ORIGINAL_ARENA_AUTO_DETECT_NOT_FOUND", ArenaLauncherInstallRuntimeV01.AutoDetect([root]).Disposition);
    }
}
