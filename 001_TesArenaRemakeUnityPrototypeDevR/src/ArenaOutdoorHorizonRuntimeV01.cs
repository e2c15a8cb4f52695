/*
 * Builds flat, collider-free ground that reaches outward from the edge of a map's starting level,
 * so the area past the source floors is not empty. Configure takes the floor descriptors of that
 * level and finds the bounding box of their grid cells, where each cell covers its X and Y plus or
 * minus 0.5 and grid Y becomes Unity Z. Each floor on the box edge gets a strip running outward
 * for the family's continuation distance, and each corner square takes its material from the
 * nearest floor. The quads are grouped by resolved material, and each group becomes one child mesh
 * renderer. Materials that have rain and snow counterparts also get a weather surface component.
 * The meshes created are tracked and destroyed together with this component.
 */
using System.Collections.Generic;
using System.Linq;
using TesArenaRemake.Foundation;
using UnityEngine;
using UnityEngine.Rendering;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
  [DisallowMultipleComponent]
  public sealed class ArenaOutdoorHorizonRuntimeV01 : MonoBehaviour
  {
    /// <summary>
    /// A horizontal rectangle at height Y. Its X and Z bounds are in grid units, since Configure
    /// does no scaling on X or Z.
    /// </summary>
    private readonly struct HorizonQuad
    {
      public readonly float MinX;
      public readonly float MaxX;
      public readonly float MinZ;
      public readonly float MaxZ;
      public readonly float Y;
      public HorizonQuad(
        float minX,
        float maxX,
        float minZ,
        float maxZ,
        float y)
      {
        MinX = minX;
        MaxX = maxX;
        MinZ = minZ;
        MaxZ = maxZ;
        Y = y;
      }
    }

    /// <summary>
    /// Holds the normal, rain and snow texture identities together with their resolved materials
    /// for one horizon material. HasSameIdentity compares only the three identity strings,
    /// ordinally, and ignores the materials.
    /// </summary>
    private sealed class HorizonWeatherBinding
    {
      public readonly string NormalIdentity;
      public readonly string RainIdentity;
      public readonly string SnowIdentity;
      public readonly Material NormalMaterial;
      public readonly Material RainMaterial;
      public readonly Material SnowMaterial;

      public HorizonWeatherBinding(
        string normalIdentity,
        string rainIdentity,
        string snowIdentity,
        Material normalMaterial,
        Material rainMaterial,
        Material snowMaterial)
      {
        NormalIdentity = normalIdentity;
        RainIdentity = rainIdentity;
        SnowIdentity = snowIdentity;
        NormalMaterial = normalMaterial;
        RainMaterial = rainMaterial;
        SnowMaterial = snowMaterial;
      }

      public bool HasSameIdentity(HorizonWeatherBinding other)
      {
        return string.Equals(
                 NormalIdentity,
                 other.NormalIdentity,
                 System.StringComparison.Ordinal) &&
               string.Equals(
                 RainIdentity,
                 other.RainIdentity,
                 System.StringComparison.Ordinal) &&
               string.Equals(
                 SnowIdentity,
                 other.SnowIdentity,
                 System.StringComparison.Ordinal);
      }
    }

    public const string RuntimeId =
      "ARENA_OUTDOOR_HORIZON_RUNTIME_V01";
    public const string RootName =
      "ARENA_OUTDOOR_HORIZON_ROOT_V01";
    /// <summary>
    /// How far in grid units the horizon reaches past the source bounds. Settlement maps use 128
    /// and wilderness maps use 4096; Configure picks one through ContinuationDistanceFor.
    /// </summary>
    public const float SettlementContinuationDistance = 128f;
    public const float WildernessContinuationDistance = 4096f;
    public const float ContinuationDistance =
      SettlementContinuationDistance;
    public int SourceBoundaryQuadCount;
    public int GeneratedRendererCount;
    public int WeatherBoundRendererCount;
    public float GeneratedContinuationDistance;
    /// <summary>
    /// Subtracted from every floor height so the horizon sits slightly lower than the source floor
    /// it borders.
    /// </summary>
    public const float SourceDepthInset = 0.00024414062f;
    /// <summary>
    /// The local Y offset applied to this root while the streaming underlay is on. It moves every
    /// batch at once because the batches are its children.
    /// </summary>
    public const float StreamingUnderlayVerticalOffset = -0.5f;
    public bool StreamingUnderlayEnabled;
    public string MapId = "";
    public string LevelId = "";
    public string Result = "NOT_CONFIGURED";
    /// <summary>
    /// Every mesh created by CreateBatch is added here so that OnDestroy can free it.
    /// </summary>
    private readonly List<Mesh> ownedMeshes = new List<Mesh>();

    public void Configure(
      ArenaNormalizedMapPackage package,
      ArenaPresentationAssetCatalogV01 catalog,
      ArenaMapPresentationProfileV01 profile)
    {
      // Configuration can only run while Result is still NOT_CONFIGURED. A second call after a
      // successful one throws.
      if (!string.Equals(
            Result,
            "NOT_CONFIGURED",
            System.StringComparison.Ordinal))
        throw new System.InvalidOperationException(
          "OUTDOOR_HORIZON_ALREADY_CONFIGURED");
      if (package == null)
        throw new System.ArgumentNullException(nameof(package));
      if (catalog == null)
        throw new System.ArgumentNullException(nameof(catalog));
      if (profile == null)
        throw new System.ArgumentNullException(nameof(profile));

      // Single throws unless exactly one level is flagged as the starting level.
      var level = package.Levels.Single(value => value.IsStartingLevel);
      var floors = package.FloorDescriptors
        .Where(value => string.Equals(
          value.LevelId,
          level.LevelId,
          System.StringComparison.Ordinal))
        .ToArray();
      if (floors.Length == 0)
        throw new System.InvalidOperationException(
          "OUTDOOR_HORIZON_SOURCE_FLOORS_REQUIRED");
      // ToDictionary throws if two bindings share the same SurfaceBindingId.
      var bindings = package.SurfaceBindings.ToDictionary(
        value => value.SurfaceBindingId,
        System.StringComparer.Ordinal);

      var groups = new Dictionary<Material, List<HorizonQuad>>();
      var weatherByMaterial = new Dictionary<
        Material,
        HorizonWeatherBinding>();
      float continuationDistance = ContinuationDistanceFor(
        package.Identity.MapFamily);
      // Example: floors spanning X 0 to 9 and Y 0 to 4 on a settlement map give source X from -0.5
      // to 9.5 and outer X from -128.5 to 137.5. They give source Z from -0.5 to 4.5 and outer Z
      // from -128.5 to 132.5.
      int minX = floors.Min(value => value.X);
      int maxX = floors.Max(value => value.X);
      int minY = floors.Min(value => value.Y);
      int maxY = floors.Max(value => value.Y);
      float sourceMinX = minX - 0.5f;
      float sourceMaxX = maxX + 0.5f;
      float sourceMinZ = minY - 0.5f;
      float sourceMaxZ = maxY + 0.5f;
      float outerMinX = sourceMinX - continuationDistance;
      float outerMaxX = sourceMaxX + continuationDistance;
      float outerMinZ = sourceMinZ - continuationDistance;
      float outerMaxZ = sourceMaxZ + continuationDistance;

      foreach (var floor in floors)
      {
        // Height is the floor's original elevation times the profile's vertical scale, minus the
        // inset.
        float y = floor.FloorElevationArenaUnits *
                  profile.UnityUnitsPerOriginalVerticalUnit -
                  SourceDepthInset;
        var material = RequiredFloorMaterial(
          floor,
          bindings,
          catalog,
          out var weatherBinding);
        RegisterWeatherBinding(
          weatherByMaterial,
          material,
          weatherBinding);
        // Only floors lying on a bounding-box row or column get a strip, and each strip is one
        // cell wide. Where the floor set does not reach that row or column, that stretch gets no
        // strip. A floor at a box corner meets two of these tests and so adds two strips.
        if (floor.Y == minY)
          AddQuad(
            groups,
            material,
            floor.X - .5f,
            floor.X + .5f,
            outerMinZ,
            sourceMinZ,
            y);
        if (floor.Y == maxY)
          AddQuad(
            groups,
            material,
            floor.X - .5f,
            floor.X + .5f,
            sourceMaxZ,
            outerMaxZ,
            y);
        if (floor.X == minX)
          AddQuad(
            groups,
            material,
            outerMinX,
            sourceMinX,
            floor.Y - .5f,
            floor.Y + .5f,
            y);
        if (floor.X == maxX)
          AddQuad(
            groups,
            material,
            sourceMaxX,
            outerMaxX,
            floor.Y - .5f,
            floor.Y + .5f,
            y);
      }

      // These four calls fill the squares between the strips at each box corner. Each square is
      // continuationDistance on a side, and its material and height come from the floor nearest
      // that corner cell.
      AddCorner(
        floors,
        minX,
        minY,
        outerMinX,
        sourceMinX,
        outerMinZ,
        sourceMinZ,
        bindings,
        catalog,
        profile,
        groups,
        weatherByMaterial);
      AddCorner(
        floors,
        maxX,
        minY,
        sourceMaxX,
        outerMaxX,
        outerMinZ,
        sourceMinZ,
        bindings,
        catalog,
        profile,
        groups,
        weatherByMaterial);
      AddCorner(
        floors,
        minX,
        maxY,
        outerMinX,
        sourceMinX,
        sourceMaxZ,
        outerMaxZ,
        bindings,
        catalog,
        profile,
        groups,
        weatherByMaterial);
      AddCorner(
        floors,
        maxX,
        maxY,
        sourceMaxX,
        outerMaxX,
        sourceMaxZ,
        outerMaxZ,
        bindings,
        catalog,
        profile,
        groups,
        weatherByMaterial);

      // Groups are processed in ordinal order of material name. This keeps batch indices and mesh
      // names from depending on dictionary order.
      int batchIndex = 0;
      foreach (var pair in groups.OrderBy(
                 value => value.Key.name,
                 System.StringComparer.Ordinal))
        CreateBatch(
          pair.Key,
          pair.Value,
          batchIndex++,
          weatherByMaterial.GetValueOrDefault(pair.Key));

      MapId = package.Identity.MapId;
      LevelId = level.LevelId;
      // The count covers the edge strips plus the four corners. A full 10 by 5 grid gives 10 + 10
      // + 5 + 5 + 4 = 34.
      SourceBoundaryQuadCount = groups.Values.Sum(value => value.Count);
      GeneratedRendererCount = batchIndex;
      GeneratedContinuationDistance = continuationDistance;
      // Checks all children, inactive ones included. CreateBatch adds only a filter, a renderer
      // and sometimes a weather component.
      if (GetComponentsInChildren<Collider>(true).Length != 0)
        throw new System.InvalidOperationException(
          "OUTDOOR_HORIZON_MUST_BE_COLLIDER_FREE");
      Result = "PASS";
    }

    /// <summary>
    /// Does nothing when the state is unchanged. Otherwise it sets the local position outright,
    /// replacing any other offset on this root.
    /// </summary>
    public void SetStreamingUnderlay(bool enabled)
    {
      if (StreamingUnderlayEnabled == enabled) return;
      StreamingUnderlayEnabled = enabled;
      transform.localPosition = enabled
        ? new Vector3(0f, StreamingUnderlayVerticalOffset, 0f)
        : Vector3.zero;
    }

    /// <summary>
    /// A null or unrecognized family throws, and the message shows &lt;null&gt; when the value is
    /// null.
    /// </summary>
    public static float ContinuationDistanceFor(string mapFamilyId)
    {
      switch (mapFamilyId)
      {
        case "WILDERNESS_COMPOSITION_BASE":
          return WildernessContinuationDistance;
        case "SETTLEMENT_CITY":
        case "SETTLEMENT_TOWN":
        case "SETTLEMENT_VILLAGE":
          return SettlementContinuationDistance;
        default:
          throw new System.InvalidOperationException(
            "OUTDOOR_HORIZON_MAP_FAMILY_INVALID:" +
            (mapFamilyId ?? "<null>"));
      }
    }

    private static void AddCorner(
      IReadOnlyList<ArenaNormalizedSurfaceDescriptor> floors,
      int sourceX,
      int sourceY,
      float minX,
      float maxX,
      float minZ,
      float maxZ,
      IReadOnlyDictionary<string, ArenaNormalizedSurfaceBinding>
        bindings,
      ArenaPresentationAssetCatalogV01 catalog,
      ArenaMapPresentationProfileV01 profile,
      IDictionary<Material, List<HorizonQuad>> quadsByMaterial,
      IDictionary<Material, HorizonWeatherBinding> weatherByMaterial)
    {
      // Picks the floor with the smallest Manhattan distance to the corner cell, breaking ties by
      // lower Y and then lower X. For example, if corner (0,0) is missing and floors (1,0) and
      // (0,1) are both at distance 1, (1,0) wins because its Y is lower.
      var nearest = floors.OrderBy(
        value => System.Math.Abs(value.X - sourceX) + System.Math.Abs(value.Y - sourceY))
        .ThenBy(value => value.Y)
        .ThenBy(value => value.X)
        .First();
      float y = nearest.FloorElevationArenaUnits *
                profile.UnityUnitsPerOriginalVerticalUnit -
                SourceDepthInset;
      var material = RequiredFloorMaterial(
        nearest,
        bindings,
        catalog,
        out var weatherBinding);
      RegisterWeatherBinding(
        weatherByMaterial,
        material,
        weatherBinding);
      AddQuad(quadsByMaterial, material, minX, maxX, minZ, maxZ, y);
    }

    /// <summary>
    /// The checks run in a fixed order. A floor with a liquid family gets the water material, and a
    /// DryChasm floor gets the dry chasm material, in each case only if the catalog has one. Any
    /// other floor resolves its bound texture. Only that last path can produce a weather binding.
    /// </summary>
    private static Material RequiredFloorMaterial(
      ArenaNormalizedSurfaceDescriptor floor,
      IReadOnlyDictionary<string, ArenaNormalizedSurfaceBinding> bindings,
      ArenaPresentationAssetCatalogV01 catalog,
      out HorizonWeatherBinding weatherBinding)
    {
      weatherBinding = null;
      if (!string.IsNullOrWhiteSpace(floor.LiquidFamilyId) &&
          catalog.WaterMaterial != null)
        return catalog.WaterMaterial;
      if (string.Equals(floor.Kind, "DryChasm", System.StringComparison.Ordinal) &&
          catalog.DryChasmMaterial != null)
        return catalog.DryChasmMaterial;
      // A floor whose binding ID has no entry in the package throws rather than falling back to a
      // default.
      if (!bindings.TryGetValue(floor.SurfaceBindingId, out var binding))
        throw new System.InvalidOperationException(
          "OUTDOOR_HORIZON_SURFACE_BINDING_REQUIRED:" +
          floor.SurfaceBindingId);
      var material = catalog.ResolveMaterial(
                     binding.TextureIdentity,
                     binding.TransparencyMode)
                   .Material
                   ?? throw new System.InvalidOperationException(
                     "OUTDOOR_HORIZON_MATERIAL_REQUIRED:" +
                     binding.TextureIdentity);
      // When the texture has no weather counterparts, the material is returned with weatherBinding
      // left null.
      if (!ArenaWeatherSurfaceRuntimeV01.TryResolveCounterparts(
            binding.TextureIdentity,
            out var rain,
            out var snow))
        return material;
      // An empty rain identity, and likewise an empty snow one, reuses the normal material for
      // that weather.
      var rainMaterial = string.IsNullOrEmpty(rain)
        ? material
        : catalog.ResolveMaterial(
                   rain,
                   binding.TransparencyMode)
                 .Material
          ?? throw new System.InvalidOperationException(
            "OUTDOOR_HORIZON_RAIN_MATERIAL_REQUIRED:" + rain);
      var snowMaterial = string.IsNullOrEmpty(snow)
        ? material
        : catalog.ResolveMaterial(
                   snow,
                   binding.TransparencyMode)
                 .Material
          ?? throw new System.InvalidOperationException(
            "OUTDOOR_HORIZON_SNOW_MATERIAL_REQUIRED:" + snow);
      weatherBinding = new HorizonWeatherBinding(
        binding.TextureIdentity,
        rain,
        snow,
        material,
        rainMaterial,
        snowMaterial);
      return material;
    }

    /// <summary>
    /// Weather bindings are kept per material, since batches are built per material. A null
    /// candidate is skipped. A material that arrives again with different identities throws, and
    /// one that arrives with the same identities is overwritten with an equal binding.
    /// </summary>
    private static void RegisterWeatherBinding(
      IDictionary<Material, HorizonWeatherBinding> weatherByMaterial,
      Material material,
      HorizonWeatherBinding candidate)
    {
      if (candidate == null) return;
      if (weatherByMaterial.TryGetValue(
            material,
            out var existing) &&
          !existing.HasSameIdentity(candidate))
        throw new System.InvalidOperationException(
          "OUTDOOR_HORIZON_SHARED_MATERIAL_WEATHER_IDENTITY_MISMATCH:" +
          material.name);
      weatherByMaterial[material] = candidate;
    }

    private static void AddQuad(
      IDictionary<Material, List<HorizonQuad>> groups,
      Material material,
      float minX,
      float maxX,
      float minZ,
      float maxZ,
      float y)
    {
      // Creates the list the first time a material appears, then appends the quad to it.
      if (!groups.TryGetValue(material, out var quads))
      {
        quads = new List<HorizonQuad>();
        groups.Add(material, quads);
      }
      quads.Add(new HorizonQuad(minX, maxX, minZ, maxZ, y));
    }

    private void CreateBatch(
      Material material,
      IReadOnlyList<HorizonQuad> quads,
      int batchIndex,
      HorizonWeatherBinding weatherBinding)
    {
      // Each quad adds four vertices and six triangle indices.
      var vertices = new List<Vector3>(quads.Count * 4);
      var uvs = new List<Vector2>(quads.Count * 4);
      var triangles = new List<int>(quads.Count * 6);
      foreach (var quad in quads)
      {
        int firstVertex = vertices.Count;
        vertices.Add(new Vector3(quad.MinX, quad.Y, quad.MinZ));
        vertices.Add(new Vector3(quad.MaxX, quad.Y, quad.MinZ));
        vertices.Add(new Vector3(quad.MaxX, quad.Y, quad.MaxZ));
        vertices.Add(new Vector3(quad.MinX, quad.Y, quad.MaxZ));
        // The UVs equal the grid-space X and Z, so textures repeat once per grid unit and line up
        // across neighbouring quads.
        uvs.Add(new Vector2(quad.MinX, quad.MinZ));
        uvs.Add(new Vector2(quad.MaxX, quad.MinZ));
        uvs.Add(new Vector2(quad.MaxX, quad.MaxZ));
        uvs.Add(new Vector2(quad.MinX, quad.MaxZ));
        // Both triangles are wound clockwise as seen from above. Under Unity's winding rule this
        // makes the quad face upward.
        triangles.Add(firstVertex);
        triangles.Add(firstVertex + 2);
        triangles.Add(firstVertex + 1);
        triangles.Add(firstVertex);
        triangles.Add(firstVertex + 3);
        triangles.Add(firstVertex + 2);
      }

      var mesh = new Mesh
      {
        name = $"ARENA_OUTDOOR_HORIZON_BATCH_{batchIndex:D3}"
      };
      mesh.SetVertices(vertices);
      mesh.SetUVs(0, uvs);
      mesh.SetTriangles(triangles, 0, true);
      mesh.RecalculateBounds();
      ownedMeshes.Add(mesh);

      var go = new GameObject(mesh.name);
      // The child is parented with its local transform kept, so the quad coordinates are relative
      // to this root and follow the underlay offset.
      go.transform.SetParent(transform, false);
      var filter = go.AddComponent<MeshFilter>();
      filter.sharedMesh = mesh;
      var renderer = go.AddComponent<MeshRenderer>();
      renderer.sharedMaterial = material;
      // Shadows and light and reflection probes are turned off on these renderers.
      renderer.shadowCastingMode = ShadowCastingMode.Off;
      renderer.receiveShadows = false;
      renderer.lightProbeUsage = LightProbeUsage.Off;
      renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
      // When a weather binding exists, it is bound to material slot 0, the only slot this renderer
      // uses.
      if (weatherBinding != null)
      {
        var runtime = go.AddComponent<
          ArenaWeatherSurfaceRuntimeV01>();
        runtime.BindSlot(
          0,
          weatherBinding.NormalIdentity,
          weatherBinding.RainIdentity,
          weatherBinding.SnowIdentity,
          weatherBinding.NormalMaterial,
          weatherBinding.RainMaterial,
          weatherBinding.SnowMaterial);
        WeatherBoundRendererCount++;
      }
    }

    /// <summary>
    /// Destroy is used during play and DestroyImmediate in edit mode, because Unity does not allow
    /// Destroy outside play mode.
    /// </summary>
    private void OnDestroy()
    {
      foreach (var mesh in ownedMeshes)
        if (mesh != null)
        {
          if (Application.isPlaying) Destroy(mesh);
          else DestroyImmediate(mesh);
        }
      ownedMeshes.Clear();
    }
  }
}
