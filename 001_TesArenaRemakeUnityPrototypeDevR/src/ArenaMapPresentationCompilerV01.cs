/*
 * Sets up and tracks the presentation pass for an imported map. The profile and asset catalog are
 * loaded lazily through the Required* properties, which cache them in their public fields.
 * BeginCompileCore checks that the required meshes and dry chasm material exist, resets the three
 * generation counters and sets CompilerResult to COMPILING, and it can also write the profile's
 * ambient and fog values into the scene-wide RenderSettings. The resolve and attach methods then
 * look up door and fixture materials and add water animation or wet traversal components to target
 * objects, counting each one added. CompleteCompile marks PASS.
 */
using System;
using TesArenaRemake.Foundation;
using UnityEngine;
using UnityEngine.Rendering;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
  [DisallowMultipleComponent]
  public class ArenaMapPresentationCompilerV01 : MonoBehaviour
  {
    public const string CompilerId = "ARENA_MAP_PRESENTATION_COMPILER_V01";

    public ArenaMapPresentationProfileV01 Profile;
    public ArenaPresentationAssetCatalogV01 AssetCatalog;
    public int GeneratedFixtureCount;
    public int GeneratedAnimatedSurfaceCount;
    public int GeneratedWetTraversalRuntimeCount;

    /// <summary>
    /// Loads the profile only while the field is null and keeps the result in Profile. It throws if
    /// nothing can be loaded and runs ValidateRequired again on every read.
    /// </summary>
    public ArenaMapPresentationProfileV01 RequiredProfile
    {
      get
      {
        if (Profile == null)
          Profile = ArenaHydratedMapAssetsV01
            .LoadPresentationProfileOrResource();
        if (Profile == null)
          throw new InvalidOperationException(
            "Qualified Arena presentation profile resource is required.");
        Profile.ValidateRequired();
        return Profile;
      }
    }

    /// <summary>
    /// Works like RequiredProfile but does not validate the catalog. A catalog assigned in the
    /// Inspector is used as it is, with no resource load.
    /// </summary>
    public ArenaPresentationAssetCatalogV01 RequiredAssets
    {
      get
      {
        if (AssetCatalog == null)
          AssetCatalog = ArenaHydratedMapAssetsV01
            .LoadPresentationCatalogOrResource();
        return AssetCatalog ?? throw new InvalidOperationException(
          "Qualified Arena presentation asset catalog resource is required.");
      }
    }

    public string CompilerResult = "NOT_RUN";

    public virtual void BeginCompile()
    {
      BeginCompileCore(true);
    }

    /// <summary>
    /// applyEnvironment lets a caller start a compile without touching the global RenderSettings.
    /// </summary>
    protected void BeginCompileCore(bool applyEnvironment)
    {
      RequiredProfile.ValidateRequired();
      var assets = RequiredAssets;
      // This check runs before the counters are reset. If it fails, the counts and CompilerResult
      // from any earlier run stay unchanged.
      if (assets.UvStableBoxMesh == null ||
          assets.TwoSidedDoorPlaneMesh == null ||
          assets.DryChasmMaterial == null)
        throw new InvalidOperationException(
          "Classic presentation requires deterministic UV-stable box and two-sided door meshes.");
      GeneratedFixtureCount = 0;
      GeneratedAnimatedSurfaceCount = 0;
      GeneratedWetTraversalRuntimeCount = 0;
      CompilerResult = "COMPILING";
      if (applyEnvironment) ApplyClassicEnvironment();
    }

    public virtual void CompleteCompile()
    {
      CompilerResult = "PASS";
    }

    /// <summary>
    /// Changes RenderSettings, which is global, so it affects the whole active scene and not just
    /// this object. Fog is linear from FogStart to FogEnd and is switched on only when the
    /// profile's UseUnityFogForInterior is set.
    /// </summary>
    public void ApplyClassicEnvironment()
    {
      var p = RequiredProfile;
      RenderSettings.ambientMode = AmbientMode.Trilight;
      RenderSettings.ambientLight = p.AmbientColor;
      RenderSettings.fog = p.UseUnityFogForInterior;
      RenderSettings.fogMode = FogMode.Linear;
      RenderSettings.fogColor = p.FogColor;
      RenderSettings.fogStartDistance = p.FogStart;
      RenderSettings.fogEndDistance = p.FogEnd;
    }

    /// <summary>
    /// Uses the INDEX_0_BINARY_CUTOUT transparency mode by default, the same mode that fixtures
    /// use.
    /// </summary>
    public Material ResolveDoorMaterial(string visualFamilyId)
    {
      return ResolveDoorMaterial(
        visualFamilyId,
        "INDEX_0_BINARY_CUTOUT");
    }

    public Material ResolveDoorMaterial(
      string visualFamilyId,
      string transparencyMode)
    {
      return RequiredAssets.ResolveMaterial(
               visualFamilyId,
               transparencyMode)
               .Material
             ?? throw new InvalidOperationException(
               "Door presentation material is missing for '" +
               visualFamilyId + "' with transparency '" +
               transparencyMode + "'.");
    }

    /// <summary>
    /// A false result only means the catalog has no fixture entry for the ID; in that case material
    /// is null. When an entry exists but its texture has no material, the method throws instead of
    /// returning false.
    /// </summary>
    public bool TryResolveFixture(
      string sourceRecordId,
      out ArenaPresentationFixtureEntryV01 fixture,
      out Material material)
    {
      if (!RequiredAssets.TryResolveFixture(sourceRecordId, out fixture))
      {
        material = null;
        return false;
      }
      material = RequiredAssets.ResolveMaterial(
                   fixture.TextureIdentity,
                   "INDEX_0_BINARY_CUTOUT")
                   .Material
                 ?? throw new InvalidOperationException(
                   "Fixture presentation material is missing for '" +
                   fixture.TextureIdentity + "'.");
      return true;
    }

    public ArenaAnimatedSurfaceRuntime AttachWetAnimation(GameObject target)
    {
      var assets = RequiredAssets;
      // The catalog must hold exactly five water frames and a water material; anything else throws
      // before a component is added.
      if (assets.WaterMaterial == null || assets.WaterFrames.Length != 5)
        throw new InvalidOperationException(
          "WATERANI.RCI requires exactly five imported frames and one material.");
      var runtime = target.AddComponent<ArenaAnimatedSurfaceRuntime>();
      runtime.Configure(
        assets.WaterMaterial,
        assets.WaterFrames,
        RequiredProfile.WaterFrameDuration);
      // The counter only goes up after AddComponent and Configure have both succeeded.
      GeneratedAnimatedSurfaceCount += 1;
      return runtime;
    }

    public ArenaWetChasmTraversalRuntime AttachWetTraversal(
      GameObject target,
      ArenaNormalizedMapPackage package,
      string activeLevelId = null)
    {
      // Every call adds another component to the target, so calling it twice on one object leaves
      // two traversal runtimes on it. activeLevelId is passed through as null unless the caller
      // gives one.
      var runtime = target.AddComponent<ArenaWetChasmTraversalRuntime>();
      runtime.Configure(package, RequiredProfile, activeLevelId);
      GeneratedWetTraversalRuntimeCount += 1;
      return runtime;
    }
  }
}
