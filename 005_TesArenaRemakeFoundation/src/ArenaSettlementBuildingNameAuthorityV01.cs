/*
 * Generates names for a settlement's tavern, equipment-store and temple entrances by drawing index
 * pairs into fixed name tables from a seeded generator. BuildBindings groups a plan's
 * interior-entry surfaces by family and sorts them by position. It asks NextSourceNameCode for one
 * unused pair per surface, and FormatTemplate turns that pair into a template string. Templates
 * may keep owner placeholders that ResolveDisplayName fills in later. SourceBuildingRecordDword
 * and ValidateSourceName check and pack the stored pair together with the surface's grid cell.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace TesArenaRemake.Foundation
{
    public static class ArenaSettlementBuildingNameAuthorityV01
    {
        /// <summary>
        /// Copied into each binding's provenance text, with the plan's generator post state
        /// appended as eight hex digits.
        /// </summary>
        public const string OriginalAuthority =
            "ACD.UNPACKED.EXE:2000:5A0F-5AC8;2000:FE4D-FF65;SOURCE_RECORD=MAP_WORD_OFFSET_PLUS_TWO_BYTE_NAME_CODE";

        /// <summary>
        /// The tavern prefix, land suffix and maritime suffix tables each hold 23 entries, so a
        /// tavern's second index drawn against the land table also indexes the maritime table.
        /// </summary>
        public static readonly IReadOnlyList<string> TavernPrefixes = new[]
        {
            "Green","Black","Red","Blue","Gold","White","Silver","Crimson","Dirty","Haunted","Flying",
            "Dancing","Laughing","Restless","King's","Queen's","Thirsty","Unfortunate","Lucky","Devil's",
            "Rusty","Howling","Screaming"
        };

        public static readonly IReadOnlyList<string> TavernLandSuffixes = new[]
        {
            "Griffin","Dragon","Golem","Goblin","Ogre","Giants","Djinn","Wolf","Huntsman","Mug","Cup",
            "Dagger","Skull","Sword","Guard","Dungeon","Pit","Helm","Chasm","Castle","Jug","Eagle","Bird"
        };

        public static readonly IReadOnlyList<string> TavernMaritimeSuffixes = new[]
        {
            "Sailor's","Ship","Galley","Wharf","Pier","Serpent","Anchor","Crow's Nest","Tide","Mug","Cup",
            "Dagger","Skull","Cutlass","Saber","Treasure","Locker","Chest","Port","Noose","Gibbet","Gull","Albatross"
        };

        /// <summary>
        /// Entries containing %ct get the settlement type in FormatTemplate; %ef and %n stay in the
        /// template until ResolveDisplayName supplies an owner's first name.
        /// </summary>
        public static readonly IReadOnlyList<string> EquipmentPrefixes = new[]
        {
            "%ef's","%n's","The %ct","The Essential","Used","The Practical","The Adventurer's","Rare",
            "%ef's Finest","New","Unearthed","Vintage","The Emperor's","Elite","Bargain","%ef's General",
            "The Basic","The Wyrm's","%ef's Professional","%ef's Quality"
        };

        public static readonly IReadOnlyList<string> EquipmentSuffixes = new[]
        {
            "Supply Store","Gear Store","Equipment Store","Sundries","Weaponry Store","Tool Store",
            "Accouterments","Provisions","Merchandise","Armaments"
        };

        public static readonly IReadOnlyList<string> TemplePrefixes =
            new[] { "Order of the", "Brotherhood of", "Conclave of" };

        /// <summary>
        /// Indexed by the temple prefix index: prefix 0 pairs with 5 suffixes, prefix 1 with 9 and
        /// prefix 2 with 10, so one plan can hold at most 24 distinct temple names.
        /// </summary>
        public static readonly IReadOnlyList<string[]> TempleSuffixes = new[]
        {
            new[] { "Red Rose", "One Prophet", "Golden Tomb", "Knights of Hope", "Gentle Hand" },
            new[] { "Mercy", "Faith", "Charity", "War", "Justice", "Temperance", "the One", "Seth", "Gideon" },
            new[] { "Mercy", "Faith", "Charity", "Justice", "Temperance", "the One", "Truth", "Solitude", "Baal", "Riana" }
        };

        /// <summary>
        /// Packed location selectors whose taverns take their suffix from the maritime table
        /// instead of the land table.
        /// </summary>
        private static readonly HashSet<int> MaritimeLocations = new()
        {
            0,1,2,4,6,16,17,23,32,33,34,35,36,41,45,57,64,65,66,96,98,99,100,102,122,123,124,125,
            126,127,128,129,133,134,140,141,143,148,150,154,156,157,158,162,164,166,167,170,176,
            193,194,196,223,225,228,230,231,254
        };

        /// <summary>
        /// Returns bindings keyed by surface binding id. Only surfaces on the plan's map with the
        /// LOCATION_OWNED_INTERIOR_ENTRY disposition and one of the three families are named; all
        /// others are ignored.
        /// </summary>
        public static IReadOnlyDictionary<string, ArenaSettlementBuildingNameBindingV01> BuildBindings(
            ArenaSettlementLocationPlanV01 plan,
            IReadOnlyList<ArenaSettlementMenuSurfaceBindingV01> menuSurfaces)
        {
            if (plan == null) throw new ArgumentNullException(nameof(plan));
            if (menuSurfaces == null) throw new ArgumentNullException(nameof(menuSurfaces));
            var result = new Dictionary<string, ArenaSettlementBuildingNameBindingV01>(StringComparer.Ordinal);
            foreach (var family in new[] { "TAVERN", "EQUIP", "TEMPLE" })
            {
                // Each family gets its own generator and used-code set, so names are unique within
                // a family, but a tavern and a store may share indices. Taverns seed from the post
                // state, the other two families from the seed.
                var rng = new ArenaSettlementBuildingNameRngV01(
                    family == "TAVERN" ? plan.GeneratorPostState : plan.GeneratorSeed);
                var used = new HashSet<int>();
                // Sorting by Y, then X, then id fixes the order of draws; a different order would
                // give the same plan different names.
                foreach (var surface in menuSurfaces.Where(value =>
                        value.ParentMapId == plan.MapId &&
                        value.DispatchDisposition == "LOCATION_OWNED_INTERIOR_ENTRY" &&
                        value.InteriorFamily == family)
                    .OrderBy(value => value.Y).ThenBy(value => value.X)
                    .ThenBy(value => value.SurfaceBindingId, StringComparer.Ordinal)
                    .ToArray())
                {
                    var (firstIndex, secondIndex) = NextSourceNameCode(rng, family, used);
                    var template = FormatTemplate(family, firstIndex, secondIndex, plan.PackedLocationSelector, plan.LocationClass);
                    // The source row index packs the cell as Y*128+X, so X=5, Y=10 gives 1285.
                    // checked turns int overflow into an exception.
                    var binding = new ArenaSettlementBuildingNameBindingV01(
                        surface.SurfaceBindingId, family, checked(surface.Y * 128 + surface.X), firstIndex, secondIndex,
                        template, OriginalAuthority + "; GENERATOR_POST_STATE=" + plan.GeneratorPostState.ToString("X8"));
                    // A repeated surface id, even across families, fails the whole build rather
                    // than overwriting the earlier binding.
                    if (!result.TryAdd(binding.SurfaceBindingId, binding))
                    {
                        throw new InvalidDataException("Settlement building-name surface identity duplicated.");
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Draws a prefix index first, then a suffix index whose range depends on that prefix for
        /// temples, and retries until the pair is new to usedCodes. Each draw advances rng, so call
        /// order decides every later name.
        /// </summary>
        public static (int FirstIndex, int SecondIndex) NextSourceNameCode(
            ArenaSettlementBuildingNameRngV01 rng,
            string family,
            ISet<int> usedCodes = null)
        {
            if (rng == null) throw new ArgumentNullException(nameof(rng));
            if (usedCodes == null) throw new ArgumentNullException(nameof(usedCodes));
            int firstExclusive, secondExclusive;
            switch (family)
            {
                case "TAVERN": firstExclusive = TavernPrefixes.Count; break;
                case "EQUIP": firstExclusive = EquipmentPrefixes.Count; break;
                case "TEMPLE": firstExclusive = TemplePrefixes.Count; break;
                default: throw new InvalidDataException("Settlement building family has no original name stream: " + family);
            }
            // With 256 attempts and no other exit, a family whose pairs are nearly all used, such
            // as a 25th temple, ends in the exhaustion exception.
            for (var attempt = 0; attempt < 256; attempt++)
            {
                var firstIndex = rng.NextOriginalRangeExclusive(0, firstExclusive);
                switch (family)
                {
                    case "TAVERN": secondExclusive = TavernLandSuffixes.Count; break;
                    case "EQUIP": secondExclusive = EquipmentSuffixes.Count; break;
                    default: secondExclusive = TempleSuffixes[firstIndex].Length; break;
                }
                var secondIndex = rng.NextOriginalRangeExclusive(0, secondExclusive);
                // The key packs the pair into one int: first 3, second 2 gives 3 | 512 = 515. Add
                // returns false for a pair already taken, and the loop draws again.
                if (usedCodes.Add(firstIndex | (secondIndex << 8)))
                {
                    return (firstIndex, secondIndex);
                }
            }
            throw new InvalidOperationException(
                family == "TEMPLE" ? "SOURCE_TEMPLE_NAME_PAIR_EXHAUSTED" : "SOURCE_BUILDING_NAME_PAIR_EXHAUSTED:" + family);
        }

        public static string FormatTemplate(
            string family,
            int first,
            int second,
            int packedLocationSelector,
            string locationClass)
        {
            // Any class outside the three known ones yields the generic word Settlement.
            var cityType = locationClass switch
            {
                "CITYSTATE" => "City",
                "TOWN" => "Town",
                "VILLAGE" => "Village",
                _ => "Settlement",
            };
            // Index ranges are checked per family before lookup, so a bad pair throws
            // InvalidDataException instead of an index error.
            var template = family switch
            {
                "TAVERN" when first >= 0 && first < TavernPrefixes.Count &&
                              second >= 0 && second < TavernLandSuffixes.Count =>
                    TavernPrefixes[first] + " " +
                    (MaritimeLocations.Contains(packedLocationSelector)
                        ? TavernMaritimeSuffixes[second]
                        : TavernLandSuffixes[second]),
                "EQUIP" when first >= 0 && first < EquipmentPrefixes.Count &&
                             second >= 0 && second < EquipmentSuffixes.Count =>
                    EquipmentPrefixes[first].Replace("%ct", cityType, StringComparison.Ordinal) +
                    " " + EquipmentSuffixes[second],
                "TEMPLE" when first >= 0 && first < TemplePrefixes.Count &&
                              second >= 0 && second < TempleSuffixes[first].Length =>
                    TemplePrefixes[first] + " " + TempleSuffixes[first][second],
                _ => throw new InvalidDataException("Settlement building name code is outside its source domain.")
            };
            return template;
        }

        /// <summary>
        /// Only %ef, %n and %ct are replaced, and other text passes through unchanged. With owner
        /// "Mara Stone", "%ef's Finest Supply Store" becomes "Mara's Finest Supply Store".
        /// </summary>
        public static string ResolveDisplayName(string template, string ownerName, string cityType)
        {
            if (string.IsNullOrWhiteSpace(template)) throw new ArgumentException("Building name template is required.", nameof(template));
            // Takes the first space-separated token of the owner's name; a name with no non-space
            // token falls back to the whole string.
            var firstName = ownerName.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? ownerName;
            return template
                .Replace("%ef", firstName, StringComparison.Ordinal)
                .Replace("%n", firstName, StringComparison.Ordinal)
                .Replace("%ct", cityType, StringComparison.Ordinal);
        }

        /// <summary>
        /// Packs the binding into 32 bits: X in bits 0-7, Y in 8-15, the first index in 16-23 and
        /// the second in 24-31. For cell 1285 with pair 3,2 this gives 0x02030A05.
        /// </summary>
        public static uint SourceBuildingRecordDword(ArenaSettlementBuildingNameBindingV01 binding)
        {
            if (binding == null) throw new ArgumentNullException(nameof(binding));
            // Validation runs first, so the row is below 16384 and both indices are in range;
            // hence X and Y are under 128 and every field fits its byte.
            ValidateSourceName(
                binding.BuildingFamily, binding.FirstIndex, binding.SecondIndex,
                binding.SourceRowIndex, binding.DisplayNameTemplate);
            var x = binding.SourceRowIndex % 128;
            var y = binding.SourceRowIndex / 128;
            return checked((uint)x | ((uint)y << 8) | ((uint)binding.FirstIndex << 16) | ((uint)binding.SecondIndex << 24));
        }

        /// <summary>
        /// Maps a family to its pool number; unknown families throw.
        /// </summary>
        public static int SourcePoolForFamily(string family) => family switch
        {
            "TAVERN" => 0,
            "EQUIP" => 1,
            "TEMPLE" => 3,
            _ => throw new InvalidDataException("Settlement building family has no original name pool: " + family)
        };

        /// <summary>
        /// Throws InvalidDataException when the row lies outside the 128 by 128 grid, the template
        /// is blank, the family is unknown, or an index falls outside its table.
        /// </summary>
        public static void ValidateSourceName(
            string family, int first, int second, int sourceRowIndex, string template)
        {
            if (sourceRowIndex is < 0 or >= 128 * 128 || string.IsNullOrWhiteSpace(template))
            {
                throw new InvalidDataException("Settlement building source-name identity is invalid.");
            }
            var valid = family switch
            {
                "TAVERN" => first >= 0 && first < TavernPrefixes.Count && second >= 0 && second < TavernLandSuffixes.Count,
                "EQUIP" => first >= 0 && first < EquipmentPrefixes.Count && second >= 0 && second < EquipmentSuffixes.Count,
                "TEMPLE" => first >= 0 && first < TemplePrefixes.Count && second >= 0 && second < TempleSuffixes[first].Length,
                _ => false
            };
            if (!valid) throw new InvalidDataException("Settlement building source-name code is invalid.");
        }
    }
}
