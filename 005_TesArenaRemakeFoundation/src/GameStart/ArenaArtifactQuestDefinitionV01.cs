/*
 * Holds one artifact quest's data as freely settable properties, with nothing checked on
 * assignment, so callers fill every property and then call Validate. Validate folds all checks
 * into a single boolean and either returns or throws. The exception names only the QuestId, not
 * the field that failed.
 */
using System;
using System.Collections.Generic;

namespace TesArenaRemake.Foundation.GameStart
{
    /// <summary>
    /// One artifact quest's complete source-owned identity: the quest's artifact,
    /// province, offer price, deadline and dungeon ranges, together with its rumor,
    /// initial and repeat offer, found, hint, vanish and lore text sections.
    /// Invalid states are rejected by <see cref="Validate"/>.
    /// </summary>
    public sealed class ArenaArtifactQuestDefinitionV01
    {
        public string QuestId { get; set; } = "";
        public int TextOrderIndex { get; set; }
        public int SourceArtifactOrdinal { get; set; }
        /// <summary>
        /// Must equal the string built from SourceArtifactOrdinal in Validate; for example, ordinal
        /// 7 gives "ARENA-ARTIFACT-007-V01".
        /// </summary>
        public string ArtifactStableId { get; set; } = "";
        /// <summary>
        /// Validate accepts 128 through 143, sixteen values like the ordinal range, but it does not
        /// tie this value to SourceArtifactOrdinal.
        /// </summary>
        public int ArtifactId { get; set; }
        public string ArtifactName { get; set; } = "";
        public int FirstProvinceIndex { get; set; }
        public string SecondProvincePolicy { get; set; } = "";
        /// <summary>
        /// Derived from TextOrderIndex as 500 + 30 * index, so index 0 needs 500 gold and index 15
        /// needs 950.
        /// </summary>
        public int OfferPriceGold { get; set; }
        public int DeadlineMinimumDays { get; set; }
        /// <summary>
        /// Validate fixes the minimum at 2 and this exclusive bound at 8, so a deadline spans 2
        /// through 7 days.
        /// </summary>
        public int DeadlineMaximumDaysExclusive { get; set; }
        public int LocalDungeonIndexMinimum { get; set; }
        public int LocalDungeonIndexMaximum { get; set; }
        public int WorldDungeonSlotMinimum { get; set; }
        public int WorldDungeonSlotMaximum { get; set; }
        public string MapItemId { get; set; } = "";
        /// <summary>
        /// Validate checks none of the section id properties, only the text and list values they
        /// accompany.
        /// </summary>
        public string RumorSectionId { get; set; } = "";
        /// <summary>
        /// Validate reads Count on this list and the other three lists without a null check, so a
        /// null list throws NullReferenceException instead of InvalidDataException.
        /// </summary>
        public List<string> RumorEntries { get; set; } = new List<string>();
        /// <summary>
        /// Validate requires exactly 15 entries here and in RepeatOfferSourceEntries, against 3
        /// each for rumors and vanish entries.
        /// </summary>
        public List<string> InitialOfferSourceEntries { get; set; } = new List<string>();
        public List<string> RepeatOfferSourceEntries { get; set; } = new List<string>();
        public string MapFoundSectionId { get; set; } = "";
        public string MapFoundText { get; set; } = "";
        public string ArtifactFoundSectionId { get; set; } = "";
        public string ArtifactFoundText { get; set; } = "";
        public string ArtifactMapHintSectionId { get; set; } = "";
        public string ArtifactMapHintText { get; set; } = "";
        public string ArtifactLocationHintSectionId { get; set; } = "";
        public string ArtifactLocationHintText { get; set; } = "";
        public string ArtifactVanishSectionId { get; set; } = "";
        public List<string> ArtifactVanishEntries { get; set; } = new List<string>();
        public string LoreSectionId { get; set; } = "";
        public string LoreText { get; set; } = "";
        public bool UniqueReward { get; set; }
        public bool RandomLootAllowed { get; set; }
        public string ExecutableAuthority { get; set; } = "";
        public string BindingDisposition { get; set; } = "";

        public void Validate()
        {
            // The && chain stops at the first failing check. Strings made only of whitespace fail
            // the text checks just as empty ones do.
            bool ok = !String.IsNullOrWhiteSpace(QuestId)
                && !String.IsNullOrWhiteSpace(ArtifactStableId)
                && TextOrderIndex >= 0 && TextOrderIndex <= 15
                && SourceArtifactOrdinal >= 0 && SourceArtifactOrdinal <= 15
                && ArtifactStableId == String.Format("ARENA-ARTIFACT-{0:000}-V01", SourceArtifactOrdinal)
                && ArtifactId >= 128 && ArtifactId <= 143
                && !String.IsNullOrWhiteSpace(ArtifactName)
                && FirstProvinceIndex >= 0 && FirstProvinceIndex <= 7
                && SecondProvincePolicy == "ORIGINAL_RANDOM_0_TO_7_EXCLUDING_FIRST"
                && OfferPriceGold == 500 + 30 * TextOrderIndex
                && DeadlineMinimumDays == 2
                && DeadlineMaximumDaysExclusive == 8
                && LocalDungeonIndexMinimum == 2
                && LocalDungeonIndexMaximum == 15
                && WorldDungeonSlotMinimum == 34
                && WorldDungeonSlotMaximum == 47
                && !String.IsNullOrWhiteSpace(MapItemId)
                && RumorEntries.Count == 3
                && InitialOfferSourceEntries.Count == 15
                && RepeatOfferSourceEntries.Count == 15
                && !String.IsNullOrWhiteSpace(MapFoundText)
                && !String.IsNullOrWhiteSpace(ArtifactFoundText)
                && !String.IsNullOrWhiteSpace(ArtifactMapHintText)
                && !String.IsNullOrWhiteSpace(ArtifactLocationHintText)
                && ArtifactVanishEntries.Count == 3
                && !String.IsNullOrWhiteSpace(LoreText)
                && UniqueReward
                && !RandomLootAllowed
                && !String.IsNullOrWhiteSpace(ExecutableAuthority)
                && BindingDisposition == "IMPLEMENTED_EXACT";
            if (!ok)
            {
                // The message is the fixed prefix followed by QuestId, which is blank when the
                // QuestId check itself failed.
                throw new System.IO.InvalidDataException(
                    "ARTIFACT_QUEST_DEFINITION_INVALID:" + QuestId);
            }
        }
    }
}
