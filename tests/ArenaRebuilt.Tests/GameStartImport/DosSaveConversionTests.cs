/*
 * Builds an original save slot from its eight files and reads it back with
 * ArenaDosSaveReaderV01.ReadSlot. It then converts the slot against small registries whose entries
 * are chosen to match the written bytes, and round-trips the result through the shell's
 * persistence Save and Load. WriteSlot writes plain field values first and only then scrambles the
 * engine prefix, so every offset it uses refers to the unscrambled layout. One test follows a
 * known class through to the loaded character. The other uses a class the registry lacks and
 * expects the conversion to throw.
 */
using System.Buffers.Binary;
using System.Text;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.ItemRuntime;
using TesArenaRemake.Foundation.RpgSystems;
using Xunit;

namespace ArenaRebuilt.Tests.GameStartImport;

/// <summary>
/// Importing an original save slot as the shell does: the slot read from its files, converted
/// (ArenaDosSaveConverterV01.Convert), then saved and loaded back before anything is written.
/// </summary>
public sealed class DosSaveConversionTests : IDisposable
{
    /// <summary>
    /// Unique per test instance. The folder only exists once WriteSlot runs, and Dispose deletes it
    /// recursively.
    /// </summary>
    readonly string folder = Path.Combine(Path.GetTempPath(), "arena-dos-save-" + Guid.NewGuid().ToString("N"));

    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>Writes the eight slot files; the engine file's player record and data are scrambled as the original stores them.</summary>
    void WriteSlot(int slot, byte classCode)
    {
        Directory.CreateDirectory(folder);
        var engine = new byte[ArenaDosSaveReaderV01.EngineLength];
        engine[4] = 2;                                  // race
        // Only the low five bits select the class, so 0x23 gives class 3 and 0x29 gives class 9.
        engine[5] = classCode;                          // class in the low five bits
        // The round-trip test expects this stored 4 to load as display level 5.
        engine[6] = 4;                                  // stored level
        Encoding.ASCII.GetBytes("Imported Hero").CopyTo(engine, 9);
        // Both eight-byte runs are set to 128, the same value every attribute has in the race
        // definition built in Convert.
        for (int index = 0; index < 8; index++) engine[41 + index] = engine[49 + index] = 128;
        BinaryPrimitives.WriteUInt16LittleEndian(engine.AsSpan(89), 40);
        BinaryPrimitives.WriteUInt16LittleEndian(engine.AsSpan(91), 50);
        engine[107] = 3;                                // portrait
        // Item id 7 matches the catalog definition's OriginalItemId in Convert, which is how the
        // loaded item ends up with the ARENA-ITEM-WEAPON-TEST-V01 id.
        engine[110] = 7;                                // inventory slot 0: item id 7
        // Current condition 20 and maximum condition 30, which the round-trip test expects back
        // unchanged.
        BinaryPrimitives.WriteUInt16LittleEndian(engine.AsSpan(110 + 6), 20);
        BinaryPrimitives.WriteUInt16LittleEndian(engine.AsSpan(110 + 8), 30);
        engine[110 + 14] = 0x84;                        // equipped, class 1
        BinaryPrimitives.WriteUInt32LittleEndian(engine.AsSpan(1033), 5000);
        BinaryPrimitives.WriteUInt32LittleEndian(engine.AsSpan(1054), 1234);       // gold
        engine[1054 + 36] = 4;                                                     // world mode
        // The coordinates 100 and 60 equal the test city's WorldX and WorldY, so the import's
        // resume map resolves to ARENA-MAP-TEST-CITY.
        BinaryPrimitives.WriteUInt16LittleEndian(engine.AsSpan(1054 + 2572), 100); // world x
        BinaryPrimitives.WriteUInt16LittleEndian(engine.AsSpan(1054 + 2574), 60);  // world y
        // This must run after every field write because it scrambles the bytes in place; any field
        // written afterwards would be left unscrambled.
        ArenaDosSaveReaderV01.TransformEnginePrefixInPlace(engine);
        var saveGame = new byte[ArenaDosSaveReaderV01.SaveGameLength];
        saveGame[ArenaDosCurrentWorldV01.SaveOffset + 2127] = saveGame[ArenaDosCurrentWorldV01.SaveOffset + 2129] = 64;
        string suffix = "." + slot.ToString("00");
        File.WriteAllBytes(Path.Combine(folder, "SAVEENGN" + suffix), engine);
        File.WriteAllBytes(Path.Combine(folder, "SAVEGAME" + suffix), saveGame);
        File.WriteAllBytes(Path.Combine(folder, "STATES" + suffix), new byte[ArenaDosSaveReaderV01.StatesLength]);
        File.WriteAllBytes(Path.Combine(folder, "SPELLS" + suffix), new byte[ArenaDosSaveReaderV01.CustomSpellsLength]);
        File.WriteAllBytes(Path.Combine(folder, "SPELLSG" + suffix), new byte[ArenaDosSaveReaderV01.StandardSpellsLength]);
        File.WriteAllBytes(Path.Combine(folder, "AUTOMAP" + suffix), new byte[ArenaDosSaveReaderV01.AutomapLength]);
        File.WriteAllBytes(Path.Combine(folder, "CITYDATA" + suffix), new byte[ArenaDosSaveReaderV01.CityDataLength]);
        // The log file is written empty, while every other file gets the length the reader
        // declares for it.
        File.WriteAllBytes(Path.Combine(folder, "LOG" + suffix), Array.Empty<byte>());
    }

    /// <summary>
    /// Converts with one race (code 2), one class (code 3), one catalog item and one active
    /// location, so only the values WriteSlot writes can resolve. The loadout registry and the
    /// settings are left at their defaults.
    /// </summary>
    static ArenaDosSaveConversionResultV01 Convert(ArenaDosSaveSlotV01 slot)
    {
        var names = Enum.GetNames(typeof(ArenaAttributeIdV01));
        // Maps every attribute name to 128; the race then receives this same dictionary twice.
        var set = names.ToDictionary(name => name, _ => (byte)128);
        var registry = new ArenaGlobalRpgRegistryV01
        {
            Attributes = names.ToList(),
            Races = new() { new ArenaRaceDefinitionV01("RACE_2", 2, "TEST NORD", new IReadOnlyDictionary<string, byte>[] { set, set }) },
            Classes = new() { new ArenaClassDefinitionV01("CLASS_3", 3, "TEST KNIGHT", 3, false) },
        };
        var catalog = new ArenaItemCatalogV01
        {
            Definitions = { new ArenaItemDefinitionV01 { ItemDefinitionId = "ARENA-ITEM-WEAPON-TEST-V01", OriginalCategory = 1, OriginalItemId = 7, SourceName = "Test Sword" } },
        };
        var locations = new ArenaWorldLocationRegistryV02
        {
            Locations = { new ArenaWorldLocationDefinitionV02 { LocationId = "ARENA-LOCATION-TEST-CITY", DestinationMapId = "ARENA-MAP-TEST-CITY", Active = true, WorldX = 100, WorldY = 60 } },
        };
        return ArenaDosSaveConverterV01.Convert(slot, registry, new ArenaStartingLoadoutRegistryV01(), new ArenaGameSettingsV01(), catalog, locations, null, null);
    }

    [Fact]
    public void ImportedSlot_SurvivesTheShellsSaveAndLoad_WithItsCharacterGoldAndInventory()
    {
        WriteSlot(0, 0x23);
        // The class byte 0x23 is binary 100011, and its low five bits 00011 give class 3, which is
        // in the registry.
        var result = Convert(ArenaDosSaveReaderV01.ReadSlot(folder, 0));

        // Saving to slot 0 and loading back mirrors what the shell does before writing anything.
        // The assertions therefore check the state as it survives persistence, not just the
        // converter's output.
        var loaded = ArenaGameStartPersistenceV01.Load(ArenaGameStartPersistenceV01.Save(result.State, 0, DateTimeOffset.UtcNow));

        Assert.Equal("Imported Hero", loaded.CharacterName);
        Assert.Equal((3, 5, 1234u), (loaded.Rpg.ClassId, loaded.Rpg.DisplayLevel, loaded.Rpg.Gold));
        var item = Assert.Single(loaded.Rpg.Items);
        Assert.Equal(("ARENA-ITEM-WEAPON-TEST-V01", 20, 30, true), (item.ItemId, item.CurrentCondition, item.MaximumCondition, item.Equipped));
        Assert.Equal("ARENA-MAP-TEST-CITY", loaded.Universal.DosImportResume.MapId);
        // The warnings come from the conversion result, not from the loaded state.
        Assert.Contains("DOS_IMPORT_NOT_CONVERTED:WORLD_GEOMETRY", result.Warnings);
    }

    [Fact]
    public void SlotWithAClassTheRegistryLacks_IsRefused()
    {
        // 0x29 is binary 101001, and its low five bits 01001 give class 9, which the registry
        // lacks.
        WriteSlot(1, 0x29);

        var error = Assert.Throws<InvalidDataException>(() => Convert(ArenaDosSaveReaderV01.ReadSlot(folder, 1)));

        Assert.Equal("DOS_SAVE_CLASS_UNKNOWN:9", error.Message);
    }
}
