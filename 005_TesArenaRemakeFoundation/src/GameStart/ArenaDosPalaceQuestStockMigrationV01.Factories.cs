using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TesArenaRemake.Foundation.GameStart
{
  public static partial class ArenaDosPalaceQuestStockMigrationV01
  {
    /// <summary>
    /// Reads the four 52-byte palace records of the DOS legacy state and replays the native
    /// generator for each record the caller restores: with acceptedRemote, the accepted and the
    /// completed or failed records (state 1 or 3 in bits 6–7 of the word at offset 4); otherwise
    /// every non-empty record. A record is taken only when the replayed factory reproduces the
    /// complete record. The native generator replay is not in the code base, so any record that
    /// needs it is refused with DOS_PALACE_NATIVE_GENERATOR_REPLAY_UNAVAILABLE and nothing is
    /// restored; with no such record the result is empty.
    /// </summary>
    private static List<ArenaGeneratedQuestStockEntryV01> ReadFactories(
      ArenaNewGameStateV01 game,
      ArenaQuestRegistryV01 registry,
      ArenaWorldLocationRegistryV02 locations,
      bool acceptedRemote,
      out Dictionary<string, int> statusWords,
      out Dictionary<string, (int, string)> dialogueTemplates)
    {
      if (game == null) throw new ArgumentNullException(nameof(game));
      if (registry == null) throw new ArgumentNullException(nameof(registry));
      if (locations == null) throw new ArgumentNullException(nameof(locations));
      statusWords = new Dictionary<string, int>(StringComparer.Ordinal);
      dialogueTemplates = new Dictionary<string, (int, string)>(StringComparer.Ordinal);
      ArenaDosLegacyStateV01 legacy = game.Universal.DosLegacy;
      if (legacy is null || string.IsNullOrWhiteSpace(legacy.PalaceQuestsBase64)) return new List<ArenaGeneratedQuestStockEntryV01>();
      byte[] records;
      try { records = Convert.FromBase64String(legacy.PalaceQuestsBase64); }
      catch (FormatException exception) { throw new InvalidDataException("DOS_PALACE_STOCK_RECORD_BASE64_INVALID", exception); }
      if (records.Length != 0 && records.Length != 208) throw new InvalidDataException("DOS_PALACE_STOCK_RECORD_SHAPE_INVALID");
      for (int slot = 0; slot < records.Length / 52; slot++)
      {
        ReadOnlySpan<byte> record = records.AsSpan(slot * 52, 52);
        int state = BinaryPrimitives.ReadUInt16LittleEndian(record.Slice(4, 2)) >> 6 & 3;
        bool restored = acceptedRemote ? state is 1 or 3 : record.IndexOfAnyExcept((byte)0) >= 0;
        if (restored) throw new InvalidDataException("DOS_PALACE_NATIVE_GENERATOR_REPLAY_UNAVAILABLE:" + slot);
      }
      return new List<ArenaGeneratedQuestStockEntryV01>();
    }
  }
}
