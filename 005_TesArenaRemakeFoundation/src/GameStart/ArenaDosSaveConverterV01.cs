using System;
using System.IO;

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
                if (Convert.FromBase64String(legacy.CurrentWorldBase64).Length == 0)
                    throw new InvalidDataException("DOS_IMPORT_PENDING_INTERIOR_WORLD_MISSING");
            }
            catch (FormatException exception)
            {
                throw new InvalidDataException("DOS_IMPORT_PENDING_INTERIOR_WORLD_INVALID", exception);
            }
        }
    }
}
