using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
namespace TesArenaRemake.Foundation.GameStart
{
    /// <summary>
    /// Each byte is a price in quarters of base, so 4 is the normal price. Which byte applies
    /// depends on ServiceType. RoomPriceQuarters also drives armor, shield, identify and cure
    /// prices.
    /// </summary>
    public sealed record ArenaOriginalHolidayDefinitionV01(
        int SourceIndex,
        int DayOfYear,
        string Name,
        byte ServiceType,
        byte OpenFlag,
        byte Parameter2,
        byte RoomPriceQuarters,
        byte Parameter4,
        byte Parameter5);

// Duplicate copy left out of the build; the built copy is in ArenaOriginalHolidayRuntimeV01.cs.
#if ARENA_REBUILT_DUPLICATE_COPY
    /// <summary>
    /// Parses the holiday table once per module array and caches it. Later calls return the same
    /// list.
    /// </summary>
    public static class ArenaOriginalHolidayRuntimeV01
    {
        private const int DataGroup = 0x0003BA00, HolidayCount = 15;
        private static readonly object Sync = new();
        private static byte[] cachedModule; private static IReadOnlyList<ArenaOriginalHolidayDefinitionV01> cachedDefinitions;
        public static IReadOnlyList<ArenaOriginalHolidayDefinitionV01> RequireDefinitions()
        {
            byte[] module = ArenaInProcessRegistryContentProviderV01.RequireNormalizedAcdModule();
            lock (Sync)
            {
                // The cache key is the array reference, not its contents. A new array from the
                // provider forces a reparse.
                if (ReferenceEquals(module, cachedModule)) return cachedDefinitions!;
                var values = new ArenaOriginalHolidayDefinitionV01[HolidayCount];
                // Names are back-to-back NUL-terminated ASCII strings. They must all end before
                // the service table that begins at 0x0003ED53.
                int nameStart = 0x0003EC61, previousDay = -1;
                for (int index = 0; index < HolidayCount; index++)
                {
                    int nameEnd = nameStart; while (nameEnd < 0x0003ED53 && module[nameEnd] != 0) nameEnd++;
                    // Every holiday needs a non-empty name with its terminator inside the name
                    // area.
                    if (nameEnd == nameStart || nameEnd == 0x0003ED53) throw new InvalidDataException("ORIGINAL_HOLIDAY_NAME_BOUND_INVALID");
                    string name = System.Text.Encoding.ASCII.GetString(module, nameStart, nameEnd - nameStart);
                    nameStart = nameEnd + 1;
                    // Days are 16-bit little-endian, two bytes per holiday.
                    int dayOffset = 0x0003EDAD + index * 2, day = module[dayOffset] | module[dayOffset + 1] << 8;
                    // Days must strictly rise and stay below 360. So a day matches at most one
                    // holiday, and the first match found by At is the only one.
                    if (day <= previousDay || day >= 360) throw new InvalidDataException("ORIGINAL_HOLIDAY_DAY_ORDER_INVALID"); previousDay = day;
                    // Six service bytes per holiday, mapped in order onto the record's last six
                    // fields.
                    int service = 0x0003ED53 + index * 6;
                    values[index] = new(index, day, name, module[service], module[service + 1], module[service + 2], module[service + 3], module[service + 4], module[service + 5]);
                }
                // The cache is set only after all holidays parse, so a failed parse leaves the
                // previous cache in place.
                cachedDefinitions = Array.AsReadOnly(values); cachedModule = module; return cachedDefinitions;
            }
        }
        public static ArenaOriginalHolidayDefinitionV01? At(uint worldMinutes)
        {
            // 518,400 minutes is a 360-day year. Example: 520,000 minutes gives 1,600 into the
            // year, which is day 1.
            int day = checked((int)((worldMinutes % 518_400U) / 1440U));
            foreach (var candidate in RequireDefinitions()) if (candidate.DayOfYear == day) return candidate;
            return null;
        }
        public static ArenaOriginalHolidayDefinitionV01? At(long worldMinutes)
        {
            // Negative minutes would give a negative remainder and a day that matches nothing.
            if (worldMinutes < 0) throw new ArgumentOutOfRangeException(nameof(worldMinutes));
            int day = checked((int)((worldMinutes % 518_400L) / 1440L));
            foreach (var candidate in RequireDefinitions()) if (candidate.DayOfYear == day) return candidate;
            return null;
        }
        public static string NoticeEventId(long worldMinutes,ArenaOriginalHolidayDefinitionV01 definition)
        { if(worldMinutes<0)throw new ArgumentOutOfRangeException(nameof(worldMinutes)); if(definition is null)throw new ArgumentNullException(nameof(definition)); return $"ARENA-HOLIDAY-NOTICE-DAY-{worldMinutes/1440L:D10}-SOURCE-{definition.SourceIndex:D2}"; }
        public static string ResolveNotice(ArenaOriginalHolidayDefinitionV01 definition,string cityName,string cityType,string provinceName,string rulerTitle,string templeName)
        {
            if(definition is null)throw new ArgumentNullException(nameof(definition)); if(new[]{cityName,cityType,provinceName,rulerTitle,templeName}.Any(string.IsNullOrWhiteSpace))throw new ArgumentException("Holiday notice context is incomplete.");
            // A fixed seed of 1 resolves the same notice text every time.
            var context=new TesArenaRemake.Foundation.Population.ArenaCitizenDialogueContextV01("Holiday Notice",TesArenaRemake.Foundation.Population.ArenaCitizenDialogueGenderV01.Neuter,new TesArenaRemake.Foundation.Population.ArenaCitizenRngV01(1))
                .Set("%cn",cityName).Set("%ct",cityType).Set("%lp",provinceName).Set("%t",rulerTitle).Set("%tem",templeName);
            return new TesArenaRemake.Foundation.Population.ArenaCitizenDialogueResolverV01().Resolve(ArenaOriginalHolidayNoticeTextV01.Require(definition.SourceIndex),context).Text;
        }
        public static byte EquipmentStockPriceQuarters(uint worldMinutes,TesArenaRemake.Foundation.ItemRuntime.ArenaItemFamilyV01 family)
        {
            // Families other than weapon, armor and shield always pay base price.
            if(family is not (TesArenaRemake.Foundation.ItemRuntime.ArenaItemFamilyV01.Weapon or TesArenaRemake.Foundation.ItemRuntime.ArenaItemFamilyV01.Armor or TesArenaRemake.Foundation.ItemRuntime.ArenaItemFamilyV01.Shield))return 4;
            var holiday=At(worldMinutes); if(holiday is null||holiday.ServiceType!=0x06)return 4;
            return family==TesArenaRemake.Foundation.ItemRuntime.ArenaItemFamilyV01.Weapon?holiday.Parameter2:holiday.RoomPriceQuarters;
        }
        public static byte GuildStockPriceQuarters(uint worldMinutes,ArenaCommerceStockKindV01 kind)
        {
            if(kind is not(ArenaCommerceStockKindV01.MagesGuildPotion or ArenaCommerceStockKindV01.MagesGuildMagicItem))return 4;
            var holiday=At(worldMinutes); if(holiday is null||holiday.ServiceType!=0x07)return 4;
            return kind==ArenaCommerceStockKindV01.MagesGuildPotion?holiday.Parameter5:holiday.Parameter4;
        }
        public static byte GuildServicePriceQuarters(uint worldMinutes,ArenaCommerceTransactionKindV01 kind)
        {
            // Other transaction kinds throw instead of falling back to base price.
            if(kind is not(ArenaCommerceTransactionKindV01.GuildBuySpell or ArenaCommerceTransactionKindV01.GuildIdentify)) throw new ArgumentOutOfRangeException(nameof(kind));
            var holiday=At(worldMinutes); if(holiday is null||holiday.ServiceType!=0x07)return 4;
            return kind==ArenaCommerceTransactionKindV01.GuildBuySpell?holiday.Parameter2:holiday.RoomPriceQuarters;
        }
        public static byte InnRoomPriceQuarters(uint worldMinutes)
        { var holiday=At(worldMinutes); return holiday?.ServiceType==0x04?holiday.RoomPriceQuarters:(byte)4; }
        public static byte InnDrinkPriceQuarters(uint worldMinutes)
        { var holiday=At(worldMinutes); return holiday?.ServiceType==0x04?holiday.Parameter2:(byte)4; }
        public static byte TempleHealingPriceQuarters(uint worldMinutes)
        { var holiday=At(worldMinutes); return holiday?.ServiceType==0x05?holiday.Parameter2:(byte)4; }
        public static byte TempleCurePriceQuarters(uint worldMinutes)
        { var holiday=At(worldMinutes); return holiday?.ServiceType==0x05?holiday.RoomPriceQuarters:(byte)4; }
        public static byte TempleDonationMinimumQuarters(uint worldMinutes)
        { var holiday=At(worldMinutes); return holiday?.ServiceType==0x05?holiday.Parameter5:(byte)4; }
    }
#endif
}
