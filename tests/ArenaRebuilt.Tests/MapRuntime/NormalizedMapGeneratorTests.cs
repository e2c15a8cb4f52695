using System.Text.Json;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.UnityPrototype.DevRoom.MapImport;
using UnityEngine;
using Xunit;

namespace ArenaRebuilt.Tests.MapRuntime;

/// <summary>
/// The generator builds the test's own normalized package into GameObjects. It starts from the
/// state a verified launch leaves: the test marks the boot guard ready itself (the loader-refusal
/// check was recorded before any test ran).
/// </summary>
[Collection("Unity stand-in")]
public sealed class NormalizedMapGeneratorTests : IDisposable
{
    private readonly GameObject host;
    private readonly NormalizedMapUnityGenerator generator;

    public NormalizedMapGeneratorTests()
    {
        StandInPlayerLoop.Reset();
        ArenaPublicRuntimeBootGuardV01.MarkReady();
        host = new GameObject("MAP_GENERATOR_TEST");
        generator = host.AddComponent<NormalizedMapUnityGenerator>();
        // The classic presentation: the profile's own defaults and a catalog holding the meshes
        // and the dry-chasm material the compiler requires (the stand-in's cube mesh), and the
        // transition's material.
        var compiler = host.AddComponent<ArenaMapPresentationCompilerV01>();
        compiler.Profile = ScriptableObject.CreateInstance<ArenaMapPresentationProfileV01>();
        compiler.AssetCatalog = ScriptableObject.CreateInstance<ArenaPresentationAssetCatalogV01>();
        var cube = GameObject.CreatePrimitive(PrimitiveType.Cube);
        compiler.AssetCatalog.UvStableBoxMesh = cube.GetComponent<MeshFilter>().sharedMesh;
        compiler.AssetCatalog.TwoSidedDoorPlaneMesh = cube.GetComponent<MeshFilter>().sharedMesh;
        compiler.AssetCatalog.DryChasmMaterial = new Material(Shader.Find("Standard"));
        compiler.AssetCatalog.Materials = new[]
        {
            new ArenaPresentationMaterialEntryV01
            {
                TextureIdentity = TestMapPackage.TransitionTextureIdentity,
                TransparencyMode = "OPAQUE",
                Material = new Material(Shader.Find("Standard"))
            }
        };
        UnityEngine.Object.Destroy(cube);
        generator.PresentationCompiler = compiler;
        var package = TestMapPackage.Create();
        generator.GeneratePackage(package, JsonSerializer.Serialize(package));
    }

    public void Dispose()
    {
        StandInPlayerLoop.Shutdown();
        StandInPlayerLoop.Reset();
    }

    [Fact]
    public void TheGeneratorBuildsWallsFloorsDoorsAndTransitions()
    {
        var level = generator.GeneratedRoot.Find("LEVEL__" + TestMapPackage.LevelId);
        Assert.NotNull(level);
        var wall = level.Find(TestMapPackage.LevelId + ":WALL:0:0");
        var floor = level.Find(TestMapPackage.LevelId + ":FLOOR:2:1");
        Assert.NotNull(wall);
        Assert.NotNull(floor);
        Assert.Equal(new Vector3(0f, wall.localPosition.y, 0f), wall.localPosition);
        Assert.NotNull(wall.GetComponent<BoxCollider>());
        Assert.Equal(new[] { TestMapPackage.MapId + ":DOOR:1:1" }, generator.DoorIds);
        Assert.Single(generator.DoorLeaves);
        Assert.Equal(new[] { TestMapPackage.MapId + ":TRANSITION:1:2" }, generator.TransitionIds);
        Assert.Single(generator.TransitionMarkers);
    }

    [Fact]
    public void AnOpenedDoorSwingsFullyOpenAndStopsBlocking()
    {
        Assert.False(generator.IsDoorOpen(0));
        Assert.True(generator.DoorColliders[0].enabled);

        generator.OpenDoor(0);
        // The stand-in plays, so the swinging leaf animates over about 0.77 s.
        StandInPlayerLoop.Tick(0.5f);
        StandInPlayerLoop.Tick(0.5f);

        Assert.True(generator.IsDoorOpen(0));
        Assert.Equal(1f, generator.DoorAnimationProgressAt(0));
        Assert.False(generator.DoorColliders[0].enabled);
    }
}
