using System;
using System.Collections.Generic;
using System.IO;
using TesArenaRemake.Foundation.ItemRuntime;
using TesArenaRemake.Foundation.RpgSystems;

namespace TesArenaRemake.Foundation.GameStart
{
    /// <summary>
    /// Checks on a game converted from a DOS save that are made again whenever the game is saved
    /// or loaded.
    /// </summary>
    public static class ArenaDosSaveConverterV01
    {
        /// <summary>
        /// A pending resume into an interior (one with an exterior return) is rebuilt from the
        /// saved current world, so that world must be kept in the legacy state as Base64 of
        /// non-empty bytes. Nothing is checked when no interior resume is pending.
        /// </summary>
        public static void ValidatePendingInteriorWorld(ArenaDosImportResumeStateV01 resume, ArenaDosLegacyStateV01 legacy)
        {
            if (resume == null || !resume.Pending || resume.ExteriorReturn == null) return;
            if (legacy == null || string.IsNullOrWhiteSpace(legacy.CurrentWorldBase64))
                throw new InvalidDataException("DOS_IMPORT_PENDING_INTERIOR_WORLD_MISSING");
            try
            {
                if (System.Convert.FromBase64String(legacy.CurrentWorldBase64).Length == 0)
                    throw new InvalidDataException("DOS_IMPORT_PENDING_INTERIOR_WORLD_MISSING");
            }
            catch (FormatException exception)
            {
                throw new InvalidDataException("DOS_IMPORT_PENDING_INTERIOR_WORLD_INVALID", exception);
            }
        }

        /// <summary>
        /// Converts one original save slot into a new game state. The code base holds the slot
        /// reader but not the rules that map the original player, inventory, world and quest
        /// records onto the game state, so the import is refused with
        /// DOS_SAVE_CONVERSION_RULES_UNAVAILABLE before anything is built or written.
        /// </summary>
        public static ArenaDosSaveConversionResultV01 Convert(ArenaDosSaveSlotV01 slot, ArenaGlobalRpgRegistryV01 registry,
            ArenaStartingLoadoutRegistryV01 loadouts, ArenaGameSettingsV01 settings, ArenaItemCatalogV01 itemCatalog,
            ArenaWorldLocationRegistryV02 locations, ArenaQuestRegistryV01 quests, ArenaSettlementExactSourceIndexV01 settlementSource)
        {
            if (slot == null) throw new ArgumentNullException(nameof(slot));
            if (registry == null) throw new ArgumentNullException(nameof(registry));
            throw new InvalidDataException("DOS_SAVE_CONVERSION_RULES_UNAVAILABLE");
        }

        /// <summary>
        /// The terrain of the imported current world for one level, keyed by cell. Without a
        /// DOS legacy state there is nothing to project (basis NO_DOS_LEGACY). The decoding of the
        /// saved world geometry is not in the code base, so a saved world yields an empty
        /// projection with an UNRESOLVED basis, which callers only report.
        /// </summary>
        public static IReadOnlyDictionary<string, string> ProjectCurrentWorldTerrain(ArenaDosLegacyStateV01 legacy,
            ArenaNormalizedMapPackage package, string levelId, out string basis)
        {
            if (package == null) throw new ArgumentNullException(nameof(package));
            var empty = new Dictionary<string, string>(StringComparer.Ordinal);
            if (legacy == null || string.IsNullOrWhiteSpace(legacy.CurrentWorldBase64))
            {
                basis = "NO_DOS_LEGACY";
                return empty;
            }
            basis = "UNRESOLVED:CURRENT_WORLD_GEOMETRY_DECODER_UNAVAILABLE:" + package.Identity.MapId + ":" + levelId;
            return empty;
        }
    }
}
