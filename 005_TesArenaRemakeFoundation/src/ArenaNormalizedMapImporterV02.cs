/*
 * Turns one MIF map and the INF files of its levels into a normalized map package, and writes that
 * package as nine artifacts with their hashes. Each public import entry picks a file reader (a
 * loose folder with GLOBAL.BSA behind it, or an open source session) and a source of prepared
 * layers, then passes both to Build. Build checks the pinned archive hash, records the MIF,
 * archive, supporting tables and INFs as source records, and feeds the levels in index order to
 * one BuildState. BuildState decodes FLOR, MAP1 and MAP2 cell by cell into floors, walls, doors,
 * flats and transitions, and keeps an open grid and size per level. BuildTopology reads those
 * last, floods regions, joins them through doors, and writes region ids and door endpoints back
 * into objects the package already holds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace TesArenaRemake.Foundation;

/// <summary>
/// The generic normalized-map importer. Chasm floors are the three chasm kinds the importer
/// writes (DryChasm, WetChasm, LavaChasm). Canonical text is the form the map package store
/// keeps and hashes: indented snake_case JSON, LF line endings, one trailing LF.
/// </summary>
/// <remarks>
/// A MIF level holds three word layers of width x height: FLOR (floor texture in the high byte),
/// MAP1 (walls, doors, edges, diagonals, raised platforms and flats) and MAP2 (upper wall stacks).
/// The level's INF names the textures and flats those words index. Ids: level
/// "&lt;map&gt;:L000", cell "&lt;level&gt;:cell:XX:YY", transition "&lt;level&gt;:transition:X:Y".
/// </remarks>
public static class ArenaNormalizedMapImporterV02
{
    /// <summary>
    /// Written into the identity of every package Build returns.
    /// </summary>
    public const string SchemaId = "ARENA_NORMALIZED_MAP_PACKAGE_SCHEMA_V01";
    public const string ImporterId = "TES_ARENA_FOUNDATION_NORMALIZED_MAP_IMPORTER_V02";
    private const string GlobalBsaName = "GLOBAL.BSA";

    /// <summary>
    /// Raised platform heights by the 3-bit height index of a MAP1 word. No source in the project
    /// carries the original table: plain choice, equal steps of one eighth of a 128-unit cell.
    /// </summary>
    public static readonly int[] RaisedInteriorHeightsArenaUnits = { 0, 16, 32, 48, 64, 80, 96, 112 };

    /// <summary>
    /// Raised platform thicknesses by the 4-bit thickness index of a MAP1 word. No source in the
    /// project carries the original table: plain choice, 8 units per step starting at 8.
    /// </summary>
    public static readonly int[] RaisedInteriorThicknessesArenaUnits =
        { 8, 16, 24, 32, 40, 48, 56, 64, 72, 80, 88, 96, 104, 112, 120, 128 };

    /// <summary>
    /// Comparison is ordinal, so only these exact spellings count as chasms. Floor and every MAP1
    /// kind give false.
    /// </summary>
    public static bool IsChasmKind(string kind) =>
        string.Equals(kind, "DryChasm", StringComparison.Ordinal)
        || string.Equals(kind, "WetChasm", StringComparison.Ordinal)
        || string.Equals(kind, "LavaChasm", StringComparison.Ordinal);

    /// <summary>
    /// Delegates to the package store compiler, so artifacts written here hash the same as the text
    /// the store keeps and hashes.
    /// </summary>
    public static string SerializeCanonical<T>(T value) =>
        ArenaProductionMapPackageStoreCompilerV01.SerializeCanonical(value);

    /// <summary>Imports the request's MIF from the original folder named by the request.</summary>
    public static ArenaNormalizedMapPackage Import(ArenaNormalizedMapImportRequestV02 request)
    {
        if (request == null) throw new ArgumentNullException(nameof(request));
        // One reader serves the MIF, the supporting tables and the INFs, so all of them come from
        // the same folder. The archive hash is computed from that folder's GLOBAL.BSA, or is empty
        // when the folder has none.
        var reader = DirectoryReader(request.ArenaDirectory);
        return Build(request, PrepareFromMif(request, reader), reader, DirectoryGlobalBsaSha256(request.ArenaDirectory), true);
    }

    /// <summary>Imports the request's MIF through an open source session.</summary>
    public static ArenaNormalizedMapPackage ImportFromSession(
        ArenaNormalizedMapImportRequestV02 request,
        IArenaSourceSession sourceSession) => ImportFromSession(request, sourceSession, true);

    /// <summary>
    /// The import as it was before dry chasms became their own floor kind: dry chasm floors are
    /// imported as ordinary floors. Kept only to reproduce older package fingerprints.
    /// </summary>
    public static ArenaNormalizedMapPackage ImportPreDryShaftPackageForFingerprint(
        ArenaNormalizedMapImportRequestV02 request,
        IArenaSourceSession sourceSession) => ImportFromSession(request, sourceSession, false);

    private static ArenaNormalizedMapPackage ImportFromSession(
        ArenaNormalizedMapImportRequestV02 request,
        IArenaSourceSession sourceSession,
        bool dryChasmFloors)
    {
        if (request == null) throw new ArgumentNullException(nameof(request));
        if (sourceSession == null) throw new ArgumentNullException(nameof(sourceSession));
        // The session is checked before any read. The session also supplies the archive hash, so
        // the pinned GLOBAL.BSA check in Build compares against the session's value instead of
        // hashing a file here.
        sourceSession.VerifyStillValid();
        var reader = SessionReader(sourceSession);
        return Build(request, PrepareFromMif(request, reader), reader, sourceSession.GlobalBsaSha256, dryChasmFloors);
    }

    /// <summary>Imports layers a compositor prepared; INF files are read from the request's folder.</summary>
    public static ArenaNormalizedMapPackage ImportPreparedLayers(
        ArenaNormalizedMapImportRequestV02 request,
        ArenaPreparedMapImportV01 prepared)
    {
        if (request == null) throw new ArgumentNullException(nameof(request));
        if (prepared == null) throw new ArgumentNullException(nameof(prepared));
        // No MIF is read on this path, so ExpectedMifSha256 is not checked here and the prepared
        // MifSha256 is recorded as given. INFs and supporting tables are still read, and
        // pin-checked, from the folder.
        return Build(request, prepared, DirectoryReader(request.ArenaDirectory), DirectoryGlobalBsaSha256(request.ArenaDirectory), true);
    }

    /// <summary>Imports layers a compositor prepared; INF files are read through the session.</summary>
    public static ArenaNormalizedMapPackage ImportPreparedLayersFromSession(
        ArenaNormalizedMapImportRequestV02 request,
        ArenaPreparedMapImportV01 prepared,
        IArenaSourceSession sourceSession)
    {
        if (request == null) throw new ArgumentNullException(nameof(request));
        if (prepared == null) throw new ArgumentNullException(nameof(prepared));
        if (sourceSession == null) throw new ArgumentNullException(nameof(sourceSession));
        sourceSession.VerifyStillValid();
        return Build(request, prepared, SessionReader(sourceSession), sourceSession.GlobalBsaSha256, true);
    }

    /// <summary>Imports prepared layers reading INF files through the given reader (the wilderness window's source).</summary>
    internal static ArenaNormalizedMapPackage ImportPreparedLayersWith(
        ArenaNormalizedMapImportRequestV02 request,
        ArenaPreparedMapImportV01 prepared,
        Func<string, ArenaFileBlob> reader) =>
        Build(request, prepared, reader, "", true);

    /// <summary>
    /// Writes the nine artifacts in naming order (JSON files in canonical form, JSONL files one
    /// compact snake_case record per line) and returns the SHA-256 of each file by name.
    /// </summary>
    public static ArenaNormalizedMapArtifactSet WriteArtifacts(
        ArenaNormalizedMapPackage package,
        string outputDirectory,
        ArenaNormalizedMapArtifactNaming naming)
    {
        if (package == null) throw new ArgumentNullException(nameof(package));
        if (string.IsNullOrWhiteSpace(outputDirectory)) throw new ArgumentException("NORMALIZED_MAP_OUTPUT_DIRECTORY_REQUIRED", nameof(outputDirectory));
        if (naming == null) throw new ArgumentNullException(nameof(naming));
        // CreateDirectory does nothing when the folder already exists. Files with the same names
        // are overwritten.
        Directory.CreateDirectory(outputDirectory);
        var hashes = new SortedDictionary<string, string>(StringComparer.Ordinal);
        void Write(string name, string text)
        {
            // UTF-8 without a byte order mark, so each hash covers exactly the bytes written to
            // disk. If two naming entries share a name, the later file and its hash replace the
            // earlier ones.
            var bytes = new UTF8Encoding(false).GetBytes(text);
            File.WriteAllBytes(Path.Combine(outputDirectory, name), bytes);
            hashes[name] = Hashing.Sha256Hex(bytes).ToLowerInvariant();
        }
        // The source descriptor repeats the identity, provenance, source records and levels of the
        // full package, which the next artifact writes whole.
        Write(naming.SourceDescriptorFileName, SerializeCanonical(new
        {
            package.Identity,
            package.Provenance,
            package.SourceRecords,
            package.Levels
        }));
        Write(naming.NormalizedMapFileName, SerializeCanonical(package));
        Write(naming.CellRegistryFileName, JsonLines(package.CellRegistry));
        // A package with no topology graph still gets this file, holding empty region and edge
        // lists.
        Write(naming.TopologyGraphFileName, SerializeCanonical(package.TopologyGraph ?? new ArenaNormalizedTopologyGraph(Array.Empty<ArenaNormalizedRegion>(), Array.Empty<ArenaNormalizedTopologyEdge>())));
        Write(naming.SurfaceBindingsFileName, JsonLines(package.SurfaceBindings));
        Write(naming.DoorRegistryFileName, JsonLines(package.DoorDescriptors));
        Write(naming.TransitionRegistryFileName, SerializeCanonical(new
        {
            package.LevelTransitions,
            package.EntrancesAndExits
        }));
        // All anchors go into one JSONL stream in this fixed family order. Quest and trigger
        // anchors are always empty in packages Build makes.
        Write(naming.RuntimeAnchorsFileName, JsonLines(
            package.PlayerStartAnchors
                .Concat(package.MonsterSpawnAnchors)
                .Concat(package.NpcAnchors)
                .Concat(package.ItemAnchors)
                .Concat(package.LootAnchors)
                .Concat(package.QuestAnchors)
                .Concat(package.TriggerAnchors)
                .Concat(package.Features)));
        // The package keeps no unresolved-field list, so this artifact is written empty.
        Write(naming.UnresolvedFieldsFileName, "");
        // Hashes are keyed by file name in ordinal order, whatever order the files were written
        // in.
        return new ArenaNormalizedMapArtifactSet(outputDirectory, hashes);
    }

    /// <summary>
    /// Floor top of a chasm cell relative to the ordinary floor; 0 for every other kind. No source
    /// in the project gives the depths: plain choice, liquids 16 units down, a dry chasm one cell.
    /// </summary>
    public static int ResolveChasmElevationArenaUnits(string mapFamily, string kind) => kind switch
    {
        "WetChasm" => -16,
        "LavaChasm" => -16,
        "DryChasm" => -ArenaCoordinateBridgeV01.ArenaUnitsPerCell,
        _ => 0
    };

    /// <summary>
    /// Vertical offset of a MAP1 edge: the 3-bit offset index in bits 9 to 11 of the word, in
    /// steps of 16 units (plain choice: one eighth of a 128-unit cell).
    /// </summary>
    public static int ResolveEdgeVerticalOffsetArenaUnits(string mapFamily, int value) =>
        ((value & 0x0E00) >> 9) * 16;

    /// <summary>
    /// Whether a MAP1 voxel blocks movement: an edge only when its collider bit (0x0100) is set,
    /// empty cells and flats never, every other wall kind always.
    /// </summary>
    public static bool ResolveMap1ColliderEnabled(string kind, int value) => kind switch
    {
        "Edge" => (value & 0x0100) != 0,
        "Empty" or "EntityOrFlat" => false,
        _ => true
    };

    /// <summary>
    /// Number of upper blocks a MAP2 word stacks above the ground wall: 0 for an empty word, 4 when
    /// both 0x8000 and 0x0080 are set, 3 for 0x8000, 2 for 0x0080, otherwise 1.
    /// </summary>
    public static int ResolveMap2UpperBlockCount(int value)
    {
        // Only the low 16 bits count. 0x8005 gives 3 blocks and 0x0085 gives 2. The low 7 bits are
        // the texture the MAP2 caller binds, so they never change the count.
        if ((value & 0xFFFF) == 0) return 0;
        if ((value & 0x8080) == 0x8080) return 4;
        if ((value & 0x8000) != 0) return 3;
        if ((value & 0x0080) != 0) return 2;
        return 1;
    }

    /// <summary>
    /// Bottom height and thickness of a raised platform from the two indices of its MAP1 word,
    /// read from the raised tables; an index outside a table is clamped to its last entry.
    /// </summary>
    public static (int HeightArenaUnits, int ThicknessArenaUnits) ResolveRaisedPlatformMetricsArenaUnits(
        string mapFamily,
        int heightIndex,
        int thicknessIndex)
    {
        // Clamping keeps any index in range: height index 9 reads entry 7 (112 units), and
        // thickness index -1 reads entry 0 (8 units). The MAP1 caller masks its indices to 3 and 4
        // bits, which already fit the tables.
        int height = RaisedInteriorHeightsArenaUnits[Math.Clamp(heightIndex, 0, RaisedInteriorHeightsArenaUnits.Length - 1)];
        int thickness = RaisedInteriorThicknessesArenaUnits[Math.Clamp(thicknessIndex, 0, RaisedInteriorThicknessesArenaUnits.Length - 1)];
        return (height, thickness);
    }

    /// <summary>
    /// Transparent walls, edges and doors are drawn with palette index 0 cut out; solid walls,
    /// floors and the rest are opaque.
    /// </summary>
    public static string ResolveSourceVoxelTransparencyMode(string kind, string filename) => kind switch
    {
        "Transparent" or "Edge" or "Door" => "INDEX_0_BINARY_CUTOUT",
        _ => "OPAQUE"
    };

    // ---- source reading ----

    internal static Func<string, ArenaFileBlob> DirectoryReader(string root)
    {
        if (string.IsNullOrWhiteSpace(root)) throw new ArgumentException("NORMALIZED_MAP_SOURCE_ROOT_REQUIRED", nameof(root));
        // The archive directory is read at most once per reader. This happens on the first name
        // that has no loose file, and the result is kept in this captured variable for every later
        // call.
        Dictionary<string, (long Offset, int Length)> archive = null;
        return name =>
        {
            var loose = Path.Combine(root, name);
            // A loose file wins over an archive entry of the same name.
            if (File.Exists(loose)) return new ArenaFileBlob(name.ToUpperInvariant(), "LOOSE", File.ReadAllBytes(loose));
            archive ??= ReadArchiveDirectory(Path.Combine(root, GlobalBsaName));
            // Archive names match case-insensitively. A name found in neither place throws
            // FileNotFoundException, and so does every name when the folder has no archive.
            if (!archive.TryGetValue(name, out var entry)) throw new FileNotFoundException("ARENA_SOURCE_FILE_NOT_FOUND", name);
            var bytes = new byte[entry.Length];
            // The archive is reopened for each read and only the entry's bytes are copied. The
            // blob also keeps the entry's offset.
            using (var stream = new FileStream(Path.Combine(root, GlobalBsaName), FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                stream.Position = entry.Offset;
                stream.ReadExactly(bytes);
            }
            return new ArenaFileBlob(name.ToUpperInvariant(), GlobalBsaName, bytes, entry.Offset);
        };
    }

    internal static Func<string, ArenaFileBlob> SessionReader(IArenaSourceSession session)
    {
        return name =>
        {
            var slice = session.Open(name);
            // The session opens loose files first, so a name with no loose file came from the archive.
            var source = File.Exists(Path.Combine(session.RootPath ?? "", name)) ? "LOOSE" : GlobalBsaName;
            // Session blobs take the session's relative path as their name and carry no archive
            // offset.
            return new ArenaFileBlob(slice.RelativePath, source, slice.Memory.ToArray());
        };
    }

    private static string DirectoryGlobalBsaSha256(string root)
    {
        var path = Path.Combine(root, GlobalBsaName);
        // An empty result means no archive. Build then writes no SOURCE_ARCHIVE record and refuses
        // any request that pins an archive hash.
        return File.Exists(path) ? Hashing.Sha256File(path).ToLowerInvariant() : "";
    }

    /// <summary>GLOBAL.BSA: a 16-bit entry count, the entries back to back, then 18-byte rows (12-byte name, 2 unused bytes, 32-bit length).</summary>
    internal static Dictionary<string, (long Offset, int Length)> ReadArchiveDirectory(string path)
    {
        var entries = new Dictionary<string, (long Offset, int Length)>(StringComparer.OrdinalIgnoreCase);
        // A missing file, or one shorter than two bytes, yields an empty directory, so every later
        // lookup throws not found.
        if (!File.Exists(path)) return entries;
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length < 2) return entries;
        var countBytes = new byte[2];
        stream.ReadExactly(countBytes);
        int count = BitConverter.ToUInt16(countBytes, 0);
        // The directory sits at the end of the file. With 3 entries in a 1000-byte file it starts
        // at 1000 - 54 = 946, and all entry data must fit between offset 2 and 946.
        long directoryStart = stream.Length - count * 18L;
        if (directoryStart < 2) throw new InvalidDataException("ARENA_SOURCE_GLOBAL_BSA_DIRECTORY_INVALID");
        var directory = new byte[count * 18];
        stream.Position = directoryStart;
        stream.ReadExactly(directory);
        long offset = 2;
        for (int index = 0; index < count; index++)
        {
            int row = index * 18;
            // A name ends at the first NUL within its 12 bytes, or runs all 12, and is then
            // trimmed.
            int nameEnd = Array.IndexOf(directory, (byte)0, row, 12);
            string name = Encoding.ASCII.GetString(directory, row, (nameEnd < 0 ? row + 12 : nameEnd) - row).Trim();
            // The length follows the 12 name bytes and the 2 unused bytes of the row.
            uint length = BitConverter.ToUInt32(directory, row + 14);
            // Offsets are not stored. Each entry starts where the previous one ended, so the
            // running sum must never pass the directory start, and an empty name is refused.
            if (name.Length == 0 || offset + length > directoryStart) throw new InvalidDataException("ARENA_SOURCE_GLOBAL_BSA_DIRECTORY_INVALID");
            // On a duplicate name the first entry is kept, but the offset still advances past the
            // skipped one. The checked cast throws on a length above int.MaxValue.
            entries.TryAdd(name, (offset, checked((int)length)));
            offset += length;
        }
        return entries;
    }

    /// <summary>Reads a MIF and checks its pinned hash; a different file is refused.</summary>
    internal static (ArenaFileBlob Blob, string Sha256) ReadPinned(Func<string, ArenaFileBlob> reader, string name, string expectedSha256)
    {
        var blob = reader(name);
        var sha = Hashing.Sha256Hex(blob.Bytes).ToLowerInvariant();
        // An empty expected hash skips the check. Otherwise case is ignored, so upper- and
        // lower-case pins both match the lower-case hash returned.
        if (!string.IsNullOrEmpty(expectedSha256) && !string.Equals(sha, expectedSha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("NORMALIZED_MAP_SOURCE_HASH_MISMATCH:" + name);
        return (blob, sha);
    }

    /// <summary>Decodes the FLOR, MAP1 and MAP2 layers of every MIF level, with each level's INF name.</summary>
    internal static ArenaPreparedMapImportV01 PrepareMif(string mifName, byte[] bytes, string sha256)
    {
        var metadata = MifParser.Parse(mifName, bytes);
        var grids = MifLayerGridExtractor.Extract(bytes);
        var levels = new List<ArenaPreparedMapLevelV01>();
        string infName = "";
        for (int index = 0; index < metadata.Levels.Count; index++)
        {
            var level = metadata.Levels[index];
            // A level without its own INFO tag keeps the INF of the level before it.
            infName = level.InfoReferences.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim().ToUpperInvariant() ?? infName;
            // Layers are matched to the level by level index, and only the first layer of each tag
            // is used.
            var layers = grids.Where(value => value.LevelIndex == level.Index).ToArray();
            var flor = layers.FirstOrDefault(value => value.LayerTag == "FLOR");
            var map1 = layers.FirstOrDefault(value => value.LayerTag == "MAP1");
            var map2 = layers.FirstOrDefault(value => value.LayerTag == "MAP2");
            // The level's size comes from FLOR, or from MAP1 when FLOR is missing. A level with
            // neither layer is refused.
            var shape = flor ?? map1 ?? throw new InvalidDataException("NORMALIZED_MAP_LEVEL_LAYERS_MISSING:" + mifName + ":" + level.Index);
            // A missing FLOR or MAP1 layer becomes all-zero words of the level's size, which
            // decode as floors with no texture and empty cells. A missing MAP2 becomes an empty
            // array, which At reads as 0, so the level gets no upper walls.
            levels.Add(new ArenaPreparedMapLevelV01(
                level.Index,
                infName,
                shape.Width,
                shape.Height,
                flor?.Words ?? new int[shape.Width * shape.Height],
                map1?.Words ?? new int[shape.Width * shape.Height],
                map2?.Words ?? Array.Empty<int>()));
        }
        return new ArenaPreparedMapImportV01
        {
            MifName = mifName.ToUpperInvariant(),
            MifSha256 = sha256,
            StartingLevelIndex = metadata.Header.StartingLevelIndex,
            StartPoints = metadata.Header.StartPoints,
            Levels = levels
        };
    }

    private static ArenaPreparedMapImportV01 PrepareFromMif(ArenaNormalizedMapImportRequestV02 request, Func<string, ArenaFileBlob> reader)
    {
        // The MIF is read through the same reader as the INFs, and its hash is checked against the
        // request before any parsing.
        var (blob, sha) = ReadPinned(reader, request.MifName, request.ExpectedMifSha256);
        return PrepareMif(request.MifName, blob.Bytes, sha);
    }

    // ---- package building ----

    private sealed record Texture(int Index, string Filename, int? SetIndex);

    private static ArenaNormalizedMapPackage Build(
        ArenaNormalizedMapImportRequestV02 request,
        ArenaPreparedMapImportV01 prepared,
        Func<string, ArenaFileBlob> reader,
        string globalBsaSha256,
        bool includeDryChasmLayer)
    {
        // An empty expected archive hash skips this check. A non-empty one must equal the hash of
        // the archive actually used, ignoring case, and never matches an empty hash.
        if (!string.IsNullOrEmpty(request.ExpectedGlobalBsaSha256)
            && !string.Equals(request.ExpectedGlobalBsaSha256, globalBsaSha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("NORMALIZED_MAP_GLOBAL_BSA_HASH_MISMATCH");
        if (prepared.Levels.Count == 0)
            throw new InvalidDataException("NORMALIZED_MAP_HAS_NO_LEVELS:" + request.MapId);

        // Every flat and player-start anchor taken from MIF data points back to the map through
        // this id.
        string primaryRecordId = request.MapId + ":source:" + prepared.MifName;
        // Source records come in this order: the MIF, the archive when its hash is known, each
        // supporting table, then each INF the first time a level reads it.
        var sourceRecords = new List<ArenaNormalizedSourceRecord>
        {
            new() { SourceId = prepared.MifName, Sha256 = prepared.MifSha256, Role = "PRIMARY_MAP" }
        };
        if (!string.IsNullOrEmpty(globalBsaSha256))
            sourceRecords.Add(new ArenaNormalizedSourceRecord { SourceId = GlobalBsaName, Sha256 = globalBsaSha256.ToLowerInvariant(), Role = "SOURCE_ARCHIVE" });
        foreach (var expectation in request.SupportingTableExpectations)
        {
            // Each supporting table is read in full and checked against its pin, but only its
            // record and hash are kept.
            var (_, sha) = ReadPinned(reader, expectation.SourceName, expectation.ExpectedSha256);
            sourceRecords.Add(new ArenaNormalizedSourceRecord { SourceId = expectation.SourceName.ToUpperInvariant(), Sha256 = sha, Role = expectation.Role });
        }

        var infCache = new Dictionary<string, InfMetadata>(StringComparer.OrdinalIgnoreCase);
        // INFs are parsed once per name, with names compared case-insensitively. A blank name
        // gives null, which AddLevel treats as a level with no textures, flats, specials or
        // ceiling.
        InfMetadata Inf(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            if (!infCache.TryGetValue(name, out var inf))
            {
                var blob = reader(name);
                inf = InfParser.Parse(name, blob);
                infCache[name] = inf;
                // An INF that is already recorded, for example one pinned as a supporting table,
                // gets no second record. INF records carry the parser's DecodedSha256.
                if (!sourceRecords.Any(value => string.Equals(value.SourceId, name, StringComparison.OrdinalIgnoreCase)))
                    sourceRecords.Add(new ArenaNormalizedSourceRecord { SourceId = name.ToUpperInvariant(), Sha256 = inf.DecodedSha256, Role = "LEVEL_INFO" });
            }
            return inf;
        }

        var state = new BuildState(request, primaryRecordId);
        // If the header's starting level names no prepared level, the lowest index is used: levels
        // 0, 1 and 2 with a header index of 5 start on level 0.
        int startingLevel = prepared.Levels.Any(value => value.LevelIndex == prepared.StartingLevelIndex)
            ? prepared.StartingLevelIndex
            : prepared.Levels.Min(value => value.LevelIndex);
        // All level ids exist before any level is built, so a stair can look up the level above or
        // below it.
        var levelIds = prepared.Levels.ToDictionary(value => value.LevelIndex, value => LevelId(request.MapId, value.LevelIndex));
        // Levels are built in index order, which fixes the order of cells, surfaces, doors,
        // transitions and regions in the package.
        foreach (var level in prepared.Levels.OrderBy(value => value.LevelIndex))
        {
            var inf = Inf(level.InfName);
            state.AddLevel(level, levelIds[level.LevelIndex], level.LevelIndex == startingLevel, inf, includeDryChasmLayer, levelIds);
        }
        // Start points are added after all levels but before the topology is built, so
        // BuildTopology can mark the regions that hold them.
        state.AddPlayerStarts(prepared, levelIds[startingLevel]);
        // Bound transitions from the prepared layers arrive after each level's approach pass, so
        // their approach fields keep the values they came with.
        foreach (var transition in prepared.BoundTransitions)
            state.EntrancesAndExits.Add(transition);

        // This check runs after the bound transitions are in, so a required kind may come from a
        // stair, a transition rule or the prepared layers.
        foreach (var kind in request.RequiredTransitionKinds)
        {
            if (!state.LevelTransitions.Concat(state.EntrancesAndExits).Any(value => string.Equals(value.Kind, kind, StringComparison.Ordinal)))
                throw new InvalidDataException("NORMALIZED_MAP_REQUIRED_TRANSITION_MISSING:" + kind);
        }
        // The starts counted here include flats classified as PLAYER_START as well as the MIF
        // header start points.
        if (request.RequirePlayerStart && state.PlayerStarts.Count == 0)
            throw new InvalidDataException("NORMALIZED_MAP_PLAYER_START_MISSING:" + request.MapId);

        var records = sourceRecords.ToArray();
        // TopologyGraph is assigned last. BuildTopology writes region ids into the cells and
        // endpoints and orientation into the doors that CellRegistry and DoorDescriptors already
        // reference, so the package sees those values. SurfaceBindings come out in ordinal id
        // order from the sorted dictionary.
        return new ArenaNormalizedMapPackage
        {
            Identity = new ArenaNormalizedMapIdentity
            {
                SchemaId = SchemaId,
                MapId = request.MapId,
                MapFamily = request.MapFamily,
                DisplayName = request.DisplayName,
                SourceKind = request.SourceKind,
                LootTableReference = request.LootTableReference,
                EncounterEnvironmentProfile = request.EncounterEnvironmentProfile ?? new(0),
                DistantLandProfile = prepared.DistantLandProfile
            },
            // Plain choice: origin at the north-west cell corner, X east, Y south, 128 units a cell.
            CoordinateSystem = new ArenaNormalizedCoordinateSystem
            {
                ArenaUnitsPerCell = ArenaCoordinateBridgeV01.ArenaUnitsPerCell,
                Origin = "NORTH_WEST_CELL_CORNER",
                XAxis = "EAST",
                YAxis = "SOUTH"
            },
            Provenance = new ArenaNormalizedProvenance
            {
                PrimarySource = prepared.MifName,
                PrimarySha256 = prepared.MifSha256,
                SourceRecords = records
            },
            SourceRecords = records,
            Levels = state.Levels,
            CellRegistry = state.Cells,
            FloorDescriptors = state.Floors,
            WallDescriptors = state.Walls,
            CeilingDescriptors = state.Ceilings,
            CollisionDescriptors = state.Collisions,
            InteractionDescriptors = state.Interactions,
            DoorDescriptors = state.Doors,
            SurfaceBindings = state.Bindings.Values.ToArray(),
            LevelTransitions = state.LevelTransitions,
            EntrancesAndExits = state.EntrancesAndExits,
            PlayerStartAnchors = state.PlayerStarts,
            MonsterSpawnAnchors = state.Monsters,
            NpcAnchors = state.Npcs,
            ItemAnchors = state.Items,
            LootAnchors = state.Loot,
            QuestAnchors = Array.Empty<ArenaNormalizedAnchor>(),
            TriggerAnchors = Array.Empty<ArenaNormalizedAnchor>(),
            Features = state.Features,
            AutomapTopology = Array.Empty<ArenaNormalizedAutomapLevel>(),
            TopologyGraph = state.BuildTopology()
        };
    }

    /// <summary>
    /// Level index 2 of map M gives M:L002. Indices above 999 print more digits.
    /// </summary>
    internal static string LevelId(string mapId, int levelIndex) =>
        mapId + ":L" + levelIndex.ToString("D3", CultureInfo.InvariantCulture);

    /// <summary>
    /// x 5 and y 12 give &lt;level&gt;:cell:05:12.
    /// </summary>
    internal static string CellId(string levelId, int x, int y) =>
        string.Format(CultureInfo.InvariantCulture, "{0}:cell:{1:D2}:{2:D2}", levelId, x, y);

    /// <summary>
    /// Coordinates here are not padded: &lt;level&gt;:transition:5:12. Every transition placed on
    /// one cell shares this id.
    /// </summary>
    internal static string TransitionId(string levelId, int x, int y) =>
        string.Format(CultureInfo.InvariantCulture, "{0}:transition:{1}:{2}", levelId, x, y);

    /// <summary>
    /// Collects every descriptor list of one import while levels are added one at a time. It also
    /// keeps the per-level open grids and sizes that BuildTopology needs, so BuildTopology must run
    /// after every AddLevel and AddPlayerStarts call.
    /// </summary>
    private sealed class BuildState
    {
        private readonly ArenaNormalizedMapImportRequestV02 request;
        private readonly string primaryRecordId;
        /// <summary>
        /// Open-cell grid and size for each level id. Both are stored at the end of AddLevel and
        /// read by BuildTopology.
        /// </summary>
        private readonly Dictionary<string, bool[]> walkable = new(StringComparer.Ordinal);
        private readonly Dictionary<string, (int Width, int Height)> sizes = new(StringComparer.Ordinal);

        public BuildState(ArenaNormalizedMapImportRequestV02 request, string primaryRecordId)
        {
            this.request = request;
            this.primaryRecordId = primaryRecordId;
        }

        public List<ArenaNormalizedLevel> Levels { get; } = new();
        public List<ArenaNormalizedCell> Cells { get; } = new();
        public List<ArenaNormalizedSurfaceDescriptor> Floors { get; } = new();
        public List<ArenaNormalizedSurfaceDescriptor> Walls { get; } = new();
        public List<ArenaNormalizedCeilingDescriptor> Ceilings { get; } = new();
        public List<ArenaNormalizedCollisionDescriptor> Collisions { get; } = new();
        public List<ArenaNormalizedInteractionDescriptor> Interactions { get; } = new();
        public List<ArenaNormalizedDoor> Doors { get; } = new();
        /// <summary>
        /// One binding is shared by every cell of a level that uses the same role and texture. The
        /// key is the binding id that Bind builds.
        /// </summary>
        public SortedDictionary<string, ArenaNormalizedSurfaceBinding> Bindings { get; } = new(StringComparer.Ordinal);
        public List<ArenaNormalizedTransition> LevelTransitions { get; } = new();
        public List<ArenaNormalizedTransition> EntrancesAndExits { get; } = new();
        public List<ArenaNormalizedAnchor> PlayerStarts { get; } = new();
        public List<ArenaNormalizedAnchor> Monsters { get; } = new();
        public List<ArenaNormalizedAnchor> Npcs { get; } = new();
        public List<ArenaNormalizedAnchor> Items { get; } = new();
        public List<ArenaNormalizedAnchor> Loot { get; } = new();
        public List<ArenaNormalizedAnchor> Features { get; } = new();

        public void AddLevel(
            ArenaPreparedMapLevelV01 level,
            string levelId,
            bool isStarting,
            InfMetadata inf,
            bool includeDryChasmLayer,
            IReadOnlyDictionary<int, string> levelIds)
        {
            int width = level.Width;
            int height = level.Height;
            Levels.Add(new ArenaNormalizedLevel
            {
                LevelId = levelId,
                LevelIndex = level.LevelIndex,
                MapId = request.MapId,
                Width = width,
                Height = height,
                IsStartingLevel = isStarting,
                SourceInfoName = level.InfName ?? ""
            });
            // Without an INF ceiling, the height defaults to 100 and the ceiling is UNBOUND. A
            // ceiling texture name of at least one character makes it SOURCE_BOUND.
            Ceilings.Add(new ArenaNormalizedCeilingDescriptor
            {
                LevelId = levelId,
                HeightArenaUnits = inf?.Ceiling?.Height ?? 100,
                SurfaceId = levelId + ":ceiling",
                BindingState = inf?.Ceiling?.TextureFilename is { Length: > 0 } ? "SOURCE_BOUND" : "UNBOUND"
            });
            // Textures are keyed by INF index. A duplicate index makes ToDictionary throw.
            var textures = (inf?.VoxelTextureEntries ?? Array.Empty<TextureEntryMetadata>())
                .ToDictionary(value => value.Index, value => new Texture(value.Index, value.Filename, value.SetIndex));
            // A missing special texture gives int.MinValue, which no decoded MAP1 texture can
            // equal because those never go below -1, so that stair test fails. A chasm floor
            // without its special binds as NONE.
            int Special(string name) => inf != null && inf.SpecialTextureIds.TryGetValue(name, out var id) ? id : int.MinValue;
            int dry = Special("*DRYCHASM"), wet = Special("*WETCHASM"), lava = Special("*LAVACHASM");
            int levelUp = Special("*LEVELUP"), levelDown = Special("*LEVELDOWN");
            // open is the movement grid used for topology and transition approaches. doorCells
            // marks the door cells.
            var open = new bool[width * height];
            var doorCells = new bool[width * height];

            for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                // Words are row-major: cell 3,2 of a 10-wide level is word 23.
                int index = y * width + x;
                int flor = At(level.Flor, index);
                int map1 = At(level.Map1, index);
                int map2 = At(level.Map2, index);
                string cellId = CellId(levelId, x, y);

                // FLOR: the high byte is the floor texture number (1-based; 0 means no texture);
                // 12, 13 and 14 are the dry, wet and lava chasms, as the MIF analysis classes them.
                int floorByte = (flor & 0xFF00) >> 8;
                // FLOR 0x0500 gives byte 5 and texture 4, and 0x0D00 gives 13, a wet chasm. Byte
                // 12 stays an ordinary floor with texture 11 when the dry chasm layer is off.
                // 0x0000 gives -1, which binds as NONE.
                int floorTexture = floorByte - 1;
                string floorKind = floorByte switch
                {
                    13 => "WetChasm",
                    14 => "LavaChasm",
                    12 when includeDryChasmLayer => "DryChasm",
                    _ => "Floor"
                };
                // A chasm shows the INF's texture for that chasm kind.
                floorTexture = floorKind switch { "WetChasm" => wet, "LavaChasm" => lava, "DryChasm" => dry, _ => floorTexture };
                string floorBinding = Bind(levelId, "FLOOR", "FLOR", floorTexture, textures, "Floor");
                bool liquid = floorKind is "WetChasm" or "LavaChasm";
                // Liquids sit at -16 with their bottom at -32, and a dry chasm drops one cell. All
                // three chasms use CHASM collision and turn the floor collider off.
                int chasm = ResolveChasmElevationArenaUnits(request.MapFamily, floorKind);
                Floors.Add(new ArenaNormalizedSurfaceDescriptor
                {
                    SurfaceId = levelId + ":floor:" + Coordinates(x, y),
                    SurfaceBindingId = floorBinding,
                    LevelId = levelId,
                    Role = "FLOOR",
                    Kind = floorKind,
                    X = x,
                    Y = y,
                    FloorElevationArenaUnits = chasm,
                    LiquidFamilyId = liquid ? (floorKind == "WetChasm" ? "WATER" : "LAVA") : "",
                    LiquidRegionId = liquid ? levelId + ":liquid:" + floorKind : "",
                    LiquidSurfaceElevationArenaUnits = chasm,
                    LiquidBottomElevationArenaUnits = liquid ? chasm - 16 : null,
                    Collision = IsChasmKind(floorKind) ? "CHASM" : "FLOOR",
                    ColliderEnabled = !IsChasmKind(floorKind)
                });

                var (kind, texture) = DecodeMap1(map1);
                // solid and door feed the walkability flags below. Raised platforms, edges,
                // diagonals, flats and empty cells leave both false.
                bool solid = false;
                bool door = false;
                switch (kind)
                {
                    case "Solid":
                    {
                        solid = true;
                        string binding = Bind(levelId, "WALL", "MAP1", texture, textures, kind);
                        AddWall(levelId, x, y, kind, binding, "WALL", wall => { });
                        Collisions.Add(new ArenaNormalizedCollisionDescriptor { Kind = "WALL_SOLID", LevelId = levelId, X = x, Y = y });
                        // A stair whose asset a transition rule names is that rule's transition instead.
                        if ((texture == levelUp || texture == levelDown) && !HasRule(TextureName(textures, texture)))
                        {
                            bool up = texture == levelUp;
                            // An up stair leads to the next lower index: a LEVEL_UP on level 2
                            // targets level 1. A LEVEL_DOWN on the last level finds no target.
                            int target = level.LevelIndex + (up ? -1 : 1);
                            bool inside = levelIds.TryGetValue(target, out var targetLevel);
                            var stair = new ArenaNormalizedTransition
                            {
                                TransitionId = TransitionId(levelId, x, y),
                                Kind = up ? "LEVEL_UP" : "LEVEL_DOWN",
                                LevelId = levelId,
                                X = x,
                                Y = y,
                                // A stair at the bottom of the stack stays unbound; the map's owner binds it.
                                DestinationId = inside ? targetLevel : "",
                                SourceAssetId = TextureName(textures, texture),
                                Authority = "MIF_MAP1_INF_" + (up ? "LEVELUP" : "LEVELDOWN"),
                                ActivationPolicy = "CONTACT_TRIGGER_ON_ENTER",
                                ReciprocityPolicy = "PAIRED_LEVEL_STAIRS"
                            };
                            // The up stair of the top level leaves the map: a dungeon's exit to the
                            // world map, an interior's exit to its parent.
                            if (up && !inside && request.MapFamily is "FIXED_STORY_DUNGEON" or "RANDOM_DUNGEON_INSTANCE")
                            {
                                stair.Kind = "DUNGEON_EXIT";
                                stair.DestinationId = ArenaWorldDungeonLocationCompilerV01.FixedStoryWorldMapExitDestinationId(request.MapId);
                                EntrancesAndExits.Add(stair);
                            }
                            else if (up && !inside && request.MapFamily.StartsWith("LOCATION_OWNED_", StringComparison.Ordinal))
                            {
                                stair.Kind = "INTERIOR_EXIT";
                                EntrancesAndExits.Add(stair);
                            }
                            else
                            {
                                // Every other stair is an in-map level transition, including an
                                // unbound one and an unbound up stair of any other map family.
                                LevelTransitions.Add(stair);
                            }
                        }
                        break;
                    }
                    case "Raised":
                    {
                        int hi = (map1 & 0xFF00) >> 8;
                        // Bits 0 to 2 of the high byte pick the height and bits 3 to 6 the
                        // thickness. Word 0x1A05 gives height index 2 (32 units), thickness index
                        // 3 (32 units) and side texture 4.
                        var metrics = ResolveRaisedPlatformMetricsArenaUnits(request.MapFamily, hi & 0x07, (hi & 0x78) >> 3);
                        string binding = Bind(levelId, "WALL", "MAP1", texture, textures, kind);
                        AddWall(levelId, x, y, kind, binding, "RAISED_PLATFORM", wall =>
                        {
                            wall.OriginalVerticalOffsetArenaUnits = metrics.HeightArenaUnits;
                            wall.OriginalVerticalSizeArenaUnits = metrics.ThicknessArenaUnits;
                            wall.ColliderEnabled = true;
                        });
                        break;
                    }
                    case "Transparent":
                    {
                        // Transparent walls count as solid cells, so they block walking and region
                        // flooding just as solid walls do.
                        solid = true;
                        string binding = Bind(levelId, "WALL", "MAP1", texture, textures, kind);
                        AddWall(levelId, x, y, kind, binding, "WALL", wall => { });
                        break;
                    }
                    case "Edge":
                    {
                        string binding = Bind(levelId, "WALL", "MAP1", texture, textures, kind);
                        // Word 0xA345 gives texture 4, facing 1 (NegativeZ), offset index 1 (16
                        // units), and its collider bit is set.
                        AddWall(levelId, x, y, kind, binding, "EDGE", wall =>
                        {
                            wall.SourceFacing = EdgeFacing(map1);
                            wall.EdgeVerticalOffsetArenaUnits = ResolveEdgeVerticalOffsetArenaUnits(request.MapFamily, map1);
                            wall.ColliderEnabled = ResolveMap1ColliderEnabled(kind, map1);
                        });
                        break;
                    }
                    case "Diagonal":
                    {
                        string binding = Bind(levelId, "WALL", "MAP1", texture, textures, kind);
                        AddWall(levelId, x, y, kind, binding, "DIAGONAL", wall =>
                            wall.SourceHandedness = (map1 & 0x0100) == 0 ? "RightDiagonal" : "LeftDiagonal");
                        break;
                    }
                    case "Door":
                    {
                        door = true;
                        string binding = Bind(levelId, "DOOR", "MAP1", texture, textures, kind);
                        // The door type is bits 6 and 7 and the texture is the low 6 bits. Each
                        // door starts CLOSED and keeps its raw word as four hex digits.
                        int doorType = (map1 & 0x00C0) >> 6;
                        Doors.Add(new ArenaNormalizedDoor
                        {
                            DoorId = levelId + ":door:" + Coordinates(x, y),
                            LevelId = levelId,
                            X = x,
                            Y = y,
                            DoorType = doorType.ToString(CultureInfo.InvariantCulture),
                            InitialState = "CLOSED",
                            OriginalSourceWord = map1.ToString("X4", CultureInfo.InvariantCulture),
                            Orientation = "",
                            PaletteId = "PAL.COL",
                            TransparencyMode = ResolveSourceVoxelTransparencyMode(kind, TextureName(textures, texture)),
                            VisualFamilyId = binding
                        });
                        // The interaction ordinal is the cell's row-major word index.
                        Interactions.Add(new ArenaNormalizedInteractionDescriptor { Kind = "DOOR", LevelId = levelId, OriginalSourceOrdinal = index, X = x, Y = y });
                        break;
                    }
                    case "EntityOrFlat":
                        // The low byte of the word is the INF flat index.
                        AddFlat(levelId, x, y, map1 & 0xFF, inf);
                        break;
                }

                int upper = ResolveMap2UpperBlockCount(map2);
                if (upper > 0)
                {
                    // MAP2's low 7 bits minus one give the texture. It is bound under UPPER_WALL,
                    // so it never shares a binding with a ground wall. 0x8005 gives 3 blocks of
                    // texture 4 starting one tier up.
                    string binding = Bind(levelId, "UPPER_WALL", "MAP2", (map2 & 0x007F) - 1, textures, "Solid");
                    AddWall(levelId, x, y, "Solid", binding, "UPPER_WALL", wall =>
                    {
                        // The surface id is replaced so it differs from the ground wall id of the
                        // same cell.
                        wall.SurfaceId = levelId + ":upper:" + Coordinates(x, y);
                        wall.UpperBlockBaseTier = 1;
                        wall.UpperBlockCount = upper;
                    });
                }

                // Dry and lava chasms, solid and transparent walls, and doors are closed. A wet
                // chasm stays open in this flag and in the topology grid, and is excluded only
                // from WalkableWithoutDoors.
                bool walkable = !solid && !door && !(IsChasmKind(floorKind) && floorKind != "WetChasm");
                open[index] = walkable;
                doorCells[index] = door;
                Cells.Add(new ArenaNormalizedCell
                {
                    CellId = cellId,
                    LevelId = levelId,
                    LevelIndex = level.LevelIndex,
                    MapKind = request.SourceKind,
                    X = x,
                    Y = y,
                    Solid = solid,
                    WalkableWithoutDoors = walkable && floorKind != "WetChasm",
                    WalkableWhenDoorOpen = walkable || door,
                    WalkableWhenWet = walkable || floorKind == "WetChasm",
                    VerticalTraversalClass = solid ? "BLOCKED" : kind == "Raised" ? "RAISED" : IsChasmKind(floorKind) ? "CHASM" : "FLOOR"
                });
                // Rules are checked for every cell after its own descriptors are added. A stair or
                // wall whose asset a rule names therefore gets the rule's transition at the same
                // coordinates.
                ApplyTransitionRules(levelId, x, y, kind, texture, textures);
            }
            walkable[levelId] = open;
            sizes[levelId] = (width, height);
            // Every transition of the level is approached from its first open neighbour (east,
            // west, south, north); with none the approach is -1,-1.
            foreach (var transition in LevelTransitions.Concat(EntrancesAndExits).Where(value => value.LevelId == levelId))
            {
                transition.SourceApproachX = -1;
                transition.SourceApproachY = -1;
                // A transition at 3,4 whose east cell 4,4 is closed and whose west cell 2,4 is
                // open gets approach 2,4 from W. With no open neighbour the direction keeps its
                // earlier value.
                foreach (var (nx, ny, direction) in new[] { (transition.X + 1, transition.Y, "E"), (transition.X - 1, transition.Y, "W"), (transition.X, transition.Y + 1, "S"), (transition.X, transition.Y - 1, "N") })
                {
                    if (nx < 0 || ny < 0 || nx >= width || ny >= height || !open[ny * width + nx]) continue;
                    transition.SourceApproachX = nx;
                    transition.SourceApproachY = ny;
                    transition.SourceApproachDirection = direction;
                    break;
                }
            }
            doorsByLevel[levelId] = doorCells;
        }

        private readonly Dictionary<string, bool[]> doorsByLevel = new(StringComparer.Ordinal);

        /// <summary>
        /// An empty asset name never has a rule. Asset names compare case-insensitively.
        /// </summary>
        private bool HasRule(string asset) =>
            asset.Length != 0 && request.TransitionRules.Any(value => string.Equals(value.SourceAssetId, asset, StringComparison.OrdinalIgnoreCase));

        private void ApplyTransitionRules(string levelId, int x, int y, string kind, int texture, IReadOnlyDictionary<int, Texture> textures)
        {
            // Empty and flat cells never match a rule. Every other MAP1 kind matches by its
            // texture's INF file name, and each matching rule adds its own transition with the
            // same transition id.
            if (kind is "Empty" or "EntityOrFlat") return;
            string asset = TextureName(textures, texture);
            foreach (var rule in request.TransitionRules.Where(value => string.Equals(value.SourceAssetId, asset, StringComparison.OrdinalIgnoreCase)))
            {
                EntrancesAndExits.Add(new ArenaNormalizedTransition
                {
                    TransitionId = TransitionId(levelId, x, y),
                    Kind = rule.Kind,
                    LevelId = levelId,
                    X = x,
                    Y = y,
                    DestinationId = rule.DestinationId,
                    Authority = rule.Authority,
                    SourceAssetId = asset,
                    ActivationPolicy = "CONTACT_TRIGGER_ON_ENTER",
                    ReciprocityPolicy = string.IsNullOrEmpty(request.TransitionCertification) ? "ONE_WAY" : request.TransitionCertification
                });
            }
        }

        private void AddWall(string levelId, int x, int y, string kind, string bindingId, string role, Action<ArenaNormalizedSurfaceDescriptor> configure)
        {
            // A wall starts with one binding on all its faces and an enabled WALL collider.
            // configure adjusts the descriptor before it is stored.
            var wall = new ArenaNormalizedSurfaceDescriptor
            {
                SurfaceId = levelId + ":wall:" + Coordinates(x, y),
                SurfaceBindingId = bindingId,
                TopSurfaceBindingId = bindingId,
                BottomSurfaceBindingId = bindingId,
                LevelId = levelId,
                Role = role,
                Kind = kind,
                X = x,
                Y = y,
                ColliderEnabled = true,
                Collision = "WALL"
            };
            configure(wall);
            Walls.Add(wall);
        }

        private void AddFlat(string levelId, int x, int y, int flatIndex, InfMetadata inf)
        {
            // A flat index with no INF entry, or a level with no INF, gets an empty file name.
            // Unless a profile list holds an empty name, such a flat ends up a FEATURE.
            var entry = inf?.FlatEntries.FirstOrDefault(value => value.Index == flatIndex);
            string filename = entry?.Filename ?? "";
            var profile = request.ClassificationProfile;
            bool Matches(IReadOnlyList<string> names) => names.Any(value => string.Equals(value, filename, StringComparison.OrdinalIgnoreCase));
            string stem = Path.GetFileNameWithoutExtension(filename);
            // The first match wins, in this order: player start, monster, actor, chest, item, then
            // feature. Chest labels are compared with the file name without its extension and the
            // other lists with the full name. An INF item id alone is enough to make an ITEM.
            var (family, target) =
                Matches(profile.PlayerStartIds) ? ("PLAYER_START", PlayerStarts)
                : Matches(profile.MonsterAssetIds) ? ("MONSTER", Monsters)
                : Matches(profile.ActorRecordAssets) ? ("ACTOR", Npcs)
                : profile.ChestTriggerLabels.Any(value => string.Equals(value, stem, StringComparison.OrdinalIgnoreCase)) ? ("CHEST", Loot)
                : Matches(profile.AssetIds) || entry?.ItemId != null ? ("ITEM", Items)
                : ("FEATURE", Features);
            target.Add(new ArenaNormalizedAnchor
            {
                AnchorId = levelId + ":flat:" + Coordinates(x, y),
                Kind = family,
                Family = family,
                LevelId = levelId,
                X = x,
                Y = y,
                SubcellX = 0.5,
                SubcellY = 0.5,
                // A monster carries its actor template id, the one the population assets' template lookup takes.
                EntityTemplateId = family == "MONSTER"
                    ? Population.ArenaPopulationSourceRegistryV02.Resolve(filename, null).ActorTemplateId
                    : filename + "#flat:" + flatIndex.ToString(CultureInfo.InvariantCulture),
                OriginalEntityIndex = flatIndex,
                SourceRecordId = primaryRecordId,
                Authority = "MIF_MAP1_FLAT_INF_FLATS",
                SourceFlatProperties = entry?.SourceFlatProperties,
                SourceLightIntensity = entry?.SourceLightIntensity,
                SourceYOffsetArenaUnits = entry?.SourceYOffsetArenaUnits ?? 0
            });
        }

        public void AddPlayerStarts(ArenaPreparedMapImportV01 prepared, string startingLevelId)
        {
            // Unused start slots hold 0,0.
            foreach (var point in prepared.StartPoints.Where(value => value.X != 0 || value.Y != 0))
            {
                int cellX = ArenaCoordinateBridgeV01.ArenaUnitsToCell(point.X);
                int cellY = ArenaCoordinateBridgeV01.ArenaUnitsToCell(point.Y);
                // With preservation on, the fraction of the Unity coordinate is kept: 3.25 gives
                // 0.25 and -0.25 gives 0.75. Otherwise the anchor sits at the cell centre.
                double subX = request.PreservePlayerStartSubcell ? point.UnityX - Math.Floor(point.UnityX) : 0.5;
                double subY = request.PreservePlayerStartSubcell ? point.UnityY - Math.Floor(point.UnityY) : 0.5;
                // All start points are anchored on the starting level and are numbered by their
                // slot index.
                PlayerStarts.Add(new ArenaNormalizedAnchor
                {
                    AnchorId = startingLevelId + ":player-start:" + point.Index.ToString(CultureInfo.InvariantCulture),
                    Kind = "PLAYER_START",
                    Family = "PLAYER_START",
                    LevelId = startingLevelId,
                    X = cellX,
                    Y = cellY,
                    SubcellX = subX,
                    SubcellY = subY,
                    OriginalEntityIndex = point.Index,
                    SourceRecordId = primaryRecordId,
                    Authority = "MIF_MHDR_START_POINT"
                });
            }
        }

        /// <summary>
        /// Regions are the 4-connected groups of cells walkable without doors; each door gives one
        /// edge between the regions on its two opposite sides.
        /// </summary>
        public ArenaNormalizedTopologyGraph BuildTopology()
        {
            var regions = new List<ArenaNormalizedRegion>();
            var edges = new List<ArenaNormalizedTopologyEdge>();
            var regionOfCell = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var level in Levels)
            {
                var open = walkable[level.LevelId];
                var (width, height) = sizes[level.LevelId];
                var seen = new bool[open.Length];
                int ordinal = 0;
                // Scanning goes row-major, so regions are numbered by their lowest cell, and that
                // cell becomes the region's first cell.
                for (int start = 0; start < open.Length; start++)
                {
                    if (!open[start] || seen[start]) continue;
                    // Ordinals restart at 0 on each level: the third region of M:L001 is
                    // M:L001:region:0002.
                    string regionId = level.LevelId + ":region:" + (ordinal++).ToString("D4", CultureInfo.InvariantCulture);
                    var queue = new Queue<int>();
                    queue.Enqueue(start);
                    // A cell is marked seen when it is queued, so each cell is counted in exactly
                    // one region.
                    seen[start] = true;
                    int count = 0;
                    while (queue.Count > 0)
                    {
                        int cell = queue.Dequeue();
                        count++;
                        int cx = cell % width, cy = cell / width;
                        regionOfCell[CellId(level.LevelId, cx, cy)] = regionId;
                        foreach (var (nx, ny) in new[] { (cx + 1, cy), (cx - 1, cy), (cx, cy + 1), (cx, cy - 1) })
                        {
                            if (nx < 0 || ny < 0 || nx >= width || ny >= height) continue;
                            int next = ny * width + nx;
                            if (!open[next] || seen[next]) continue;
                            seen[next] = true;
                            queue.Enqueue(next);
                        }
                    }
                    string first = CellId(level.LevelId, start % width, start / width);
                    // Flats classified as player starts count here too, since they are in
                    // PlayerStarts.
                    bool containsStart = PlayerStarts.Any(value => value.LevelId == level.LevelId && regionOfCell.TryGetValue(CellId(level.LevelId, value.X, value.Y), out var r) && r == regionId);
                    regions.Add(new ArenaNormalizedRegion(regionId, level.LevelId, count, first, containsStart, true, "WALKABLE"));
                }
            }
            // Door cells are never open, so a door links regions only through its neighbours.
            foreach (var door in Doors)
            {
                int x = door.X, y = door.Y;
                // The east-west pair is tried before the north-south pair. The first pair with
                // both sides in regions sets the endpoints, the orientation and one edge. A door
                // with no such pair keeps an empty orientation and gets no edge.
                foreach (var ((ax, ay), (bx, by)) in new[] { ((x - 1, y), (x + 1, y)), ((x, y - 1), (x, y + 1)) })
                {
                    if (!regionOfCell.TryGetValue(CellId(door.LevelId, ax, ay), out var a)
                        || !regionOfCell.TryGetValue(CellId(door.LevelId, bx, by), out var b))
                        continue;
                    door.EndpointA = CellId(door.LevelId, ax, ay);
                    door.EndpointB = CellId(door.LevelId, bx, by);
                    door.RegionA = a;
                    door.RegionB = b;
                    door.Orientation = ax != bx ? "EAST_WEST" : "NORTH_SOUTH";
                    edges.Add(new ArenaNormalizedTopologyEdge
                    {
                        EdgeId = door.DoorId + ":edge",
                        LevelId = door.LevelId,
                        FromCellId = door.EndpointA,
                        ToCellId = door.EndpointB,
                        DoorId = door.DoorId,
                        TraversalState = "CLOSED_OR_OPEN"
                    });
                    break;
                }
            }
            // Cells outside every region, such as walls, doors and dry or lava chasms, keep their
            // region id unset.
            foreach (var cell in Cells)
            {
                if (regionOfCell.TryGetValue(cell.CellId, out var region)) cell.RegionId = region;
            }
            return new ArenaNormalizedTopologyGraph(regions, edges);
        }

        private string Bind(string levelId, string role, string layer, int texture, IReadOnlyDictionary<int, Texture> textures, string kind)
        {
            // Texture 5 of a wall on M:L000 gives M:L000:surface:WALL:005. Any negative texture
            // gives NONE, which is recorded as 0x00 with no file.
            string id = levelId + ":surface:" + role + ":" + (texture < 0 ? "NONE" : texture.ToString("D3", CultureInfo.InvariantCulture));
            if (!Bindings.ContainsKey(id))
            {
                // An index missing from the INF leaves the binding UNRESOLVED_EXPLICIT. The first
                // cell that creates an id fixes its transparency mode for every later cell that
                // shares it.
                textures.TryGetValue(texture, out var entry);
                Bindings[id] = new ArenaNormalizedSurfaceBinding(
                    id,
                    levelId,
                    role,
                    layer,
                    "0x" + Math.Max(texture, 0).ToString("X2", CultureInfo.InvariantCulture),
                    entry?.Filename ?? "",
                    entry == null ? "UNRESOLVED_EXPLICIT" : "INF_TEXTURE_ENTRY")
                {
                    TextureIdentity = entry == null
                        ? "UNRESOLVED_EXPLICIT"
                        : entry.Filename + "#frame:" + (entry.SetIndex ?? 0).ToString(CultureInfo.InvariantCulture),
                    TransparencyMode = ResolveSourceVoxelTransparencyMode(kind, entry?.Filename ?? "")
                };
            }
            return id;
        }

        private static string TextureName(IReadOnlyDictionary<int, Texture> textures, int texture) =>
            textures.TryGetValue(texture, out var entry) ? entry.Filename : "";

        /// <summary>
        /// A null layer, or an index past its end, reads as 0. An empty MAP2 therefore gives no
        /// upper walls.
        /// </summary>
        private static int At(IReadOnlyList<int> words, int index) =>
            words != null && index < words.Count ? words[index] : 0;

        /// <summary>
        /// Each coordinate is padded to two digits: 5,12 gives 05:12.
        /// </summary>
        private static string Coordinates(int x, int y) =>
            x.ToString("D2", CultureInfo.InvariantCulture) + ":" + y.ToString("D2", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// MAP1 word: with bit 15 clear, equal bytes are a solid wall (texture = byte - 1) and unequal
    /// bytes a raised platform (side texture = low byte - 1). With bit 15 set the top nibble picks
    /// 0x8 flat, 0x9 transparent wall, 0xA edge, 0xB door, 0xD diagonal; anything else is empty.
    /// </summary>
    internal static (string Kind, int Texture) DecodeMap1(int word)
    {
        // Only the low 16 bits count. 0x0404 decodes as Solid with texture 3, 0x0305 as Raised
        // with side texture 4, and 0x8012 as a flat. A top nibble of 0xC, 0xE or 0xF decodes as
        // Empty.
        word &= 0xFFFF;
        if (word == 0) return ("Empty", -1);
        int hi = (word & 0xFF00) >> 8;
        int lo = word & 0x00FF;
        if ((word & 0x8000) == 0)
            return hi == lo ? ("Solid", hi - 1) : ("Raised", lo - 1);
        return ((word & 0xF000) >> 12) switch
        {
            0x8 => ("EntityOrFlat", -1),
            0x9 => ("Transparent", lo - 1),
            0xA => ("Edge", (word & 0x003F) - 1),
            0xB => ("Door", (word & 0x003F) - 1),
            0xD => ("Diagonal", lo - 1),
            _ => ("Empty", -1)
        };
    }

    private static string EdgeFacing(int word) => ((word & 0x00C0) >> 6) switch
    {
        0 => "PositiveX",
        1 => "NegativeZ",
        2 => "NegativeX",
        _ => "PositiveZ"
    };

    /// <summary>
    /// Compact snake_case for the JSONL records. The canonical JSON artifacts use
    /// SerializeCanonical instead.
    /// </summary>
    private static readonly JsonSerializerOptions LineOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        WriteIndented = false,
    };

    /// <summary>
    /// Writes one JSON object and one LF per record. An empty sequence gives an empty file.
    /// </summary>
    private static string JsonLines<T>(IEnumerable<T> values)
    {
        var builder = new StringBuilder();
        foreach (var value in values)
            builder.Append(JsonSerializer.Serialize(value, LineOptions)).Append('\n');
        return builder.ToString();
    }
}
