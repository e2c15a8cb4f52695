/*
 * Seeds the artifact-quest selection history mask once from the legacy 19-byte artifact record.
 * Bytes 10–11 are OR-ed with the history already derived from runtime state, and an existing mask
 * is never overwritten. The version is stamped whether or not a mask was written, and the return
 * value reports whether it was.
 */
using System;
using System.Linq;
namespace TesArenaRemake.Foundation.GameStart;

public static class ArenaDosArtifactSelectionHistoryMigrationV01
{
    public const int CurrentVersion = 1;
    public static bool Apply(ArenaNewGameStateV01 game, ArenaQuestRegistryV01 registry)
    {
        if (game is null) throw new ArgumentNullException(nameof(game));
        if (registry is null) throw new ArgumentNullException(nameof(registry));
        var legacy = game.Universal.DosLegacy;
        // With no legacy block or a finished migration, nothing changes and no version is stamped.
        if (legacy is null || legacy.ArtifactSelectionHistoryMigrationVersion == CurrentVersion) return false;
        if (legacy.ArtifactSelectionHistoryMigrationVersion != 0) throw new System.IO.InvalidDataException("DOS_SAVE_ARTIFACT_HISTORY_MIGRATION_VERSION_UNSUPPORTED");
        if (legacy.ArtifactQuestBase64.Length == 0)
        {
            legacy.ArtifactSelectionHistoryMigrationVersion = CurrentVersion;
            return false;
        }
        byte[] record;
        try { record = Convert.FromBase64String(legacy.ArtifactQuestBase64); }
        catch (FormatException ex) { throw new System.IO.InvalidDataException("DOS_SAVE_ARTIFACT_HISTORY_RECORD_INVALID", ex); }
        // Uses the same 19-byte length rule as the artifact quest migration.
        if (record.Length != 19) throw new System.IO.InvalidDataException("DOS_SAVE_ARTIFACT_HISTORY_RECORD_INVALID");
        var state = game.Universal.Engines.QuestRuntime;
        // For example, saved bytes 0x0005 OR-ed with a runtime history of 0x0002 give a mask of
        // 0x0007.
        bool migrated = !state.ArtifactQuestSelectionHistoryMask.HasValue;
        if (migrated)
        {
            ushort savedProvince = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(record.AsSpan(10, 2));
            state.ArtifactQuestSelectionHistoryMask = (ushort)(savedProvince | ArenaQuestRuntimeV01.ArtifactSelectionHistory(registry, state));
        }
        legacy.ArtifactSelectionHistoryMigrationVersion = CurrentVersion;
        return migrated;
    }
}
