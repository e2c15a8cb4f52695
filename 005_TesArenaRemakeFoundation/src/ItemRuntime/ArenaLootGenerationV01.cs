using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
namespace TesArenaRemake.Foundation.ItemRuntime;
// Duplicate copy left out of the build; the built copy is in ArenaSourceLootAuthorityV02.cs.
#if ARENA_REBUILT_DUPLICATE_COPY
/// <summary>
/// AllZones builds a new array on every read, so cache it when looping. RequireZone matches ids
/// case-sensitively and throws SOURCE_LOOT_ZONE_NOT_FOUND for an unknown id. Zone's arguments go
/// gold, magic item, mundane equipment, magic equipment, so Dungeon is 100/60/50/25.
/// </summary>
public static class ArenaSourceLootAuthorityV02 {public const string GenericTableId="ARENA-LOOT-ZONE-0-GENERIC-V01";public const string PalaceTableId="ARENA-LOOT-ZONE-1-PALACE-V01";public const string NobleTableId="ARENA-LOOT-ZONE-2-NOBLE-V01";public const string DungeonTableId="ARENA-LOOT-ZONE-3-DUNGEON-V01";public const string CryptTowerTableId="ARENA-LOOT-ZONE-4-CRYPT_TOWER-V01";public static IReadOnlyList<ArenaSourceLootZoneV01> AllZones=>new[]{Zone(GenericTableId,ArenaSourceLootZoneKindV01.Generic,100,60,25,5,false),Zone(PalaceTableId,ArenaSourceLootZoneKindV01.Palace,100,60,25,5,false),Zone(NobleTableId,ArenaSourceLootZoneKindV01.Noble,100,60,25,5,true),Zone(DungeonTableId,ArenaSourceLootZoneKindV01.Dungeon,100,60,50,25,true),Zone(CryptTowerTableId,ArenaSourceLootZoneKindV01.CryptTower,100,15,40,5,false)};public static ArenaSourceLootZoneV01 RequireZone(string lootTableId)=>AllZones.SingleOrDefault(value=>string.Equals(value.LootTableId,lootTableId,StringComparison.Ordinal))??throw new InvalidOperationException("SOURCE_LOOT_ZONE_NOT_FOUND");
public static string ResolveMapLootTableId(string mifName,string mapFamily)=>ArenaLootTableIdentityV02.ResolveMapLootTableId(mifName,mapFamily);
/// <summary>
/// Requires exactly five zones with ordinally distinct ids, and every chance within 0 to 100
/// inclusive.
/// </summary>
public static void Validate(){var zones=AllZones.ToArray();if(zones.Length!=5||zones.Select(value=>value.LootTableId).Distinct(StringComparer.Ordinal).Count()!=5)throw new InvalidOperationException("SOURCE_LOOT_ZONE_DENOMINATOR_INVALID");if(zones.Any(value=>value.GoldChancePercent<0||value.GoldChancePercent>100||value.MagicItemChancePercent<0||value.MagicItemChancePercent>100||value.MundaneEquipmentChancePercent<0||value.MundaneEquipmentChancePercent>100||value.MagicEquipmentChancePercent<0||value.MagicEquipmentChancePercent>100))throw new InvalidOperationException("SOURCE_LOOT_ZONE_CHANCE_INVALID");}
private static ArenaSourceLootZoneV01 Zone(string id,ArenaSourceLootZoneKindV01 kind,int gold,int magicItem,int mundaneEquipment,int magicEquipment,bool favorable)=>new(){LootTableId=id,ZoneKind=kind,GoldChancePercent=gold,MagicItemChancePercent=magicItem,MundaneEquipmentChancePercent=mundaneEquipment,MagicEquipmentChancePercent=magicEquipment,UsesFavorableConditionPercentages=favorable};}
#endif
public sealed class ArenaLootGenerationResultV01 {public List<ArenaItemInstanceV01> Generated{get;}=[];public List<string> FailClosedSlots{get;}=[];public ulong FinalRngState{get;set;}public ulong RngConsumptionCount{get;set;}}
public sealed class ArenaCreatureLootProfileV01 {public int OriginalCreatureIndex{get;set;}public string CreatureId{get;set;}="";public string ActorTemplateId{get;set;}="";public int RuntimeLevel{get;set;}public bool StandardPathApplicable{get;set;}=true;public int GoldPercent{get;set;}public int MagicItemPercent{get;set;}public int NonMagicEquipmentPercent{get;set;}public int MagicEquipmentPercent{get;set;}}
public sealed class ArenaCreatureLootProfileRegistryV01 {
 public string RegistryId{get;set;}="ARENA_CREATURE_LOOT_PROFILE_REGISTRY_V01";public List<ArenaCreatureLootProfileV01> Profiles{get;set;}=[];
 /// <summary>
 /// The match ignores case, so two templates differing only in case make this throw rather than
 /// pick one. It returns null when nothing matches.
 /// </summary>
 public ArenaCreatureLootProfileV01? FindByTemplateId(string templateId)=>Profiles.SingleOrDefault(x=>x.ActorTemplateId.Equals(templateId,StringComparison.OrdinalIgnoreCase));
 /// <summary>
 /// Requires 24 profiles with distinct creature indexes, exactly one of which opts out of the
 /// standard path and has index 23. Every profile also needs non-blank ids and a level of at least
 /// 1.
 /// </summary>
 public void Validate(){if(Profiles.Count!=24||Profiles.Select(x=>x.OriginalCreatureIndex).Distinct().Count()!=24)throw new InvalidOperationException("CREATURE_LOOT_PROFILE_COUNT_INVALID");if(Profiles.Count(x=>!x.StandardPathApplicable)!=1||Profiles.Single(x=>!x.StandardPathApplicable).OriginalCreatureIndex!=23)throw new InvalidOperationException("CREATURE_LOOT_FINAL_BOSS_DISPOSITION_INVALID");if(Profiles.Any(x=>string.IsNullOrWhiteSpace(x.CreatureId)||string.IsNullOrWhiteSpace(x.ActorTemplateId)||x.RuntimeLevel<1))throw new InvalidOperationException("CREATURE_LOOT_PROFILE_INVALID");}
}
public sealed record ArenaMagesGuildMagicStockOfferV01(ArenaItemInstanceV01 Item,uint AskingPrice,string CompositeIdentity);
