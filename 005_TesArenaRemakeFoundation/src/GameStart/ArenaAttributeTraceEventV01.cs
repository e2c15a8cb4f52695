/*
 * Defines the fixed set of event identity strings and the record that a development trace stores
 * at each attribute checkpoint. The checkpoints cover character creation, save and restore, and
 * level-up.
 */
using System;
using System.Collections.Generic;

namespace TesArenaRemake.Foundation.GameStart
{
    /// <summary>Closed, append-only development identities for the attribute creation/level-commit checkpoint.</summary>
    public static class ArenaAttributeTraceEventIdsV01
    {
        public const string CharacterCreationInitialGenerated = "CHARACTER_CREATION_INITIAL_GENERATED";
        public const string CharacterCreationRerolled = "CHARACTER_CREATION_REROLLED";
        public const string CharacterCreationAllocationChanged = "CHARACTER_CREATION_ALLOCATION_CHANGED";
        public const string CharacterCreationAcceptRequested = "CHARACTER_CREATION_ACCEPT_REQUESTED";
        public const string CharacterCreationCommitted = "CHARACTER_CREATION_COMMITTED";
        public const string RpgSaveSerialized = "RPG_SAVE_SERIALIZED";
        public const string RpgSaveRestored = "RPG_SAVE_RESTORED";
        public const string XpThresholdCrossed = "XP_THRESHOLD_CROSSED";
        public const string LevelUpPendingCreated = "LEVEL_UP_PENDING_CREATED";
        public const string LevelUpUiBound = "LEVEL_UP_UI_BOUND";
        public const string LevelUpRenderFieldsCaptured = "LEVEL_UP_RENDER_FIELDS_CAPTURED";
        public const string LevelUpCommitted = "LEVEL_UP_COMMITTED";
        /// <summary>
        /// All holds each constant above once, in declaration order; a new identity must also be
        /// added here to appear in the list.
        /// </summary>
        public static readonly IReadOnlyList<string> All = new[]
        {
            CharacterCreationInitialGenerated, CharacterCreationRerolled, CharacterCreationAllocationChanged,
            CharacterCreationAcceptRequested, CharacterCreationCommitted, RpgSaveSerialized, RpgSaveRestored,
            XpThresholdCrossed, LevelUpPendingCreated, LevelUpUiBound, LevelUpRenderFieldsCaptured, LevelUpCommitted
        };
    }

    /// <summary>
    /// Development-only attribute trajectory event. It records encoded 0..255 values, the selected
    /// race/class, remaining allocation pool, source identities, and state hashes.
    /// </summary>
    public sealed class ArenaAttributeTraceEventV01
    {
        /// <summary>
        /// The schema id has a fixed default so every serialized event carries it unless it is
        /// overwritten.
        /// </summary>
        public string SchemaId { get; set; } = "ARENA_DEVELOPMENT_ATTRIBUTE_TRACE_EVENT_V01";
        public long EventSequence { get; set; }
        /// <summary>
        /// String fields default to empty rather than null.
        /// </summary>
        public string EventId { get; set; } = "";
        public string TimestampUtc { get; set; } = "";
        public string BuildIdentity { get; set; } = "";
        public string SourceOwner { get; set; } = "";
        public string SourceMethod { get; set; } = "";
        public string TransactionId { get; set; } = "";
        /// <summary>
        /// Race and class default to -1, so an event with no selection can be told apart from one
        /// with id 0.
        /// </summary>
        public int RaceId { get; set; } = -1;
        public int ClassId { get; set; } = -1;
        public bool SexVariant { get; set; }
        /// <summary>
        /// Both attribute maps use ordinal string keys. Encoded values are bytes from 0 to 255,
        /// while displayed values are plain ints.
        /// </summary>
        public Dictionary<string, byte> AttributesEncoded { get; set; } = new Dictionary<string, byte>(StringComparer.Ordinal);
        public Dictionary<string, int> AttributesDisplayed { get; set; } = new Dictionary<string, int>(StringComparer.Ordinal);
        public int RemainingAllocationPool { get; set; }
        public int CharacterLevel { get; set; }
        public uint Experience { get; set; }
        /// <summary>
        /// Strength is recorded a second time as its own encoded and displayed pair, alongside the
        /// maps.
        /// </summary>
        public byte StrengthEncoded { get; set; }
        public int StrengthDisplayed { get; set; }
        /// <summary>
        /// Each hash field is a separate empty-by-default string, so an event can leave any of them
        /// unset.
        /// </summary>
        public string CreationCandidateStateHash { get; set; } = "";
        public string CanonicalRpgStateHash { get; set; } = "";
        public string PendingLevelUpBaselineHash { get; set; } = "";
        public string RendererViewModelSourceHash { get; set; } = "";
        public string RngStateIdentityHash { get; set; } = "";
        public string SaveSchemaId { get; set; } = "";
        public string SaveSchemaVersion { get; set; } = "V01";
    }
}
