/*
 * Turns a settlement's interior-entry menu surfaces into building name bindings. BuildBindings
 * seeds one name RNG from the plan's generator post state and walks taverns, then equipment
 * stores, then temples. Within each family it takes buildings in Y, X, id order and draws an index
 * pair for each through NextSourceNameCode. FormatTemplate turns each pair into a name template
 * from the fixed word tables, and ResolveDisplayName later fills in the owner placeholders.
 * SourceBuildingRecordDword packs a validated binding into a four-byte record of position and name
 * codes. Because all buildings share one RNG, the family order and sort order decide which name
 * each building gets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TesArenaRemake.Foundation
{
    public static class ArenaSettlementBuildingNameAuthorityV01
    {
        /// <summary>
        /// Provenance text that every binding built by BuildBindings carries, with the generator
        /// state appended after it.
        /// </summary>
        public const string OriginalAuthority =
            "ACD.UNPACKED.EXE:2000:5A0F-5AC8;2000:FE4D-FF65;" +
            "SOURCE_RECORD=MAP_WORD_OFFSET_PLUS_TWO_BYTE_NAME_CODE";

        /// <summary>
        /// Tavern names are a prefix from this list, a space, then a suffix from the land or
        /// maritime list; all three lists hold 23 entries.
        /// </summary>
        public static readonly IReadOnlyList<string> TavernPrefixes = new[]
        {
            "Green","Black","Red","Blue","Gold","White","Silver","Crimson","Dirty","Haunted","Flying",
            "Dancing","Laughing","Restless","King's","Queen's","Thirsty","Unfortunate","Lucky","Devil's",
            "Rusty","Howling","Screaming",
        };
        public static readonly IReadOnlyList<string> TavernLandSuffixes = new[]
        {
            "Griffin","Dragon","Golem","Goblin","Ogre","Giants","Djinn","Wolf","Huntsman","Mug","Cup",
            "Dagger","Skull","Sword","Guard","Dungeon","Pit","Helm","Chasm","Castle","Jug","Eagle","Bird",
        };
        /// <summary>
        /// Indexed with the same second code as the land list, so the stored code does not change
        /// when the maritime list is chosen.
        /// </summary>
        public static readonly IReadOnlyList<string> TavernMaritimeSuffixes = new[]
        {
            "Sailor's","Ship","Galley","Wharf","Pier","Serpent","Anchor","Crow's Nest","Tide","Mug","Cup",
            "Dagger","Skull","Cutlass","Saber","Treasure","Locker","Chest","Port","Noose","Gibbet","Gull",
            "Albatross",
        };
        /// <summary>
        /// Entries may hold placeholders: %ct is filled by FormatTemplate, while %ef and %n stay in
        /// the template until ResolveDisplayName supplies the owner's first name.
        /// </summary>
        public static readonly IReadOnlyList<string> EquipmentPrefixes = new[]
        {
            "%ef's","%n's","The %ct","The Essential","Used","The Practical","The Adventurer's","Rare",
            "%ef's Finest","New","Unearthed","Vintage","The Emperor's","Elite","Bargain","%ef's General",
            "The Basic","The Wyrm's","%ef's Professional","%ef's Quality",
        };
        public static readonly IReadOnlyList<string> EquipmentSuffixes = new[]
        {
            "Supply Store","Gear Store","Equipment Store","Sundries","Weaponry Store","Tool Store",
            "Accouterments","Provisions","Merchandise","Armaments",
        };
        public static readonly IReadOnlyList<string> TemplePrefixes = new[]
        {
            "Order of the","Brotherhood of","Conclave of",
        };
        /// <summary>
        /// Jagged table in which row i pairs with TemplePrefixes[i], so the valid second-code range
        /// is 5, 9 or 10 depending on the first code, giving 24 distinct pairs.
        /// </summary>
        public static readonly IReadOnlyList<string[]> TempleSuffixes = new[]
        {
            new[]{"Red Rose","One Prophet","Golden Tomb","Knights of Hope","Gentle Hand"},
            new[]{"Mercy","Faith","Charity","War","Justice","Temperance","the One","Seth","Gideon"},
            new[]{"Mercy","Faith","Charity","Justice","Temperance","the One","Truth","Solitude","Baal","Riana"},
        };
        /// <summary>
        /// A tavern uses the maritime suffixes when the plan's packed location selector is in this
        /// set.
        /// </summary>
        private static readonly HashSet<int> MaritimeLocations = new HashSet<int>
        {
            0,1,2,4,6,16,17,23,32,33,34,35,36,41,45,57,64,65,66,96,98,99,100,102,122,123,124,125,126,
            127,128,129,133,134,140,141,143,148,150,154,156,157,158,162,164,166,167,170,176,193,194,
            196,223,225,228,230,231,254,
        };

        /// <summary>
        /// Returns bindings keyed by SurfaceBindingId, using only surfaces of this plan's map whose
        /// disposition is LOCATION_OWNED_INTERIOR_ENTRY and whose family is one of the three named
        /// ones.
        /// </summary>
        public static IReadOnlyDictionary<string, ArenaSettlementBuildingNameBindingV01> BuildBindings(
            ArenaSettlementLocationPlanV01 plan,
            IReadOnlyList<ArenaSettlementMenuSurfaceBindingV01> menuSurfaces)
        {
            if (plan is null)
                throw new ArgumentNullException(nameof(plan));
            if (menuSurfaces is null)
                throw new ArgumentNullException(nameof(menuSurfaces));
            // A single RNG serves all families, so adding, removing or reordering any building
            // shifts the draws for every building after it.
            var rng = new ArenaSettlementBuildingNameRngV01(plan.GeneratorPostState);
            // Shared across all temples of this plan so that no two temples get the same
            // prefix/suffix pair.
            var templeCodes = new HashSet<int>();
            var results = new Dictionary<string, ArenaSettlementBuildingNameBindingV01>(
                StringComparer.Ordinal);
            foreach (var family in new[] { "TAVERN", "EQUIP", "TEMPLE" })
            {
                // The sort gives a fixed draw order: row first, then column, then id as an ordinal
                // tie-breaker.
                var ordered = menuSurfaces
                    .Where(value => value.ParentMapId == plan.MapId &&
                        value.DispatchDisposition == "LOCATION_OWNED_INTERIOR_ENTRY" &&
                        value.InteriorFamily == family)
                    .OrderBy(static value => value.Y)
                    .ThenBy(static value => value.X)
                    .ThenBy(static value => value.SurfaceBindingId, StringComparer.Ordinal)
                    .ToArray();
                foreach (var binding in ordered)
                {
                    var code = NextSourceNameCode(rng, family, templeCodes);
                    var template = FormatTemplate(
                        family,
                        code.first,
                        code.second,
                        plan.PackedLocationSelector,
                        plan.LocationClass);
                    // Row-major cell index with 128 columns, for example Y=3, X=5 gives 389;
                    // SourceBuildingRecordDword splits it back with % and /.
                    var nameBinding = new ArenaSettlementBuildingNameBindingV01(
                        binding.SurfaceBindingId,
                        family,
                        checked(binding.Y * 128 + binding.X),
                        code.first,
                        code.second,
                        template,
                        OriginalAuthority + "; GENERATOR_POST_STATE=" + plan.GeneratorPostState.ToString("X8"));
                    // Two surfaces with the same id would overwrite one name, so a duplicate
                    // aborts the whole build.
                    if (!results.TryAdd(nameBinding.SurfaceBindingId, nameBinding))
                        throw new InvalidDataException(
                            "Settlement building-name surface identity duplicated.");
                }
            }
            return results;
        }

        /// <summary>
        /// Each call consumes two RNG draws for taverns and equipment stores, and two per attempt
        /// for temples.
        /// </summary>
        public static (int first, int second) NextSourceNameCode(
            ArenaSettlementBuildingNameRngV01 rng,
            string family,
            ISet<int> usedTempleCodes = null)
        {
            if (rng is null) throw new ArgumentNullException(nameof(rng));
            switch (family)
            {
                case "TAVERN":
                    // The second range is the land list's count even for maritime locations; the
                    // maritime choice happens only in FormatTemplate.
                    return (rng.NextOriginalRangeExclusive(0, TavernPrefixes.Count),
                        rng.NextOriginalRangeExclusive(0, TavernLandSuffixes.Count));
                case "EQUIP":
                    return (rng.NextOriginalRangeExclusive(0, EquipmentPrefixes.Count),
                        rng.NextOriginalRangeExclusive(0, EquipmentSuffixes.Count));
                case "TEMPLE":
                    if (usedTempleCodes is null)
                        throw new ArgumentNullException(nameof(usedTempleCodes));
                    // A repeated pair is redrawn, and the rejected draws still advance the RNG.
                    // With only 24 pairs, a 25th temple can never succeed and ends in the
                    // exception below.
                    for (var attempt = 0; attempt < 256; attempt++)
                    {
                        var first = rng.NextOriginalRangeExclusive(0, TemplePrefixes.Count);
                        var second = rng.NextOriginalRangeExclusive(0, TempleSuffixes[first].Length);
                        // Both codes are below 256, so this gives one value per pair; for example
                        // first 2, second 7 packs to 0x0702.
                        var packed = first | (second << 8);
                        if (usedTempleCodes.Add(packed))
                            return (first, second);
                    }
                    throw new InvalidOperationException("SOURCE_TEMPLE_NAME_PAIR_EXHAUSTED");
                default:
                    throw new InvalidDataException("Settlement building family has no original name stream: " + family);
            }
        }

        public static string FormatTemplate(
            string family,
            int first,
            int second,
            int packedLocationSelector,
            string locationClass)
        {
            // Any class other than the three listed yields "Settlement" as the %ct text.
            var cityType = locationClass switch
            {
                "CITYSTATE" => "City",
                "TOWN" => "Town",
                "VILLAGE" => "Village",
                _ => "Settlement",
            };
            switch (family)
            {
                // Each case checks its index ranges, so a code outside its table falls to the
                // default and throws instead of raising an index error.
                case "TAVERN" when first >= 0 && first < TavernPrefixes.Count &&
                    second >= 0 && second < TavernLandSuffixes.Count:
                    var suffix = MaritimeLocations.Contains(packedLocationSelector)
                        ? TavernMaritimeSuffixes[second]
                        : TavernLandSuffixes[second];
                    return TavernPrefixes[first] + " " + suffix;
                case "EQUIP" when first >= 0 && first < EquipmentPrefixes.Count &&
                    second >= 0 && second < EquipmentSuffixes.Count:
                    return EquipmentPrefixes[first].Replace("%ct", cityType, StringComparison.Ordinal) +
                        " " + EquipmentSuffixes[second];
                case "TEMPLE" when first >= 0 && first < TemplePrefixes.Count &&
                    second >= 0 && second < TempleSuffixes[first].Length:
                    return TemplePrefixes[first] + " " + TempleSuffixes[first][second];
                default:
                    throw new InvalidDataException(
                        "Settlement building name code is outside its source domain.");
            }
        }

        /// <summary>
        /// Second stage of naming: fills the owner placeholders that FormatTemplate left in the
        /// template, and also any %ct still present.
        /// </summary>
        public static string ResolveDisplayName(
            string template,
            string ownerName,
            string cityType)
        {
            if (string.IsNullOrWhiteSpace(template))
                throw new ArgumentException(
                    "Building name template is required.", nameof(template));
            // Uses the first whitespace-separated word of the owner name, for example "A B" gives
            // "A"; when there are no words, the whole string is used as it stands.
            var firstName = ownerName.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()
                ?? ownerName;
            // %ef is replaced before %n, so "%ef's Finest" with first name "A" becomes "A's
            // Finest".
            return template
                .Replace("%ef", firstName, StringComparison.Ordinal)
                .Replace("%n", firstName, StringComparison.Ordinal)
                .Replace("%ct", cityType, StringComparison.Ordinal);
        }

        /// <summary>
        /// Validates first and then packs the binding into bytes from low to high: X, Y, first
        /// code, second code.
        /// </summary>
        public static uint SourceBuildingRecordDword(
            ArenaSettlementBuildingNameBindingV01 binding)
        {
            if (binding is null)
                throw new ArgumentNullException(nameof(binding));
            ValidateSourceName(
                binding.BuildingFamily,
                binding.FirstIndex,
                binding.SecondIndex,
                binding.SourceRowIndex,
                binding.DisplayNameTemplate);
            // Reverses Y*128+X; for index 389 this gives x=5 and y=3, so the low two bytes are
            // 0x0305.
            var x = binding.SourceRowIndex % 128;
            var y = binding.SourceRowIndex / 128;
            // Validation bounds the index below 16384 and the codes to their tables, so each field
            // fits in its byte and the checked casts do not overflow.
            return checked((uint)x | ((uint)y << 8) |
                ((uint)binding.FirstIndex << 16) |
                ((uint)binding.SecondIndex << 24));
        }

        /// <summary>
        /// Maps each family to a fixed pool number; any other family throws.
        /// </summary>
        public static int SourcePoolForFamily(string family) => family switch
        {
            "TAVERN" => 0,
            "EQUIP" => 1,
            "TEMPLE" => 3,
            _ => throw new InvalidDataException(
                "Settlement building family has no original name pool: " + family),
        };

        /// <summary>
        /// Returns silently when the binding is valid; otherwise it throws InvalidDataException.
        /// </summary>
        public static void ValidateSourceName(
            string family,
            int first,
            int second,
            int sourceRowIndex,
            string template)
        {
            // 16384 is 128 × 128, the range of row indexes that SourceBuildingRecordDword can
            // split into two byte-sized coordinates.
            if (sourceRowIndex < 0 ||
                sourceRowIndex >= 16384 ||
                string.IsNullOrWhiteSpace(template))
                throw new InvalidDataException(
                    "Settlement building source-name identity is invalid.");
            // Tavern second codes are checked against the land list only, matching the range
            // NextSourceNameCode draws from.
            switch (family)
            {
                case "TAVERN":
                    if (first >= 0 && first < TavernPrefixes.Count &&
                        second >= 0 && second < TavernLandSuffixes.Count)
                        return;
                    break;
                case "EQUIP":
                    if (first >= 0 && first < EquipmentPrefixes.Count &&
                        second >= 0 && second < EquipmentSuffixes.Count)
                        return;
                    break;
                case "TEMPLE":
                    if (first >= 0 && first < TemplePrefixes.Count &&
                        second >= 0 && second < TempleSuffixes[first].Length)
                        return;
                    break;
            }
            // Reached by any unknown family and by any code outside its table.
            throw new InvalidDataException(
                "Settlement building source-name code is invalid.");
        }
    }
}
