/*
 * Converts a new-game state to and from a camel-case JSON save payload, and enforces the rules a
 * playable state must meet. Save synchronizes world time, validates, and copies headline metadata
 * next to the serialized RPG and dungeon blobs. Load rebuilds the state from those blobs, fills
 * sections that older schema versions lack, and reconciles the quest, time, shift-gate and weather
 * runtimes. It then rejects the file when the copied metadata disagrees with the rebuilt state.
 * ValidateProduction runs on both paths, so a state that fails it can be neither written nor
 * returned. Inspect reads only the payload metadata and does not rebuild a state.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using TesArenaRemake.Foundation.Modding;
using TesArenaRemake.Foundation.PlayableRuntime;
using TesArenaRemake.Foundation.RpgSystems;

namespace TesArenaRemake.Foundation.GameStart;

public static class ArenaGameStartPersistenceV01
{
    /// <summary>
    /// Save, Load and Inspect all use these options, so property names and enum strings match in
    /// both directions. The raw lookup in Load relies on the camelCase names "universal", "engines"
    /// and "questRuntime".
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    public static string Save(
        ArenaNewGameStateV01 state,
        long playTimeSeconds,
        DateTimeOffset timestampUtc)
    {
        // Synchronizing first means the world-time check inside ValidateProduction sees the same
        // values that are written.
        ArenaCanonicalWorldTimeV01.SynchronizeForSave(state);
        ValidateProduction(state);
        // A mod envelope already held by the state wins; otherwise the active mod host is asked
        // for one. An envelope that reports zero mods is stored as null, so such saves carry no
        // mod section.
        var modState = state.ModState ?? ArenaModRuntimeHostV01.Active.CaptureSaveEnvelope();
        if (modState?.IsZeroMod == true)
        {
            modState = null;
        }

        // RaceId, ClassId, DisplayLevel, LocationId and the two profiles duplicate values that are
        // also stored inside RpgJson, Automap and Settings. Load compares each pair and refuses
        // the save on any mismatch.
        var payload = new ArenaGameStartSavePayloadV01
        {
            CharacterName = state.CharacterName,
            SexVariant = state.SexVariant,
            PortraitId = state.PortraitId,
            RaceId = state.Rpg.RaceId,
            ClassId = state.Rpg.ClassId,
            DisplayLevel = state.Rpg.DisplayLevel,
            LocationId = state.Automap.MapId,
            HudProfile = state.Settings.HudProfile,
            ControlProfile = state.Settings.ControlProfile,
            CompatibilityStatus = "COMPATIBLE",
            RpgJson = ArenaGlobalRpgPersistenceV01.Save(state.Rpg),
            DungeonJson = ArenaStartingDungeonPersistenceV01.Save(state.Dungeon, true),
            Settings = state.Settings,
            Automap = state.Automap,
            Journal = state.Journal,
            PlayTimeSeconds = playTimeSeconds,
            TimestampUtc = timestampUtc,
            SelectedSpellId = state.SelectedSpellId,
            Universal = state.Universal,
            ModState = modState
        };
        return JsonSerializer.Serialize(payload, Options);
    }

    /// <summary>
    /// Order matters: the state is built from the payload, nulls are filled, runtimes are
    /// reconciled, and the shift gate and weather are set up. Only then are the metadata and
    /// production checks run against the finished state.
    /// </summary>
    public static ArenaNewGameStateV01 Load(string json)
    {
        var payload = JsonSerializer.Deserialize<ArenaGameStartSavePayloadV01>(json, Options)
            ?? throw new InvalidDataException("Game-start save payload was empty.");
        // Accepts schema versions 3 through 6 inclusive; a payload at version 2 or 7 is rejected
        // before any state is built.
        if (payload.SchemaId != "ARENA_GAME_START_SAVE_PAYLOAD_V01" ||
            payload.SchemaVersion is < 3 or > 6)
        {
            throw ArenaNativeFileRecoveryV01.IncompatibleData("Game-start save schema is incompatible.");
        }

        var state = new ArenaNewGameStateV01
        {
            CharacterName = payload.CharacterName,
            SexVariant = payload.SexVariant,
            PortraitId = string.IsNullOrWhiteSpace(payload.PortraitId)
                ? ArenaCharacterCreationRuntimeV01.PortraitId(payload.RaceId, payload.SexVariant,
                    0)
                : payload.PortraitId,
            Rpg = ArenaGlobalRpgPersistenceV01.Load(payload.RpgJson),
            Dungeon = ArenaStartingDungeonPersistenceV01.Load(payload.DungeonJson),
            Settings = payload.Settings,
            Automap = payload.Automap,
            Journal = payload.Journal,
            SelectedSpellId = payload.SelectedSpellId,
            Universal = payload.SchemaVersion >= 4
                ? payload.Universal ?? new()
                : new(),
            ModState = payload.ModState
        };
        // Fills sub-objects that may deserialize as null, so the reconciliation and validation
        // calls below can dereference them.
        _ = state.Universal.DosImportResume ??= new();
        _ = state.Universal.Engines ??= new();
        _ = state.Universal.Engines.QuestRuntime ??= new();
        // The typed payload cannot tell an absent questRuntime object from a newly created one, so
        // the raw JSON is checked. When universal.engines.questRuntime is missing or not an
        // object, OriginalGeneratedQuestRefreshPhase is cleared to null instead of keeping the
        // value a new instance starts with.
        using (var document = JsonDocument.Parse(json))
        {
            if (!document.RootElement.TryGetProperty("universal", out var universalElement) ||
                universalElement.ValueKind != JsonValueKind.Object ||
                !universalElement.TryGetProperty("engines", out var enginesElement) ||
                enginesElement.ValueKind != JsonValueKind.Object ||
                !enginesElement.TryGetProperty("questRuntime", out var questRuntimeElement) ||
                questRuntimeElement.ValueKind != JsonValueKind.Object)
            {
                state.Universal.Engines.QuestRuntime
                    .OriginalGeneratedQuestRefreshPhase = null;
            }
        }

        // Quest reconciliation runs after the null fill and before world-time reconciliation,
        // which is also given the schema version.
        state.Universal.Engines.QuestRuntime.ReconcileAfterLoad();
        ArenaQuestRuntimeV01.ReconcileArtifactInformantDeadlinesAfterLoad(
            state.Universal.Engines.QuestRuntime,
            state.Journal);
        ArenaCanonicalWorldTimeV01.ReconcileAfterLoad(state, payload.SchemaVersion);

        // Version 3 saves predate the conservative quest/audio baseline. Preserve the
        // established character and dungeon state, then add the new independent concerns.
        if (payload.SchemaVersion == 3)
        {
            state.Universal.Audio.Apply(state.Settings);
            // First-person state is seeded from the dungeon player's equipped weapon and the
            // selected spell, because version 3 has no Universal section of its own.
            state.Universal.FirstPerson.EquippedItemDefinitionId =
                state.Dungeon.Player.EquippedWeaponId;
            state.Universal.FirstPerson.Family = ArenaFirstPersonEquipmentResolverV01.Resolve(
                state.Dungeon.Player.EquippedWeaponId);
            state.Universal.FirstPerson.SelectedSpellId = state.SelectedSpellId;
        }

        // When no destination is preselected yet, one is chosen here from the save's persisted RNG
        // stream. The advanced state and consumption count are written back, so a later save
        // continues the stream instead of replaying the same draws.
        state.Universal.ShiftGate ??= new();
        if (!state.Universal.ShiftGate.DestinationPreselected)
        {
            var rng = new ArenaRpgRngV01(state.Rpg.RngState)
            {
                ConsumptionCount = state.Rpg.RngConsumptionCount
            };
            ArenaStartingDungeonShiftGateRuntimeV01.Preselect(
                state.Rpg.RaceId,
                rng,
                state.Universal.ShiftGate);
            state.Rpg.RngState = rng.State;
            state.Rpg.RngConsumptionCount = rng.ConsumptionCount;
        }

        ArenaOriginalWeatherRuntimeV01.Initialize(state.Universal.WorldMap, state.Rpg);

        // A status other than COMPATIBLE, or any differing field, means the headline copy and the
        // embedded state disagree. For example, a payload RaceId of 2 with RpgJson restoring race
        // 3 is rejected.
        if (payload.CompatibilityStatus != "COMPATIBLE" ||
            payload.RaceId != state.Rpg.RaceId ||
            payload.ClassId != state.Rpg.ClassId ||
            payload.DisplayLevel != state.Rpg.DisplayLevel ||
            payload.LocationId != state.Automap.MapId ||
            payload.HudProfile != state.Settings.HudProfile ||
            payload.ControlProfile != state.Settings.ControlProfile)
        {
            throw new InvalidDataException(
                "Game-start save metadata does not match its embedded authoritative state.");
        }
        // Validation runs last, so it sees the reconciled and preselected state that will be
        // returned.
        ValidateProduction(state);
        return state;
    }

    /// <summary>
    /// Checks only the schema and the compatibility status and returns the payload as it is. It
    /// neither parses the embedded blobs nor compares metadata against them, so success here does
    /// not guarantee that Load succeeds.
    /// </summary>
    public static ArenaGameStartSavePayloadV01 Inspect(string json)
    {
        var payload = JsonSerializer.Deserialize<ArenaGameStartSavePayloadV01>(json, Options)
            ?? throw new InvalidDataException("Game-start save payload was empty.");
        if (payload.SchemaId != "ARENA_GAME_START_SAVE_PAYLOAD_V01" ||
            payload.SchemaVersion is < 3 or > 6 ||
            payload.CompatibilityStatus != "COMPATIBLE")
        {
            throw ArenaNativeFileRecoveryV01.IncompatibleData(
                "Game-start save metadata is incompatible.");
        }

        return payload;
    }

    /// <summary>
    /// Throws InvalidOperationException on the first broken rule. The later checks are handed to
    /// each runtime's own validator.
    /// </summary>
    public static void ValidateProduction(ArenaNewGameStateV01 state)
    {
        if (string.IsNullOrWhiteSpace(state.CharacterName))
        {
            throw new InvalidOperationException("Production character identity is missing.");
        }

        if (string.IsNullOrWhiteSpace(state.PortraitId))
        {
            throw new InvalidOperationException("Production portrait identity is missing.");
        }

        // Temporary characters and review-only loadouts are rejected, so such states can neither
        // be saved nor loaded as playable games.
        if (state.Dungeon.Player.NoncanonicalTemporaryCharacter)
        {
            throw new InvalidOperationException("Temporary test character leaked into production.");
        }

        if (state.Dungeon.ReviewOnlyLoadoutEnabled ||
            state.Dungeon.Player.HasProductionSaveLeak())
        {
            throw new InvalidOperationException("Review-only loadout leaked into production.");
        }

        if (state.Dungeon.RandomLootGenerationEvents < 0)
        {
            throw new InvalidOperationException("Dynamic loot event count is invalid.");
        }
        // An item fails when its current condition exceeds its maximum, except for artifact 141
        // with maximum 0 and current condition up to 10000. It also fails when its explicit
        // quality id is 8 or more; && binds tighter than ||, so the quality test applies to every
        // item. Example: maximum 50 with current 60 fails, artifact 141 with maximum 0 and current
        // 500 passes.
        if (state.Rpg.Items.Any(item =>
                item.CurrentCondition > item.MaximumCondition &&
                !(item.ArtifactId == 141 &&
                  item.MaximumCondition == 0 &&
                  item.CurrentCondition <= 10000) ||
                item.ExplicitQualityId is >= 8))
        {
            throw new InvalidOperationException(
                "Source item condition or magic-quality state is invalid.");
        }

        // Ids below 64 must be in the spellbook. Ids with bit 0x80 set name a custom record by
        // their low seven bits. Example: 0x83 (131) is custom index 3 and needs at least four
        // custom records, while 70 fits neither form and is rejected.
        if (state.SelectedSpellId is { } selectedId)
        {
            var standardPresent = selectedId < 64 && state.Rpg.Spellbook.Contains(selectedId);
            var customIndex = selectedId & 0x7F;
            var customPresent = (selectedId & 0x80) != 0 &&
                customIndex < state.Rpg.CustomSpellRecordsBase64.Count;
            if (!standardPresent && !customPresent)
            {
                throw new InvalidOperationException(
                    "Selected spell is not present in the authoritative spellbook.");
            }
        }
        // The remaining checks go to the world time, weather, shift gate, DOS import, world
        // runtime, quest runtime and settings validators in turn.
        ArenaCanonicalWorldTimeV01.Validate(state);
        ArenaOriginalWeatherRuntimeV01.Validate(state.Universal.WorldMap);
        state.Universal.ShiftGate.Validate();
        state.Universal.DosImportResume.Validate();
        ArenaDosSaveConverterV01.ValidatePendingInteriorWorld(
            state.Universal.DosImportResume,
            state.Universal.DosLegacy);
        state.Universal.WorldRuntime.Validate();
        state.Universal.Engines.QuestRuntime.ValidatePersistenceShape();
        state.Settings.Validate();
    }
}
