/*
 * Holds inn drink data and the rules built on it. This covers names and base prices by drink id,
 * per-attribute drunkenness coefficients, a seeded ten-drink menu per building, and quarter-based
 * price quotes. A building's identity hashes to a seed, and BuildMenu turns that seed into a menu.
 * Offers and the intoxication runtime validate the menu with RequireMenu before using it.
 */
using TesArenaRemake.Foundation.RpgSystems;

namespace TesArenaRemake.Foundation.GameStart;

public static class ArenaOriginalInnDrinkAuthorityV01
{
    public const int EligibleDrinkCount=16;
    public const int MenuChoiceCount=10;
    public const int DrinkCounterMinutes=60;
    public const int OrdinaryEffectMinutes=60;
    public const int BretonEffectMinutes=120;
    public static readonly IReadOnlyList<string>OriginalNames=Array.AsReadOnly(new[]{"Beer","Ale","Stout","Bock","Bitters","Lager","Pilsner","Red wine","Port","White wine","Grog","Cider","Guttgeist","Sulphurwater","Orcgut","Djinn 'n Tonic","Golem-maker","Charybdis-on-the-Rocks","Liquid Lich","High Rock Milk","Claymore-Through-Your-Spleen"});
    public static readonly IReadOnlyList<byte>OriginalBasePrices=Array.AsReadOnly<byte>([1,1,1,1,1,1,1,2,2,2,2,2,2,2,3,3,3,3,3,3,3]);
    public static readonly IReadOnlyList<sbyte>AttributePercentCoefficients=Array.AsReadOnly<sbyte>([5,-5,5,-5,-5,5,-5,5]);

    public static uint DeriveBuildingRecordSeed(string mapId,string levelId,int sourceCellX,int sourceCellY,string stableNpcId)
    {
        // This is 32-bit FNV-1a over the upper-cased identity, so ids that differ only in letter
        // case give the same seed; a zero hash becomes 1.
        uint hash=2166136261;
        string identity=string.Join('|',mapId,levelId,sourceCellX,sourceCellY,stableNpcId);
        foreach(char character in identity){hash^=char.ToUpperInvariant(character);hash*=16777619;}
        return hash==0?1:hash;
    }
    public static IReadOnlyList<byte>BuildMenu(uint buildingRecordSeed)
    {
        var rng=new ArenaRpgRngV01(buildingRecordSeed);var values=new List<byte>(MenuChoiceCount);
        // Draws ids from 0..15 until ten distinct ones are collected, keeping draw order; repeats
        // are skipped, so names past id 15 are never on a menu.
        while(values.Count<MenuChoiceCount){byte next=checked((byte)rng.NextOriginalRangeExclusive(0,EligibleDrinkCount));if(!values.Contains(next))values.Add(next);}
        return values;
    }
    public static byte RequireBasePrice(byte originalId){if(originalId>=OriginalBasePrices.Count)throw new ArgumentOutOfRangeException(nameof(originalId));return OriginalBasePrices[originalId];}
    /// <summary>
    /// The price is base times quarters divided by four, rounded down but never to zero unless
    /// quarters is zero. For example, base 3 at 5 quarters gives 3, while base 1 at 2 quarters
    /// gives 0, which is raised to 1.
    /// </summary>
    public static uint Quote(byte originalId,byte priceQuarters){uint price=((uint)RequireBasePrice(originalId)*priceQuarters)>>2;return price==0&&priceQuarters>0?1U:price;}
    public static IReadOnlyList<ArenaInnDrinkOfferV01>Offers(ArenaServiceInstanceStateV01 service,byte priceQuarters)
    {
        if(service.Family!=ArenaServiceFamilyV01.Inn)throw new InvalidOperationException("INN_SERVICE_REQUIRED");
        RequireMenu(service.InnDrinkMenuOriginalIds);
        return service.InnDrinkMenuOriginalIds.Select(id=>new ArenaInnDrinkOfferV01(id,OriginalNames[id],RequireBasePrice(id),Quote(id,priceQuarters))).ToArray();
    }
    public static void RequireMenu(IReadOnlyList<byte>menu)
    {
        // A valid menu has exactly ten distinct ids, each below 16.
        if(menu.Count!=MenuChoiceCount||menu.Distinct().Count()!=MenuChoiceCount||menu.Any(id=>id>=EligibleDrinkCount))throw new InvalidOperationException("INN_DRINK_MENU_INVALID");
    }
}
