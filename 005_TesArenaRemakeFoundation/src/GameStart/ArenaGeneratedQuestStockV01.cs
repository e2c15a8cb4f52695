/*
 * Holds the request and entry shapes for refreshing generated quest stock and for artifact quest
 * informants, with checks that throw InvalidDataException on malformed data. It also has helpers
 * for local dungeon allocation. Allocation first gathers the location ids already taken, then
 * draws a slot index from the quest RNG in the range 2 to 16 exclusive, avoiding reserved slots.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TesArenaRemake.Foundation.GameStart;

public sealed class ArenaGeneratedQuestStockRefreshRequestV01
{
    public uint FactorySeed { get; set; }
    public string OriginLocationId { get; set; } = "";
    public string RoyalMapId { get; set; } = "";
    public int OriginProvinceIndex { get; set; } = -1;
    public int OriginSourceSlot { get; set; } = -1;
    public List<ArenaGeneratedQuestStockInnV01> Inns { get; set; } = new();
    public Dictionary<string, ArenaGeneratedQuestGenerationRequestV01> Templates { get; set; } = new(StringComparer.Ordinal);
}

public sealed class ArenaGeneratedQuestStockInnV01
{
    public string MapId { get; set; } = "";
    public uint SourceBuildingIdentity { get; set; }
}

public sealed class ArenaGeneratedQuestStockSourceRequestV01
{
    public ArenaQuestFamilyV01 Family { get; set; }
    public string QuestInstanceId { get; set; } = "";
    public string OriginMapId { get; set; } = "";
    public uint? GiverBuildingIdentity { get; set; }
}

public sealed class ArenaGeneratedQuestStockEntryV01
{
    public ArenaGeneratedQuestFactoryV01 Factory { get; set; } = new();
    public uint? GiverBuildingIdentity { get; set; }

    public void Validate()
    {
        Factory.Validate();
        // Tavern work entries must carry a giver building identity, and every other family must
        // have none; either mismatch throws.
        if ((Factory.Family == ArenaQuestFamilyV01.TavernWork) != GiverBuildingIdentity.HasValue)
        {
            throw new InvalidDataException("GENERATED_QUEST_STOCK_GIVER_IDENTITY_INVALID");
        }
    }
}

public sealed class ArenaArtifactDungeonContextV01
{
    public ArenaWorldLocationRegistryV02? Locations { get; init; }
    public IReadOnlyCollection<string> RevealedLocationIds { get; init; } = Array.Empty<string>();
    public IReadOnlyList<List<string>> OriginalNameChunks { get; init; } = Array.Empty<List<string>>();
}

public sealed class ArenaArtifactQuestInformantV01
{
    public string MapId { get; set; } = "";
    public string RoleId { get; set; } = "";
    public int SourceRowIndex { get; set; }
    public uint SourceBuildingRecordIdentity { get; set; }
    public string SpeakerName { get; set; } = "";
    public ArenaQuestDialogueContextSnapshotV01 DialogueContext { get; set; } = new();

    public void Validate()
    {
        // The row index must fit in 0..16383 and be packed into the identity: low byte is row %
        // 128, next byte is row / 128. Row 300, for example, needs low byte 44 and second byte 2.
        // The top two bytes must each be below 23.
        if (string.IsNullOrWhiteSpace(MapId)
            || string.IsNullOrWhiteSpace(RoleId)
            || string.IsNullOrWhiteSpace(SpeakerName)
            || SourceRowIndex is < 0 or >= 16384
            || (int)(SourceBuildingRecordIdentity & 255u) != SourceRowIndex % 128
            || (int)(SourceBuildingRecordIdentity >> 8 & 255u) != SourceRowIndex / 128
            || (SourceBuildingRecordIdentity >> 16 & 255u) >= 23u
            || SourceBuildingRecordIdentity >> 24 >= 23u)
        {
            throw new InvalidDataException("ARTIFACT_INFORMANT_SOURCE_RECORD_INVALID");
        }
        DialogueContext.Validate();
    }
}

public static class ArenaQuestLocalDungeonAllocationV01
{
    public static HashSet<string> ReservedLocationIds(ArenaQuestRuntimeStateV01 state, IEnumerable<string> worldReveals)
    {
        // Ids are compared ordinally, and duplicates across the sources collapse into one entry.
        var reserved = new HashSet<string>(worldReveals, StringComparer.Ordinal);
        reserved.UnionWith(state.RevealedLocationIds);
        // Only artifact quests with allocation version 0 add their destinations, and empty
        // destination ids are skipped.
        foreach (var quest in state.QuestInstances.Values
                                         .Where(value => value.Family == ArenaQuestFamilyV01.Artifact
                                                         && value.ArtifactDungeonAllocationVersion == 0))
        {
            if (quest.DestinationLocationId.Length != 0)
            {
                reserved.Add(quest.DestinationLocationId);
            }
            if (quest.SecondaryDestinationLocationId.Length != 0)
            {
                reserved.Add(quest.SecondaryDestinationLocationId);
            }
        }
        return reserved;
    }
    public static int Select(ArenaQuestRngV01 rng, IReadOnlyCollection<int> reserved)
    {
        // Each reserved slot must lie in 2..15, the same range the draw below produces.
        if (rng is null || reserved is null || reserved.Any(index => index is < 2 or > 15))
        {
            throw new InvalidDataException("QUEST_LOCAL_DUNGEON_RESERVATIONS_INVALID");
        }
        // Fourteen distinct reservations fill every slot from 2 to 15, so any draw is accepted
        // instead of retrying with no free slot.
        bool allowDuplicate = reserved.Distinct().Count() == 14;
        // Retries are capped, so an RNG that keeps hitting reserved slots ends in an exception
        // rather than an endless loop.
        for (int attempt = 0; attempt < 65_536; attempt++)
        {
            int index = rng.NextOriginalRangeExclusive(2, 16);
            if (allowDuplicate || !reserved.Contains(index))
            {
                return index;
            }
        }
        throw new InvalidDataException("QUEST_LOCAL_DUNGEON_SELECTION_DID_NOT_TERMINATE");
    }
}
