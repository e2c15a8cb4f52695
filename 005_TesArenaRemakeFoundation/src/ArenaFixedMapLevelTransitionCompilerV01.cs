/*
 * Reads one catalogued fixed map's MIF through a hash-pinned read, then scans each level that has
 * an INF for MAP1 walls showing the textures the INF assigns to *LEVELUP and *LEVELDOWN. Each
 * match becomes one marker carrying the MIF and INF hashes, the level index and its cell. When a
 * source session is given, files are read through it; otherwise they come straight from the Arena
 * directory. The MIF and every INF go through the same reader. Markers come out level by level in
 * PrepareMif's order, LEVELUP before LEVELDOWN, and cells in row order within each.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TesArenaRemake.Foundation;

/// <summary>
/// Finds the level stairs of a fixed map: every MAP1 wall showing the level INF's *LEVELUP or
/// *LEVELDOWN texture becomes a source marker. A stair whose neighbouring level exists in the map
/// is marked paired; a stair that leads out of the map keeps a blank authority.
/// </summary>
public static class ArenaFixedMapLevelTransitionCompilerV01
{
    public static IReadOnlyList<ArenaFixedMapLevelTransitionSourceMarkerV01> BuildSingleMapRuntimeMarkers(
        string arenaDirectory,
        ArenaWorldMapSourceCatalogV01 catalog,
        ArenaWorldMapSourceRecordV01 record,
        string mapId,
        string locationId,
        string mifName,
        IArenaSourceSession source)
    {
        // Both null checks and the catalog and MIF-name checks run before any file is read.
        if (catalog == null) throw new ArgumentNullException(nameof(catalog));
        if (record == null) throw new ArgumentNullException(nameof(record));
        if (!catalog.Records.Contains(record))
            throw new InvalidOperationException("FIXED_MAP_MARKER_RECORD_NOT_IN_CATALOG:" + record.SourceRecordId);
        // The MIF name is compared case-insensitively.
        if (!string.Equals(record.MifName, mifName, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("FIXED_MAP_MARKER_MIF_MISMATCH:" + mifName);
        // Only a session is checked for validity; no check is made on the directory path.
        source?.VerifyStillValid();
        var reader = source != null
            ? ArenaNormalizedMapImporterV02.SessionReader(source)
            : ArenaNormalizedMapImporterV02.DirectoryReader(arenaDirectory);
        // ReadPinned is handed the catalog's MIF hash, and the hash it returns is the one stamped
        // on every marker.
        var (blob, sha) = ArenaNormalizedMapImporterV02.ReadPinned(reader, mifName, record.MifSha256);
        var prepared = ArenaNormalizedMapImporterV02.PrepareMif(mifName, blob.Bytes, sha);
        // Level indices present in the map decide pairing. With levels 0, 1 and 2, a LEVELUP on
        // level 0 looks for level -1, finds none and keeps a blank authority. A LEVELDOWN on level
        // 0 finds level 1 and is marked paired.
        var levelIndices = prepared.Levels.Select(value => value.LevelIndex).ToHashSet();
        var markers = new List<ArenaFixedMapLevelTransitionSourceMarkerV01>();
        foreach (var level in prepared.Levels)
        {
            // A level without an INF name has no special textures and yields no markers.
            if (string.IsNullOrWhiteSpace(level.InfName)) continue;
            var inf = InfParser.Parse(level.InfName, reader(level.InfName));
            var textures = inf.VoxelTextureEntries.ToDictionary(value => value.Index, value => value.Filename);
            // LEVELUP steps to the level index one lower, LEVELDOWN to one higher.
            foreach (var (directive, kind, step) in new[] { ("*LEVELUP", "LEVEL_UP", -1), ("*LEVELDOWN", "LEVEL_DOWN", 1) })
            {
                // An INF that does not define the directive gives no markers of that kind.
                if (!inf.SpecialTextureIds.TryGetValue(directive, out int texture)) continue;
                for (int index = 0; index < level.Map1.Count; index++)
                {
                    var (wallKind, wallTexture) = ArenaNormalizedMapImporterV02.DecodeMap1(level.Map1[index]);
                    // Only solid walls whose texture number equals the directive's texture count;
                    // other wall kinds are skipped even with that texture.
                    if (wallKind != "Solid" || wallTexture != texture) continue;
                    // MAP1 is row-major: with width 64, index 130 is x 2, y 2.
                    int x = index % level.Width, y = index / level.Width;
                    string levelId = ArenaNormalizedMapImporterV02.LevelId(mapId, level.LevelIndex);
                    // The asset id is the INF's file name for that texture, or blank when its
                    // voxel texture list has no such entry.
                    markers.Add(new ArenaFixedMapLevelTransitionSourceMarkerV01(
                        levelId + ":marker:" + x + ":" + y,
                        mapId,
                        kind,
                        directive,
                        sha,
                        inf.DecodedSha256,
                        level.LevelIndex,
                        x,
                        y,
                        "MAP1",
                        wallKind,
                        textures.TryGetValue(texture, out var filename) ? filename : "",
                        levelIndices.Contains(level.LevelIndex + step) ? "PAIRED_ADJACENT_LEVEL" : ""));
                }
            }
        }
        return markers;
    }
}
