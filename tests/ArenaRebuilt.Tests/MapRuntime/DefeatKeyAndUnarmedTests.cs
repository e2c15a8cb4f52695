using TesArenaRemake.Foundation;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.ItemRuntime;
using TesArenaRemake.UnityPrototype.DevRoom.MapImport;
using UnityEngine;
using Xunit;

namespace ArenaRebuilt.Tests.MapRuntime;

/// <summary>
/// The compiled population as the map loader uses it: the loader reconciles the population's
/// container runtimes from the package, and its loot phase then requires every container to
/// carry the package's loot table, the source location-loot status and the loot runtime. Starts
/// from the state a verified launch leaves (the test marks the boot guard ready).
/// </summary>
[Collection("Unity stand-in")]
public sealed class DefeatKeyAndUnarmedTests : IDisposable
{
    public DefeatKeyAndUnarmedTests()
    {
        StandInPlayerLoop.Reset();
        ArenaPublicRuntimeBootGuardV01.MarkReady();
    }

    public void Dispose()
    {
        StandInPlayerLoop.Shutdown();
        StandInPlayerLoop.Reset();
    }

    [Fact]
    public void ReconcilingTheMapBindsItsChestToThePackagesLootTable()
    {
        string chestId = TestMapPackage.MapId + ":LOOT:2:1";
        var package = TestMapPackage.Create();
        package = package with
        {
            Identity = package.Identity with { LootTableReference = ArenaSourceLootAuthorityV02.DungeonTableId },
            LootAnchors = new[]
            {
                new ArenaNormalizedAnchor { AnchorId = chestId, LevelId = TestMapPackage.LevelId, X = 2, Y = 1, SourceRecordId = "CHESTC.IMG", OriginalEntityIndex = 7 }
            }
        };
        // The population component sits on an inactive host, so its Awake (catalog loading) does
        // not run; the chest runtime stands where generation would have put it.
        var host = new GameObject("POPULATION");
        host.SetActive(false);
        var population = host.AddComponent<ArenaPopulationCompilerRuntimeV01>();
        population.CoordinateMapRoot = host.transform;
        population.GeneratedRoot = new GameObject("POPULATION_ROOT").transform;
        population.GeneratedRoot.SetParent(host.transform, false);
        var chestObject = new GameObject("CHEST");
        chestObject.transform.SetParent(population.GeneratedRoot, false);
        var chest = chestObject.AddComponent<ArenaPopulationInteractionRuntime>();
        chest.StableInstanceId = chestId;
        chest.Kind = ArenaPopulationInteractionKind.Container;

        population.ReconcileRuntimeBindingsFromNormalizedMap(package, TestMapPackage.LevelId);

        Assert.Equal(ArenaSourceLootAuthorityV02.DungeonTableId, chest.LootTableReference);
        Assert.Equal("SOURCE_PROVEN_ACD_LOCATION_LOOT", chest.LootAuthorityStatus);
        Assert.True(chest.InventoryBackendPresent);
    }
}
