using TesArenaRemake.Foundation.GameStart;
using Xunit;

namespace ArenaRebuilt.Tests.GameStartImport;

/// <summary>
/// Importing the generated quests of an original save: records are only restored through the
/// original generator's replay, and where that cannot be done the import refuses without stamping
/// the save as migrated, so the next load tries again.
/// </summary>
public sealed class DosQuestImportTests
{
    static ArenaNewGameStateV01 GameWithPalaceRecords(byte[] records)
    {
        var game = new ArenaNewGameStateV01();
        game.Universal.DosLegacy.PalaceQuestsBase64 = Convert.ToBase64String(records);
        return game;
    }

    [Fact]
    public void EmptyCityQuestPayload_IsStampedAsMigrated()
    {
        var game = new ArenaNewGameStateV01();
        int restored = ArenaDosCityQuestMigrationV01.Apply(game, new ArenaQuestRegistryV01(), null, null, null, null);
        Assert.Equal(0, restored);
        Assert.Equal(ArenaDosCityQuestMigrationV01.CurrentVersion, game.Universal.DosLegacy.CityQuestMigrationVersion);
    }

    [Fact]
    public void PendingPalaceStock_WithoutTheGeneratorReplay_IsRefusedAndNotStamped()
    {
        var records = new byte[208];
        records[52 + 4] = 0x80; // slot 1: state 2 in bits 6–7 of the word at offset 4
        var game = GameWithPalaceRecords(records);
        var error = Assert.Throws<InvalidDataException>(() =>
            ArenaDosPalaceQuestStockMigrationV01.Apply(game, new ArenaQuestRegistryV01(), new ArenaWorldLocationRegistryV02()));
        Assert.Equal("DOS_PALACE_NATIVE_GENERATOR_REPLAY_UNAVAILABLE:1", error.Message);
        Assert.Equal(0, game.Universal.DosLegacy.PalaceQuestStockMigrationVersion);
        Assert.Empty(game.Universal.Engines.QuestRuntime.GeneratedQuestStock);
    }

    [Fact]
    public void AcceptedPalaceRecords_AreRefusedOnlyWhenOneIsAcceptedOrFinished()
    {
        var records = new byte[208];
        records[4] = 0x80; // slot 0: state 2, not restored on this path
        var game = GameWithPalaceRecords(records);
        Assert.Equal(0, ArenaDosPalaceQuestStockMigrationV01.ApplyAcceptedRemote(game, new ArenaQuestRegistryV01(), new ArenaWorldLocationRegistryV02(), _ => null));
        records[3 * 52 + 4] = 0xC0; // slot 3: state 3 (completed or failed)
        game = GameWithPalaceRecords(records);
        var error = Assert.Throws<InvalidDataException>(() =>
            ArenaDosPalaceQuestStockMigrationV01.ApplyAcceptedRemote(game, new ArenaQuestRegistryV01(), new ArenaWorldLocationRegistryV02(), _ => null));
        Assert.Equal("DOS_PALACE_NATIVE_GENERATOR_REPLAY_UNAVAILABLE:3", error.Message);
        Assert.Empty(game.Universal.Engines.QuestRuntime.QuestInstances);
    }
}
