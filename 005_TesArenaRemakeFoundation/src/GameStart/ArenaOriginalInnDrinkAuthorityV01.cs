/*
 * Builds an inn's drink menu and prices it. DeriveBuildingRecordSeed hashes the location and NPC
 * identifiers into a seed, BuildMenu draws ten distinct drink ids from that seed, and Offers
 * checks a stored menu with RequireMenu before quoting each drink at its base price scaled by a
 * price in quarters, where 4 is the normal price.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TesArenaRemake.Foundation.RpgSystems;
namespace TesArenaRemake.Foundation.GameStart
{
    public sealed record ArenaInnDrinkOfferV01(byte OriginalId,string OriginalName,byte BasePrice,uint CurrentPrice);
    public static class ArenaOriginalInnDrinkAuthorityV01
    {
        public const int EligibleDrinkCount=16,MenuChoiceCount=10,DrinkCounterMinutes=60,OrdinaryEffectMinutes=60,BretonEffectMinutes=120;
        /// <summary>
        /// Case-insensitive 32-bit FNV-1a over the fields joined with "|". A zero hash becomes 1,
        /// so the seed is never zero.
        /// </summary>
        public static uint DeriveBuildingRecordSeed(string mapId,string levelId,int sourceCellX,int sourceCellY,string stableNpcId)
        { uint hash=2166136261U;string source=string.Join("|",mapId,levelId,sourceCellX,sourceCellY,stableNpcId);foreach(char c in source){hash^=char.ToUpperInvariant(c);hash*=16777619U;}return hash==0?1U:hash; }
        /// <summary>
        /// Draws repeat until ten distinct ids below 16 are collected, so only the first sixteen
        /// names can appear and the same seed always gives the same menu.
        /// </summary>
        public static IReadOnlyList<byte> BuildMenu(uint buildingRecordSeed)
        { var rng=new ArenaRpgRngV01(buildingRecordSeed);var values=new List<byte>(MenuChoiceCount);while(values.Count<MenuChoiceCount){byte id=checked((byte)rng.NextOriginalRangeExclusive(0,EligibleDrinkCount));if(!values.Contains(id))values.Add(id);}return values; }
        public static byte RequireBasePrice(byte originalId)
        { if(originalId>=OriginalBasePrices.Count)throw new ArgumentOutOfRangeException(nameof(originalId));return OriginalBasePrices[originalId]; }
        /// <summary>
        /// Rounds down, but any nonzero factor costs at least 1 gold. Example: base 3 at 6 quarters
        /// gives 18/4 = 4. Base 1 at 3 quarters gives 0, raised to 1. A factor of 0 makes the drink
        /// free.
        /// </summary>
        public static uint Quote(byte originalId,byte priceQuarters)
        { uint gold=checked((uint)RequireBasePrice(originalId)*priceQuarters/4U);return gold!=0||priceQuarters==0?gold:1U; }
        public static IReadOnlyList<ArenaInnDrinkOfferV01> Offers(ArenaServiceInstanceStateV01 service,byte priceQuarters)
        { if(service.Family!=ArenaServiceFamilyV01.Inn)throw new InvalidOperationException("INN_SERVICE_REQUIRED");RequireMenu(service.InnDrinkMenuOriginalIds);return service.InnDrinkMenuOriginalIds.Select(id=>new ArenaInnDrinkOfferV01(id,OriginalNames[id],RequireBasePrice(id),Quote(id,priceQuarters))).ToArray(); }
        /// <summary>
        /// Rejects a menu with the wrong count, duplicate ids or ids outside the eligible range.
        /// </summary>
        public static void RequireMenu(IReadOnlyList<byte> menu)
        { if(menu.Count!=MenuChoiceCount||menu.Distinct().Count()!=MenuChoiceCount||menu.Any(id=>id>=EligibleDrinkCount))throw new InvalidOperationException("INN_DRINK_MENU_INVALID"); }
        public static readonly IReadOnlyList<string> OriginalNames=Array.AsReadOnly(new[]{"Beer","Ale","Stout","Bock","Bitters","Lager","Pilsner","Red wine","Port","White wine","Grog","Cider","Guttgeist","Sulphurwater","Orcgut","Djinn 'n Tonic","Golem-maker","Charybdis-on-the-Rocks","Liquid Lich","High Rock Milk","Claymore-Through-Your-Spleen"});
        public static readonly IReadOnlyList<byte> OriginalBasePrices=Array.AsReadOnly(new byte[]{1,1,1,1,1,1,1,2,2,2,2,2,2,2,3,3,3,3,3,3,3});
        public static readonly IReadOnlyList<sbyte> AttributePercentCoefficients=Array.AsReadOnly(new sbyte[]{5,-5,5,-5,-5,5,-5,5});
    }
}
