/*
 * Exercises ArenaGameStartPersistenceV01. NewGame builds one state and Save serializes it with a
 * fixed play time of 3600 seconds and a fixed timestamp. Tests round-trip that state through Load,
 * read the raw JSON with JsonNode to check metadata, and edit either the state or the JSON to
 * trigger refusals. Inspect is checked for reading metadata without loading the state. Load also
 * draws from the RPG RNG on first load to preselect the shift gate and start the weather, and a
 * second round trip draws nothing.
 */
using System.IO;
using System.Text.Json.Nodes;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.PlayableRuntime;
using TesArenaRemake.Foundation.RpgSystems;
using Xunit;

namespace ArenaRebuilt.Tests.Foundation;

/// <summary>
/// The game-start save format (ArenaGameStartPersistenceV01): what a save carries, what a load
/// rebuilds, and the checks that refuse a save or a save file.
/// </summary>
public sealed class GameStartSaveFormatTests
{
    /// <summary>
    /// Each refusal test below starts from this state and breaks exactly one thing.
    /// </summary>
    static ArenaNewGameStateV01 NewGame()
    {
        var game = new ArenaNewGameStateV01
        {
            CharacterName = "Tamriel Tester",
            PortraitId = "PORTRAIT-TEST",
            Rpg = new ArenaGlobalRpgStateV01
            {
                RaceId = 3,
                ClassId = 5,
                DisplayLevel = 2,
                Health = 30,
                RngState = 0x13579BDF,
                Derived = new ArenaGlobalRpgDerivedStatsV01 { MaximumHealth = 40, MaximumMagicka = 10, MaximumFatigueStored = 80 },
            },
        };
        // The map id is what the save writes as its locationId metadata.
        game.Automap.MapId = "ARENA-MAP-STARTING-DUNGEON-0001";
        // The clock sits 75 minutes past the source start, a non-negative value. Setting it to -1
        // makes Save refuse.
        game.Universal.WorldMap.WorldMinutes = ArenaOriginalWorldClockRuntimeV01.SourceInitialWorldMinutes + 75;
        game.Dungeon.Player.Health = 30;
        game.Dungeon.Player.EquippedWeaponId = "ARENA-ITEM-WEAPON-STAFF-V01";
        return game;
    }

    /// <summary>
    /// The fixed play time and timestamp keep the output of every Save call in these tests the same
    /// for the same state.
    /// </summary>
    static string Save(ArenaNewGameStateV01 game) => ArenaGameStartPersistenceV01.Save(game, 3600, new DateTimeOffset(2026, 1, 2, 3, 4, 5, TimeSpan.Zero));

    [Fact]
    public void SaveThenLoad_RestoresTheCharacterWorldAndDungeon()
    {
        var game = NewGame();

        string json = Save(game);
        var loaded = ArenaGameStartPersistenceV01.Load(json);

        Assert.Equal("Tamriel Tester", loaded.CharacterName);
        Assert.Equal("PORTRAIT-TEST", loaded.PortraitId);
        Assert.Equal((3, 5, 2, 30), (loaded.Rpg.RaceId, loaded.Rpg.ClassId, loaded.Rpg.DisplayLevel, loaded.Rpg.Health));
        Assert.Equal(ArenaOriginalWorldClockRuntimeV01.SourceInitialWorldMinutes + 75, loaded.Universal.WorldMap.WorldMinutes);
        // The dungeon's rest clock mirrors the world clock.
        Assert.Equal(loaded.Universal.WorldMap.WorldMinutes, loaded.Dungeon.RestCamp.WorldMinutes);
        Assert.Equal("ARENA-ITEM-WEAPON-STAFF-V01", loaded.Dungeon.Player.EquippedWeaponId);
        Assert.Equal(game.Automap.MapId, loaded.Automap.MapId);
        // A state without mods loads back with no mod state.
        Assert.Null(loaded.ModState);
    }

    [Fact]
    public void Save_WritesTheCurrentSchemaAndMetadataFromTheState()
    {
        var node = JsonNode.Parse(Save(NewGame()))!.AsObject();

        Assert.Equal("ARENA_GAME_START_SAVE_PAYLOAD_V01", (string)node["schemaId"]);
        // Version 6 is what Save writes; the version test below shows Load and Inspect accept
        // nothing outside 3 to 6.
        Assert.Equal(6, (int)node["schemaVersion"]);
        Assert.Equal("COMPATIBLE", (string)node["compatibilityStatus"]);
        Assert.Equal(3, (int)node["raceId"]);
        Assert.Equal("ARENA-MAP-STARTING-DUNGEON-0001", (string)node["locationId"]);
        Assert.Equal(3600, (long)node["playTimeSeconds"]);
        // Enums are written by name, and a save without mods carries no mod envelope.
        Assert.Equal(nameof(ArenaHudProfileV01.ModernMinimal), (string)node["hudProfile"]);
        Assert.Null(node["modState"]);
    }

    [Fact]
    public void Load_PreselectsTheShiftGateAndStartsTheWeatherOnce()
    {
        var game = NewGame();
        // This count is taken before loading, so the test can show that Load draws from the
        // character's RNG.
        ulong drawsBefore = game.Rpg.RngConsumptionCount;

        var loaded = ArenaGameStartPersistenceV01.Load(Save(game));

        Assert.True(loaded.Universal.ShiftGate.DestinationPreselected);
        // The preselected province index is 3, the same value as the character's race id.
        Assert.Equal(3, loaded.Universal.ShiftGate.DestinationProvinceIndex);
        Assert.True(loaded.Universal.WorldMap.WeatherInitialized);
        Assert.Equal(ArenaOriginalWeatherRuntimeV01.BandCount, loaded.Universal.WorldMap.WeatherByBand.Count);
        Assert.True(loaded.Rpg.RngConsumptionCount > drawsBefore);

        // A second round trip keeps the preselected gate and the weather, drawing nothing more.
        var again = ArenaGameStartPersistenceV01.Load(Save(loaded));
        // The second load starts from a state whose gate and weather are already set, so the draw
        // count does not change.
        Assert.Equal(loaded.Rpg.RngConsumptionCount, again.Rpg.RngConsumptionCount);
        Assert.Equal(loaded.Universal.ShiftGate.DestinationSourceSlot, again.Universal.ShiftGate.DestinationSourceSlot);
        Assert.Equal(loaded.Universal.WorldMap.WeatherByBand, again.Universal.WorldMap.WeatherByBand);
    }

    [Fact]
    public void Save_RefusesAStateThatMustNotReachProduction()
    {
        var unnamed = NewGame();
        // A name of only whitespace counts as unnamed.
        unnamed.CharacterName = " ";
        var temporary = NewGame();
        temporary.Dungeon.Player.NoncanonicalTemporaryCharacter = true;
        var reviewOnly = NewGame();
        reviewOnly.Dungeon.Player.Inventory.Add(new ArenaInventoryStackV01 { ItemId = "ITEM-REVIEW", Quantity = 1, ReviewOnly = true });
        var strayClock = NewGame();
        strayClock.Universal.WorldMap.WorldMinutes = -1;

        Assert.Throws<InvalidOperationException>(() => Save(unnamed));
        Assert.Throws<InvalidOperationException>(() => Save(temporary));
        Assert.Throws<InvalidOperationException>(() => Save(reviewOnly));
        Assert.Throws<InvalidOperationException>(() => Save(strayClock));
    }

    [Fact]
    public void Load_RefusesMetadataThatDisagreesWithTheEmbeddedState()
    {
        var node = JsonNode.Parse(Save(NewGame()))!.AsObject();
        // Only the metadata field changes to 6; the embedded state still says class 5, so Load
        // finds the two disagree.
        node["classId"] = 6;

        var error = Assert.Throws<InvalidDataException>(() => ArenaGameStartPersistenceV01.Load(node.ToJsonString()));
        Assert.Contains("metadata does not match", error.Message);
    }

    [Theory]
    [InlineData(2)]
    [InlineData(7)]
    public void LoadAndInspect_RefuseSchemaVersionsOutsideThreeToSix(int version)
    {
        var node = JsonNode.Parse(Save(NewGame()))!.AsObject();
        // Versions 2 and 7 sit just outside the accepted range of 3 to 6 on either side.
        node["schemaVersion"] = version;
        string json = node.ToJsonString();

        Assert.Throws<InvalidDataException>(() => ArenaGameStartPersistenceV01.Load(json));
        Assert.Throws<InvalidDataException>(() => ArenaGameStartPersistenceV01.Inspect(json));
    }

    [Fact]
    public void Inspect_ReadsTheMetadataWithoutBuildingState()
    {
        // Inspect returns the save's metadata fields only.
        var payload = ArenaGameStartPersistenceV01.Inspect(Save(NewGame()));

        Assert.Equal("Tamriel Tester", payload.CharacterName);
        Assert.Equal(2, payload.DisplayLevel);
        Assert.Equal(3600, payload.PlayTimeSeconds);
    }
}
