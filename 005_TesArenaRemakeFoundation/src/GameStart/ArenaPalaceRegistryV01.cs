/*
 * Builds and checks one palace record per qualifying settlement in a world location registry.
 * Build keeps active, non-bootstrap locations with slots 0..31 and orders them by province, then
 * slot. For each one it derives continental coordinates, a template variant and a ruler seed, then
 * calls Validate. Validate recomputes the same values with the same formulas and throws on any
 * mismatch, so a change to one path must be copied to the other. Lookups search the finished list,
 * and static helpers classify map families and ruler roles, split speaker names, and write JSON or
 * CSV.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace TesArenaRemake.Foundation.GameStart;

/// <summary>
/// City.65/ACD operation 1000:4192 and Palace27 records. Each active non-bootstrap settlement has
/// exactly one Ruler NPC and one Palace family. A=(1000:428B SHR 8)<<1 and
/// B=(1000:428B AND FF)<<1 apply to the original 16-bit continental_x/y values before Make3D's 320/200
/// coordinate division; ds:A53 stores the +1 word divided by three, so residue variants 0,1,2 are
/// products +1.
/// </summary>
public sealed class ArenaPalaceRegistryV01
{
    public const string Schema = "ARENA_PALACE_REGISTRY_V01";
    /// <summary>
    /// Validate demands exactly this count, so a world with any other number of qualifying
    /// locations makes Build throw.
    /// </summary>
    public const int ExpectedPalaceCount = 257;
    public const string SourceGateProfile = "SOURCE_EXACT_PGATE.IMG#frame:0";
    public const string SourceFacadeProfile = "SOURCE_EXACT_TBK01PAL.IMG#frame:0+TBK02PAL.IMG#frame:0";
    public const string Authority = "CITYDATA.65+ACD.UNPACKED.EXE:1000:4192_ENTRY;" +
                                    "2000:55DE_CONTINENTAL_COORDINATE_FLAG_SHIFT;" +
                                    "1000:428B_DS_A53_WORD_DIV3_PLUS1;1000:4054_50A9_OPEN_0600_CLOSE_1800;" +
                                    "FUN_2194_05A9_SOURCE_EXACT_PGATE_AND_TBK01PAL_TBK02PAL";
    private static readonly HashSet<string> RulerAnchorRoles = new(StringComparer.Ordinal)
    {
        "JESTER_NPC_ANCHOR",
        "CITY_JESTER_NPC_ANCHOR",
        "PALACE_COURT_JESTER_QUEST_ANCHOR",
        "RULER_NPC_ANCHOR",
        "PALACE_RULER_NPC_ANCHOR"
    };

    /// <summary>
    /// Init-only; Validate rejects any value other than Schema, for example one read back from
    /// JSON.
    /// </summary>
    public string SchemaId { get; init; } = Schema;

    public List<ArenaPalaceDefinitionV01> Palaces { get; init; } = new List<ArenaPalaceDefinitionV01>();

    /// <summary>
    /// The shift count is bits 4..7 of authoredFlags times two, giving 0..30; the cast back to
    /// ushort keeps only the low 16 bits of each shifted coordinate.
    /// </summary>
    public static int ResolveTemplateVariant(int continentalX, int continentalY, int authoredFlags)
    {
        var flag = ((authoredFlags >> 4) & 0x0F) * 2;
        var shiftedX = (ushort)((ushort)continentalX << flag);
        var shiftedY = (ushort)((ushort)continentalY << flag);
        // The high byte of X becomes the low byte and the low byte of Y becomes the high byte, and
        // mod 3 plus 1 gives 1..3; e.g. flags 0, X 0x1234, Y 0x0056 gives 0x5612 = 22034, 22034 %
        // 3 = 2, variant 3.
        return ((shiftedX >> 8) | ((shiftedY & 0xFF) << 8)) % 3 + 1;
    }

    public static ArenaPalaceRegistryV01 Build(ArenaWorldLocationRegistryV02 world)
    {
        if (world is null) { throw new ArgumentNullException(nameof(world)); }
        ArenaCityData65DecoderV01.Validate(world);
        var registry = new ArenaPalaceRegistryV01();
        // This ordering fixes the order of Palaces and therefore of the JSON and CSV rows.
        foreach (var location in world.Locations
                                       .Where(value => value.Active && !value.IsBootstrapLocation && value.SourceSlot is >= 0 and < 32)
                                       .OrderBy(value => value.ProvinceIndex).ThenBy(value => value.SourceSlot))
        {
            // The slot fills the low five bits, which is why slots must be below 32; e.g. province
            // 3, slot 7 gives 96 | 7 = 103.
            var packedSelector = (location.ProvinceIndex << 5) | location.SourceSlot;
            var province = world.RequireProvince(location.ProvinceId);
            // Integer division truncates both here and in the next scaling step; e.g.
            // ContinentalWidth 64 gives 20, so WorldX 160 adds 160 * 20 / 100 = 32 to
            // ContinentalX.
            var continentalWidth = province.ContinentalWidth * 100 / 320;
            var continentalHeight = province.ContinentalHeight * 100 / 200;
            var continentalX = (location.WorldX * continentalWidth / 100) + province.ContinentalX;
            var continentalY = (location.WorldY * continentalHeight / 100) + province.ContinentalY;
            var variant = ResolveTemplateVariant(continentalX, continentalY, location.AuthoredFlags);
            // X goes in the high half and Y in the low half; unchecked lets the shift and add wrap
            // instead of throwing.
            var seed = unchecked((uint)((continentalX << 16) + continentalY));
            // Rotating by 16 swaps the halves, so when Y fits in 16 bits the low two bits of
            // scrambled are those of X.
            var scrambled = unchecked((seed << 16) | (seed >> 16));
            // Three of the four low-bit patterns give a male ruler; only 00 gives female.
            var male = (scrambled & 3u) != 0u;
            var rulerTitleIndex = RulerTitleIndex(location, male, scrambled);
            // Any other class throws and aborts the whole build.
            var family = location.LocationClass switch
            {
                ArenaWorldLocationClassV02.CityState => "PALACE",
                ArenaWorldLocationClassV02.Town => "TOWNPAL",
                ArenaWorldLocationClassV02.Village => "VILPAL",
                _ => throw new InvalidDataException("PALACE_LOCATION_CLASS_INVALID:" + location.LocationId)
            };
            // The tag is, e.g., P03-S07, and it builds the palace map, palace location and ruler
            // role ids, which Validate requires to be unique.
            var sourceSlot = $"P{location.ProvinceIndex:D2}-S{location.SourceSlot:D2}";
            var palaceMapId = "ARENA-MAP-INTERIOR-" + sourceSlot + "-PALACE";
            // The arguments are positional and must follow the record's parameter order. 360 and
            // 1080 are 06:00 and 18:00 as minutes of day. The exterior text must equal
            // SourceFacadeProfile plus the region suffix, or Validate throws.
            registry.Palaces.Add(new ArenaPalaceDefinitionV01(
                location.LocationId, location.SourceName, location.ProvinceId, location.ProvinceIndex,
                location.SourceSlot, location.LocationClass, packedSelector, family, variant,
                family + variant + ".MIF", location.DestinationMapId, palaceMapId,
                "ARENA-LOCATION-INTERIOR-" + sourceSlot + "-PALACE",
                "SOURCE_EXACT_TBK01PAL.IMG#frame:0+TBK02PAL.IMG#frame:0;SETTLEMENT_REGION=" + location.ProvinceId,
                SourceGateProfile, $"SOURCE_DERIVED_{family}{variant}", "ARENA-PALACE-RULER-" + sourceSlot,
                "ARENA-QUEST-ROLE-RULER-" + Slug(location.SourceName), scrambled, male, rulerTitleIndex, RulerTitles[rulerTitleIndex],
                "SOURCE_DAYTIME_0600_TO_1800", 360, 1080,
                "SOURCE_MAP_POPULATION+LOCATION_OWNED_RULER_GUARDS_COURT",
                "ORIGINAL_PALACE_GENERATED_QUESTS+PALACE_MAIN_QUEST_ROLE_HOOKS", Authority));
        }
        // Checking before returning means Build never hands back a registry that Validate would
        // reject.
        registry.Validate(world);
        return registry;
    }

    public void Validate(ArenaWorldLocationRegistryV02 world)
    {
        // Count and uniqueness of location, map and ruler role ids are checked first, using
        // ordinal comparison.
        if (SchemaId != Schema || Palaces.Count != ExpectedPalaceCount ||
            Palaces.Select(value => value.LocationId).Distinct(StringComparer.Ordinal).Count() != Palaces.Count ||
            Palaces.Select(value => value.PalaceMapId).Distinct(StringComparer.Ordinal).Count() != Palaces.Count ||
            Palaces.Select(value => value.RulerRoleId).Distinct(StringComparer.Ordinal).Count() != Palaces.Count)
        {
            throw new InvalidDataException("PALACE_REGISTRY_IDENTITY_OR_DENOMINATOR_INVALID");
        }
        var locations = world.Locations.Where(value => value.Active && !value.IsBootstrapLocation &&
                                                      value.SourceSlot is >= 0 and < 32).ToArray();
        // Together with the equal length, this requires each qualifying location to own exactly
        // one palace.
        if (locations.Length != Palaces.Count || locations.Any(location => Palaces.Count(value => value.LocationId == location.LocationId) != 1))
        {
            throw new InvalidDataException("PALACE_REGISTRY_LOCATION_COVERAGE_INVALID");
        }
        foreach (var palace in Palaces)
        {
            var location = world.Require(palace.LocationId);
            // These lines repeat Build's derivation so the stored selector and variant can be
            // compared against fresh values.
            var packedSelector = (location.ProvinceIndex << 5) | location.SourceSlot;
            var province = world.RequireProvince(location.ProvinceId);
            var continentalWidth = province.ContinentalWidth * 100 / 320;
            var continentalHeight = province.ContinentalHeight * 100 / 200;
            var continentalX = (location.WorldX * continentalWidth / 100) + province.ContinentalX;
            var continentalY = (location.WorldY * continentalHeight / 100) + province.ContinentalY;
            // RulerSeed itself is not recomputed here; only RulerIsMale and the title are checked
            // against the stored seed and index.
            if (palace.PackedLocationSelector != packedSelector ||
                palace.PalaceVariant != ResolveTemplateVariant(continentalX, continentalY, location.AuthoredFlags) ||
                palace.SourceMifName != palace.PalaceFamily + palace.PalaceVariant + ".MIF" ||
                palace.ExteriorProfile != SourceFacadeProfile + ";SETTLEMENT_REGION=" + palace.ProvinceId ||
                palace.GateProfile != SourceGateProfile ||
                palace.AccessPolicyId != "SOURCE_DAYTIME_0600_TO_1800" ||
                palace.OpeningMinuteOfDay != 360 ||
                palace.ClosingMinuteOfDay != 1080 ||
                string.IsNullOrWhiteSpace(palace.LocationName) || string.IsNullOrWhiteSpace(palace.RulerRoleId) ||
                palace.RulerRoleId != $"ARENA-PALACE-RULER-P{palace.ProvinceIndex:D2}-S{palace.SourceSlot:D2}" ||
                palace.MainQuestRoleId != "ARENA-QUEST-ROLE-RULER-" + Slug(palace.LocationName) ||
                palace.RulerIsMale != ((palace.RulerSeed & 3u) != 0u) ||
                palace.RulerTitleIndex is < 0 or > 13 ||
                palace.RulerTitle != RulerTitles[palace.RulerTitleIndex])
            {
                throw new InvalidDataException("PALACE_REGISTRY_DEFINITION_INVALID:" + palace.LocationId);
            }
        }
    }

    /// <summary>
    /// Null or blank ids also end here, because TryResolve returns null for them.
    /// </summary>
    public ArenaPalaceDefinitionV01 Require(string currentLocationId) =>
        TryResolve(currentLocationId) ?? throw new KeyNotFoundException("PALACE_LOCATION_NOT_REGISTERED:" + currentLocationId);

    public ArenaPalaceDefinitionV01? TryResolve(string? currentLocationId)
    {
        if (string.IsNullOrWhiteSpace(currentLocationId)) { return null; }
        // A palace matches by any of three ids using ordinal equality; SingleOrDefault throws if
        // two palaces match the same string.
        return Palaces.SingleOrDefault(value => value.LocationId == currentLocationId ||
                                                value.PalaceLocationId == currentLocationId ||
                                                value.PalaceMapId == currentLocationId);
    }

    /// <summary>
    /// This is a substring match: any family whose name holds PALACE counts, in any letter case.
    /// </summary>
    public static bool IsPalaceMapFamily(string? mapFamily) =>
        !string.IsNullOrWhiteSpace(mapFamily) &&
        mapFamily.Contains("PALACE", StringComparison.OrdinalIgnoreCase);

    public static bool IsRulerAnchor(string? semanticRole)
    {
        if (string.IsNullOrWhiteSpace(semanticRole)) { return false; }
        // Spaces become underscores before the ordinal lookup, so "ruler npc anchor" matches
        // RULER_NPC_ANCHOR.
        var normalized = semanticRole.Replace(' ', '_').ToUpperInvariant();
        return RulerAnchorRoles.Contains(normalized);
    }

    public static string ResolveRulerTitle(string? speakerName)
    {
        // The first word is returned with its own casing, e.g. "queen Mara" gives "queen"; a null,
        // blank or unlisted first word gives "Ruler".
        var first = (speakerName ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
        return first.ToUpperInvariant() switch
        {
            "KING" or "QUEEN" or "LORD" or "LADY" or "DUKE" or "DUCHESS" or
            "BARON" or "BARONESS" or "COUNT" or "COUNTESS" or "PRINCE" or "PRINCESS" or
            "EMPEROR" or "EMPRESS" => first,
            _ => "Ruler"
        };
    }

    public static string ResolveRulerName(string? speakerName, string locationName)
    {
        var value = (speakerName ?? "").Trim();
        if (value.Length == 0) { return locationName; }
        var title = ResolveRulerTitle(value);
        if (title == "Ruler") { return value; }
        // The value is trimmed and split on spaces, so the title token starts at index 0 and
        // slicing by its length removes it; e.g. "King Ader" gives "Ader", while a bare "King"
        // falls back to locationName.
        var name = value.Length <= title.Length ? "" : value[title.Length..].Trim();
        return name.Length == 0 ? locationName : name;
    }

    /// <summary>
    /// Snake-case names, with CRLF turned into LF and a final newline, give the same text on every
    /// platform.
    /// </summary>
    public string SerializeCanonical() =>
        JsonSerializer.Serialize(this, new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
            WriteIndented = true
        }).Replace("\r\n", "\n", StringComparison.Ordinal) + "\n";

    public string ToCoverageCsv()
    {
        var builder = new StringBuilder();
        // Each row must write these 15 columns in this order; the expected-palace, hours,
        // quest-family and status columns are fixed text.
        builder.AppendLine("LOCATION_ID,LOCATION_NAME,PROVINCE,SETTLEMENT_TYPE,PALACE_EXPECTED,PALACE_VARIANT,EXTERIOR_PROFILE,GATE_PROFILE,INTERIOR_PROFILE,RULER_ROLE,ACCESS_POLICY,OPEN_CLOSE_POLICY,ORDINARY_QUESTS,MAIN_QUEST_ROLE,STATUS");
        foreach (var palace in Palaces)
        {
            builder.Append(Csv(palace.LocationId)).Append(',').Append(Csv(palace.LocationName)).Append(',')
                .Append(Csv(palace.ProvinceId)).Append(',').Append(palace.SettlementClass).Append(',')
                .Append("YES,").Append(Csv(palace.SourceMifName)).Append(',').Append(Csv(palace.ExteriorProfile)).Append(',')
                .Append(Csv(palace.GateProfile)).Append(',').Append(Csv(palace.InteriorProfile)).Append(',')
                .Append(Csv(palace.RulerRoleId)).Append(',').Append(Csv(palace.AccessPolicyId)).Append(',')
                .Append("0600-1800,ORIGINAL_GENERATED_PALACE_FAMILIES,")
                .Append(Csv(palace.MainQuestRoleId)).Append(",PASS\n");
        }
        return builder.ToString();
    }

    /// <summary>
    /// Every field is quoted and inner quotes are doubled, e.g. a"b becomes "a""b", so commas
    /// inside a value stay in one column.
    /// </summary>
    private static string Csv(string value) => '"' + value.Replace("\"", "\"\"") + '"';

    /// <summary>
    /// The result indexes RulerTitles: province index 8 gets 6 or 13, city-states get 5 or 12,
    /// villages 0 or 7, and towns 1..4 or 8..11.
    /// </summary>
    private static int RulerTitleIndex(ArenaWorldLocationDefinitionV02 location, bool male, uint seed)
    {
        if (location.ProvinceIndex == 8)
        {
            return male ? 6 : 13;
        }
        if (location.LocationClass == ArenaWorldLocationClassV02.CityState)
        {
            return male ? 5 : 12;
        }
        if (location.LocationClass == ArenaWorldLocationClassV02.Village)
        {
            return male ? 0 : 7;
        }
        // The product wraps modulo 2^32 and the top 16 bits are kept; e.g. seed 1 gives 22695477
        // >> 16 = 346, 346 % 4 + 1 = 3, so "Duke", or "Duchess" at index 10 for a female ruler.
        var scrambled = unchecked((seed * 22695477u) >> 16);
        var value = (int)(scrambled % 4u) + 1;
        return male ? value : value + 7;
    }

    /// <summary>
    /// Indexes 0..6 hold male titles and 7..13 their female counterparts, so adding 7 switches
    /// gender; Validate enforces the 0..13 range.
    /// </summary>
    private static readonly string[] RulerTitles =
        ["Lord", "Baron", "Count", "Duke", "Prince", "King", "Emperor", "Lady", "Baroness", "Countess",
         "Duchess", "Princess", "Queen", "Empress"];

    /// <summary>
    /// Every non-letter, non-digit character becomes one underscore with no collapsing, e.g. "St.
    /// Ann" gives "ST__ANN".
    /// </summary>
    private static string Slug(string value)
    {
        var upper = value.ToUpperInvariant();
        return new string(upper.Select(character => char.IsLetterOrDigit(character) ? character : '_').ToArray());
    }
}
