using System.Text.Json;
using System.Text.Json.Serialization;
using TesArenaRemake.Foundation.RpgSystems;
using TesArenaRemake.UnityPrototype.DevRoom;
using UnityEngine;
using Xunit;

namespace ArenaRebuilt.Tests.DevRoom;

[Collection("Unity stand-in")]
public sealed class ArenaMagicProvingGroundTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("devroom-proving-").FullName;

    public ArenaMagicProvingGroundTests()
    {
        StandInPlayerLoop.Reset();
        StandInPlayerLoop.StreamingAssetsPath = Path.Combine(folder, "StreamingAssets");
        StandInPlayerLoop.TemporaryCachePath = Path.Combine(folder, "cache");
        Directory.CreateDirectory(StandInPlayerLoop.TemporaryCachePath);
    }

    public void Dispose()
    {
        StandInPlayerLoop.Reset();
        // Points the paths back at these shared locations, so later tests in the collection do not
        // use the deleted folder.
        StandInPlayerLoop.StreamingAssetsPath = Path.Combine(AppContext.BaseDirectory, "Data", "StreamingAssets");
        StandInPlayerLoop.TemporaryCachePath = Path.Combine(Path.GetTempPath(), "UnityEngineStandIn", "cache");
        Directory.Delete(folder, true);
    }

    [Fact]
    public void ProvingGroundSpawnsInItsSceneCastsAndReloadsItsReviewSave()
    {
        WriteRegistry(Path.Combine(folder, "StreamingAssets", "ArenaGlobalRpgV01"));
        // The scene name must be set before initialisation: the other test shows that the ground
        // is not created when a different scene is active.
        StandInPlayerLoop.ActiveSceneName = ArenaMagicGlobalRpgProvingGroundV01.SceneName;

        StandInPlayerLoop.RunRuntimeInitializeMethodsAfterSceneLoad(typeof(ArenaMagicGlobalRpgProvingGroundV01).Assembly);
        var ground = UnityEngine.Object.FindFirstObjectByType<ArenaMagicGlobalRpgProvingGroundV01>();

        Assert.NotNull(ground);
        Assert.True(ground.RegistryLoaded);
        Assert.Empty(StandInPlayerLoop.Exceptions);

        // Space casts the selected spell (61: ten points of fire damage) on the target dummy.
        var magickaBefore = ground.Caster.Magicka;
        var healthBefore = ground.Target.Health;
        Press(KeyCode.Space);

        Assert.Equal(1, ground.CastCount);
        Assert.Equal(healthBefore - 10, ground.Target.Health);
        var magickaAfterCast = ground.Caster.Magicka;
        Assert.True(magickaAfterCast < magickaBefore);
        // The status carries the name that WriteRegistry gave spell 61, so the cast used the spell
        // from this file.
        Assert.StartsWith("CAST: TEST FIRE BOLT", ground.Status);

        // F6 saves the caster to the review save; a second cast changes it; F7 reloads the saved one.
        Press(KeyCode.F6);
        Assert.True(File.Exists(ground.ReviewSavePath));
        Press(KeyCode.Space);
        // The second cast makes the live caster differ from the saved one, so the reload below can
        // be told apart from doing nothing.
        Assert.True(ground.Caster.Magicka < magickaAfterCast);
        Press(KeyCode.F7);

        Assert.Equal(1, ground.SaveCount);
        Assert.Equal(1, ground.LoadCount);
        // Magicka back at its value after the first cast shows that F7 replaced the caster with
        // the F6 save.
        Assert.Equal(magickaAfterCast, ground.Caster.Magicka);
        Assert.StartsWith("FRESH LOAD PASS: " + ground.LastSaveHash, ground.Status);
        Assert.Empty(StandInPlayerLoop.Exceptions);
    }

    [Fact]
    public void ProvingGroundStaysOutOfOtherScenes()
    {
        StandInPlayerLoop.ActiveSceneName = "ArenaGameStartV01";

        StandInPlayerLoop.RunRuntimeInitializeMethodsAfterSceneLoad(typeof(ArenaMagicGlobalRpgProvingGroundV01).Assembly);

        Assert.Null(UnityEngine.Object.FindFirstObjectByType<ArenaMagicGlobalRpgProvingGroundV01>());
    }

    /// <summary>
    /// Holds the key for exactly one 0.02 s tick and then releases it, so each call gives one frame
    /// with the key down; one Press yields one cast (CastCount 1).
    /// </summary>
    private static void Press(KeyCode key)
    {
        Input.StandInSetKey(key, true);
        StandInPlayerLoop.Tick(0.02f);
        Input.StandInSetKey(key, false);
    }

    /// <summary>A registry with the few rows the proving ground reads: races 0 and 4, classes 0 and 16, spell 61.</summary>
    private static void WriteRegistry(string root)
    {
        Directory.CreateDirectory(root);
        var attributes = Enum.GetNames<ArenaAttributeIdV01>();
        // One attribute baseline, 50 for every ArenaAttributeIdV01 name, shared by both races.
        IReadOnlyList<IReadOnlyDictionary<string, byte>> baselines = new[] { (IReadOnlyDictionary<string, byte>)attributes.ToDictionary(name => name, _ => (byte)50) };
        var registry = new ArenaGlobalRpgRegistryV01
        {
            SchemaId = "ARENA_GLOBAL_RPG_REGISTRY_V01",
            Attributes = attributes.ToList(),
            Races = new() { new("RACE_0", 0, "TEST BRETON", baselines), new("RACE_4", 4, "TEST HIGH ELF", baselines) },
            Classes = new() { new("CLASS_0", 0, "TEST MAGE", 0, true), new("CLASS_16", 16, "TEST KNIGHT", 16, false) },
            Effects = new() { new("EFFECT_4", 4, "DAMAGE", Array.Empty<ArenaSpellmakerSubtypeDefinitionV01>()) },
            Spells = new()
            {
                new ArenaSpellDefinitionV01
                {
                    OriginalId = 61, OriginalName = "TEST FIRE BOLT", Target = ArenaSpellTargetV01.Ranged, Element = ArenaSpellElementV01.Fire, StoredPointCost = 20,
                    Effects = new() { new ArenaSpellEffectSlotV01(0, 4, 0, 0, 10, 10, 0, 0, 1, 0) },
                },
            },
            Qualities = new() { new(0, "TEST PLAIN") },
        };
        // Writes property names in snake case and enums as their names; RegistryLoaded in the
        // first test shows the ground accepts a file written this way.
        var options = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower, Converters = { new JsonStringEnumConverter() } };
        File.WriteAllText(Path.Combine(root, ArenaGlobalRpgRegistryV01.RegistryFileName), JsonSerializer.Serialize(registry, options));
    }
}
