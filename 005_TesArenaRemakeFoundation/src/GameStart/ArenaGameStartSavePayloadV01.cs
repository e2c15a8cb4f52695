using System;
using TesArenaRemake.Foundation.Modding;

namespace TesArenaRemake.Foundation.GameStart;

/// <summary>
/// The game-start save as written: schema id and version, metadata repeated from the state for
/// the load menu (name, portrait, race, class, level, location, profiles, play time, time stamp),
/// the RPG and dungeon states as their own JSON documents, and the settings, automap, journal,
/// selected spell, universal state and mod envelope. A new payload carries the current schema
/// (version 6); Load accepts versions 3 to 6.
/// </summary>
public sealed class ArenaGameStartSavePayloadV01
{
    public const string CurrentSchemaId = "ARENA_GAME_START_SAVE_PAYLOAD_V01";
    public const int CurrentSchemaVersion = 6;

    public string SchemaId { get; set; } = CurrentSchemaId;
    public int SchemaVersion { get; set; } = CurrentSchemaVersion;
    public string CompatibilityStatus { get; set; } = "";
    public string CharacterName { get; set; } = "";
    public bool SexVariant { get; set; }
    public string PortraitId { get; set; } = "";
    public int RaceId { get; set; }
    public int ClassId { get; set; }
    public int DisplayLevel { get; set; }
    public string LocationId { get; set; } = "";
    public ArenaHudProfileV01 HudProfile { get; set; }
    public ArenaControlProfileV01 ControlProfile { get; set; }
    public long PlayTimeSeconds { get; set; }
    public DateTimeOffset TimestampUtc { get; set; }
    public string RpgJson { get; set; } = "";
    public string DungeonJson { get; set; } = "";
    public ArenaGameSettingsV01 Settings { get; set; } = new();
    public ArenaAutomapStateV01 Automap { get; set; } = new();
    public ArenaJournalStateV01 Journal { get; set; } = new();
    public byte? SelectedSpellId { get; set; }
    public ArenaPreMapUniversalStateV01 Universal { get; set; }
    public ArenaModSaveEnvelopeV01 ModState { get; set; }
}
