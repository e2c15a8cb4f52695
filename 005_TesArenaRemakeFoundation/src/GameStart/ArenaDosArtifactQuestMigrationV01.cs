/*
 * Turns a saved legacy artifact-quest record into one restored runtime quest, and runs at most
 * once per game, guarded by a migration version. Apply decodes the 19-byte quest record and the
 * city data, and gathers the saved dungeon names. It checks the stage-binding bytes and finds the
 * informant's tavern by matching the record's identity dword. It then fills the dialogue tokens,
 * builds an offer whose ids come from a SHA-256 digest of the record, and passes it to
 * ArenaQuestRuntimeV01.RestoreOriginalArtifactQuest. The version is stamped only on success, so a
 * thrown InvalidDataException leaves the migration to run again on a later call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace TesArenaRemake.Foundation.GameStart;

public static class ArenaDosArtifactQuestMigrationV01
{
    /// <summary>
    /// Version 0 means not yet migrated and 1 means done; any other stored value makes Apply throw.
    /// </summary>
    public const int CurrentVersion = 1;
    /// <summary>
    /// The settlement holding the informant's tavern, that tavern's interior map id, and its
    /// display-name template.
    /// </summary>
    private sealed record SavedInn(ArenaWorldLocationDefinitionV02 City, string MapId, string NameTemplate);

    /// <summary>
    /// Returns 1 when a quest was restored and 0 when there is nothing to restore or the migration
    /// already ran.
    /// </summary>
    public static int Apply(ArenaNewGameStateV01 game, ArenaQuestRegistryV01 registry, ArenaSettlementExactSourceIndexV01 index,
        ArenaWorldLocationRegistryV02 locations, TesArenaRemake.Foundation.RpgSystems.ArenaGlobalRpgRegistryV01 rpg,
        TesArenaRemake.Foundation.Population.ArenaCitizenDialogueCatalogV01 names)
    {
        var legacy = game.Universal.DosLegacy;
        // A game with no legacy block is left without a version stamp.
        if (legacy is null || legacy.ArtifactQuestMigrationVersion == CurrentVersion) return 0;
        if (legacy.ArtifactQuestMigrationVersion != 0) throw new System.IO.InvalidDataException("DOS_ARTIFACT_QUEST_MIGRATION_VERSION_UNSUPPORTED");
        // An empty string yields an empty array; any other value must decode to exactly 19 bytes.
        var record = Decode(legacy.ArtifactQuestBase64, 19, "DOS_ARTIFACT_QUEST_RECORD_INVALID");
        // Names are read before the no-quest check so they can be kept even when no quest is
        // restored.
        var savedNames = ReadSavedNames(legacy.CityDataBase64, locations);
        var state = game.Universal.Engines.QuestRuntime;
        // No quest is active when the record is empty, when bits 1 and 2 of byte 9 are both clear,
        // or when byte 8 is 0xFF.
        if (record.Length == 0 || (record[9] & 0b110) == 0 || record[8] == byte.MaxValue)
        {
            // Preserve saved names for later local indices and authorize zero quests.
            foreach (var saved in savedNames) state.OriginalLocalDungeonNames.TryAdd(saved.Key, saved.Value);
            legacy.ArtifactQuestMigrationVersion = CurrentVersion;
            return 0;
        }
        // Byte 0 selects the definition by text order and must be below 16; any flag in the high
        // nibble of byte 9 is rejected. Single throws when no definition matches or more than one
        // does.
        if (record[0] >= 16 || (record[9] & 0xF0) != 0) throw new System.IO.InvalidDataException("DOS_ARTIFACT_QUEST_TYPE_OR_FLAGS_UNSUPPORTED");
        var definition = registry.ArtifactQuests.Single(item => item.TextOrderIndex == record[0]);
        // Bit 2 of byte 9 sets initialKnown. Past the check above, a record without it must have
        // bit 1 set. secondKnown also needs byte 6 to be 0xFF.
        bool initialKnown = (record[9] & 0b100) != 0;
        bool secondKnown = initialKnown && record[6] == byte.MaxValue;
        // Byte 8 is the second province index: it must be below 8 and differ from the definition's
        // first province.
        if (record[8] >= 8 || record[8] == definition.FirstProvinceIndex) throw new System.IO.InvalidDataException("DOS_ARTIFACT_QUEST_STAGE_BINDING_INVALID");
        // Byte 6 must equal the first province unless secondKnown. Bytes 5 and 7 must be 2..15
        // when their stage is known, and byte 7 must be 0xFF otherwise. Byte 16, the day count,
        // must be 2..7.
        if ((!secondKnown && record[6] != definition.FirstProvinceIndex)
            || (initialKnown && record[5] is < 2 or > 15)
            || (secondKnown ? record[7] is < 2 or > 15 : record[7] != byte.MaxValue)
            || record[16] is < 2 or > 7) throw new System.IO.InvalidDataException("DOS_ARTIFACT_QUEST_STAGE_BINDING_INVALID");

        uint sourceIdentity = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(record.AsSpan(1, 4));
        long savedClock = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(record.AsSpan(12, 4));
        // The saved clock feeds the deadline, so when the first stage is unknown it may not lie
        // after the current world time.
        if (!initialKnown && savedClock > game.Universal.WorldMap.WorldMinutes) throw new System.IO.InvalidDataException("DOS_ARTIFACT_QUEST_CLOCK_INVALID");
        var inn = ResolveInn(index, locations, game.Universal.WorldMap.CurrentLocationId, sourceIdentity);
        // The byte is offset by 32, so the checked range 2..15 becomes 34..47. This is the same
        // SourceSlot range that ReadSavedNames collects names for. For example, byte 5 = 3 passes
        // 35.
        var origin = initialKnown ? ArenaArtifactQuestOfferGeneratorV01.RequireArtifactDungeon(locations, definition.FirstProvinceIndex, record[5] + 32) : null;
        var destination = secondKnown ? ArenaArtifactQuestOfferGeneratorV01.RequireArtifactDungeon(locations, record[8], record[7] + 32) : null;
        // A name already held in runtime state wins over the saved city data. A known dungeon with
        // neither name throws, and an unknown dungeon gets null.
        string? originName = origin is null ? null : state.OriginalLocalDungeonNames.TryGetValue(origin.LocationId, out var originReleaseName) ? originReleaseName
            : savedNames.TryGetValue(origin.LocationId, out var originSavedName) ? originSavedName : throw new System.IO.InvalidDataException("DOS_ARTIFACT_QUEST_SAVED_DUNGEON_NAME_MISSING");
        string? destinationName = destination is null ? null : state.OriginalLocalDungeonNames.TryGetValue(destination.LocationId, out var destinationReleaseName) ? destinationReleaseName
            : savedNames.TryGetValue(destination.LocationId, out var destinationSavedName) ? destinationSavedName : throw new System.IO.InvalidDataException("DOS_ARTIFACT_QUEST_SAVED_DUNGEON_NAME_MISSING");
        // A known first stage uses the definition's price; otherwise the fee comes from bytes
        // 17–18, little-endian.
        int fee = initialKnown ? definition.OfferPriceGold : System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(record.AsSpan(17, 2));
        var speaker = ArenaArtifactQuestOfferGeneratorV01.SourceInformantName(inn.City.ProvinceIndex, sourceIdentity, names.NameChunks);
        var dialogueContext = new ArenaQuestDialogueContextSnapshotV01
        {
            PlayerFullName = game.CharacterName,
            PlayerGender = game.SexVariant ? TesArenaRemake.Foundation.Population.ArenaCitizenDialogueGenderV01.Female : TesArenaRemake.Foundation.Population.ArenaCitizenDialogueGenderV01.Male
        };
        var replacements = dialogueContext.Values;
        replacements["%pcn"] = game.CharacterName;
        // Takes the first space-separated word of the character name; an empty or all-space name
        // makes First throw.
        replacements["%pcf"] = game.CharacterName.Split(' ', StringSplitOptions.RemoveEmptyEntries).First();
        replacements["%ra"] = rpg.Race(game.Rpg.RaceId).OriginalName;
        replacements["%cn"] = replacements["%tc"] = replacements["%qc"] = inn.City.SourceName;
        // Any location class other than city-state or town is called a village.
        replacements["%ct"] = inn.City.LocationClass == ArenaWorldLocationClassV02.CityState ? "city-state" : inn.City.LocationClass == ArenaWorldLocationClassV02.Town ? "town" : "village";
        replacements["%lp"] = locations.RequireProvince(inn.City.ProvinceId).SourceName;
        // This must follow the %ct assignment, because the tavern name is resolved from it.
        replacements["%nt"] = ArenaSettlementBuildingNameAuthorityV01.ResolveDisplayName(inn.NameTemplate, speaker, replacements["%ct"]);
        replacements["%an"] = speaker;
        replacements["%art"] = replacements["%arc"] = definition.ArtifactName;
        replacements["%mpr"] = locations.Provinces.Single(p=>p.ProvinceIndex==definition.FirstProvinceIndex).SourceName;
        replacements["%apr"] = locations.Provinces.Single(p=>p.ProvinceIndex==record[8]).SourceName;
        replacements["%oap"] = replacements["%ap"] = replacements["%nap"] = fee.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // Days left equal byte 16 minus whole days elapsed, floored at 0. For example, byte 16 = 5
        // with 3000 minutes elapsed gives 5 − 3000/1440 = 5 − 2 = 3.
        replacements["%dit"] = Math.Max(0L, record[16]-((game.Universal.WorldMap.WorldMinutes-savedClock)/1440L)).ToString(System.Globalization.CultureInfo.InvariantCulture);
        if (originName is not null) replacements["%amn"] = originName;
        if (destinationName is not null) replacements["%adn"] = destinationName;
        using var sha = System.Security.Cryptography.SHA256.Create();
        // The lowercase hex digest depends only on the record bytes, so the 20-character prefix
        // gives the same quest and giver ids each time the same record is migrated.
        string recordDigest = BitConverter.ToString(sha.ComputeHash(record)).Replace("-", "").ToLowerInvariant();
        var offer = new ArenaGeneratedQuestOfferV01
        {
            QuestInstanceId = "ARENA-DOS-ARTIFACT-" + recordDigest[..20],
            DefinitionId = definition.QuestId,
            Family = ArenaQuestFamilyV01.Artifact,
            ArtifactDungeonAllocationVersion = 2,
            SourceProvinceIndex = definition.FirstProvinceIndex,
            ArtifactSecondProvinceIndex = record[8],
            OriginalGeneratedIdentityCode = sourceIdentity,
            OriginLocationId = inn.City.LocationId,
            OriginMapId = inn.MapId,
            GiverRoleId = "ARENA-DOS-ARTIFACT-CONTACT-" + recordDigest[..20],
            SpeakerName = speaker,
            RumorSpeakerName = "Original artifact rumor",
            TargetItemId = definition.ArtifactStableId,
            ArtifactMapItemId = definition.MapItemId,
            UniqueRewardId = definition.ArtifactStableId,
            OfferPriceGold = fee,
            DeadlineWorldMinutes = initialKnown ? null : checked(savedClock + record[16] * 1440L),
            QuestRngState = state.QuestRngState,
            DialogueContext = dialogueContext
        };
        // The offer is validated against the registry at the saved clock before the runtime
        // restore runs.
        offer.Validate(registry, savedClock);
        // The hint is empty unless the first stage is known. It is the location hint when both
        // stages are known, and the map hint otherwise.
        string hint = initialKnown ? dialogueContext.Resolve(secondKnown ? definition.ArtifactLocationHintText : definition.ArtifactMapHintText, state.QuestRngState) : "";
        // Bit 3 of byte 9 is passed through as a separate flag.
        ArenaQuestRuntimeV01.RestoreOriginalArtifactQuest(registry, game, offer, origin, destination, initialKnown, secondKnown, (record[9] & 0b1000) != 0, recordDigest, savedClock, hint, savedNames);
        legacy.ArtifactQuestMigrationVersion = CurrentVersion;
        return 1;
    }

    /// <summary>
    /// Scans active, non-bootstrap locations with SourceSlot 0..31, current location first and then
    /// by province and slot. It collects taverns whose source record dword equals the identity. If
    /// the current location alone yields exactly one match, that match is returned at once;
    /// otherwise exactly one match must exist across all locations.
    /// </summary>
    private static ArenaDosArtifactQuestMigrationV01.SavedInn ResolveInn(ArenaSettlementExactSourceIndexV01 index,
        ArenaWorldLocationRegistryV02 locations, string currentLocationId, uint identity)
    {
        var matches = new List<ArenaDosArtifactQuestMigrationV01.SavedInn>();
        foreach (var location in locations.Locations.Where(c => c.Active && !c.IsBootstrapLocation && c.SourceSlot is >= 0 and < 32)
                     .OrderBy(c => c.LocationId == currentLocationId ? 0 : 1).ThenBy(c => c.ProvinceIndex).ThenBy(c => c.SourceSlot))
        {
            var interior = index.RequireInteriorSlice(location.DestinationMapId);
            foreach (var pair in ArenaSettlementBuildingNameAuthorityV01.BuildBindings(index.RequireExterior(location.DestinationMapId), interior.MenuSurfaces)
                     .Where(v => v.Value.BuildingFamily == "TAVERN" && ArenaSettlementBuildingNameAuthorityV01.SourceBuildingRecordDword(v.Value) == identity))
            {
                var surface = interior.MenuSurfaces.Single(v => v.SurfaceBindingId == pair.Key);
                var instance = interior.InteriorInstances.Single(i => i.InteriorMapId == surface.InteriorMapId);
                // A matching tavern must use the TAVERN4.MIF interior, or the record is rejected.
                if (instance.SourceMifName != "TAVERN4.MIF") throw new System.IO.InvalidDataException("DOS_ARTIFACT_INFORMANT_SOURCE_INVALID");
                matches.Add(new(location, instance.InteriorMapId, pair.Value.DisplayNameTemplate));
            }
            // The current location is ordered first, so at this point matches holds only that
            // location's taverns.
            if (location.LocationId == currentLocationId && matches.Count == 1) return matches[0];
        }
        if (matches.Count != 1) throw new System.IO.InvalidDataException(matches.Count == 0 ? "DOS_ARTIFACT_INFORMANT_SOURCE_UNAVAILABLE" : "DOS_ARTIFACT_INFORMANT_SOURCE_AMBIGUOUS");
        return matches[0];
    }

    /// <summary>
    /// Data must be 11052 bytes. Each location with SourceSlot 34..47 has a 25-byte entry at
    /// province*1228 + 28 + slot*25, holding a 20-byte NUL-terminated name and then X and Y as
    /// ushorts. For example, province 2, slot 34 gives 2456 + 28 + 850 = 3334.
    /// </summary>
    private static Dictionary<string,string> ReadSavedNames(string encoded, ArenaWorldLocationRegistryV02 locations)
    {
        var result=new Dictionary<string,string>(StringComparer.Ordinal);
        byte[] city=Decode(encoded,11052,"DOS_ARTIFACT_CITYDATA_INVALID"); if(city.Length==0)return result;
        foreach(var location in locations.Locations.Where(l=>!l.IsBootstrapLocation&&l.SourceSlot is >=34 and <=47))
        {
            int addr=location.ProvinceIndex*1228+28+location.SourceSlot*25;
            // Only the first 20 bytes are searched; when no NUL is found, IndexOf returns −1 and
            // the length comes out negative.
            int length=System.Array.IndexOf(city,(byte)0,addr,20)-addr;
            if(length<0)throw new System.IO.InvalidDataException("DOS_ARTIFACT_CITYDATA_NAME_UNTERMINATED");
            // An empty name means no saved name, and it skips the location checks below.
            if(length==0)continue;
            // A saved name is accepted only for an active hidden-coordinate candidate whose stored
            // coordinates equal its WorldX and WorldY.
            if(!location.Active || !location.HiddenCoordinateCandidate || System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(city.AsSpan(addr+20,2))!=location.WorldX ||
                System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(city.AsSpan(addr+22,2))!=location.WorldY)
                throw new System.IO.InvalidDataException("DOS_ARTIFACT_CITYDATA_LOCATION_INVALID");
            var bytes=city.AsSpan(addr,length).ToArray();
            // Control bytes and 127 are rejected before CP437 decoding; a name that trims to
            // nothing is rejected too.
            if(bytes.Any(b=>b<32||b==127))throw new System.IO.InvalidDataException("DOS_ARTIFACT_CITYDATA_NAME_INVALID");
            var name=ArenaInProcessNarrativeRuntimeV01.DecodeCp437(bytes).Trim();
            if(name.Length==0)throw new System.IO.InvalidDataException("DOS_ARTIFACT_CITYDATA_NAME_INVALID");
            result.Add(location.LocationId,name);
        }
        return result;
    }
    /// <summary>
    /// An empty input returns an empty array without a length check. Bad Base64 and a wrong length
    /// both become InvalidDataException carrying the given code.
    /// </summary>
    private static byte[] Decode(string encoded,int required,string code){if(encoded.Length==0)return System.Array.Empty<byte>();try{var b=Convert.FromBase64String(encoded);if(b.Length!=required)throw new System.IO.InvalidDataException(code);return b;}catch(FormatException ex){throw new System.IO.InvalidDataException(code,ex);}}
}
