/*
 * Holds raw quest, automap, journal and world data carried over from a DOS save, each as a Base64
 * string, alongside per-area migration version numbers; the class has no behavior of its own.
 */
using System;
using System.Collections.Generic;

namespace TesArenaRemake.Foundation.GameStart
{
    /// <summary>
    /// Legacy quest/automap payload retained from a DOS import, kept as
    /// Base64 of the exact source bytes.
    /// </summary>
    public sealed class ArenaDosLegacyStateV01
    {
        public int SourceSlot { get; set; }
        public string DecodedEngineBase64 { get; set; } = "";
        public string CurrentWorldBase64 { get; set; } = "";
        /// <summary>
        /// Keys compare ordinal case-insensitively, so file names that differ only in letter case
        /// map to one entry.
        /// </summary>
        public Dictionary<string, string> SourceFileSha256 { get; set; }
            = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// These version fields are plain integers defaulting to zero; nothing in this class reads
        /// or checks them.
        /// </summary>
        public int MainCampaignMigrationVersion { get; set; }
        public int CityQuestMigrationVersion { get; set; }
        public int PalaceQuestStockMigrationVersion { get; set; }
        public int ArtifactSelectionHistoryMigrationVersion { get; set; }
        public int ArtifactQuestMigrationVersion { get; set; }
        public string StatesBase64 { get; set; } = "";
        public string AutomapBase64 { get; set; } = "";
        public string CityDataBase64 { get; set; } = "";
        public string JournalBase64 { get; set; } = "";
        public string MainQuestBase64 { get; set; } = "";
        public string CityQuestsBase64 { get; set; } = "";
        public string PalaceQuestsBase64 { get; set; } = "";
        public string ArtifactQuestBase64 { get; set; } = "";
        /// <summary>
        /// Uses the same case-insensitive key comparison as SourceFileSha256.
        /// </summary>
        public Dictionary<string, string> SidecarsBase64 { get; set; }
            = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }
}
