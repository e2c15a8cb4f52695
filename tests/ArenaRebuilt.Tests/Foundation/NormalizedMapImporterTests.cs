/*
 * Builds tiny map sources byte by byte in a per-test temporary folder, pins them by SHA-256 and
 * runs them through the importer, the artifact writer, the random-dungeon compositor and the
 * wilderness runtime. Tag, Words and Layer assemble the chunked MIF format. Header and Mif build
 * the 4x4 starting map, and WriteFolder writes it beside its INF and a GLOBAL.BSA, returning a
 * request pinned to the three hashes. The compose, settlement-exit and window-shift tests build
 * their own inputs in the same folder and check the packages and plans that come back.
 */
using System.Security.Cryptography;
using System.Text;
using TesArenaRemake.Foundation;
using TesArenaRemake.Foundation.GameStart;
using Xunit;

namespace ArenaRebuilt.Tests.Foundation;

/// <summary>
/// The map-file-to-package pipeline on a small made-up original folder: a one-level 4x4 MIF
/// (walls round two rooms' worth of floor, a GATE.IMG stair, a rat flat and a start point), its
/// INF and an empty GLOBAL.BSA, imported through the starting-dungeon adapter.
/// </summary>
public sealed class NormalizedMapImporterTests : IDisposable
{
    /// <summary>
    /// Every level id in the package is this map id with a level suffix, so the first level is
    /// "ARENA-MAP-TEST-0001:L000".
    /// </summary>
    const string MapId = "ARENA-MAP-TEST-0001";
    /// <summary>
    /// The starting-dungeon adapter gives its DUNGEON_EXIT this destination id, which
    /// Import_BuildsCellsStairExitStartAndMonsterFromTheMif checks.
    /// </summary>
    const string GateDestination = "ARENA-STARTING-DUNGEON-SHIFT-GATE-HOMELAND-DESTINATION-V01";
    /// <summary>
    /// Section lists the MIF's texture numbers refer to. The *LEVELUP entry is why the 0x0303 cell
    /// becomes a stair carrying the GATE.IMG asset id.
    /// </summary>
    const string Inf = "@FLOORS\r\nfloor1.img\r\n@WALLS\r\nwall.img\r\n*LEVELUP\r\ngate.img\r\n@FLATS\r\nrat.dfa\r\n";

    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own GUID-named folder. The
    /// constructor creates it and Dispose deletes it recursively.
    /// </summary>
    readonly string folder = Path.Combine(Path.GetTempPath(), "arena-importer-" + Guid.NewGuid().ToString("N"));

    public NormalizedMapImporterTests() => Directory.CreateDirectory(folder);

    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>
    /// Chunk layout: ASCII tag name, then the payload length as a little-endian 16-bit value, then
    /// the payload. For example, a 10-byte INFO payload gets the bytes 10, 0 after "INFO".
    /// </summary>
    static byte[] Tag(string name, byte[] payload)
        => Encoding.ASCII.GetBytes(name).Concat(new[] { (byte)payload.Length, (byte)(payload.Length >> 8) }).Concat(payload).ToArray();

    /// <summary>
    /// Packs each int as a little-endian 16-bit word, so 0x0303 becomes 03 03 and 0x8000 becomes 00
    /// 80. Higher bits are dropped.
    /// </summary>
    static byte[] Words(params int[] words)
        => words.SelectMany(word => new[] { (byte)word, (byte)(word >> 8) }).ToArray();

    /// <summary>
    /// The layer payload starts with the decoded byte count (16 words give 32), followed by the
    /// encoded words. That count is the size of the decoded data, not of the encoded bytes.
    /// </summary>
    static byte[] Layer(string name, byte[] words)
        => Tag(name, new[] { (byte)words.Length, (byte)(words.Length >> 8) }.Concat(new Type08TestEncoder().Literal(words).ToArray()).ToArray());

    /// <summary>MHDR: start point 0 at the centre of cell (1,2), starting level 0, one level, 4x4.</summary>
    static byte[] Header()
    {
        // 25 zero bytes with a few 16-bit little-endian fields set. With 128 units per cell, 192 =
        // 1*128+64 and 320 = 64 + 1*256 = 2*128+64 place the start at the centre of cell (1,2).
        var body = new byte[25];
        body[2] = 192;
        body[10] = 64; body[11] = 1;
        body[19] = 1;
        // Offsets 21 and 23 are the width and height;
        // Compose_StacksFourLevelsJoinedByStairsWithTheExitOnTop overwrites exactly these four
        // bytes to make a 32x32 map.
        body[21] = 4;
        body[23] = 4;
        return Tag("MHDR", body);
    }

    /// <summary>Wall texture 1 is 0x0202, the GATE.IMG stair (texture 2) 0x0303, the rat flat 0x8000.</summary>
    static byte[] Mif(bool withGate)
    {
        // Without the gate the east opening becomes wall, which leaves no stair and no
        // DUNGEON_EXIT. Import_FailsWhenARequiredTransitionKindIsMissing relies on this.
        int gate = withGate ? 0x0303 : 0x0202;
        // Row-major, y = 0 at the top. The open cells are (1,1), (2,1), (1,2) and (2,2), the last
        // one holding the rat flat. The stair sits at (3,1), next to the open cell (2,1) it is
        // approached from.
        var map1 = Words(
            0x0202, 0x0202, 0x0202, 0x0202,
            0x0202, 0x0000, 0x0000, gate,
            0x0202, 0x0000, 0x8000, 0x0202,
            0x0202, 0x0202, 0x0202, 0x0202);
        // Every one of the 16 cells gets the same floor word.
        var flor = Words(Enumerable.Repeat(0x0100, 16).ToArray());
        // Top-level order is the MHDR chunk, then one LEVL chunk nesting INFO (which names the
        // INF, NUL-terminated), FLOR and MAP1.
        return Header()
            .Concat(Tag("LEVL", Tag("INFO", Encoding.ASCII.GetBytes("START.INF\0")).Concat(Layer("FLOR", flor)).Concat(Layer("MAP1", map1)).ToArray()))
            .ToArray();
    }

    /// <summary>
    /// Lowercase hex, matching the pinned hashes the request and the artifact set compare against.
    /// </summary>
    static string Sha(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    /// <summary>
    /// Rewrites all three files on every call. Passing mifSha pins a hash other than that of the
    /// bytes written, so the importer's hash check can be exercised.
    /// </summary>
    ArenaNormalizedMapImportRequest WriteFolder(bool withGate = true, string mifSha = null)
    {
        var mif = Mif(withGate);
        var inf = Encoding.ASCII.GetBytes(Inf);
        // Two zero bytes are enough here; the request only pins this file's hash.
        var bsa = new byte[2];
        File.WriteAllBytes(Path.Combine(folder, "START.MIF"), mif);
        File.WriteAllBytes(Path.Combine(folder, "START.INF"), inf);
        File.WriteAllBytes(Path.Combine(folder, "GLOBAL.BSA"), bsa);
        return new ArenaNormalizedMapImportRequest(folder, MapId, "START.MIF", mifSha ?? Sha(mif), Sha(bsa), "START.INF", Sha(inf));
    }

    [Fact]
    public void Import_BuildsCellsStairExitStartAndMonsterFromTheMif()
    {
        var package = StartingDungeonNormalizedMapImporter.Import(WriteFolder());

        var level = Assert.Single(package.Levels);
        // 4 by 4 with the only level marked as the starting one.
        Assert.Equal((MapId + ":L000", 4f, 4f, true), (level.LevelId, level.Width, level.Height, level.IsStartingLevel));
        // The registry holds every cell, walls included (4x4 = 16). Only the four open cells are
        // walkable.
        Assert.Equal(16, package.CellRegistry.Count);
        Assert.Equal(4, package.CellRegistry.Count(cell => cell.WalkableWithoutDoors));

        var exit = Assert.Single(package.EntrancesAndExits);
        // The stair at (3,1) is approached from (2,1), the open cell to its west.
        Assert.Equal(("DUNGEON_EXIT", GateDestination, "GATE.IMG", 3, 1, 2, 1),
            (exit.Kind, exit.DestinationId, exit.SourceAssetId, exit.X, exit.Y, exit.SourceApproachX, exit.SourceApproachY));
        // With a single level the LEVELUP stair is reported as the exit, not as a level
        // transition.
        Assert.Empty(package.LevelTransitions);

        var start = Assert.Single(package.PlayerStartAnchors);
        // Cell (1,2) with subcell offsets 0.5, the centre derived from the header's 192 and 320.
        Assert.Equal((1, 2, 0.5, 0.5), (start.X, start.Y, start.SubcellX, start.SubcellY));
        var rat = Assert.Single(package.MonsterSpawnAnchors);
        Assert.Equal((2, 2, "ARENA-ACTOR-RAT-V01"), (rat.X, rat.Y, rat.EntityTemplateId));

        // One region holds the four open cells and the start.
        var region = Assert.Single(package.TopologyGraph.Regions);
        Assert.Equal((4, true), (region.CellCount, region.ContainsPlayerStart));
        Assert.Equal("PRIMARY_MAP", package.SourceRecords.Single(record => record.SourceId == "START.MIF").Role);
    }

    [Fact]
    public void Import_RefusesAMifThatIsNotThePinnedOne()
    {
        // A pin that differs from the hash of the written MIF; the check must run before any
        // parsing result is used.
        var request = WriteFolder(mifSha: new string('0', 64));

        var error = Assert.Throws<InvalidDataException>(() => StartingDungeonNormalizedMapImporter.Import(request));
        Assert.Equal("NORMALIZED_MAP_SOURCE_HASH_MISMATCH:START.MIF", error.Message);
    }

    [Fact]
    public void Import_FailsWhenARequiredTransitionKindIsMissing()
    {
        var request = WriteFolder(withGate: false);

        var error = Assert.Throws<InvalidDataException>(() => StartingDungeonNormalizedMapImporter.Import(request));
        Assert.Equal("NORMALIZED_MAP_REQUIRED_TRANSITION_MISSING:DUNGEON_EXIT", error.Message);
    }

    [Fact]
    public void WriteArtifacts_WritesTheNineFilesWithTheirHashes()
    {
        var package = StartingDungeonNormalizedMapImporter.Import(WriteFolder());
        var output = Path.Combine(folder, "out");

        var set = StartingDungeonNormalizedMapImporter.WriteArtifacts(package, output);

        // The returned map has one hash per written file, and each must equal the hash of the
        // bytes actually on disk.
        Assert.Equal(9, set.Sha256ByFilename.Count);
        foreach (var (name, hash) in set.Sha256ByFilename)
            Assert.Equal(Sha(File.ReadAllBytes(Path.Combine(output, name))), hash);
        // JSON Lines: one line per registry cell, so 16 for the 4x4 map.
        Assert.Equal(16, File.ReadAllLines(Path.Combine(output, "STARTING_DUNGEON_CELL_REGISTRY_V01.jsonl")).Length);
    }

    [Fact]
    public void BuildRuntimeManifest_RefusesADescriptorOfAnotherMap()
    {
        var package = StartingDungeonNormalizedMapImporter.Import(WriteFolder());

        // The descriptor's MapId differs from the package's map id, which is enough to make the
        // manifest build throw.
        Assert.Throws<InvalidOperationException>(() => ArenaMapPackageCompilerV02.BuildRuntimeManifest(
            new ArenaWorldMapSourceRecordV01 { MapId = "ARENA-MAP-OTHER" }, package));
    }

    /// <summary>
    /// RANDOM1.MIF as one 32x32 block: walls round the edge, open floor inside. Four levels from it
    /// give the stairs the artifact dungeons need: three down, three up and the way out on top.
    /// </summary>
    [Fact]
    public void Compose_StacksFourLevelsJoinedByStairsWithTheExitOnTop()
    {
        // Edge cells get wall word 0x0202 and the inner 30x30 stays open, so every level stacked
        // from this block has room for stairs.
        var map1 = new int[32 * 32];
        for (int y = 0; y < 32; y++)
        for (int x = 0; x < 32; x++)
            map1[y * 32 + x] = x == 0 || y == 0 || x == 31 || y == 31 ? 0x0202 : 0;
        // Take(27) keeps the 4-byte tag, the 2-byte length and body bytes 0 to 20, and the
        // appended bytes replace width and height with 32. The length field still reads 25.
        byte[] mif = Header().Take(27).Concat(new byte[] { 32, 0, 32, 0 })
            .Concat(Tag("LEVL", Tag("INFO", Encoding.ASCII.GetBytes("RANDOM1.INF\0"))
                .Concat(Layer("FLOR", Words(Enumerable.Repeat(0x0100, 32 * 32).ToArray())))
                .Concat(Layer("MAP1", Words(map1))).ToArray()))
            .ToArray();
        File.WriteAllBytes(Path.Combine(folder, "RANDOM1.MIF"), mif);
        // Both LEVELUP and LEVELDOWN entries are listed, so the compositor has a texture for the
        // stairs in each direction.
        File.WriteAllText(Path.Combine(folder, "RANDOM1.INF"), "@FLOORS\r\nfloor.img\r\n@WALLS\r\nwall.img\r\n*LEVELUP\r\nup.img\r\n*LEVELDOWN\r\ndown.img\r\n");
        const string dungeon = "ARENA-MAP-LOCATION-P02-S40";
        var descriptor = new ArenaWorldMapSourceRecordV01
        {
            MapId = dungeon,
            MifName = "RANDOM1.MIF",
            MifSha256 = Sha(mif),
            MapFamily = "RANDOM_DUNGEON_INSTANCE",
            SourceKind = "RANDOM_DUNGEON"
        };
        var catalog = new ArenaWorldMapSourceCatalogV01 { Records = { descriptor } };

        // Seed 0x12345678 and a level count of 4 for this location and dungeon map id.
        var composite = ArenaRandomDungeonMapCompositorV01.Compose(
            folder, new ArenaRandomDungeonCompositionRequestV01(dungeon, "ARENA-LOCATION-P02-S40", 0x12345678u, 4));
        // The catalog descriptor pins the MIF hash, and the prepared layers come from the
        // composite rather than from reading the MIF again.
        var package = ArenaNormalizedMapImporterV02.ImportPreparedLayers(
            ArenaWorldMapSourceCatalogBuilderV01.ToImportRequest(catalog, descriptor, folder), composite.PreparedImport);

        Assert.Equal(new[] { 0, 1, 2, 3 }, package.Levels.Select(level => level.LevelIndex).ToArray());
        // Four levels make three adjacent pairs, and each pair is joined by one LEVEL_DOWN and one
        // LEVEL_UP.
        Assert.Equal(3, package.LevelTransitions.Count(value => value.Kind == "LEVEL_DOWN"));
        Assert.Equal(3, package.LevelTransitions.Count(value => value.Kind == "LEVEL_UP"));
        var exit = Assert.Single(package.EntrancesAndExits);
        Assert.Equal(("DUNGEON_EXIT", "ARENA-WORLD-MAP-EXIT-V01:" + dungeon, dungeon + ":L000"), (exit.Kind, exit.DestinationId, exit.LevelId));
        // The player starts on the open cell the exit is approached from.
        var start = Assert.Single(package.PlayerStartAnchors);
        Assert.Equal((exit.SourceApproachX, exit.SourceApproachY), (start.X, start.Y));
    }

    /// <summary>
    /// An 8x8 settlement whose gate (a DRGT.IMG wall) sits on its south row, and a wilderness of
    /// 70 flat templates: leaving through the gate picks the window round the gate, the window
    /// shows the gate again and the player arrives on the cell outside it.
    /// </summary>
    [Fact]
    public void SettlementExit_LeadsIntoAWindowThatShowsTheGateBehindThePlayer()
    {
        const string location = "ARENA-LOCATION-P01-S02";
        const string levelId = "ARENA-MAP-LOCATION-P01-S02:L000";
        File.WriteAllText(Path.Combine(folder, "CITY.INF"), "@FLOORS\r\nground.img\r\n@WALLS\r\ndrgt.img\r\n");
        // Each wilderness file holds 4096 words of 0x0100 followed by 8192 zero words, and all 70
        // files get the same bytes.
        var plane = Words(Enumerable.Repeat(0x0100, 4096).ToArray()).Concat(new byte[2 * 8192]).ToArray();
        for (int id = 1; id <= 70; id++)
            File.WriteAllBytes(Path.Combine(folder, $"WILD{id:D3}.RMD"), plane);
        var settlement = new ArenaNormalizedMapPackage
        {
            Identity = new ArenaNormalizedMapIdentity { MapId = "ARENA-MAP-LOCATION-P01-S02", MapFamily = "SETTLEMENT_TOWN" },
            Levels = new[] { new ArenaNormalizedLevel { LevelId = levelId, Width = 8, Height = 8, IsStartingLevel = true, SourceInfoName = "CITY.INF" } },
            SurfaceBindings = new[] { new ArenaNormalizedSurfaceBinding("gate", levelId, "WALL", "MAP1", "0x01", "DRGT.IMG", "TEST") },
            WallDescriptors = new[] { new ArenaNormalizedSurfaceDescriptor { LevelId = levelId, X = 4, Y = 7, Kind = "Solid", Role = "WALL", SurfaceBindingId = "gate" } }
        };

        // The gate wall is at (4,7) on the south row, and the player stands at the centre of (4,6)
        // just inside it: 4*128+64 = 576 and 6*128+64 = 832.
        var plan = ArenaWildernessProductRuntimeV01.PlanSettlementExit(settlement, levelId, 4, 7, new ArenaMapPositionV01(4 * 128 + 64, 6 * 128 + 64));
        var window = ArenaWildernessProductRuntimeV01.CompileStreamingWindow(
            folder, new ArenaWildernessRuntimeWindowRequestV01(location, 7u, "CITY.MIF", 0, plan.WindowBlockX, plan.WindowBlockY), settlement);
        var arrival = ArenaWildernessProductRuntimeV01.ResolveSettlementExitArrival(window.Package, plan);

        // The plan picks window block (30,30) on the N side for this exit.
        Assert.Equal(("N", 30, 30), (plan.BoundarySide, plan.WindowBlockX, plan.WindowBlockY));
        Assert.Equal((68, 72), (arrival.ArrivalX, arrival.ArrivalY));
        // Within the window the gate wall is at (68,71), one cell north of the arrival cell
        // (68,72).
        var gate = window.Package.WallDescriptors.Single(wall => wall.X == 68 && wall.Y == 71);
        var binding = window.Package.SurfaceBindings.Single(value => value.SurfaceBindingId == gate.SurfaceBindingId);
        Assert.True(ArenaWildernessProductRuntimeV01.IsWildernessReturnGateAssetId(binding.SourceAssetId));
        // PackageSha256 is the lowercase SHA-256 of the UTF-8 bytes of PackageJson.
        Assert.Equal(Sha(Encoding.UTF8.GetBytes(window.PackageJson)), window.PackageSha256);
    }

    [Fact]
    public void TryPlanWindowShift_MovesTheWindowTowardsTheEdgeThePlayerNears()
    {
        // The map id encodes the location together with window block (10,10).
        string mapId = ArenaWildernessProductRuntimeV01.BuildMapId("ARENA-LOCATION-P01-S02", 10, 10);
        // Cell 5 on X is within a quarter of the window's west edge; cell 64 on Y is in the middle.
        var position = new ArenaMapPositionV01(5 * 128 + 64, 64 * 128);

        Assert.True(ArenaWildernessProductRuntimeV01.TryPlanWindowShift(mapId, position, out var shift));

        Assert.Equal((9, 10), (shift.DestinationBlockX, shift.DestinationBlockY));
        Assert.Equal(ArenaWildernessProductRuntimeV01.BuildMapId("ARENA-LOCATION-P01-S02", 9, 10), shift.DestinationMapId);
        // Moving one block west adds 64 cells of 128 units to X (576 + 8192 = 8768), while Y stays
        // at 64*128.
        Assert.Equal(new ArenaMapPositionV01(5 * 128 + 64 + 64 * 128, 64 * 128), shift.WrappedPosition);
    }
}
