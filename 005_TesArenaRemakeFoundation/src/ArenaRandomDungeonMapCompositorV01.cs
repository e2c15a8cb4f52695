/*
 * Builds a random multi-level dungeon from the procedural template MIF, read through the source
 * session when one is given and from arenaDirectory otherwise. The template is prepared once, and
 * the first level's INF supplies the stair texture ids. The template levels are cut into reusable
 * blocks, and each requested level is filled with four of them before its stairs are placed. One
 * ArenaRuntimeRng, seeded from the request, serves every block pick and stair scan in a fixed
 * order. The same seed and template therefore give the same dungeon, and any added or reordered
 * rng call changes every later level.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TesArenaRemake.Foundation.PlayableRuntime;

namespace TesArenaRemake.Foundation
{
    /// <summary>
    /// Composes a random dungeon from the block MIF: every level is a 2x2 grid of 32x32 blocks cut
    /// from the block MIF's levels, chosen with the original generator from the location's seed.
    /// Each level gets an up stair (on the first level the way out) and every level but the last a
    /// down stair, as MAP1 walls showing the INF's *LEVELUP and *LEVELDOWN textures; the player
    /// starts beside the first level's up stair.
    /// </summary>
    public static class ArenaRandomDungeonMapCompositorV01
    {
        public const int BlockSize = 32;
        public const int BlocksPerSide = 2;
        /// <summary>
        /// Each level is 64 cells per side, so its FLOR, MAP1 and MAP2 arrays hold 4096 words each.
        /// </summary>
        public const int LevelSize = BlockSize * BlocksPerSide;

        public static ArenaRandomDungeonCompositeResultV01 Compose(
            string arenaDirectory,
            ArenaRandomDungeonCompositionRequestV01 request,
            IArenaSourceSession source = null)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            // With zero levels the loop would never run and the start point would stay null.
            if (request.LevelCount < 1) throw new ArgumentOutOfRangeException(nameof(request), "RANDOM_DUNGEON_LEVEL_COUNT_INVALID");
            source?.VerifyStillValid();
            var reader = source != null
                ? ArenaNormalizedMapImporterV02.SessionReader(source)
                : ArenaNormalizedMapImporterV02.DirectoryReader(arenaDirectory);
            string mifName = ArenaWorldDungeonLocationCompilerV01.ProceduralTemplateMifName;
            var (blob, sha) = ArenaNormalizedMapImporterV02.ReadPinned(reader, mifName, "");
            var template = ArenaNormalizedMapImporterV02.PrepareMif(mifName, blob.Bytes, sha);
            var first = template.Levels.FirstOrDefault() ?? throw new InvalidDataException("RANDOM_DUNGEON_TEMPLATE_HAS_NO_LEVELS");
            // Only the first template level's INF is read, and every composed level is given that
            // INF name.
            var inf = InfParser.Parse(first.InfName, reader(first.InfName));
            int levelUp = Special(inf, "*LEVELUP");
            int levelDown = Special(inf, "*LEVELDOWN");
            var blocks = CutBlocks(template);
            if (blocks.Count == 0) throw new InvalidDataException("RANDOM_DUNGEON_TEMPLATE_HAS_NO_BLOCKS");

            // This single generator is advanced by block picks and stair offsets alike, across all
            // levels.
            var rng = new ArenaRuntimeRng(request.GeneratorSeed);
            var levels = new List<ArenaPreparedMapLevelV01>();
            MifStartPointMetadata start = null;
            for (int levelIndex = 0; levelIndex < request.LevelCount; levelIndex++)
            {
                var flor = new int[LevelSize * LevelSize];
                var map1 = new int[LevelSize * LevelSize];
                var map2 = new int[LevelSize * LevelSize];
                for (int by = 0; by < BlocksPerSide; by++)
                for (int bx = 0; bx < BlocksPerSide; bx++)
                {
                    // Blocks are picked with replacement, so one block may appear more than once
                    // in a level or across levels.
                    var block = blocks[rng.NextBelow(blocks.Count)];
                    for (int y = 0; y < BlockSize; y++)
                    for (int x = 0; x < BlockSize; x++)
                    {
                        // For block bx=1, by=1 and local cell x=3, y=2, the target is
                        // (32+2)*64+32+3 = 2211. The four blocks together cover all 4096 cells.
                        int target = (by * BlockSize + y) * LevelSize + bx * BlockSize + x;
                        int index = y * BlockSize + x;
                        flor[target] = block.Flor[index];
                        map1[target] = block.Map1[index];
                        map2[target] = block.Map2[index];
                    }
                }
                // Passing -1 excludes no cell. The returned approach cell is the open neighbour
                // beside the stair.
                var up = PlaceStair(flor, map1, levelUp, rng, -1);
                // The last level gets no down stair. The up stair's cell is passed so the down
                // stair cannot take it.
                if (levelIndex + 1 < request.LevelCount)
                    PlaceStair(flor, map1, levelDown, rng, up.Cell);
                if (levelIndex == 0)
                {
                    // The approach cell is turned into arena units at its centre, and back into a
                    // canonical cell coordinate, for the start point.
                    int arenaX = ArenaCoordinateBridgeV01.CanonicalCellCenterToArenaUnits(up.ApproachX);
                    int arenaY = ArenaCoordinateBridgeV01.CanonicalCellCenterToArenaUnits(up.ApproachY);
                    start = new MifStartPointMetadata(
                        0,
                        arenaX,
                        arenaY,
                        ArenaCoordinateBridgeV01.ArenaUnitsToCanonicalCellCoordinate(arenaX),
                        ArenaCoordinateBridgeV01.ArenaUnitsToCanonicalCellCoordinate(arenaY));
                }
                levels.Add(new ArenaPreparedMapLevelV01(levelIndex, first.InfName, LevelSize, LevelSize, flor, map1, map2));
            }

            // BoundTransitions and DistantLandProfile keep their defaults, an empty list and null.
            var prepared = new ArenaPreparedMapImportV01
            {
                MifName = template.MifName,
                MifSha256 = template.MifSha256,
                StartingLevelIndex = 0,
                StartPoints = new[] { start },
                Levels = levels
            };
            return new ArenaRandomDungeonCompositeResultV01(request, prepared);
        }

        private sealed record Block(int[] Flor, int[] Map1, int[] Map2);

        private static int Special(InfMetadata inf, string directive) =>
            inf.SpecialTextureIds.TryGetValue(directive, out var id)
                ? id
                : throw new InvalidDataException("RANDOM_DUNGEON_INF_DIRECTIVE_MISSING:" + directive);

        /// <summary>Every whole 32x32 block of the template levels that has at least one open cell.</summary>
        private static List<Block> CutBlocks(ArenaPreparedMapImportV01 template)
        {
            var blocks = new List<Block>();
            foreach (var level in template.Levels)
            {
                // Only whole blocks are cut: an 80-wide level yields columns at 0 and 32, because
                // 64+32 exceeds 80.
                for (int by = 0; by + BlockSize <= level.Height; by += BlockSize)
                for (int bx = 0; bx + BlockSize <= level.Width; bx += BlockSize)
                {
                    var block = new Block(new int[BlockSize * BlockSize], new int[BlockSize * BlockSize], new int[BlockSize * BlockSize]);
                    bool open = false;
                    for (int y = 0; y < BlockSize; y++)
                    for (int x = 0; x < BlockSize; x++)
                    {
                        int source = (by + y) * level.Width + bx + x;
                        int index = y * BlockSize + x;
                        // Cells past the end of a word list read as 0, so a short MAP2 (empty
                        // means no upper walls) gives blocks with no upper walls.
                        block.Flor[index] = source < level.Flor.Count ? level.Flor[source] : 0;
                        block.Map1[index] = source < level.Map1.Count ? level.Map1[source] : 0;
                        block.Map2[index] = source < level.Map2.Count ? level.Map2[source] : 0;
                        // A block is kept only if at least one MAP1 word is 0, meaning an open
                        // cell.
                        open |= block.Map1[index] == 0;
                    }
                    if (open) blocks.Add(block);
                }
            }
            return blocks;
        }

        /// <summary>
        /// Turns a solid wall beside an open cell into a stair wall of the given texture, scanning
        /// from a random cell in row order; a level without such a wall throws.
        /// </summary>
        private static (int Cell, int ApproachX, int ApproachY) PlaceStair(int[] flor, int[] map1, int texture, ArenaRuntimeRng rng, int avoid)
        {
            int count = LevelSize * LevelSize;
            // The scan starts at a random cell and wraps with modulo, so all 4096 cells are
            // visited once before giving up.
            int offset = rng.NextBelow(count);
            // The word stores texture+1 in both bytes: texture 5 gives (6<<8)|6 = 1542.
            int word = ((texture + 1) << 8) | (texture + 1);
            for (int step = 0; step < count; step++)
            {
                int cell = (offset + step) % count;
                if (cell == avoid || ArenaNormalizedMapImporterV02.DecodeMap1(map1[cell]).Kind != "Solid") continue;
                int x = cell % LevelSize, y = cell / LevelSize;
                // Neighbours are tried right, left, down, then up, and the first open one wins.
                foreach (var (nx, ny) in new[] { (x + 1, y), (x - 1, y), (x, y + 1), (x, y - 1) })
                {
                    // Neighbours on the outer ring of the level are never used, so the approach
                    // cell lies within 1..62 on each axis.
                    if (nx < 1 || ny < 1 || nx >= LevelSize - 1 || ny >= LevelSize - 1) continue;
                    if (map1[ny * LevelSize + nx] != 0) continue;
                    map1[cell] = word;
                    return (cell, nx, ny);
                }
            }
            // This is reached only when no solid cell in the whole level borders an open inner
            // cell.
            throw new InvalidDataException("RANDOM_DUNGEON_STAIR_PLACE_NOT_FOUND");
        }
    }
}
