using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using TesArenaRemake.Foundation.GameStart;

namespace TesArenaRemake.Foundation;

/// <summary>
/// Wilderness windows. A window's map id is
/// "ARENA-MAP-WILDERNESS-WINDOW-V01:&lt;location id&gt;:&lt;block x&gt;:&lt;block y&gt;", the block
/// coordinates in the 63x63 block domain (0 to 62 on each axis) around the location.
/// </summary>
public static class ArenaWildernessProductRuntimeV01
{
    public const string MapIdPrefix = "ARENA-MAP-WILDERNESS-WINDOW-V01:";
    public const int BlockDomainSize = 63;

    public static string BuildMapId(string locationId, int blockX, int blockY)
    {
        if (string.IsNullOrWhiteSpace(locationId))
            throw new ArgumentException("WILDERNESS_LOCATION_ID_REQUIRED", nameof(locationId));
        if (!InDomain(blockX) || !InDomain(blockY))
            throw new ArgumentOutOfRangeException(nameof(blockX), "WILDERNESS_BLOCK_OUT_OF_RANGE");
        return MapIdPrefix + locationId + ":"
            + blockX.ToString(CultureInfo.InvariantCulture) + ":"
            + blockY.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// True only for an id that BuildMapId would produce; the location id is everything between
    /// the prefix and the last two ':' separated fields, so it may itself contain ':'.
    /// </summary>
    public static bool TryParseMapId(string mapId, out string locationId, out int blockX, out int blockY)
    {
        locationId = "";
        blockX = -1;
        blockY = -1;
        if (mapId == null || !mapId.StartsWith(MapIdPrefix, StringComparison.Ordinal))
            return false;
        string rest = mapId.Substring(MapIdPrefix.Length);
        int ySeparator = rest.LastIndexOf(':');
        if (ySeparator <= 0)
            return false;
        int xSeparator = rest.LastIndexOf(':', ySeparator - 1);
        if (xSeparator <= 0)
            return false;
        string location = rest.Substring(0, xSeparator);
        if (!TryParseBlock(rest.Substring(xSeparator + 1, ySeparator - xSeparator - 1), out int x)
            || !TryParseBlock(rest.Substring(ySeparator + 1), out int y)
            || string.IsNullOrWhiteSpace(location))
            return false;
        locationId = location;
        blockX = x;
        blockY = y;
        return true;
    }

    public const string MapFamily = "WILDERNESS_COMPOSITION_BASE";
    public const int GridBlocks = 64;
    public const int BlockCells = 64;
    public const int WindowBlocks = 2;
    public const int WindowCells = WindowBlocks * BlockCells;
    public const int TemplateCount = 70;
    public const string StreamingRuntimeId = "ARENA_WILDERNESS_STREAMING_RUNTIME_V02";
    public const string CompilerId = "ARENA_WILDERNESS_PRODUCT_RUNTIME_V01";
    // Plain choice: the settlement's cell 0,0 lies at the start of block 31 on both axes, so a
    // city of two blocks fills the grid's middle.
    public const int SettlementOriginCell = 31 * BlockCells;
    private const int RmdPlaneWords = BlockCells * BlockCells;

    /// <summary>
    /// The halves of the city gate (the paired right/left gate textures of every climate), the
    /// assets a settlement's gate walls show.
    /// </summary>
    private static readonly HashSet<string> GateAssetIds = new(StringComparer.OrdinalIgnoreCase)
    {
        "DRGT.IMG", "DLGT.IMG", "DRGTD.IMG", "DLGTD.IMG", "T_DRGT.IMG", "T_DLGT.IMG",
        "TZDRGT.IMG", "TZDLGT.IMG", "XDRGTD.IMG", "XDLGTD.IMG"
    };

    public static bool IsSettlementGateAssetId(string assetId) => assetId != null && GateAssetIds.Contains(assetId);

    /// <summary>
    /// The gate seen from the wilderness is the same city gate (plain choice: no other return
    /// asset is named anywhere in the project).
    /// </summary>
    public static bool IsWildernessReturnGateAssetId(string assetId) => IsSettlementGateAssetId(assetId);

    /// <summary>
    /// The settlement edge nearest to the cell: "N" the largest Y, "S" the smallest, "E" the
    /// smallest X, "W" the largest (the sides the exit step moves away from). Ties go N, S, E, W.
    /// </summary>
    public static string ResolveBoundarySide(ArenaNormalizedMapPackage package, string levelId, int x, int y)
    {
        if (package == null) throw new ArgumentNullException(nameof(package));
        var level = package.Levels.FirstOrDefault(value => string.Equals(value.LevelId, levelId, StringComparison.Ordinal))
            ?? throw new InvalidOperationException("WILDERNESS_BOUNDARY_LEVEL_NOT_FOUND:" + levelId);
        int width = level.Width, height = level.Height;
        if (x < 0 || y < 0 || x >= width || y >= height)
            throw new ArgumentOutOfRangeException(nameof(x), "WILDERNESS_BOUNDARY_CELL_OUT_OF_RANGE");
        var distances = new[] { ("N", height - 1 - y), ("S", y), ("E", x), ("W", width - 1 - x) };
        return distances.OrderBy(value => value.Item2).First().Item1;
    }

    /// <summary>
    /// The exit state of a settlement gate: the step target's wilderness cell picks the window
    /// whose 2x2 blocks keep the target at least half a block from the window edge where the grid
    /// allows. The pointer offsets are the gate's and the target's cell indices on a settlement
    /// row of 128 cells (plain choice).
    /// </summary>
    public static ArenaWildernessSettlementExitPlanV01 ProjectSettlementExitSourceState(
        string boundarySide,
        int gateX,
        int gateY,
        int targetCellX,
        int targetCellY,
        ArenaMapPositionV01 destination)
    {
        if (boundarySide is not ("N" or "S" or "E" or "W"))
            throw new ArgumentException("WILDERNESS_BOUNDARY_SIDE_INVALID", nameof(boundarySide));
        int contact = gateY * WindowCells + gateX;
        int player = targetCellY * WindowCells + targetCellX;
        return new ArenaWildernessSettlementExitPlanV01(
            boundarySide,
            gateX,
            gateY,
            targetCellX,
            targetCellY,
            contact,
            player,
            player - contact,
            WindowBlockFor(SettlementOriginCell + targetCellX),
            WindowBlockFor(SettlementOriginCell + targetCellY),
            destination);
    }

    /// <summary>
    /// Plans leaving the settlement through the gate at gateX, gateY: the player steps one cell
    /// away from the gate on the gate's boundary side.
    /// </summary>
    public static ArenaWildernessSettlementExitPlanV01 PlanSettlementExit(
        ArenaNormalizedMapPackage settlementPackage,
        string levelId,
        int gateX,
        int gateY,
        ArenaMapPositionV01 sourcePosition)
    {
        if (settlementPackage == null) throw new ArgumentNullException(nameof(settlementPackage));
        bool isGate = settlementPackage.WallDescriptors.Any(wall => wall.LevelId == levelId && wall.X == gateX && wall.Y == gateY
            && settlementPackage.SurfaceBindings.Any(binding => binding.SurfaceBindingId == wall.SurfaceBindingId && IsSettlementGateAssetId(binding.SourceAssetId)));
        if (!isGate) throw new InvalidOperationException("WILDERNESS_SETTLEMENT_GATE_NOT_FOUND");
        if (sourcePosition.X < 0 || sourcePosition.Y < 0) throw new ArgumentOutOfRangeException(nameof(sourcePosition), "WILDERNESS_SETTLEMENT_EXIT_POSITION_INVALID");
        string side = ResolveBoundarySide(settlementPackage, levelId, gateX, gateY);
        var (targetX, targetY) = Step(side, gateX, gateY);
        var destination = new ArenaMapPositionV01(
            ArenaCoordinateBridgeV01.CanonicalCellCenterToArenaUnits(targetX),
            ArenaCoordinateBridgeV01.CanonicalCellCenterToArenaUnits(targetY));
        return ProjectSettlementExitSourceState(side, gateX, gateY, targetX, targetY, destination);
    }

    /// <summary>
    /// Where the exit plan puts the player in the window: the target cell moved into the window's
    /// cells, on the window's starting level. A target outside the window throws.
    /// </summary>
    public static ArenaWildernessGateArrivalV01 ResolveSettlementExitArrival(
        ArenaNormalizedMapPackage windowPackage,
        ArenaWildernessSettlementExitPlanV01 plan)
    {
        if (windowPackage == null) throw new ArgumentNullException(nameof(windowPackage));
        if (plan == null) throw new ArgumentNullException(nameof(plan));
        if (!TryParseMapId(windowPackage.Identity.MapId, out _, out int blockX, out int blockY)
            || blockX != plan.WindowBlockX || blockY != plan.WindowBlockY)
            throw new InvalidOperationException("WILDERNESS_ARRIVAL_WINDOW_MISMATCH");
        int x = SettlementOriginCell + plan.SourcePlayerCellX - blockX * BlockCells;
        int y = SettlementOriginCell + plan.SourcePlayerCellY - blockY * BlockCells;
        var level = windowPackage.Levels.Single(value => value.IsStartingLevel);
        if (x < 0 || y < 0 || x >= level.Width || y >= level.Height)
            throw new InvalidOperationException("WILDERNESS_ARRIVAL_OUTSIDE_WINDOW");
        return new ArenaWildernessGateArrivalV01(
            plan.BoundarySide,
            plan.GateX,
            plan.GateY,
            x,
            y,
            ArenaNormalizedMapImporterV02.CellId(level.LevelId, x, y),
            new ArenaMapPositionV01(
                ArenaCoordinateBridgeV01.CanonicalCellCenterToArenaUnits(x),
                ArenaCoordinateBridgeV01.CanonicalCellCenterToArenaUnits(y)));
    }

    /// <summary>
    /// A shift of the window by one block on each axis where the player has come within a
    /// quarter of the window (32 cells) of its edge and the grid goes on. The wrapped position is
    /// the same place in the new window's arena units.
    /// </summary>
    public static bool TryPlanWindowShift(string currentMapId, ArenaMapPositionV01 position, out ArenaWildernessWindowShiftV01 shift)
    {
        shift = null;
        if (!TryParseMapId(currentMapId, out var locationId, out int blockX, out int blockY)) return false;
        int cellX = ArenaCoordinateBridgeV01.ArenaUnitsToCell(position.X);
        int cellY = ArenaCoordinateBridgeV01.ArenaUnitsToCell(position.Y);
        int dx = cellX < WindowCells / 4 && blockX > 0 ? -1 : cellX >= WindowCells * 3 / 4 && blockX < BlockDomainSize - 1 ? 1 : 0;
        int dy = cellY < WindowCells / 4 && blockY > 0 ? -1 : cellY >= WindowCells * 3 / 4 && blockY < BlockDomainSize - 1 ? 1 : 0;
        if (dx == 0 && dy == 0) return false;
        int unitsPerBlock = BlockCells * ArenaCoordinateBridgeV01.ArenaUnitsPerCell;
        shift = new ArenaWildernessWindowShiftV01(
            currentMapId,
            BuildMapId(locationId, blockX + dx, blockY + dy),
            locationId,
            blockX,
            blockY,
            blockX + dx,
            blockY + dy,
            new ArenaMapPositionV01(position.X - dx * unitsPerBlock, position.Y - dy * unitsPerBlock));
        return true;
    }

    /// <summary>The whole wilderness of a location for streaming: its template grid, the 70 templates and the climate INF.</summary>
    public static ArenaWildernessStreamingSourceV02 CompileStreamingSource(
        string arenaDirectory,
        ArenaWildernessRuntimeWindowRequestV01 request,
        ArenaNormalizedMapPackage settlementPackage) =>
        CompileSource(ArenaNormalizedMapImporterV02.DirectoryReader(arenaDirectory), request, settlementPackage);

    public static ArenaWildernessRuntimeWindowV01 CompileStreamingWindow(
        string arenaDirectory,
        ArenaWildernessRuntimeWindowRequestV01 request,
        ArenaNormalizedMapPackage settlementPackage)
    {
        var reader = ArenaNormalizedMapImporterV02.DirectoryReader(arenaDirectory);
        return CompileWindow(reader, arenaDirectory, request, settlementPackage, CompileSource(reader, request, settlementPackage));
    }

    /// <summary>
    /// One 2x2-block window of the location's wilderness as a normalized package: the window's
    /// template words imported on the climate INF, the settlement's cells replaced by its solid walls.
    /// </summary>
    public static ArenaWildernessRuntimeWindowV01 CompileStreamingWindow(
        IArenaSourceSession source,
        ArenaWildernessRuntimeWindowRequestV01 request,
        ArenaNormalizedMapPackage settlementPackage)
    {
        if (source == null) throw new ArgumentNullException(nameof(source));
        source.VerifyStillValid();
        var reader = ArenaNormalizedMapImporterV02.SessionReader(source);
        var window = CompileWindow(reader, source.RootPath, request, settlementPackage, CompileSource(reader, request, settlementPackage));
        source.VerifyStillValid();
        return window;
    }

    private static (int X, int Y) Step(string side, int x, int y) => side switch
    {
        "N" => (x, y + 1),
        "E" => (x - 1, y),
        "S" => (x, y - 1),
        _ => (x + 1, y)
    };

    private static int WindowBlockFor(int absoluteCell)
    {
        int block = absoluteCell / BlockCells;
        // The target sits in the window's second block when it is in the first half of its block.
        int first = absoluteCell % BlockCells < BlockCells / 2 ? block - 1 : block;
        return Math.Clamp(first, 0, BlockDomainSize - 1);
    }

    private static string ClimateInfName(ArenaNormalizedMapPackage settlementPackage)
    {
        var level = settlementPackage.Levels.FirstOrDefault(value => value.IsStartingLevel) ?? settlementPackage.Levels.FirstOrDefault();
        if (level == null || string.IsNullOrWhiteSpace(level.SourceInfoName))
            throw new InvalidDataException("WILDERNESS_SETTLEMENT_CLIMATE_INF_MISSING");
        return level.SourceInfoName.Trim().ToUpperInvariant();
    }

    private static void RequireSettlement(ArenaWildernessRuntimeWindowRequestV01 request, ArenaNormalizedMapPackage settlementPackage)
    {
        if (request == null) throw new ArgumentNullException(nameof(request));
        if (settlementPackage == null) throw new ArgumentNullException(nameof(settlementPackage));
        if (string.IsNullOrWhiteSpace(request.LocationId) || !request.LocationId.StartsWith("ARENA-LOCATION-", StringComparison.Ordinal)
            || settlementPackage.Identity.MapId != "ARENA-MAP-LOCATION-" + request.LocationId["ARENA-LOCATION-".Length..])
            throw new InvalidOperationException("WILDERNESS_SETTLEMENT_PACKAGE_MISMATCH:" + request.LocationId);
    }

    /// <summary>
    /// The streaming runtime reads 70 templates of three 64x64 word planes (FLOR, MAP1, MAP2) on a
    /// 64x64 block grid, row by row. Plain choice for what no source in the project describes:
    /// the templates are WILD001.RMD to WILD070.RMD (raw or type-8 compressed), and each block
    /// takes template 1 + draw % 70 from the original generator seeded with the location's seed.
    /// </summary>
    private static ArenaWildernessStreamingSourceV02 CompileSource(
        Func<string, ArenaFileBlob> reader,
        ArenaWildernessRuntimeWindowRequestV01 request,
        ArenaNormalizedMapPackage settlementPackage)
    {
        RequireSettlement(request, settlementPackage);
        string infName = ClimateInfName(settlementPackage);
        var infBlob = reader(infName);
        var inf = InfParser.Parse(infName, infBlob);
        var templates = new List<ArenaWildernessStreamingTemplateSourceV02>();
        for (int id = 1; id <= TemplateCount; id++)
        {
            string name = "WILD" + id.ToString("D3", CultureInfo.InvariantCulture) + ".RMD";
            var blob = reader(name);
            templates.Add(new ArenaWildernessStreamingTemplateSourceV02(
                id,
                name,
                Hashing.Sha256Hex(blob.Bytes).ToLowerInvariant(),
                false,
                DecodeRmd(name, blob.Bytes)));
        }
        var rng = new TesArenaRemake.Foundation.PlayableRuntime.ArenaRuntimeRng(request.GeneratorSeed);
        var ids = new int[GridBlocks * GridBlocks];
        for (int index = 0; index < ids.Length; index++)
            ids[index] = 1 + rng.NextBelow(TemplateCount);
        var idBytes = new byte[ids.Length * 2];
        for (int index = 0; index < ids.Length; index++)
        {
            idBytes[index * 2] = (byte)ids[index];
            idBytes[index * 2 + 1] = (byte)(ids[index] >> 8);
        }
        var grid = new ArenaWildernessTemplateGridV01(
            "ARENA_WILDERNESS_TEMPLATE_GRID_V01",
            "PASS",
            CompilerId,
            GridBlocks,
            GridBlocks,
            request.GeneratorSeed,
            rng.State,
            (int)rng.ConsumptionCount,
            request.SettlementBaseMifContext ?? "",
            0,
            0,
            0,
            Hashing.Sha256Hex(idBytes).ToLowerInvariant(),
            ids,
            Array.Empty<ArenaWildernessBucketSelectionCountV01>(),
            ids.GroupBy(value => value).OrderBy(group => group.Key)
                .Select(group => new ArenaWildernessTemplateSelectionCountV01(group.Key, group.Count())).ToArray(),
            Array.Empty<ArenaWildernessForcedTemplateV01>(),
            "PLAIN_UNIFORM_TEMPLATE_DRAW");
        var authority = "WILD###.RMD;" + infName;
        return new ArenaWildernessStreamingSourceV02(
            "ARENA_WILDERNESS_STREAMING_SOURCE_V02",
            "PASS",
            StreamingRuntimeId,
            request.LocationId,
            request.GeneratorSeed,
            request.SettlementBaseMifContext ?? "",
            request.ClimateClass,
            infName,
            inf.DecodedSha256,
            inf,
            new ArenaWildernessStreamingCompositionSourceV02(
                "ARENA_WILDERNESS_STREAMING_COMPOSITION_SOURCE_V02",
                "PASS",
                CompilerId,
                request.GeneratorSeed,
                request.SettlementBaseMifContext ?? "",
                grid,
                templates,
                authority),
            authority);
    }

    private static IReadOnlyList<ArenaWildernessRmdPlaneV01> DecodeRmd(string name, byte[] bytes)
    {
        const int planeBytes = RmdPlaneWords * 2;
        byte[] words = bytes.Length >= planeBytes * 3 ? bytes : Type08Decompressor.Decode(bytes, planeBytes * 3);
        if (words.Length < planeBytes * 3) throw new InvalidDataException("WILDERNESS_RMD_TRUNCATED:" + name);
        var planes = new List<ArenaWildernessRmdPlaneV01>();
        for (int plane = 0; plane < 3; plane++)
        {
            var values = new int[RmdPlaneWords];
            for (int index = 0; index < values.Length; index++)
                values[index] = Endian.U16(words, plane * planeBytes + index * 2);
            planes.Add(new ArenaWildernessRmdPlaneV01(plane, Hashing.Sha256Hex(words.AsSpan(plane * planeBytes, planeBytes)).ToLowerInvariant(), values));
        }
        return planes;
    }

    private static ArenaWildernessRuntimeWindowV01 CompileWindow(
        Func<string, ArenaFileBlob> reader,
        string arenaDirectory,
        ArenaWildernessRuntimeWindowRequestV01 request,
        ArenaNormalizedMapPackage settlementPackage,
        ArenaWildernessStreamingSourceV02 source)
    {
        string mapId = BuildMapId(request.LocationId, request.WindowBlockX, request.WindowBlockY);
        var settlementLevel = settlementPackage.Levels.FirstOrDefault(value => value.IsStartingLevel) ?? settlementPackage.Levels.First();
        int settlementWidth = settlementLevel.Width, settlementHeight = settlementLevel.Height;
        var flor = new int[WindowCells * WindowCells];
        var map1 = new int[WindowCells * WindowCells];
        var map2 = new int[WindowCells * WindowCells];
        var overlays = new List<ArenaWildernessWindowOverlayV01>();
        var templates = source.Composition.Templates.ToDictionary(value => value.TemplateId);
        for (int by = 0; by < WindowBlocks; by++)
        for (int bx = 0; bx < WindowBlocks; bx++)
        {
            int blockX = request.WindowBlockX + bx, blockY = request.WindowBlockY + by;
            var template = templates[source.Composition.TemplateGrid.TemplateIds[blockY * GridBlocks + blockX]];
            overlays.Add(new ArenaWildernessWindowOverlayV01(blockX, blockY, bx * BlockCells, by * BlockCells, template.TemplateId, template.SourceFilename, template.SourceSha256));
            var planes = template.Planes.OrderBy(value => value.PlaneIndex).ToArray();
            for (int y = 0; y < BlockCells; y++)
            for (int x = 0; x < BlockCells; x++)
            {
                int target = (by * BlockCells + y) * WindowCells + bx * BlockCells + x;
                int sourceIndex = y * BlockCells + x;
                int absoluteX = blockX * BlockCells + x - SettlementOriginCell;
                int absoluteY = blockY * BlockCells + y - SettlementOriginCell;
                flor[target] = planes[0].Words[sourceIndex];
                // The settlement's own cells are cleared here and get its walls below.
                bool settlement = absoluteX >= 0 && absoluteY >= 0 && absoluteX < settlementWidth && absoluteY < settlementHeight;
                map1[target] = settlement ? 0 : planes[1].Words[sourceIndex];
                map2[target] = settlement ? 0 : planes[2].Words[sourceIndex];
            }
        }
        // The settlement's solid walls (its city wall and gates among them) stand in the window as
        // solid MAP1 words of the same climate INF texture, so the gate leads back from outside.
        var textureIndex = source.ClimateInfo.VoxelTextureEntries
            .GroupBy(value => value.Filename, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First().Index, StringComparer.OrdinalIgnoreCase);
        var bindings = settlementPackage.SurfaceBindings.ToDictionary(value => value.SurfaceBindingId, StringComparer.Ordinal);
        foreach (var wall in settlementPackage.WallDescriptors.Where(value => value.LevelId == settlementLevel.LevelId
            && value.Kind == "Solid" && value.Role == "WALL"))
        {
            int x = SettlementOriginCell + wall.X - request.WindowBlockX * BlockCells;
            int y = SettlementOriginCell + wall.Y - request.WindowBlockY * BlockCells;
            if (x < 0 || y < 0 || x >= WindowCells || y >= WindowCells) continue;
            if (!bindings.TryGetValue(wall.SurfaceBindingId, out var binding)
                || !textureIndex.TryGetValue(binding.SourceAssetId ?? "", out int texture) || texture > 0xFE) continue;
            map1[y * WindowCells + x] = ((texture + 1) << 8) | (texture + 1);
        }
        int centre = ArenaCoordinateBridgeV01.CanonicalCellCenterToArenaUnits(WindowCells / 2);
        var prepared = new ArenaPreparedMapImportV01
        {
            MifName = request.SettlementBaseMifContext ?? "",
            MifSha256 = source.Composition.TemplateGrid.TemplateIdsSha256,
            StartingLevelIndex = 0,
            StartPoints = new[]
            {
                new MifStartPointMetadata(0, centre, centre,
                    ArenaCoordinateBridgeV01.ArenaUnitsToCanonicalCellCoordinate(centre),
                    ArenaCoordinateBridgeV01.ArenaUnitsToCanonicalCellCoordinate(centre))
            },
            Levels = new[] { new ArenaPreparedMapLevelV01(0, source.ClimateInfoName, WindowCells, WindowCells, flor, map1, map2) },
            DistantLandProfile = settlementPackage.Identity.DistantLandProfile
        };
        var importRequest = new ArenaNormalizedMapImportRequestV02(
            arenaDirectory ?? "",
            mapId,
            mapId,
            "V02_PRESENTATION_EXTENSION",
            prepared.MifName,
            "",
            "",
            Array.Empty<ArenaNormalizedSourceExpectation>(),
            ArenaWorldMapSourceCatalogBuilderV01.DefaultClassificationProfile(),
            Array.Empty<ArenaNormalizedTransitionRule>())
        {
            SourceKind = "WILDERNESS_WINDOW",
            MapFamily = MapFamily
        };
        var package = ArenaNormalizedMapImporterV02.ImportPreparedLayersWith(importRequest, prepared, reader);
        var descriptor = new ArenaWorldMapSourceRecordV01
        {
            MapId = mapId,
            LocationId = request.LocationId,
            MapFamily = MapFamily,
            SourceKind = "WILDERNESS_WINDOW",
            SourceRecordId = "ARENA-SOURCE-WILDERNESS:" + request.LocationId,
            MifName = prepared.MifName,
            Levels = package.Levels.ToList()
        };
        var manifest = ArenaMapPackageCompilerV02.BuildRuntimeManifest(descriptor, package);
        string json = ArenaNormalizedMapImporterV02.SerializeCanonical(package);
        byte[] utf8 = new UTF8Encoding(false).GetBytes(json);
        byte[] compressed;
        using (var memory = new MemoryStream())
        {
            using (var gzip = new GZipStream(memory, CompressionLevel.Optimal, leaveOpen: true))
                gzip.Write(utf8, 0, utf8.Length);
            compressed = memory.ToArray();
        }
        var level = package.Levels.Single();
        var composition = new ArenaWildernessCompositeManifestV01(
            "ARENA_WILDERNESS_COMPOSITE_MANIFEST_V01",
            "PASS",
            CompilerId,
            mapId,
            request.LocationId,
            prepared.MifName,
            "",
            "SETTLEMENT_BASE_MIF_CONTEXT_ONLY",
            request.GeneratorSeed,
            request.WindowBlockX,
            request.WindowBlockY,
            WindowCells,
            WindowCells,
            "RMD_PLANE_0_FLOR_1_MAP1_2_MAP2",
            "NONE",
            source.Composition.TemplateGrid,
            Array.Empty<ArenaWildernessSelectorBucketV01>(),
            Array.Empty<ArenaWildernessRmdCatalogEntryV01>(),
            overlays,
            new[]
            {
                Summary("FLOR", flor),
                Summary("MAP1", map1),
                Summary("MAP2", map2)
            },
            new ArenaWildernessGeneratedSettlementV01(request.LocationId, settlementPackage.Provenance.PrimarySource, settlementPackage.Provenance.PrimarySha256, SettlementOriginCell, SettlementOriginCell, "SETTLEMENT_SOLID_WALLS_PROJECTED"),
            Array.Empty<ArenaSettlementSourceAuthorityV01>());
        return new ArenaWildernessRuntimeWindowV01(
            mapId,
            request.LocationId,
            level.LevelId,
            package.PlayerStartAnchors.FirstOrDefault()?.AnchorId ?? "",
            request.WindowBlockX,
            request.WindowBlockY,
            request.SettlementBaseMifContext ?? "",
            request.ClimateClass,
            package,
            manifest,
            compressed,
            utf8.Length,
            Hashing.Sha256Hex(utf8).ToLowerInvariant(),
            composition,
            Array.Empty<ArenaWildernessInteriorEntranceV01>());
    }

    private static ArenaWildernessCompositeLayerSummaryV01 Summary(string tag, int[] words)
    {
        var bytes = new byte[words.Length * 2];
        for (int index = 0; index < words.Length; index++)
        {
            bytes[index * 2] = (byte)words[index];
            bytes[index * 2 + 1] = (byte)(words[index] >> 8);
        }
        return new ArenaWildernessCompositeLayerSummaryV01(tag, words.Length, words.Count(value => value != 0), Hashing.Sha256Hex(bytes).ToLowerInvariant());
    }

    private static bool InDomain(int block) => block >= 0 && block < BlockDomainSize;

    private static bool TryParseBlock(string text, out int value)
    {
        // Only the plain decimal form BuildMapId writes is accepted (no sign, no leading zeros).
        value = -1;
        if (text.Length == 0 || (text.Length > 1 && text[0] == '0'))
            return false;
        foreach (char c in text)
        {
            if (c < '0' || c > '9') return false;
        }
        return int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out value) && InDomain(value);
    }
}
