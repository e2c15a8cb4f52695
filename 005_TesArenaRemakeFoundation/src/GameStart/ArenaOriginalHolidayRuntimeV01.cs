/*
 * Reads holiday definitions from the normalized module and uses them to adjust service prices.
 * RequireDefinitions parses fifteen entries once per module instance and caches them under a lock.
 * At maps a world-minute count to a day of a 360-day year and finds the holiday on that day. The
 * price methods return a quarter multiplier, where 4 means the normal price. They change it only
 * when the day's holiday has the matching ServiceType: 4 for inn, 5 for temple, 6 for equipment
 * and 7 for guild prices. ResolveNotice fills a holiday's notice text with city details.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TesArenaRemake.Foundation.ItemRuntime;
using TesArenaRemake.Foundation.Population;
using System.Buffers.Binary;
using System.Text;

namespace TesArenaRemake.Foundation.GameStart;

public static class ArenaOriginalHolidayRuntimeV01
{
    const int DataGroup=244224;
    const int HolidayCount=15;
    static readonly object Sync=new();
    static byte[]? cachedModule;
    static IReadOnlyList<ArenaOriginalHolidayDefinitionV01>? cachedDefinitions;
    public static IReadOnlyList<ArenaOriginalHolidayDefinitionV01> RequireDefinitions()
    {
        // The cache is keyed on the module reference, so a new module array is parsed again. Names
        // are consecutive zero-terminated ASCII strings, each non-empty and ending before the
        // bound. Days are little-endian 16-bit values that must rise strictly and stay under 360,
        // so no two holidays share a day. Each holiday's six profile bytes pass to the definition
        // in order.
        var module=ArenaInProcessRegistryContentProviderV01.RequireNormalizedAcdModule();lock(Sync){if(ReferenceEquals(module,cachedModule))return cachedDefinitions!;var result=new ArenaOriginalHolidayDefinitionV01[HolidayCount];int nameOffset=257121;int previousDay=-1;for(int i=0;i<HolidayCount;i++){int end=nameOffset;while(end<257363&&module[end]!=0)end++;if(end==nameOffset||end==257363)throw new InvalidDataException("ORIGINAL_HOLIDAY_NAME_BOUND_INVALID");string name=Encoding.ASCII.GetString(module,nameOffset,end-nameOffset);nameOffset=end+1;int dayOffset=257453+i*2;int day=BinaryPrimitives.ReadUInt16LittleEndian(module.AsSpan(dayOffset,2));if(day<=previousDay||day>=360)throw new InvalidDataException("ORIGINAL_HOLIDAY_DAY_ORDER_INVALID");previousDay=day;int profileOffset=257363+i*6;result[i]=new(i,day,name,module[profileOffset],module[profileOffset+1],module[profileOffset+2],module[profileOffset+3],module[profileOffset+4],module[profileOffset+5]);}cachedDefinitions=Array.AsReadOnly(result);cachedModule=module;return cachedDefinitions;}}
    public static ArenaOriginalHolidayDefinitionV01?At(uint worldMinutes)
    {
        // 518400 minutes is 360 days of 1440 minutes, so the value wraps each year; for example,
        // minute 2880 is day 2.
        int dayOfYear=(int)((worldMinutes%518400u)/1440u);
        foreach(var holiday in RequireDefinitions())if(holiday.DayOfYear==dayOfYear)return holiday;
        return null;
    }
    /// <summary>
    /// Signed counterpart of the lookup above; negative minutes are rejected.
    /// </summary>
    public static ArenaOriginalHolidayDefinitionV01?At(long worldMinutes)
    {
        if(worldMinutes<0)throw new ArgumentOutOfRangeException(nameof(worldMinutes));
        int dayOfYear=(int)(worldMinutes%518400L/1440L);
        foreach(var holiday in RequireDefinitions())if(holiday.DayOfYear==dayOfYear)return holiday;
        return null;
    }
    public static string NoticeEventId(long worldMinutes,ArenaOriginalHolidayDefinitionV01 definition)
    {
        if(worldMinutes<0)throw new ArgumentOutOfRangeException(nameof(worldMinutes));ArgumentNullException.ThrowIfNull(definition);
        // The id pairs the absolute day with the holiday index: minute 2880 with index 3 gives
        // ARENA-HOLIDAY-NOTICE-DAY-0000000002-SOURCE-03.
        return $"ARENA-HOLIDAY-NOTICE-DAY-{worldMinutes/1440L:D10}-SOURCE-{definition.SourceIndex:D2}";
    }
    public static string ResolveNotice(ArenaOriginalHolidayDefinitionV01 definition,string cityName,string cityType,string provinceName,string rulerTitle,string templeName)
    {
        ArgumentNullException.ThrowIfNull(definition);
        // All five values are required; they are set as the %cn, %ct, %lp, %t and %tem context
        // entries.
        if(new[]{cityName,cityType,provinceName,rulerTitle,templeName}.Any(string.IsNullOrWhiteSpace))throw new ArgumentException("Holiday notice context is incomplete.");
        var context=new ArenaCitizenDialogueContextV01("Holiday Notice",ArenaCitizenDialogueGenderV01.Neuter,new(1,0))
            .Set("%cn",cityName).Set("%ct",cityType).Set("%lp",provinceName).Set("%t",rulerTitle).Set("%tem",templeName);
        var resolver=new ArenaCitizenDialogueResolverV01();
        return resolver.Resolve(ArenaOriginalHolidayNoticeTextV01.Require(definition.SourceIndex),context).Text;
    }
    public static byte EquipmentStockPriceQuarters(uint worldMinutes,ArenaItemFamilyV01 family)
    {
        // Only weapons, armor and shields are affected; weapons take Parameter2 and the other two
        // take RoomPriceQuarters.
        if(family is not(ArenaItemFamilyV01.Weapon or ArenaItemFamilyV01.Armor or ArenaItemFamilyV01.Shield))return 4;
        var holiday=At(worldMinutes);
        if(holiday?.ServiceType!=6)return 4;
        return family==ArenaItemFamilyV01.Weapon?holiday.Parameter2:holiday.RoomPriceQuarters;
    }
    public static byte GuildStockPriceQuarters(uint worldMinutes,ArenaCommerceStockKindV01 kind)
    {
        // Non-guild stock keeps the normal multiplier of 4, whereas GuildServicePriceQuarters
        // below throws for kinds it does not handle.
        if(kind is not(ArenaCommerceStockKindV01.MagesGuildPotion or ArenaCommerceStockKindV01.MagesGuildMagicItem))return 4;
        var holiday=At(worldMinutes);
        if(holiday?.ServiceType!=7)return 4;
        return kind==ArenaCommerceStockKindV01.MagesGuildPotion?holiday.Parameter5:holiday.Parameter4;
    }
    public static byte GuildServicePriceQuarters(uint worldMinutes,ArenaCommerceTransactionKindV01 kind)
    {
        if(kind is not(ArenaCommerceTransactionKindV01.GuildBuySpell or ArenaCommerceTransactionKindV01.GuildIdentify))throw new ArgumentOutOfRangeException(nameof(kind));
        var holiday=At(worldMinutes);
        if(holiday?.ServiceType!=7)return 4;
        return kind==ArenaCommerceTransactionKindV01.GuildBuySpell?holiday.Parameter2:holiday.RoomPriceQuarters;
    }
    public static byte InnRoomPriceQuarters(uint worldMinutes)
    {
        // Inn room and drink prices share ServiceType 4, with RoomPriceQuarters for rooms and
        // Parameter2 for drinks.
        var holiday=At(worldMinutes);if(holiday?.ServiceType!=4)return 4;
        return holiday.RoomPriceQuarters;
    }
    public static byte InnDrinkPriceQuarters(uint worldMinutes)
    {
        var holiday=At(worldMinutes);if(holiday?.ServiceType!=4)return 4;
        return holiday.Parameter2;
    }
    public static byte TempleHealingPriceQuarters(uint worldMinutes)
    {
        // The three temple prices share ServiceType 5 and differ only in which profile field they
        // read.
        var holiday=At(worldMinutes);if(holiday?.ServiceType!=5)return 4;
        return holiday.Parameter2;
    }
    public static byte TempleCurePriceQuarters(uint worldMinutes)
    {
        var holiday=At(worldMinutes);if(holiday?.ServiceType!=5)return 4;
        return holiday.RoomPriceQuarters;
    }
    public static byte TempleDonationMinimumQuarters(uint worldMinutes)
    {
        var holiday=At(worldMinutes);if(holiday?.ServiceType!=5)return 4;
        return holiday.Parameter5;
    }
}
