using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TesArenaRemake.Foundation;

/// <summary>
/// Catalogs the MIF maps of the original files (loose files and GLOBAL.BSA entries): one source
/// record per MIF with its SHA-256 and levels, and turns a catalog record into the V02 importer's
/// request. Records of the raw catalog are not yet bound to a map id; the compilers that own a
/// map (dungeons, palace, settlements) give their copies a map id, location and family.
/// </summary>
public static class ArenaWorldMapSourceCatalogBuilderV01
{
    public const string SourceRecordPrefix = "ARENA-SOURCE-MIF:";

    private static readonly string[] MonsterAssetIds =
    {
        "RAT.DFA", "GOBLIN.DFA", "LIZRDMAN.DFA", "WOLF.DFA", "SNOWWOLF.DFA",
        "ORC.DFA", "SKELETON.DFA", "OGRE.DFA", "SPIDER.DFA", "GHOUL.DFA",
        "HELLHOUN.DFA", "GHOST.DFA", "ZOMBIE.DFA", "TROLL.DFA", "WRAITH.DFA",
        "BEHOLDER.DFA", "ICEGOLEM.DFA", "STONEGOL.DFA", "IRONGOLE.DFA",
        "FIREDAEM.DFA", "MEDUSA.DFA", "VAMPIRE.DFA", "LICH.DFA"
    };

    /// <summary>Every MIF under the original folder, by name.</summary>
    public static ArenaWorldMapSourceCatalogV01 Build(string arenaDirectory)
    {
        if (string.IsNullOrWhiteSpace(arenaDirectory)) throw new ArgumentException("WORLD_MAP_SOURCE_ROOT_REQUIRED", nameof(arenaDirectory));
        var names = Directory.GetFiles(arenaDirectory, "*", SearchOption.TopDirectoryOnly)
            .Select(Path.GetFileName)
            .Concat(ArenaNormalizedMapImporterV02.ReadArchiveDirectory(Path.Combine(arenaDirectory, "GLOBAL.BSA")).Keys);
        var bsa = Path.Combine(arenaDirectory, "GLOBAL.BSA");
        return BuildFrom(
            ArenaNormalizedMapImporterV02.DirectoryReader(arenaDirectory),
            names,
            File.Exists(bsa) ? Hashing.Sha256File(bsa).ToLowerInvariant() : "");
    }

    /// <summary>Only the named MIFs, read through the session; a missing one throws.</summary>
    public static ArenaWorldMapSourceCatalogV01 BuildSelectedFromSession(
        IArenaSourceSession source,
        IEnumerable<string> mifNames)
    {
        if (source == null) throw new ArgumentNullException(nameof(source));
        if (mifNames == null) throw new ArgumentNullException(nameof(mifNames));
        source.VerifyStillValid();
        var reader = ArenaNormalizedMapImporterV02.SessionReader(source);
        return new ArenaWorldMapSourceCatalogV01
        {
            GlobalBsaSha256 = source.GlobalBsaSha256 ?? "",
            Records = mifNames
                .Select(value => value.Trim().ToUpperInvariant())
                .Distinct(StringComparer.Ordinal)
                .OrderBy(value => value, StringComparer.Ordinal)
                .Select(value => ReadRecord(reader, value))
                .ToList()
        };
    }

    /// <summary>
    /// The importer request for one record of a catalog: its map id, MIF and pinned MIF hash, the
    /// catalog's GLOBAL.BSA hash, the ordinary monster classification and the record's family.
    /// </summary>
    public static ArenaNormalizedMapImportRequestV02 ToImportRequest(
        ArenaWorldMapSourceCatalogV01 catalog,
        ArenaWorldMapSourceRecordV01 descriptor,
        string arenaDirectory)
    {
        if (catalog == null) throw new ArgumentNullException(nameof(catalog));
        if (descriptor == null) throw new ArgumentNullException(nameof(descriptor));
        if (!catalog.Records.Contains(descriptor))
            throw new InvalidOperationException("WORLD_MAP_SOURCE_DESCRIPTOR_NOT_IN_CATALOG:" + descriptor.MapId);
        if (string.IsNullOrWhiteSpace(descriptor.MapId))
            throw new InvalidOperationException("WORLD_MAP_SOURCE_DESCRIPTOR_MAP_ID_REQUIRED:" + descriptor.SourceRecordId);
        return new ArenaNormalizedMapImportRequestV02(
            arenaDirectory ?? "",
            descriptor.MapId,
            string.IsNullOrEmpty(descriptor.DisplayName) ? descriptor.MapId : descriptor.DisplayName,
            "V02_PRESENTATION_EXTENSION",
            descriptor.MifName,
            descriptor.MifSha256,
            catalog.GlobalBsaSha256 ?? "",
            Array.Empty<ArenaNormalizedSourceExpectation>(),
            DefaultClassificationProfile(),
            Array.Empty<ArenaNormalizedTransitionRule>())
        {
            SourceKind = descriptor.SourceKind ?? "",
            MapFamily = descriptor.MapFamily ?? ""
        };
    }

    internal static ArenaNormalizedEntityClassificationProfile DefaultClassificationProfile() =>
        new(
            MonsterAssetIds,
            assetIds: new[] { "EQUIPMEN.IMG" },
            chestTriggerLabels: new[] { "TREASRE", "CHEST" },
            playerStartIds: Array.Empty<string>(),
            actorRecordAssets: Array.Empty<string>());

    internal static ArenaWorldMapSourceRecordV01 ReadRecord(Func<string, ArenaFileBlob> reader, string mifName)
    {
        var blob = reader(mifName);
        var sha = Hashing.Sha256Hex(blob.Bytes).ToLowerInvariant();
        var metadata = MifParser.Parse(mifName, blob.Bytes);
        var grids = MifLayerGridExtractor.Extract(blob.Bytes);
        return new ArenaWorldMapSourceRecordV01
        {
            SourceRecordId = SourceRecordPrefix + mifName.ToUpperInvariant(),
            MifName = mifName.ToUpperInvariant(),
            MifSha256 = sha,
            Levels = metadata.Levels.Select(level =>
            {
                var shape = grids.FirstOrDefault(value => value.LevelIndex == level.Index);
                return new ArenaNormalizedLevel
                {
                    LevelIndex = level.Index,
                    Width = shape?.Width ?? metadata.Header.MapWidth,
                    Height = shape?.Height ?? metadata.Header.MapHeight,
                    IsStartingLevel = level.Index == metadata.Header.StartingLevelIndex,
                    SourceInfoName = level.InfoReferences.FirstOrDefault() ?? ""
                };
            }).ToList()
        };
    }

    /// <summary>
    /// A copy of a raw record bound to a map: level ids and map ids are filled in for the map.
    /// </summary>
    internal static ArenaWorldMapSourceRecordV01 BindRecord(
        ArenaWorldMapSourceRecordV01 record,
        string mapId,
        string locationId,
        string mapFamily,
        string sourceKind,
        string displayName)
    {
        return new ArenaWorldMapSourceRecordV01
        {
            SourceRecordId = record.SourceRecordId,
            MifName = record.MifName,
            MifSha256 = record.MifSha256,
            MapId = mapId,
            LocationId = locationId ?? "",
            MapFamily = mapFamily ?? "",
            SourceKind = sourceKind ?? "",
            DisplayName = displayName ?? "",
            Levels = record.Levels.Select(level => level with
            {
                MapId = mapId,
                LevelId = ArenaNormalizedMapImporterV02.LevelId(mapId, level.LevelIndex)
            }).ToList()
        };
    }

    private static ArenaWorldMapSourceCatalogV01 BuildFrom(
        Func<string, ArenaFileBlob> reader,
        IEnumerable<string> names,
        string globalBsaSha256)
    {
        return new ArenaWorldMapSourceCatalogV01
        {
            GlobalBsaSha256 = globalBsaSha256 ?? "",
            Records = names
                .Where(value => value != null && value.EndsWith(".MIF", StringComparison.OrdinalIgnoreCase))
                .Select(value => value.ToUpperInvariant())
                .Distinct(StringComparer.Ordinal)
                .OrderBy(value => value, StringComparer.Ordinal)
                .Select(value => ReadRecord(reader, value))
                .ToList()
        };
    }
}
