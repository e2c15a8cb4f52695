/*
 * Carries where play should resume after a DOS save import: location, map, level, tile position,
 * facing, and an optional context for returning out of an interior. Validate enforces its rules
 * only while Pending is true. Complete clears Pending and drops the return context once the resume
 * has been applied.
 */
using System.IO;

namespace TesArenaRemake.Foundation.GameStart
{
    /// <summary>
    /// Transient resume state produced by a DOS save import.
    /// </summary>
    public sealed class ArenaDosImportResumeStateV01
    {
        public bool Pending { get; set; }
        public string LocationId { get; set; } = "";
        public string MapId { get; set; } = "";
        public string LevelId { get; set; } = "";
        public int ArenaX { get; set; }
        public int ArenaY { get; set; }
        /// <summary>
        /// Heading on a 512-step scale; Validate accepts 0 through 511, so 512 itself is rejected
        /// rather than wrapped.
        /// </summary>
        public int FacingHeading512 { get; set; }
        public string ArrivalAnchorId { get; set; } = "";
        public uint? WildernessGeneratorSeed { get; set; }
        public string SourceLocationName { get; set; } = "";
        public string SourceMapName { get; set; } = "";
        public ArenaMapReturnContextV01 ExteriorReturn { get; set; }

        public void Validate()
        {
            // A finished or never-started resume skips all checks, so stale fields left after
            // Complete cannot throw.
            if (!Pending)
                return;
            if (string.IsNullOrWhiteSpace(LocationId)
                || string.IsNullOrWhiteSpace(MapId)
                || ArenaX < 0 || ArenaY < 0
                || FacingHeading512 < 0 || FacingHeading512 > 511)
                throw new InvalidDataException("DOS_IMPORT_RESUME_STATE_INVALID");
            var ret = ExteriorReturn;
            // A null return context is allowed; when present, its destination must be the same map
            // the player resumes on.
            if (ret != null
                && (ret.DestinationMapId != MapId
                    || string.IsNullOrWhiteSpace(ret.SourceMapId)
                    || string.IsNullOrWhiteSpace(ret.SourceLocationId)
                    || string.IsNullOrWhiteSpace(ret.SourceLevelId)
                    || string.IsNullOrWhiteSpace(ret.SourceTransitionId)
                    || ret.SourcePosition.X < 0 || ret.SourcePosition.Y < 0
                    || ret.SourceFacing < 0 || ret.SourceFacing > 511))
                throw new InvalidDataException("DOS_IMPORT_INTERIOR_RETURN_INVALID");
        }

        public void Complete()
        {
            Pending = false;
            ExteriorReturn = null;
        }
    }
}
