/*
 * Builds a complete normalized map package in code, so map tests need no source files. The grid
 * comes from row strings, and each cell's solidity and walkability follow from its letter. One
 * swinging door, one level-up transition with its surface binding and one rat spawn anchor are
 * added on top. Ids are formed from MapId, LevelId and cell coordinates, and other tests rebuild
 * the same strings to find generated objects or compiled actors. Changing an id format here
 * therefore breaks their lookups.
 */
using TesArenaRemake.Foundation;

namespace ArenaRebuilt.Tests.MapRuntime;

/// <summary>
/// A 3 x 3 normalized map level the tests make themselves: walls round a walkable middle row,
/// a door between two floor cells, one level transition and one creature spawn anchor.
///   y=0  W W W
///   y=1  F D F      (D: the door cell, also floored)
///   y=2  W T W      (T: a transition cell with a floor)
/// </summary>
internal static class TestMapPackage
{
    /// <summary>
    /// Door, transition and anchor ids start with MapId, and LevelId itself starts with it too.
    /// </summary>
    internal const string MapId = "ARENA-MAP-TEST-V01";
    internal const string LevelId = "ARENA-MAP-TEST-V01:LEVEL:0";
    internal const string TransitionAssetId = "TEST-STAIRS";
    /// <summary>
    /// Evaluates to "TEST-STAIRS#frame:0", the key the generator test's material catalog uses for
    /// the transition material.
    /// </summary>
    internal const string TransitionTextureIdentity = TransitionAssetId + "#frame:0";

    /// <summary>
    /// Each call builds new lists and objects, so a test that changes its package with a
    /// with-expression leaves other tests' packages untouched.
    /// </summary>
    internal static ArenaNormalizedMapPackage Create()
    {
        var cells = new List<ArenaNormalizedCell>();
        var floors = new List<ArenaNormalizedSurfaceDescriptor>();
        var walls = new List<ArenaNormalizedSurfaceDescriptor>();
        // Rows are indexed by y and then x, so y grows southward, matching the SOUTH Y axis
        // declared below.
        string[] rows = { "WWW", "FDF", "WTW" };
        for (int y = 0; y < 3; y++)
        {
            for (int x = 0; x < 3; x++)
            {
                char kind = rows[y][x];
                // Walkability by letter: F and T are walkable with or without doors, D only when
                // its door is open, and W is solid and never walkable; D and T still get the Floor
                // map kind.
                cells.Add(new ArenaNormalizedCell
                {
                    CellId = CellId(x, y),
                    LevelId = LevelId,
                    X = x,
                    Y = y,
                    MapKind = kind == 'W' ? "Wall" : "Floor",
                    Solid = kind == 'W',
                    WalkableWithoutDoors = kind == 'F' || kind == 'T',
                    WalkableWhenDoorOpen = kind != 'W'
                });
                // Every non-wall cell, the door and transition cells included, gets a floor
                // surface, giving five walls and four floors.
                if (kind == 'W')
                    walls.Add(Surface("WALL", "Wall", x, y));
                else
                    floors.Add(Surface("FLOOR", "Floor", x, y));
            }
        }
        return new ArenaNormalizedMapPackage
        {
            Identity = new ArenaNormalizedMapIdentity
            {
                SchemaId = "ARENA_NORMALIZED_MAP_PACKAGE_SCHEMA_V01",
                MapId = MapId,
                MapFamily = "FIXED_STARTING_DUNGEON"
            },
            CoordinateSystem = new ArenaNormalizedCoordinateSystem
            {
                ArenaUnitsPerCell = 128,
                Origin = "NORTH_WEST_CORNER",
                XAxis = "EAST",
                YAxis = "SOUTH"
            },
            Levels = new[]
            {
                new ArenaNormalizedLevel { LevelId = LevelId, LevelIndex = 0, MapId = MapId, Width = 3, Height = 3, IsStartingLevel = true }
            },
            CellRegistry = cells,
            FloorDescriptors = floors,
            WallDescriptors = walls,
            DoorDescriptors = new[]
            {
                new ArenaNormalizedDoor
                {
                    // The endpoints are the floor cells directly west and east of the door,
                    // matching its east-west passage orientation.
                    DoorId = MapId + ":DOOR:1:1",
                    LevelId = LevelId,
                    X = 1,
                    Y = 1,
                    EndpointA = CellId(0, 1),
                    EndpointB = CellId(2, 1),
                    DoorType = "Swinging",
                    Orientation = "PASSAGE_EAST_WEST"
                }
            },
            LevelTransitions = new[]
            {
                new ArenaNormalizedTransition
                {
                    TransitionId = MapId + ":TRANSITION:1:2",
                    LevelId = LevelId,
                    X = 1,
                    Y = 2,
                    Kind = "LEVEL_UP",
                    DestinationId = "ARENA-MAP-TEST-V01:LEVEL:1",
                    SourceAssetId = TransitionAssetId,
                    ActivationPolicy = "CONTACT_TRIGGER_ON_ENTER",
                    BuildingAccess = null
                }
            },
            // Real transitions carry their source texture; its binding names the material the
            // presentation catalog must hold (TransitionTextureIdentity).
            SurfaceBindings = new[]
            {
                new ArenaNormalizedSurfaceBinding(MapId + ":TRANSITION:1:2", LevelId, "TRANSITION", "MAP1", "", TransitionAssetId, "TEST")
                {
                    TextureIdentity = TransitionTextureIdentity
                }
            },
            MonsterSpawnAnchors = new[]
            {
                new ArenaNormalizedAnchor
                {
                    // Uses the MONSTER:x:y form the population compiler test expects as the
                    // actor's id; the subcell values place the spawn half a cell in on each axis.
                    AnchorId = MapId + ":MONSTER:0:1",
                    LevelId = LevelId,
                    X = 0,
                    Y = 1,
                    SubcellX = 0.5,
                    SubcellY = 0.5,
                    Role = "MONSTER_SPAWN",
                    SourceRecordId = "RAT.DFA",
                    OriginalEntityIndex = null
                }
            },
            TopologyGraph = new ArenaNormalizedTopologyGraph(Array.Empty<ArenaNormalizedRegion>(), Array.Empty<ArenaNormalizedTopologyEdge>())
        };
    }

    /// <summary>
    /// For example, CellId(0, 1) is "ARENA-MAP-TEST-V01:LEVEL:0:CELL:0:1".
    /// </summary>
    internal static string CellId(int x, int y) => LevelId + ":CELL:" + x + ":" + y;

    /// <summary>
    /// Surface("WALL", "Wall", 0, 0) gets the id "ARENA-MAP-TEST-V01:LEVEL:0:WALL:0:0", the child
    /// name the generator test finds. Floors collide as WALKABLE and everything else as SOLID, with
    /// colliders on for both.
    /// </summary>
    private static ArenaNormalizedSurfaceDescriptor Surface(string role, string kind, int x, int y)
    {
        return new ArenaNormalizedSurfaceDescriptor
        {
            SurfaceId = LevelId + ":" + role + ":" + x + ":" + y,
            LevelId = LevelId,
            Role = role,
            Kind = kind,
            X = x,
            Y = y,
            ColliderEnabled = true,
            Collision = role == "FLOOR" ? "WALKABLE" : "SOLID"
        };
    }
}
