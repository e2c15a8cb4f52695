/*
 * Checks the probe's record from assembly load: the guard was pending then, and the loader refused
 * with the not-verified message.
 */
using Xunit;

namespace ArenaRebuilt.Tests.MapRuntime;

public sealed class MapLoaderBootGuardTests
{
    [Fact]
    public void TheLoaderRefusesToLoadWhileTheBootGuardIsPending()
    {
        Assert.True(MapRuntimeBootGuardProbe.GuardPendingAtStart);
        var refusal = Assert.IsType<InvalidOperationException>(MapRuntimeBootGuardProbe.LoaderRefusal);
        Assert.Equal("PUBLIC_RUNTIME_BOOT_NOT_VERIFIED", refusal.Message);
    }
}
