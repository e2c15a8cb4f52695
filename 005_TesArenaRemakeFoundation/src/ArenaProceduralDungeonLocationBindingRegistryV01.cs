/*
 * Holds a registry of procedural dungeon location bindings, read from JSON, along with digests of
 * its source files. Validate checks the record in a fixed order: identity strings, digests, the
 * count, duplicate keys, each binding's fields, and per-province coverage. The first failed check
 * throws InvalidDataException. Nothing checks the record automatically, so callers must call
 * Validate before using Bindings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Serialization;

namespace TesArenaRemake.Foundation
{
    /// <summary>Unique runtime field set of all 126 anonymous procedural locations.</summary>
    public sealed record ArenaProceduralDungeonLocationBindingRegistryV01(
        [property: JsonPropertyName("schema")] string Schema,
        [property: JsonPropertyName("result")] string Result,
        [property: JsonPropertyName("compiler_id")] string CompilerId,
        [property: JsonPropertyName("city_data_sha256")] string CityDataSha256,
        [property: JsonPropertyName("global_bsa_sha256")] string GlobalBsaSha256,
        [property: JsonPropertyName("base_mif_sha256")] string BaseMifSha256,
        [property: JsonPropertyName("template_mif_sha256")] string TemplateMifSha256,
        [property: JsonPropertyName("info_sha256")] string InfoSha256,
        [property: JsonPropertyName("binding_count")] int BindingCount,
        [property: JsonPropertyName("bindings")] IReadOnlyList<ArenaProceduralDungeonLocationBindingV01> Bindings)
    {
        /// <summary>Validates the exact 9x14 procedural denominator and digest identity.</summary>
        public void Validate()
        {
            // All three identity strings must match exactly, compared ordinally.
            if (Schema != "ARENA_PROCEDURAL_DUNGEON_LOCATION_BINDING_REGISTRY_V01"
                || Result != "PASS"
                || CompilerId != "ARENA_WORLD_DUNGEON_LOCATION_COMPILER_V02")
                throw new InvalidDataException("Procedural-dungeon binding registry identity is invalid.");
            // The city data digest must equal one fixed value, but the other four digests only
            // need to be 64 hex characters in either case, as Uri.IsHexDigit accepts both.
            if (CityDataSha256 != "db2dd184d96e7fb8df052d8e157b2bf2f15ccf6e37e53d8a943f0dd9a7ed5ab2"
                || GlobalBsaSha256.Length != 64 || !GlobalBsaSha256.All(Uri.IsHexDigit)
                || BaseMifSha256.Length != 64 || !BaseMifSha256.All(Uri.IsHexDigit)
                || TemplateMifSha256.Length != 64 || !TemplateMifSha256.All(Uri.IsHexDigit)
                || InfoSha256.Length != 64 || !InfoSha256.All(Uri.IsHexDigit))
                throw new InvalidDataException("Procedural-dungeon binding source identity is invalid.");
            // The null test on Bindings comes before every LINQ query below, and the declared
            // count must equal both 126 and the list length.
            if (BindingCount != 126 || Bindings == null || Bindings.Count != BindingCount)
                throw new InvalidDataException("Procedural-dungeon binding denominator is invalid.");
            // Binding ids, location ids, destination map ids and (province, slot) pairs must each
            // be unique across all 126 entries; nine provinces times the fourteen slots 34 to 47
            // gives exactly 126 pairs.
            if (Bindings.Select(value => value.BindingId).Distinct(StringComparer.Ordinal).Count() != BindingCount
                || Bindings.Select(value => value.LocationId).Distinct(StringComparer.Ordinal).Count() != BindingCount
                || Bindings.Select(value => value.DestinationMapId).Distinct(StringComparer.Ordinal).Count() != BindingCount
                || Bindings.Select(value => (value.ProvinceIndex, value.SourceSlot)).Distinct().Count() != BindingCount)
                throw new InvalidDataException("Procedural-dungeon binding registry contains duplicate identities.");
            // For province 3 and slot 40, the ids must be ARENA-LOCATION-P03-S40 and
            // ARENA-MAP-LOCATION-P03-S40, and the anchor must be that map id followed by
            // :arrival:WORLD_TRAVEL. The stored RNG state must equal a seed recomputed from the
            // province and world coordinates.
            if (Bindings.Any(value => value.ProvinceIndex is < 0 or >= 9
                || value.SourceSlot is < 34 or > 47
                || value.SourceName.Length != 0 || value.AuthoredFlags != 0 || value.HasSecondBlockRow
                || value.InitialRngState != ArenaWorldDungeonLocationCompilerV01.ComputeProceduralDungeonSeed(
                    value.ProvinceIndex, value.WorldX, value.WorldY)
                || value.LocationId != $"ARENA-LOCATION-P{value.ProvinceIndex:D2}-S{value.SourceSlot:D2}"
                || value.DestinationMapId != $"ARENA-MAP-LOCATION-P{value.ProvinceIndex:D2}-S{value.SourceSlot:D2}"
                || value.ArrivalAnchorId != $"{value.DestinationMapId}:arrival:WORLD_TRAVEL"
                || value.SeedAuthority != "ACD.UNPACKED.EXE:2194:3B0C-3B83:PACK_WORLD_Y_WORLD_X_REPLACE_LOW_BYTE_WITH_X_PLUS_PROVINCE_ROTL5_NOT"
                || value.DirectFootprintAuthority != "ACD.UNPACKED.EXE:1000:0DE6-0E2C;1000:09FA-0A34:DIRECT_WORLD_ENTRY_FLAG_0X80_CLEAR_BX_0_2X1"
                || value.FourLevelOverrideAuthority != "ACD.UNPACKED.EXE:2000:E75B,E8EF,E91F;3294:0ED4-0F10:SESSION_QUEST_COORDINATE_PAIR_MATCH"
                || string.IsNullOrWhiteSpace(value.BaseSourceRecordId)
                || string.IsNullOrWhiteSpace(value.TemplateSourceRecordId)))
                throw new InvalidDataException("Procedural-dungeon binding registry contains an invalid source binding.");
            // Each province from 0 to 8 must own exactly 14 bindings, so every province fills all
            // of slots 34 to 47.
            if (Enumerable.Range(0, 9).Any(province =>
                Bindings.Count(value => value.ProvinceIndex == province) != 14))
                throw new InvalidDataException("Procedural-dungeon binding registry does not cover every province/slot pair.");
        }
    }
}
