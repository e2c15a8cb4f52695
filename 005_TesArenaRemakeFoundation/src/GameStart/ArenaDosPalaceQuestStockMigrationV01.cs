/*
 * Brings Palace quest records captured from a DOS save into the remake's quest runtime. Apply
 * moves pending generated stock into GeneratedQuestStock once, gated by a migration version, while
 * ApplyAcceptedRemote rebuilds accepted records as quest instances. Both get their entries from
 * ReadFactories and throw InvalidDataException on any clash with existing instances or stock
 * rather than merging. Private helpers decode the base64 engine and city blobs, require fixed
 * lengths, and require the engine's 208-byte block at 0xCCA to equal the separate palace records.
 * The retry lookup throws on bad data, while the portrait and destination checks return false.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TesArenaRemake.Foundation.GameStart
{
  /// <summary>
  /// Replays a version 2 native-generator claim only when the exact captured factory tuple also
  /// reproduces the complete DOS 52-byte record. This preserves pending stock records that a prior
  /// build already generated while refusing to accept hand-made or tampered native quest identity.
  /// </summary>
  public static partial class ArenaDosPalaceQuestStockMigrationV01
  {
    /// <summary>
    /// Value written to PalaceQuestStockMigrationVersion once Apply succeeds; 0 means not yet
    /// migrated.
    /// </summary>
    public const int CurrentVersion = 1;

    /// <summary>
    /// Returns how many stock entries were appended. Returns 0 when there is no DOS legacy state or
    /// the migration already ran.
    /// </summary>
    public static int Apply(ArenaNewGameStateV01 game, ArenaQuestRegistryV01 registry, ArenaWorldLocationRegistryV02 locations)
    {
      ArenaDosLegacyStateV01? childLegacy = game.Universal.DosLegacy;
      if (childLegacy is null || childLegacy.PalaceQuestStockMigrationVersion == CurrentVersion) return 0;
      // Any version other than 0 or CurrentVersion is refused rather than treated as migrated.
      if (childLegacy.PalaceQuestStockMigrationVersion != 0) throw new InvalidDataException("DOS_PALACE_STOCK_MIGRATION_VERSION_UNSUPPORTED");
      ArenaQuestRuntimeStateV01 childState = game.Universal.Engines.QuestRuntime;
      List<ArenaGeneratedQuestStockEntryV01> restored = ReadFactories(game, registry, locations, false, out _, out _);
      // Every check runs before anything is appended, so a throw leaves the stock and the version
      // unchanged. Stock may hold at most 4 entries in total. Restored entries must be unique by
      // (Family, OriginMapId), and none may reuse an existing instance id or collide with existing
      // stock by id or by family and origin.
      if (childState.GeneratedQuestStock.Count + restored.Count > 4
          || restored.GroupBy(entry => (entry.Factory.Family, entry.Factory.OriginMapId)).Any(group => group.Count() != 1)
          || restored.Any(entry => childState.QuestInstances.ContainsKey(entry.Factory.QuestInstanceId)
                                   || childState.GeneratedQuestStock.Any(value => value.Factory.QuestInstanceId == entry.Factory.QuestInstanceId
                                                                                  || (value.Factory.Family == entry.Factory.Family
                                                                                      && value.Factory.OriginMapId == entry.Factory.OriginMapId)))) throw new InvalidDataException("DOS_PALACE_PENDING_NATIVE_STOCK_CONFLICT");
      // The version is set only after the append, so a throw above leaves the migration retryable.
      childState.GeneratedQuestStock.AddRange(restored);
      childLegacy.PalaceQuestStockMigrationVersion = CurrentVersion;
      return restored.Count;
    }

    /// <summary>
    /// Restores original records accepted by the retired generic INTERACT_ANY Palace activation,
    /// including unsaved and already completed/turned-in/rejected/failed records.
    /// </summary>
    public static int ApplyAcceptedRemote(
      ArenaNewGameStateV01 game,
      ArenaQuestRegistryV01 registry,
      ArenaWorldLocationRegistryV02 locations,
      Func<ArenaGeneratedQuestFactoryV01, ArenaGeneratedQuestGenerationRequestV01> bindSource)
    {
      // This path neither reads nor sets the migration version; reruns rely on the per-entry
      // instance checks below.
      if (game.Universal.DosLegacy is not { } legacy) return 0;
      var state = game.Universal.Engines.QuestRuntime;
      List<ArenaGeneratedQuestStockEntryV01> factories = ReadFactories(game, registry, locations, true, out var statusWords, out var dialogueTemplates);
      var restored = new List<(ArenaGeneratedQuestOfferV01 Offer, bool Completed, long DueMinutes, string Dialogue, long? RetryMinutes)>();
      foreach (ArenaGeneratedQuestStockEntryV01 entry in factories)
      {
        ArenaGeneratedQuestFactoryV01 factory = entry.Factory;
        // An already restored quest is skipped only if its stored record hash matches, so a
        // different record under the same id is rejected.
        if (state.QuestInstances.TryGetValue(factory.QuestInstanceId, out ArenaQuestInstanceRuntimeStateV01 existing))
        {
          if (existing.OriginalDosRecordSha256 != factory.OriginalDosRecordSha256)
            throw new InvalidDataException("DOS_PALACE_ACCEPTED_NATIVE_IDENTITY_CONFLICT");
          continue;
        }
        // An id still held as pending stock cannot also be restored as an accepted quest.
        if (state.GeneratedQuestStock.Any(value => value.Factory.QuestInstanceId == factory.QuestInstanceId))
          throw new InvalidDataException("DOS_PALACE_ACCEPTED_NATIVE_STOCK_CONFLICT");
        int status = statusWords[factory.QuestInstanceId];
        // The state field is bits 6-7 of the status word; both set selects the failed-retry
        // lookup.
        bool completed = (status >> 6 & 3) == 3;
        long? retryMinutes = completed ? ReadFailedRemoteRetry(game.Universal.DosLegacy, factory) : (long?)null;
        bool hasDialogue = dialogueTemplates.TryGetValue(factory.QuestInstanceId, out var dialogue);
        // The dialogue template is optional; without one, null values are passed for both template
        // parts.
        ArenaGeneratedQuestOfferV01 offer = ArenaGeneratedQuestOfferGeneratorV01.RestoreCommittedPalaceFactory(
          registry,
          bindSource(factory),
          factory,
          hasDialogue ? dialogue.Item1 : (int?)null,
          hasDialogue ? dialogue.Item2 : null);
        offer.OriginalStockManaged = true;
        offer.Validate(registry, factory.WorldMinutes);
        // Single throws unless exactly one generated family matches the offer's definition id; the
        // journal text comes from the first JOURNAL entry resolved with the offer's RNG state.
        ArenaQuestDialogueBranchDefinitionV01 branch = registry.GeneratedFamilies.Single(value => value.FamilyId == offer.DefinitionId).DialogueBranches["JOURNAL"];
        branch.Validate("RUNTIME", "ACTIVE");
        string journalText = offer.DialogueContext.Resolve(branch.Entries[0], offer.QuestRngState);
        // The flag passed on is true only when bits 6-7 are not both set and bit 5 of the status
        // word is set.
        restored.Add((offer, !completed && (status & 32) != 0, factory.WorldMinutes, journalText, retryMinutes));
      }
      // Runtime restoration starts only after every offer has been built and validated, so an
      // exception in the first loop changes no quest state.
      foreach (var value in restored)
        ArenaQuestRuntimeV01.RestoreOriginalPalaceQuest(registry, game, value.Offer, value.Completed, value.DueMinutes, value.Dialogue, value.RetryMinutes);
      return restored.Count;
    }

    private static long ReadFailedRemoteRetry(ArenaDosLegacyStateV01 legacy, ArenaGeneratedQuestFactoryV01 factory)
    {
      // Packs province into the top three bits and source slot into the low five, e.g. province 3
      // and slot 7 give 3 << 5 | 7 = 103, matching the record byte at offset 37.
      return ReadFailedPalaceRetry(legacy, factory.SourceTypeIndex, factory.OriginProvinceIndex << 5 | factory.OriginSourceSlot);
    }

    /// <summary>
    /// Returns the smallest retry time stored for the given source type and origin, after checking
    /// that exactly one palace record owns it.
    /// </summary>
    private static long ReadFailedPalaceRetry(ArenaDosLegacyStateV01 legacy, int sourceTypeIndex, int origin)
    {
      byte[] engine, records;
      try { engine = Convert.FromBase64String(legacy.DecodedEngineBase64); records = Convert.FromBase64String(legacy.PalaceQuestsBase64); }
      catch (FormatException exception) { throw new InvalidDataException("DOS_PALACE_FAILURE_ENGINE_BASE64_INVALID", exception); }
      // 208 bytes is four 52-byte records, and they must be identical to the copy at engine offset
      // 0xCCA.
      if (engine.Length != 17983 || records.Length != 208 || !engine.AsSpan(0xCCA, 208).SequenceEqual(records)) throw new InvalidDataException("DOS_PALACE_FAILURE_ENGINE_RECORDS_MISMATCH");
      int ownerCount = 0;
      for (int slot = 0; slot < 4; slot++)
      {
        int at = slot * 52, word = BinaryPrimitives.ReadUInt16LittleEndian(records.AsSpan(at + 4, 2));
        // A record owns the retry when state bits 6-7 are both set, bits 9-11 equal the source
        // type, and byte 37 equals the packed origin.
        if ((word >> 6 & 3) == 3 && (word >> 9 & 7) == sourceTypeIndex && records[at + 37] == origin) ownerCount++;
      }
      if (ownerCount != 1) throw new InvalidDataException("DOS_PALACE_FAILURE_RETRY_OWNER_AMBIGUOUS");
      long retry = long.MaxValue;
      // The engine holds eight 6-byte entries from 0x8DA: type byte, origin byte, then a
      // little-endian 32-bit time; several matches keep the minimum.
      for (int slot = 0; slot < 8; slot++)
      {
        int at = 0x8DA + slot * 6;
        if (engine[at] == sourceTypeIndex && engine[at + 1] == origin) retry = Math.Min(retry, BinaryPrimitives.ReadUInt32LittleEndian(engine.AsSpan(at + 2, 4)));
      }
      // long.MaxValue cannot come from a 32-bit field, so it marks that no entry matched.
      if (retry == long.MaxValue) throw new InvalidDataException("DOS_PALACE_FAILURE_RETRY_OWNER_MISSING");
      return retry;
    }

    /// <summary>
    /// Returns false, never throws, when the engine blob is absent, malformed or out of step with
    /// the palace records.
    /// </summary>
    private static bool HasSavedOriginalEscortPortrait(ArenaDosLegacyStateV01 legacy, ReadOnlySpan<byte> palaceRecords, ReadOnlySpan<byte> record, bool requirePresent = true)
    {
      if (string.IsNullOrWhiteSpace(legacy.DecodedEngineBase64)) return false;
      byte[] engine;
      try { engine = Convert.FromBase64String(legacy.DecodedEngineBase64); } catch (FormatException) { return false; }
      if (engine.Length != 17983 || !palaceRecords.SequenceEqual(engine.AsSpan(0xCCA, 208))) return false;
      byte portrait = record[28];
      // The portrait's low seven bits must be below 90 and its high bit must equal record byte 40.
      if ((portrait & 0x7F) >= 90 || portrait >> 7 != record[40]) return false;
      if (!requirePresent) return true;
      // Only indexes 1 through 8 are searched, and the full byte including the high bit must
      // match.
      ReadOnlySpan<byte> availability = engine.AsSpan(0xE30);
      for (int i = 1; i < 9; i++) if (availability[i] == portrait) return true;
      return false;
    }

    private static bool TryReadSavedLocalDestination(
      ArenaDosLegacyStateV01 legacy,
      ReadOnlySpan<byte> palaceRecords,
      ReadOnlySpan<byte> record,
      ArenaWorldLocationRegistryV02 locations,
      out (int TypeIndex, string DisplayName) destination)
    {
      destination = default;
      if (string.IsNullOrWhiteSpace(legacy.DecodedEngineBase64) || string.IsNullOrWhiteSpace(legacy.CityDataBase64)) return false;
      byte[] engine, cityRaw;
      try { engine = Convert.FromBase64String(legacy.DecodedEngineBase64); cityRaw = Convert.FromBase64String(legacy.CityDataBase64); }
      catch (FormatException) { return false; }
      if (engine.Length != 17983 || cityRaw.Length != 11052 || !palaceRecords.SequenceEqual(engine.AsSpan(0xCCA, 208))) return false;
      uint destinationValue = BinaryPrimitives.ReadUInt32LittleEndian(record.Slice(20, 4));
      // Only values 2 to 15 are accepted, mapping to source slots 34 to 47.
      if (destinationValue < 2 || destinationValue > 15) return false;
      int province = record[37] >> 5, slot = 32 + (int)destinationValue;
      // SingleOrDefault throws if more than one active non-bootstrap location shares the province
      // and slot.
      ArenaWorldLocationDefinitionV02? target = locations.Locations.SingleOrDefault(value => value.Active
        && !value.IsBootstrapLocation && value.ProvinceIndex == province && value.SourceSlot == slot);
      if (target is null) return false;
      // City data is 1228 bytes per province with a 28-byte header and 25-byte slots; province 2,
      // value 5 gives slot 37 and offset 2456 + 28 + 925 = 3409.
      int at = province * 1228 + 28 + slot * 25;
      // Coordinates at slot offsets 20 and 22 must equal the registry location, and bit 1 of the
      // byte at offset 24 must be set.
      if (BinaryPrimitives.ReadUInt16LittleEndian(cityRaw.AsSpan(at + 20, 2)) != target.WorldX
          || BinaryPrimitives.ReadUInt16LittleEndian(cityRaw.AsSpan(at + 22, 2)) != target.WorldY || (cityRaw[at + 24] & 2) == 0) return false;
      // The name is the first 20 bytes up to a zero byte; with no terminator IndexOf gives -1,
      // making length negative.
      int length = Array.IndexOf(cityRaw, (byte)0, at, 20) - at;
      if (length < 0) return false;
      byte[] raw = cityRaw.AsSpan(at, length).ToArray();
      // Control bytes and 0x7F reject the name before it is decoded as code page 437 and trimmed.
      if (raw.Any(value => value < 0x20 || value == 0x7F)) return false;
      destination = ((int)destinationValue, ArenaInProcessNarrativeRuntimeV01.DecodeCp437(raw).Trim());
      return true;
    }
  }
}
