using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.RegularExpressions;

namespace TesArenaRemake.Foundation
{
    /// <summary>
    /// World-bound dungeons: the 126 anonymous procedural dungeons (provinces 0 to 8, source
    /// slots 34 to 47) and the fixed story dungeons. Procedural ids follow the binding registry:
    /// location "ARENA-LOCATION-Ppp-Sss", map "ARENA-MAP-LOCATION-Ppp-Sss".
    /// </summary>
    public static class ArenaWorldDungeonLocationCompilerV01
    {
        public const string FixedStoryWorldMapExitPrefix = "ARENA-WORLD-MAP-EXIT-V01:";

        private static readonly Regex ProceduralMapId = new(
            "^ARENA-MAP-LOCATION-P(?<province>[0-9]{2})-S(?<slot>[0-9]{2})$",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// The dungeon's initial random state, as the binding registry's seed authority names it:
        /// world Y and world X packed into one 32-bit word (Y high, X low), its low byte replaced
        /// by X plus the province index, rotated left by 5 and inverted.
        /// </summary>
        public static uint ComputeProceduralDungeonSeed(int provinceIndex, int worldX, int worldY)
        {
            uint packed = unchecked(((uint)worldY << 16) | ((uint)worldX & 0xffffu));
            packed = (packed & 0xffffff00u) | ((uint)(worldX + provinceIndex) & 0xffu);
            return ~BitOperations.RotateLeft(packed, 5);
        }

        /// <summary>
        /// True when mapId is a procedural dungeon map (province 0 to 8, slot 34 to 47) and
        /// locationId is the location that map belongs to.
        /// </summary>
        public static bool IsWorldBoundProceduralDungeon(string mapId, string locationId)
        {
            if (mapId == null || locationId == null) return false;
            Match match = ProceduralMapId.Match(mapId);
            if (!match.Success) return false;
            int province = int.Parse(match.Groups["province"].Value, NumberStyles.None, CultureInfo.InvariantCulture);
            int slot = int.Parse(match.Groups["slot"].Value, NumberStyles.None, CultureInfo.InvariantCulture);
            return province is >= 0 and < 9
                && slot is >= 34 and <= 47
                && string.Equals(locationId, $"ARENA-LOCATION-P{province:D2}-S{slot:D2}", StringComparison.Ordinal);
        }

        /// <summary>The destination id the exit of a fixed story dungeon names: its world map exit.</summary>
        public static string FixedStoryWorldMapExitDestinationId(string mapId)
        {
            if (string.IsNullOrWhiteSpace(mapId))
                throw new ArgumentException("FIXED_STORY_DUNGEON_MAP_ID_REQUIRED", nameof(mapId));
            return FixedStoryWorldMapExitPrefix + mapId;
        }

        public static string SerializeCanonical<T>(T value) =>
            ArenaProductionMapPackageStoreCompilerV01.SerializeCanonical(value);

        public const string CityDataName = "CITYDATA.65";
        // No source in the project names the random-dungeon block MIF: plain choice, RANDOM1.MIF
        // serves as both the base and the template of every procedural dungeon.
        public const string ProceduralTemplateMifName = "RANDOM1.MIF";
        public const string ProceduralMapFamily = "RANDOM_DUNGEON_INSTANCE";
        public const string FixedStoryMapFamily = "FIXED_STORY_DUNGEON";
        // Plain choice: a procedural dungeon without a four-level override has two levels.
        public const int ProceduralDefaultLevelCount = 2;
        public const int ProceduralOverrideLevelCount = 4;
        private const int ProvinceBlockBytes = 1228;
        private const int ProvinceHeaderBytes = 28;
        private const int SlotBytes = 25;

        /// <summary>
        /// The 126 procedural dungeon bindings (9 provinces x slots 34 to 47) of the original
        /// folder: world coordinates from CITYDATA.65, the seed from them, the block MIF from the
        /// catalog. The registry is validated before it is returned, so a CITYDATA.65 that is not
        /// the pinned one is refused.
        /// </summary>
        public static ArenaProceduralDungeonLocationBindingRegistryV01 BuildProceduralDungeonBindingRegistry(
            string arenaDirectory,
            ArenaWorldMapSourceCatalogV01 sourceCatalog)
        {
            if (sourceCatalog == null) throw new ArgumentNullException(nameof(sourceCatalog));
            return BuildRegistry(ArenaNormalizedMapImporterV02.DirectoryReader(arenaDirectory), sourceCatalog);
        }

        /// <summary>One production record per binding: the block MIF bound to the binding's map and location.</summary>
        public static ArenaWorldMapSourceCatalogV01 BuildProceduralDungeonProductionCatalog(
            ArenaProceduralDungeonLocationBindingRegistryV01 registry,
            ArenaWorldMapSourceCatalogV01 sourceCatalog,
            ArenaProceduralDungeonFourLevelOverrideStateV01 fourLevelState)
        {
            if (registry == null) throw new ArgumentNullException(nameof(registry));
            if (sourceCatalog == null) throw new ArgumentNullException(nameof(sourceCatalog));
            var overrides = fourLevelState ?? ArenaProceduralDungeonFourLevelOverrideStateV01.Empty;
            overrides.Validate();
            var template = RequireTemplate(sourceCatalog);
            return new ArenaWorldMapSourceCatalogV01
            {
                GlobalBsaSha256 = sourceCatalog.GlobalBsaSha256,
                Records = registry.Bindings.Select(binding => ProductionRecord(binding, template, overrides)).ToList()
            };
        }

        /// <summary>The compositor request of one binding: its map, location, seed and level count.</summary>
        public static ArenaRandomDungeonCompositionRequestV01 BuildProceduralDungeonCompositionRequest(
            ArenaProceduralDungeonLocationBindingV01 binding,
            ArenaProceduralDungeonLocationBindingRegistryV01 registry,
            ArenaWorldMapSourceCatalogV01 sourceCatalog,
            ArenaProceduralDungeonFourLevelOverrideStateV01 fourLevelState)
        {
            if (binding == null) throw new ArgumentNullException(nameof(binding));
            if (registry == null) throw new ArgumentNullException(nameof(registry));
            if (!registry.Bindings.Contains(binding))
                throw new InvalidOperationException("PROCEDURAL_DUNGEON_BINDING_NOT_IN_REGISTRY:" + binding.BindingId);
            RequireTemplate(sourceCatalog ?? throw new ArgumentNullException(nameof(sourceCatalog)));
            var overrides = fourLevelState ?? ArenaProceduralDungeonFourLevelOverrideStateV01.Empty;
            overrides.Validate();
            return new ArenaRandomDungeonCompositionRequestV01(
                binding.DestinationMapId,
                binding.LocationId,
                binding.InitialRngState,
                LevelCount(binding, overrides));
        }

        /// <summary>
        /// Everything the runtime provider needs to compile one procedural dungeon from the
        /// session's files: its binding, the source and production catalogs, its descriptor and the
        /// compositor request.
        /// </summary>
        public static ArenaProceduralDungeonOnDemandSourceV01 BuildProceduralDungeonOnDemandSource(
            IArenaSourceSession source,
            string mapId,
            ArenaProceduralDungeonFourLevelOverrideStateV01 overrides)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            source.VerifyStillValid();
            var sourceCatalog = ArenaWorldMapSourceCatalogBuilderV01.BuildSelectedFromSession(source, new[] { ProceduralTemplateMifName });
            var registry = BuildRegistry(ArenaNormalizedMapImporterV02.SessionReader(source), sourceCatalog);
            var binding = registry.Bindings.SingleOrDefault(value => string.Equals(value.DestinationMapId, mapId, StringComparison.Ordinal))
                ?? throw new InvalidOperationException("PROCEDURAL_DUNGEON_BINDING_NOT_FOUND:" + mapId);
            var state = overrides ?? ArenaProceduralDungeonFourLevelOverrideStateV01.Empty;
            state.Validate();
            var descriptor = ProductionRecord(binding, RequireTemplate(sourceCatalog), state);
            var production = new ArenaWorldMapSourceCatalogV01
            {
                GlobalBsaSha256 = sourceCatalog.GlobalBsaSha256,
                Records = new List<ArenaWorldMapSourceRecordV01> { descriptor }
            };
            return new ArenaProceduralDungeonOnDemandSourceV01(
                binding,
                sourceCatalog,
                production,
                descriptor,
                BuildProceduralDungeonCompositionRequest(binding, registry, sourceCatalog, state));
        }

        /// <summary>
        /// The one-record production catalog of a fixed story dungeon (source slot 32 or 33). Its
        /// MIF is named by the slot's CITYDATA.65 name (plain choice, as no source in the project
        /// lists these MIF names): the letters of the name, upper case, at most eight, plus ".MIF".
        /// </summary>
        public static ArenaWorldMapSourceCatalogV01 BuildFixedStoryProductionCatalogForMap(
            IArenaSourceSession source,
            string mapId)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            Match match = ProceduralMapId.Match(mapId ?? "");
            if (!match.Success)
                throw new InvalidOperationException("FIXED_STORY_DUNGEON_MAP_ID_INVALID:" + mapId);
            int province = int.Parse(match.Groups["province"].Value, NumberStyles.None, CultureInfo.InvariantCulture);
            int slot = int.Parse(match.Groups["slot"].Value, NumberStyles.None, CultureInfo.InvariantCulture);
            if (province is < 0 or >= 9 || slot is not (32 or 33))
                throw new InvalidOperationException("FIXED_STORY_DUNGEON_MAP_ID_INVALID:" + mapId);
            source.VerifyStillValid();
            var cityData = ArenaNormalizedMapImporterV02.SessionReader(source)(CityDataName).Bytes;
            var (name, _, _) = ReadSlot(cityData, province, slot);
            var letters = new string(name.Where(char.IsLetter).Select(char.ToUpperInvariant).Take(8).ToArray());
            if (letters.Length == 0)
                throw new InvalidDataException("FIXED_STORY_DUNGEON_SOURCE_NAME_MISSING:" + mapId);
            var catalog = ArenaWorldMapSourceCatalogBuilderV01.BuildSelectedFromSession(source, new[] { letters + ".MIF" });
            var record = ArenaWorldMapSourceCatalogBuilderV01.BindRecord(
                catalog.Records.Single(),
                mapId,
                $"ARENA-LOCATION-P{province:D2}-S{slot:D2}",
                FixedStoryMapFamily,
                "FIXED_MAP",
                name);
            return new ArenaWorldMapSourceCatalogV01
            {
                GlobalBsaSha256 = catalog.GlobalBsaSha256,
                Records = new List<ArenaWorldMapSourceRecordV01> { record }
            };
        }

        private static int LevelCount(ArenaProceduralDungeonLocationBindingV01 binding, ArenaProceduralDungeonFourLevelOverrideStateV01 overrides) =>
            overrides.Contains(binding.ProvinceIndex, binding.SourceSlot) ? ProceduralOverrideLevelCount : ProceduralDefaultLevelCount;

        private static ArenaWorldMapSourceRecordV01 RequireTemplate(ArenaWorldMapSourceCatalogV01 catalog) =>
            catalog.Records.FirstOrDefault(value => string.Equals(value.MifName, ProceduralTemplateMifName, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidDataException("PROCEDURAL_DUNGEON_TEMPLATE_MIF_MISSING:" + ProceduralTemplateMifName);

        private static ArenaWorldMapSourceRecordV01 ProductionRecord(
            ArenaProceduralDungeonLocationBindingV01 binding,
            ArenaWorldMapSourceRecordV01 template,
            ArenaProceduralDungeonFourLevelOverrideStateV01 overrides)
        {
            var record = ArenaWorldMapSourceCatalogBuilderV01.BindRecord(
                template,
                binding.DestinationMapId,
                binding.LocationId,
                ProceduralMapFamily,
                "RANDOM_DUNGEON",
                binding.LocationId);
            // The composed dungeon has its own levels, each the compositor's size.
            record.Levels = Enumerable.Range(0, LevelCount(binding, overrides)).Select(index => new ArenaNormalizedLevel
            {
                LevelIndex = index,
                LevelId = ArenaNormalizedMapImporterV02.LevelId(binding.DestinationMapId, index),
                MapId = binding.DestinationMapId,
                Width = ArenaRandomDungeonMapCompositorV01.LevelSize,
                Height = ArenaRandomDungeonMapCompositorV01.LevelSize,
                IsStartingLevel = index == 0,
                SourceInfoName = template.Levels.FirstOrDefault()?.SourceInfoName ?? ""
            }).ToList();
            return record;
        }

        private static ArenaProceduralDungeonLocationBindingRegistryV01 BuildRegistry(
            Func<string, ArenaFileBlob> reader,
            ArenaWorldMapSourceCatalogV01 sourceCatalog)
        {
            var template = RequireTemplate(sourceCatalog);
            var cityData = reader(CityDataName).Bytes;
            var templateInfo = template.Levels.FirstOrDefault()?.SourceInfoName ?? "";
            var infoSha = templateInfo.Length == 0 ? "" : Hashing.Sha256Hex(reader(templateInfo).Bytes).ToLowerInvariant();
            var bindings = new List<ArenaProceduralDungeonLocationBindingV01>();
            for (int province = 0; province < 9; province++)
            for (int slot = 34; slot <= 47; slot++)
            {
                var (_, worldX, worldY) = ReadSlot(cityData, province, slot);
                string mapId = $"ARENA-MAP-LOCATION-P{province:D2}-S{slot:D2}";
                bindings.Add(new ArenaProceduralDungeonLocationBindingV01
                {
                    BindingId = $"ARENA-PROCEDURAL-DUNGEON-BINDING-P{province:D2}-S{slot:D2}",
                    ProvinceIndex = province,
                    SourceSlot = slot,
                    SourceName = "",
                    AuthoredFlags = 0,
                    HasSecondBlockRow = false,
                    WorldX = worldX,
                    WorldY = worldY,
                    InitialRngState = ComputeProceduralDungeonSeed(province, worldX, worldY),
                    LocationId = $"ARENA-LOCATION-P{province:D2}-S{slot:D2}",
                    DestinationMapId = mapId,
                    ArrivalAnchorId = mapId + ":arrival:WORLD_TRAVEL",
                    SeedAuthority = "ACD.UNPACKED.EXE:2194:3B0C-3B83:PACK_WORLD_Y_WORLD_X_REPLACE_LOW_BYTE_WITH_X_PLUS_PROVINCE_ROTL5_NOT",
                    DirectFootprintAuthority = "ACD.UNPACKED.EXE:1000:0DE6-0E2C;1000:09FA-0A34:DIRECT_WORLD_ENTRY_FLAG_0X80_CLEAR_BX_0_2X1",
                    FourLevelOverrideAuthority = "ACD.UNPACKED.EXE:2000:E75B,E8EF,E91F;3294:0ED4-0F10:SESSION_QUEST_COORDINATE_PAIR_MATCH",
                    BaseSourceRecordId = template.SourceRecordId,
                    TemplateSourceRecordId = template.SourceRecordId
                });
            }
            var registry = new ArenaProceduralDungeonLocationBindingRegistryV01(
                "ARENA_PROCEDURAL_DUNGEON_LOCATION_BINDING_REGISTRY_V01",
                "PASS",
                "ARENA_WORLD_DUNGEON_LOCATION_COMPILER_V02",
                Hashing.Sha256Hex(cityData).ToLowerInvariant(),
                sourceCatalog.GlobalBsaSha256 ?? "",
                template.MifSha256,
                template.MifSha256,
                infoSha,
                bindings.Count,
                bindings);
            registry.Validate();
            return registry;
        }

        /// <summary>
        /// CITYDATA.65 slot: nine 1228-byte province blocks, each a 28-byte header and 48 slots of
        /// 25 bytes: a 20-byte NUL-padded name, then world X and world Y as 16-bit little-endian words.
        /// </summary>
        private static (string Name, int WorldX, int WorldY) ReadSlot(byte[] cityData, int province, int slot)
        {
            int offset = province * ProvinceBlockBytes + ProvinceHeaderBytes + slot * SlotBytes;
            if (offset + SlotBytes > cityData.Length)
                throw new InvalidDataException("CITYDATA65_TRUNCATED");
            int nameEnd = Array.IndexOf(cityData, (byte)0, offset, 20);
            string name = System.Text.Encoding.ASCII.GetString(cityData, offset, (nameEnd < 0 ? offset + 20 : nameEnd) - offset).Trim();
            return (name, Endian.U16(cityData, offset + 20), Endian.U16(cityData, offset + 22));
        }
    }
}
