/*
 * Converts up to four saved DOS tavern-quest records into generated quest offers. The records are
 * 41 bytes each, packed into a base64 string on the legacy state, and the conversion runs once per
 * save, tracked by a migration version. Apply decodes each record's bit fields and checks them. It
 * then finds the city and buildings through the location registry and the interior slice index,
 * rebuilds names and dialogue tokens, and stages the offer. Nothing reaches
 * ArenaQuestRuntimeV01.RestoreOriginalCityQuest until every record passes. On later loads it only
 * fills in the missing giver building identity on retained tavern quests, matched by each quest's
 * stored record hash. ResolveBuilding and BuildingName read the same packed building value: its
 * low two bytes are x and y, and its upper two bytes feed the name template.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using TesArenaRemake.Foundation.Population;
using TesArenaRemake.Foundation.RpgSystems;

namespace TesArenaRemake.Foundation.GameStart
{
    // Exact source mapping from the four original 41-byte
    // recipient records to top-to-bottom quest instances.
    // Validates every record before publishing any of them.
    public static class ArenaDosCityQuestMigrationV01
    {
        /// <summary>
        /// Stored on the legacy state once migration has run; 0 means not yet migrated, and any
        /// other value is rejected as unsupported.
        /// </summary>
        public const int CurrentVersion = 1;

        /// <summary>
        /// Returns how many records were handed to the runtime. It returns 0 for missing legacy
        /// state, an already-migrated save, or an empty record string; retired rows with lifecycle
        /// 0 are skipped and not counted.
        /// </summary>
        public static int Apply(ArenaNewGameStateV01 game,
            ArenaQuestRegistryV01 registry,
            ArenaSettlementExactSourceIndexV01 index,
            ArenaWorldLocationRegistryV02 locations,
            ArenaGlobalRpgRegistryV01 rpg,
            ArenaCitizenDialogueCatalogV01 names)
        {
            var legacy = game.Universal.DosLegacy;
            if (legacy == null) return 0;
            // An already-migrated save does not re-import records, but earlier imported quests may
            // still lack the giver building identity, so that is filled in here.
            if (legacy.CityQuestMigrationVersion == CurrentVersion)
            {
                BindRetainedOriginalGiverIdentities(game, index, locations, legacy);
                return 0;
            }
            if (legacy.CityQuestMigrationVersion != 0)
                throw new InvalidDataException("DOS_CITY_QUEST_MIGRATION_VERSION_UNSUPPORTED");
            // An empty record string means no quests, yet the version is still stamped so later
            // loads take the retained-quest path.
            if (legacy.CityQuestsBase64.Length == 0)
            {
                legacy.CityQuestMigrationVersion = CurrentVersion;
                return 0;
            }
            byte[] all = Convert.FromBase64String(legacy.CityQuestsBase64);
            // Exactly four fixed 41-byte records; any other length is rejected before slicing.
            if (all.Length != 4 * 41)
                throw new InvalidDataException("DOS_CITY_QUEST_RECORD_SHAPE_INVALID");

            // Each tuple holds what RestoreOriginalCityQuest needs, so a failure on a later slot
            // throws before any earlier slot is published.
            var staged = new List<(ArenaGeneratedQuestOfferV01 Offer, int Lifecycle, bool Completed,
                string Sha256, long Start, string Details)>();
            for (int slot = 0; slot < 4; slot++)
            {
                var raw = all.Skip(slot * 41).Take(41).ToArray();
                // The flags word sits at offset 4, little-endian. For example 0x1340 gives
                // lifecycle 1 (bits 6–7), bit 0x0100 set, type 1 (bits 9–11) and pool 1 (bits
                // 12–15).
                int flags = U16(raw, 4);
                int lifecycle = (flags & 0x00C0) >> 6;
                if (lifecycle == 0) continue; // Retired row: not an active original generated-offer migration.
                int type = (flags >> 9) & 0x07;
                int pool = (flags >> 12) & 0x0F;
                // Accepted records have lifecycle 1 or 2, bit 0x0100 set, type 0, 1 or 3, pool
                // 0–3, byte 36 equal to byte 37, and gender byte 0 or 1. Type 3 also needs byte 39
                // below 24 and byte 38 zero, and types 0 and 1 need the word at offset 6 to be at
                // most 9. Bit 0x0020, later stored as completed, is allowed only with type 1.
                if ((lifecycle != 1 && lifecycle != 2) || (flags & 0x0100) == 0 ||
                    (type != 0 && type != 1 && type != 3) || pool > 3 ||
                    raw[36] != raw[37] || raw[40] > 1 ||
                    (type == 3 && (raw[39] >= 24 || raw[38] != 0)) ||
                    ((type == 0 || type == 1) && U16(raw, 6) > 9) ||
                    ((flags & 0x0020) != 0 && type != 1))
                    throw new InvalidDataException("DOS_CITY_QUEST_RECORD_UNSUPPORTED:" + slot);
                // The reward limit guarantees that the checked int cast in the offer cannot
                // overflow.
                uint start = U32(raw, 8), deadline = U32(raw, 12), reward = U32(raw, 24);
                if (deadline < start || reward > int.MaxValue)
                    throw new InvalidDataException("DOS_CITY_QUEST_TIME_OR_REWARD_INVALID:" + slot);
                // Byte 37 packs the province in its top three bits and the destination slot in the
                // low five, so 0x45 gives province 2, slot 5. BuildingName rebuilds the same code
                // from the city.
                int province = raw[37] >> 5, destination = raw[37] & 31;
                // SingleOrDefault throws if more than one location matches; no match raises the
                // unavailable error instead.
                var city = locations.Locations.SingleOrDefault(c => c.Active && c.ProvinceIndex == province &&
                    c.SourceSlot == destination && !c.IsBootstrapLocation)
                    ?? throw new InvalidDataException("DOS_CITY_QUEST_CITY_UNAVAILABLE:" + slot);
                var slice = index.RequireInteriorSlice(city.DestinationMapId);
                // The giver is always looked up in the tavern pool 0, while the target uses the
                // record's pool, so the two lookups filter buildings differently.
                var origin = ResolveBuilding(slice, U32(raw, 16), 0);
                var target = ResolveBuilding(slice, U32(raw, 20), pool);
                uint ownerSeed = U32(raw, 30);
                // The owner is female only when the seed's low two bits are both zero: seed 8
                // gives female, seed 9 male. Recipient gender comes straight from byte 40.
                var ownerGender = (ownerSeed & 3) == 0
                    ? ArenaCitizenDialogueGenderV01.Female : ArenaCitizenDialogueGenderV01.Male;
                var recipientGender = raw[40] == 0
                    ? ArenaCitizenDialogueGenderV01.Male : ArenaCitizenDialogueGenderV01.Female;
                string owner = ArenaCitizenNameRuntimeV01.GenerateHumanName(
                    province, ownerGender, ownerSeed, names.NameChunks);
                // The recipient name is derived from the owner seed, start time and the words at
                // offsets 6 and 38, so the same record always yields the same recipient name.
                uint recipientSeed = ArenaGeneratedQuestOfferGeneratorV01.OriginalRecipientNameSeed(
                    ownerSeed, start, U16(raw, 6), U16(raw, 38));
                string recipient = ArenaCitizenNameRuntimeV01.GenerateHumanName(
                    province, recipientGender, recipientSeed, names.NameChunks);
                string originName = BuildingName(city, U32(raw, 16), 0, owner);
                string targetName = BuildingName(city, U32(raw, 20), pool, recipient);
                // Token table used to resolve the journal text and stored on the offer; chained
                // assignments give several tokens one shared value.
                var context = new ArenaQuestDialogueContextSnapshotV01
                {
                    PlayerFullName = game.CharacterName,
                    PlayerGender = game.SexVariant
                        ? ArenaCitizenDialogueGenderV01.Female : ArenaCitizenDialogueGenderV01.Male,
                };
                context.Values["%pcn"] = game.CharacterName;
                // Takes the first space-separated word; First throws if the character name is
                // empty or only spaces.
                context.Values["%pcf"] = game.CharacterName.Split(' ', StringSplitOptions.RemoveEmptyEntries).First();
                context.Values["%ra"] = rpg.Race(game.Rpg.RaceId).OriginalName;
                context.Values["%cn"] = context.Values["%qc"] = context.Values["%tc"] = context.Values["%tan"] = city.SourceName;
                context.Values["%ct"] = city.LocationClass == ArenaWorldLocationClassV02.CityState ? "city-state"
                    : city.LocationClass == ArenaWorldLocationClassV02.Town ? "town" : "village";
                context.Values["%lp"] = locations.RequireProvince(city.ProvinceId).SourceName;
                context.Values["%nt"] = originName;
                context.Values["%tl"] = targetName;
                context.Values["%fq"] = owner.Split(' ', StringSplitOptions.RemoveEmptyEntries).First();
                context.Values["%n"] = owner;
                context.Values["%ne"] = context.Values["%nr"] = recipient;
                context.Values["%t"] = "Innkeeper";
                context.Values["%tq"] = context.Values["%ds"] = "innkeeper";
                context.Values["%a"] = context.Values["%ba"] = context.Values["%ta"] = reward.ToString(CultureInfo.InvariantCulture);
                context.Values["%da"] = ArenaOriginalWorldClockRuntimeV01.FormatDateTime(deadline);
                context.Values["%du"] = "0";
                // Whole days left until the deadline, clamped at zero once it has passed. A
                // deadline of 10000 with the world clock at 7000 gives 3000 / 1440 = 2.
                long day = Math.Max(0L, ((long)deadline - game.Universal.WorldMap.WorldMinutes) / 1440L);
                context.Values["%ti"] = day.ToString(CultureInfo.InvariantCulture);
                context.Genders["%fq"] = context.Genders["%n"] = ownerGender;
                context.Genders["%ne"] = context.Genders["%nr"] = recipientGender;
                // Only type 3 passes byte 39 as the relation code, and the others pass -1,
                // matching OriginalRelationCode on the offer.
                ArenaGeneratedQuestOfferGeneratorV01.SetOriginalGeneratedDialogueValues(context,
                    ArenaQuestFamilyV01.TavernWork, type, type == 3 ? raw[39] : -1,
                    -1, -1, -1, -1, U16(raw, 6), new ArenaGeneratedQuestCandidateV01 { TargetSpeakerName = recipient });
                context.Validate();
                string hash; string id;
                // The hash covers the whole 41-byte record, so any changed byte yields a different
                // id. The id joins the two-digit slot with the first 16 hex digits, e.g.
                // "ARENA-DOS-TAVERN-02-" plus 16 uppercase hex characters for slot 2.
                using (var sha = SHA256.Create())
                {
                    hash = BitConverter.ToString(sha.ComputeHash(raw)).Replace("-", "").ToLowerInvariant();
                    id = "ARENA-DOS-TAVERN-" + slot.ToString("D2") + "-" + hash.Substring(0, 16).ToUpperInvariant();
                }
                // Single throws unless exactly one tavern definition for this source type is
                // active and allows both product binding and save state.
                var def = registry.GeneratedFamilies.Single(f => f.Family == ArenaQuestFamilyV01.TavernWork &&
                    f.SourceTypeIndex == type && f.ActiveOriginalFamily && f.ProductBindingAllowed && f.SaveStateAllowed);
                // The target building instance id reuses the target map id. SourceTargetRowIndex
                // is y*128+x from bytes 20 and 21, the target's coordinates, so x 10 and y 3 give
                // 394.
                var offer = new ArenaGeneratedQuestOfferV01
                {
                    QuestInstanceId = id,
                    DefinitionId = def.FamilyId,
                    Family = ArenaQuestFamilyV01.TavernWork,
                    OriginLocationId = city.LocationId,
                    OriginMapId = origin.Map,
                    OriginalGiverBuildingIdentity = U32(raw, 16),
                    GiverRoleId = "ARENA-QUEST-ROLE-DOS-TAVERN-" + origin.Map,
                    SpeakerName = owner,
                    DestinationLocationId = target.Location,
                    TargetMapId = target.Map,
                    TargetBuildingInstanceId = target.Map,
                    TargetActorId = id + "-CONTACT",
                    TargetItemId = id + "-ITEM",
                    TargetSpeakerName = recipient,
                    SourceTypeIndex = type,
                    SourceCandidatePoolIndex = pool,
                    SourceProvinceIndex = province,
                    SourceDestinationSlot = destination,
                    SourceTargetRowIndex = raw[21] * 128 + raw[20],
                    SourceTargetTypeId = raw[22],
                    ObjectiveKind = type == 0 ? ArenaGeneratedQuestObjectiveKindV01.DeliverToTargetBuilding :
                        type == 1 ? ArenaGeneratedQuestObjectiveKindV01.RetrieveFromTargetBuilding :
                        ArenaGeneratedQuestObjectiveKindV01.EscortToTargetBuilding,
                    DeadlineWorldMinutes = deadline,
                    RewardGold = checked((int)reward),
                    QuestRngState = ownerSeed,
                    OriginalGeneratedIdentityCode = ownerSeed,
                    OriginalGenderFlag = raw[40],
                    OriginalRelationCode = type == 3 ? raw[39] : -1,
                    DialogueContext = context,
                };
                // Checked against the registry with the start time before staging, so an invalid
                // offer stops the whole migration.
                offer.Validate(registry, start);
                // The journal text comes from the first JOURNAL branch entry, resolved with the
                // owner seed.
                string journal = context.Resolve(def.DialogueBranches["JOURNAL"].Entries[0], ownerSeed);
                // An existing instance with this id must come from the identical record. The same
                // id with a different hash aborts, while a matching hash is staged and restored
                // again.
                if (game.Universal.Engines.QuestRuntime.QuestInstances.TryGetValue(id, out var imported) &&
                    !string.Equals(imported.OriginalDosRecordSha256, hash, StringComparison.Ordinal))
                    throw new InvalidDataException("DOS_CITY_QUEST_NATIVE_IDENTITY_CONFLICT");
                staged.Add((offer, lifecycle, (flags & 0x0020) != 0, hash, start, journal));
            }
            // Publishing starts only after every non-retired record has been validated.
            foreach (var value in staged)
                ArenaQuestRuntimeV01.RestoreOriginalCityQuest(registry, game, value.Offer, value.Lifecycle,
                    value.Completed, value.Sha256, value.Start, value.Details);
            // Stamped after restoring, so a failure anywhere above leaves version 0 and the
            // migration runs again on the next load.
            legacy.CityQuestMigrationVersion = CurrentVersion;
            return staged.Count;
        }

        // Retained tavern-family records that lack the immutable origin building id
        // are rebound from their original source rows; each must resolve to exactly
        // one original building at the retained city and map.
        private static void BindRetainedOriginalGiverIdentities(ArenaNewGameStateV01 game,
            ArenaSettlementExactSourceIndexV01 index, ArenaWorldLocationRegistryV02 locations,
            ArenaDosLegacyStateV01 legacy)
        {
            // Candidates are tavern quests that have a stored record hash but no giver identity,
            // in the Active, Offered or Declined state; all other quests are left untouched.
            var retained = game.Universal.Engines.QuestRuntime.QuestInstances.Values
                .Where(q => q.Family == ArenaQuestFamilyV01.TavernWork &&
                    !q.OriginalGiverBuildingIdentity.HasValue &&
                    !string.IsNullOrEmpty(q.OriginalDosRecordSha256) &&
                    (q.Lifecycle == ArenaQuestLifecycleV01.Active ||
                     q.Lifecycle == ArenaQuestLifecycleV01.Offered ||
                     q.Lifecycle == ArenaQuestLifecycleV01.Declined))
                .ToArray();
            if (retained.Length == 0) return;
            // An empty record string decodes to zero bytes and fails the length check, so retained
            // quests without saved records raise an error.
            byte[] all = Convert.FromBase64String(legacy.CityQuestsBase64);
            if (all.Length != 4 * 41)
                throw new InvalidDataException("DOS_RETAINED_CITY_GIVER_RECORD_SHAPE_INVALID");
            var resolved = new List<(ArenaQuestInstanceRuntimeStateV01 Quest, uint Identity)>();
            for (int slot = 0; slot < 4; slot++)
            {
                var raw = all.Skip(slot * 41).Take(41).ToArray();
                string hash;
                using (var sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(raw)).Replace("-", "").ToLowerInvariant();
                // Quests are matched to slots only by hash. A quest whose hash matches no slot
                // stays unresolved and is caught by the count check below.
                foreach (var quest in retained.Where(q => q.OriginalDosRecordSha256 == hash))
                {
                    var city = locations.Locations.SingleOrDefault(
                        c => c.Active && !c.IsBootstrapLocation && c.ProvinceIndex == raw[37] >> 5 &&
                             c.SourceSlot == (raw[37] & 31))
                        ?? throw new InvalidDataException("DOS_RETAINED_CITY_GIVER_ORIGIN_MISMATCH");
                    if (city.LocationId != quest.OriginLocationId)
                        throw new InvalidDataException("DOS_RETAINED_CITY_GIVER_ORIGIN_MISMATCH");
                    // This is the same offset-16 value the migration stores, whose low two bytes
                    // are the giver building's x and y.
                    uint identity = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(raw.AsSpan(16, 4));
                    var slice = index.RequireInteriorSlice(city.DestinationMapId);
                    var building = ResolveBuilding(slice, identity, 0);
                    if (building.Map != quest.OriginMapId)
                        throw new InvalidDataException("DOS_RETAINED_CITY_GIVER_MAP_MISMATCH");
                    resolved.Add((quest, identity));
                }
            }
            // Every retained quest must resolve at least once, and Distinct collapses quests
            // matched by identical records. Identities are written only after this check, so a
            // failure changes no quest.
            if (resolved.Select(e => e.Quest.QuestInstanceId).Distinct(StringComparer.Ordinal).Count() != retained.Length)
                throw new InvalidDataException("DOS_RETAINED_CITY_GIVER_ORIGINAL_RECORD_UNAVAILABLE");
            foreach (var value in resolved)
                value.Quest.OriginalGiverBuildingIdentity = value.Identity;
        }

        /// <summary>
        /// Low byte is x and the next byte is y, both below 128. Menu surfaces at that cell map to
        /// their interior instance, and SingleOrDefault throws on a duplicate map id. Only
        /// instances whose file maps to the requested pool are kept, and the distinct (map,
        /// location) pairs must number exactly one.
        /// </summary>
        private static (string Map, string Location) ResolveBuilding(
            ArenaSettlementLocationInteriorSliceV01 slice, uint saved, int pool)
        {
            int x = (byte)saved, y = (byte)(saved >> 8);
            if (x >= 128 || y >= 128)
                throw new InvalidDataException("DOS_CITY_QUEST_BUILDING_COORDINATES_INVALID");
            var matches = slice.MenuSurfaces.Where(v => v.X == x && v.Y == y && !string.IsNullOrWhiteSpace(v.InteriorMapId))
                .Select(v => slice.InteriorInstances.SingleOrDefault(i => i.InteriorMapId == v.InteriorMapId))
                .Where(i => i != null && SourcePool(i.SourceMifName) == pool)
                .Select(i => (i.InteriorMapId, i.InteriorLocationId)).Distinct().ToArray();
            if (matches.Length != 1)
                throw new InvalidDataException("DOS_CITY_QUEST_SOURCE_BUILDING_UNAVAILABLE");
            return matches[0];
        }

        /// <summary>
        /// Case-insensitive lookup of four interior files to pools 0–3. Any other file gives -1,
        /// which never equals a requested pool.
        /// </summary>
        private static int SourcePool(string mif)
        {
            switch (mif.ToUpperInvariant())
            {
                case "TAVERN4.MIF": return 0;
                case "EQUIP7.MIF": return 1;
                case "MAGE1.MIF": return 2;
                case "TEMPLE2.MIF": return 3;
                default: return -1;
            }
        }

        /// <summary>
        /// Pool 2 always gets a fixed name. Other pools build a template from the family, the third
        /// and fourth bytes of the saved value, the packed province/slot code and the class name,
        /// then resolve it with the owner name and "City", "Town" or "Village".
        /// </summary>
        private static string BuildingName(ArenaWorldLocationDefinitionV02 city, uint saved,
            int pool, string owner)
        {
            if (pool == 2) return "The Mages Guild";
            string family = pool == 0 ? "TAVERN" : pool == 1 ? "EQUIP" : pool == 3 ? "TEMPLE"
                : throw new InvalidDataException("DOS_CITY_QUEST_BUILDING_POOL_INVALID");
            string source = ArenaSettlementBuildingNameAuthorityV01.FormatTemplate(family,
                (byte)(saved >> 16), (byte)(saved >> 24), city.ProvinceIndex << 5 | city.SourceSlot,
                city.LocationClass.ToString().ToUpperInvariant());
            return ArenaSettlementBuildingNameAuthorityV01.ResolveDisplayName(source, owner,
                city.LocationClass == ArenaWorldLocationClassV02.CityState ? "City"
                : city.LocationClass == ArenaWorldLocationClassV02.Town ? "Town" : "Village");
        }

        /// <summary>
        /// Little-endian reads. Every offset used here ends by byte 40, inside the 41-byte record.
        /// </summary>
        private static ushort U16(byte[] raw, int at)
        {
            return BinaryPrimitives.ReadUInt16LittleEndian(raw.AsSpan(at, 2));
        }

        private static uint U32(byte[] raw, int at)
        {
            return BinaryPrimitives.ReadUInt32LittleEndian(raw.AsSpan(at, 4));
        }
    }
}
