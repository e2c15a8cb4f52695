/*
 * Checks two path rules: a relative content path must resolve inside its root, and the install
 * root is derived from the engine's data path.
 */
using TesArenaRemake.Foundation.GameStart;
using Xunit;

namespace ArenaRebuilt.Tests.GameStartGate;

/// <summary>
/// The path rules the start and the content readers rest on.
/// </summary>
public sealed class ContentPathTests
{
    /// <summary>
    /// Each case escapes /srv/game: a leading parent step, a parent step past the root after
    /// entering a folder, and an absolute path.
    /// </summary>
    [Theory]
    [InlineData("../outside.json")]
    [InlineData("Hydrated/../../outside.json")]
    [InlineData("/etc/passwd")]
    public void ResolveOwnedPath_RefusesPathsOutsideTheRoot(string relative)
    {
        Assert.Throws<InvalidDataException>(() => ArenaRuntimeContentRootV01.ResolveOwnedPath("/srv/game", relative));
    }

    /// <summary>
    /// The data folder's parent in one case, and the folder holding the .app bundle in the other.
    /// </summary>
    [Theory]
    [InlineData("/srv/game/Arena Rebuilt Game_Data", "/srv/game")]
    [InlineData("/Applications/Games/Arena Rebuilt.app/Contents", "/Applications/Games")]
    public void ResolveInstallRoot_IsThePackageFolderHoldingTheGame(string dataPath, string installRoot)
    {
        Assert.Equal(installRoot, ArenaPlatformPathsV01.ResolveInstallRoot(dataPath));
    }
}
