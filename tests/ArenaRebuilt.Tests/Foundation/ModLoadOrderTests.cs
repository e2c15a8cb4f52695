/*
 * Mod discovery and load order are tested here. Each test instance makes its own temp folder with
 * a mods subfolder and deletes it on Dispose. The host tests write mod.json manifests there and
 * let ArenaModRuntimeHostV01 read them. The resolver tests build ArenaLoadedModPackageV01 values
 * in memory with Mod and Needs and call ArenaModLoadOrderResolverV01.Resolve directly. The
 * assertions compare active and rejected ids and diagnostic codes as ordered arrays, so they fix
 * the order of results as well as their membership.
 */
using System.Text.Json;
using TesArenaRemake.Foundation.Modding;
using Xunit;

namespace ArenaRebuilt.Tests.Foundation;

/// <summary>
/// Mod discovery and load order: dependencies, version bounds, conflicts, cycles, duplicate ids
/// and the user's preferred order.
/// </summary>
public sealed class ModLoadOrderTests : IDisposable
{
    /// <summary>
    /// xUnit creates a fresh class instance for each test, and the new GUID gives each instance its
    /// own folder, so tests never see each other's mods.
    /// </summary>
    readonly string root = Path.Combine(Path.GetTempPath(), "arena-mods-" + Guid.NewGuid().ToString("N"));

    public ModLoadOrderTests() => Directory.CreateDirectory(Path.Combine(root, "mods"));

    /// <summary>
    /// The recursive delete also removes any config files a test wrote under the root.
    /// </summary>
    public void Dispose() => Directory.Delete(root, true);

    /// <summary>
    /// The manifest's name is set to its id. The configure callback lets a test add dependencies,
    /// conflicts or ordering hints before the package is built.
    /// </summary>
    static ArenaLoadedModPackageV01 Mod(string id, string version = "1.0.0", Action<ArenaModManifestV01> configure = null)
    {
        var manifest = new ArenaModManifestV01 { Id = id, Name = id, Version = version };
        configure?.Invoke(manifest);
        return new ArenaLoadedModPackageV01 { Manifest = manifest, SourcePath = id };
    }

    /// <summary>
    /// By default the dependency needs at least version 1.0.0 and has no upper bound.
    /// </summary>
    static ArenaModDependencyV01 Needs(string id, string minVersion = "1.0.0", string maxVersion = null)
        => new() { Id = id, MinVersion = minVersion, MaxVersion = maxVersion };

    static string[] Ids(IEnumerable<ArenaLoadedModPackageV01> mods) => mods.Select(mod => mod.Manifest.Id).ToArray();

    static string[] Codes(ArenaModLoadOrderResolutionV01 resolution) => resolution.Diagnostics.Select(d => d.Code).ToArray();

    void WriteModFolder(string id, object manifest)
    {
        string folder = Path.Combine(root, "mods", id);
        Directory.CreateDirectory(folder);
        // System.Text.Json keeps the anonymous members' names as written, so the manifest keys
        // come out as id, version, minVersion and so on.
        File.WriteAllText(Path.Combine(folder, "mod.json"), JsonSerializer.Serialize(manifest));
    }

    [Fact]
    public void Host_DiscoversModFoldersAndOrdersThemByDependencyAndHints()
    {
        WriteModFolder("base", new { id = "base", version = "1.0.0" });
        WriteModFolder("addon", new { id = "addon", version = "1.0.0", dependencies = new[] { new { id = "base", minVersion = "1.0.0" } } });
        // theme asks to load before base, so it leads the active list even though its id sorts
        // last.
        WriteModFolder("theme", new { id = "theme", version = "2.1.0", loadBefore = new[] { "base" } });
        var host = new ArenaModRuntimeHostV01();

        // The config file does not exist yet, and enableAllByDefault is what activates all three
        // discovered mods.
        host.InitializeFromDirectories(Path.Combine(root, "mods"), Path.Combine(root, "mods.config.json"), enableAllByDefault: true);

        Assert.Equal(new[] { "theme", "base", "addon" }, Ids(host.ActiveMods));
        Assert.Empty(host.RejectedMods);
    }

    [Fact]
    public void Resolve_MissingDependencyRejectsTheWholeChain()
    {
        // middle needs an absent mod and top needs middle, so the rejection spreads along the
        // chain. Both get MISSING_DEPENDENCY and only the independent mod stays active.
        var resolution = ArenaModLoadOrderResolverV01.Resolve(new[]
        {
            Mod("middle", configure: m => m.Dependencies.Add(Needs("absent"))),
            Mod("top", configure: m => m.Dependencies.Add(Needs("middle"))),
            Mod("free"),
        });

        Assert.Equal(new[] { "free" }, Ids(resolution.ActiveMods));
        Assert.Equal(new[] { "middle", "top" }, Ids(resolution.RejectedMods));
        Assert.Equal(new[] { "MISSING_DEPENDENCY", "MISSING_DEPENDENCY" }, Codes(resolution));
        Assert.True(resolution.HasErrors);
    }

    /// <summary>
    /// Cases: 1.5.0 is below the minimum, 3.0.0 is above 2.9.9, and 2.0.0-beta ranks below 2.0.0.
    /// Two-part bounds of 2.0 and 2.5 admit 2.4.1. An unparsable version found is expected to pass.
    /// </summary>
    [Theory]
    [InlineData("1.5.0", "2.0.0", null, false)]
    [InlineData("3.0.0", "2.0.0", "2.9.9", false)]
    [InlineData("2.0.0-beta", "2.0.0", null, false)]
    [InlineData("2.4.1", "2.0", "2.5", true)]
    [InlineData("not-a-version", "2.0.0", null, true)]
    public void Resolve_DependencyVersionBounds(string found, string minimum, string maximum, bool accepted)
    {
        var resolution = ArenaModLoadOrderResolverV01.Resolve(new[]
        {
            Mod("lib", found),
            Mod("user", configure: m => m.Dependencies.Add(Needs("lib", minimum, maximum))),
        });

        Assert.Equal(accepted, Ids(resolution.ActiveMods).Contains("user"));
        // A rejection here produces exactly one diagnostic, naming the version mismatch.
        if (!accepted) Assert.Equal("DEPENDENCY_VERSION_MISMATCH", Assert.Single(resolution.Diagnostics).Code);
    }

    [Fact]
    public void Resolve_OfTwoConflictingModsTheFirstByIdIsRejected()
    {
        // Both mods declare the conflict. alpha, whose id sorts first, is the one rejected, even
        // though it is listed second, and only one diagnostic is raised.
        var resolution = ArenaModLoadOrderResolverV01.Resolve(new[]
        {
            Mod("beta", configure: m => m.Conflicts.Add("alpha")),
            Mod("alpha", configure: m => m.Conflicts.Add("beta")),
        });

        Assert.Equal(new[] { "beta" }, Ids(resolution.ActiveMods));
        Assert.Equal(("CONFLICT_DETECTED", "alpha"), (resolution.Diagnostics.Single().Code, resolution.Diagnostics.Single().ModId));
    }

    [Fact]
    public void Resolve_CyclesAndEverythingAfterThemAreRejected()
    {
        // a and b wait on each other, and c depends on a, which sits inside the cycle. d lists
        // itself in LoadAfter yet stays active, so a self-reference is not treated as a cycle.
        var resolution = ArenaModLoadOrderResolverV01.Resolve(new[]
        {
            Mod("a", configure: m => m.LoadAfter.Add("b")),
            Mod("b", configure: m => m.LoadAfter.Add("a")),
            Mod("c", configure: m => m.Dependencies.Add(Needs("a"))),
            Mod("d", configure: m => m.LoadAfter.Add("d")),
        });

        Assert.Equal(new[] { "d" }, Ids(resolution.ActiveMods));
        // Rejected mods are reported in id order.
        Assert.Equal(new[] { "a", "b", "c" }, Ids(resolution.RejectedMods));
        Assert.All(resolution.Diagnostics, d => Assert.Equal("DEPENDENCY_CYCLE", d.Code));
    }

    [Fact]
    public void Resolve_PreferredOrderPicksOnlyAmongReadyMods()
    {
        var mods = new[]
        {
            Mod("a"),
            Mod("b", configure: m => m.LoadAfter.Add("c")),
            Mod("c"),
            Mod("d"),
        };

        // After a, b is still waiting for c, so c and d are the only ready mods and c is taken by
        // id. b then follows before d because it is listed.
        var resolution = ArenaModLoadOrderResolverV01.Resolve(mods, preferredOrder: new[] { "B", "a", "b" });

        // b prefers first but must wait for c; unlisted mods follow the listed ones by id.
        Assert.Equal(new[] { "a", "c", "b", "d" }, Ids(resolution.ActiveMods));
    }

    [Fact]
    public void Resolve_FiltersDisabledInvalidAndDuplicateMods()
    {
        var invalid = Mod("broken");
        invalid.IsValid = false;
        invalid.Diagnostics.Add(new ArenaModDiagnosticV01("MANIFEST_INVALID", "ERROR", "broken", "bad"));

        // The enabled set ignores case and names kept and broken. off is left out of the set and
        // disappears without any diagnostic. KEPT matches kept's id when case is ignored.
        var resolution = ArenaModLoadOrderResolverV01.Resolve(
            new[] { Mod("kept"), Mod("KEPT", "2.0.0"), invalid, Mod("off") },
            new HashSet<string>(new[] { "kept", "broken" }, StringComparer.OrdinalIgnoreCase));

        // The first occurrence wins: kept at 1.0.0 stays active and KEPT at 2.0.0 is rejected as a
        // duplicate.
        Assert.Equal("1.0.0", Assert.Single(resolution.ActiveMods).Manifest.Version);
        Assert.Equal(new[] { "KEPT", "broken" }, Ids(resolution.RejectedMods));
        // The invalid package's own diagnostic is passed through into the resolution.
        Assert.Equal(new[] { "DUPLICATE_MOD_ID", "MANIFEST_INVALID" }, Codes(resolution));
    }

    [Fact]
    public void Host_MoveInLoadOrderIsPersistedAndApplied()
    {
        WriteModFolder("one", new { id = "one", version = "1.0.0" });
        WriteModFolder("two", new { id = "two", version = "1.0.0" });
        // The config sits in a subfolder the test never creates, and the reload below only shows
        // the saved order if the host wrote the file there.
        string config = Path.Combine(root, "config", "mods.json");
        var host = new ArenaModRuntimeHostV01();
        host.InitializeFromDirectories(Path.Combine(root, "mods"), config, enableAllByDefault: true);
        Assert.Equal(new[] { "one", "two" }, Ids(host.ActiveMods));

        // Moving two up by one place succeeds. A second move fails because two is already first.
        Assert.True(host.MoveModInLoadOrder("two", -1));
        Assert.False(host.MoveModInLoadOrder("two", -1));

        var reloaded = new ArenaModRuntimeHostV01();
        // The reload passes no enableAllByDefault, yet both mods are active and in the moved
        // order.
        reloaded.InitializeFromDirectories(Path.Combine(root, "mods"), config);
        Assert.Equal(new[] { "two", "one" }, Ids(reloaded.ActiveMods));
    }
}
