/*
 * A serializable record of one map generation run. It holds identity and hash strings, counts of
 * levels, cells, floors, walls, ceilings, doors, transitions, anchors and regions, and counts of
 * generated objects, meshes, vertices, triangles and colliders. It also records allocated memory,
 * elapsed milliseconds, boolean check results, a count of unqualified promotions, and whether a
 * raw payload is embedded. It only holds data and has no methods.
 */
using System;
using System.Security.Cryptography;
using System.Text.Json;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    [Serializable]
    public sealed class NormalizedMapGenerationReport
    {
        public string SchemaId = "";
        public string Result = "";
        public string MapId = "";
        public string PackageSha256 = "";
        public string PrimarySourceSha256 = "";
        public int LevelCount;
        public int CellCount;
        public int FloorCount;
        public int WallCount;
        public int CeilingCount;
        public int DoorCount;
        public int TransitionCount;
        public int AnchorCount;
        public int RegionCount;
        public int GeneratedObjectCount;
        public int MeshCount;
        public int VertexCount;
        public int TriangleCount;
        public int ColliderCount;
        public long MemoryAllocatedBytes;
        public double GenerationMilliseconds;
        public bool StableIdsUnique;
        public bool NoNaNOrInfinity;
        public bool NoZeroScaleRequiredGeometry;
        public bool PlayerStartValid;
        public bool ExitReachable;
        public int UnqualifiedPromotions;
        public bool RawPayloadEmbedded;
    }
}
