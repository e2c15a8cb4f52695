using System;
using System.Collections.Generic;
using System.Linq;
using TesArenaRemake.Foundation.ItemRuntime;
using TesArenaRemake.Foundation.PlayableRuntime;
using TesArenaRemake.Foundation.RpgSystems;
using TesArenaRemake.Foundation.Population;
using TesArenaRemake.Foundation.Modding;
using TesArenaRemake.Foundation.P27;
using TesArenaRemake.Foundation.CombatSimulation;
using TesArenaRemake.Foundation;

namespace TesArenaRemake.Foundation.GameStart;

public sealed class ArenaGameStartSavePayloadV01
{
    public ArenaAutomapStateV01 Automap { get; set; } = new();
    public string CharacterName { get; set; } = "";
    public string ClassId { get; set; } = ""; // name
    public string CompatibilityStatus { get; set; } = "";
    public ArenaControlProfileV01 ControlProfile { get; set; }
    public int DisplayLevel { get; set; } // name
    public string DungeonJson { get; set; } = "";
    public ArenaHudProfileV01 HudProfile { get; set; }
    public ArenaJournalStateV01 Journal { get; set; } = new();
    public string LocationId { get; set; } = "";
    public ArenaModSaveEnvelopeV01 ModState { get; set; } = new();
    public long PlayTimeSeconds { get; set; }
    public string PortraitId { get; set; } = "";
    public int RaceId { get; set; }
    public string RpgJson { get; set; } = "";
    public string SchemaId { get; set; } = "";
    public int SchemaVersion { get; set; }
    public byte? SelectedSpellId { get; set; }
    public ArenaGameSettingsV01 Settings { get; set; } = new();
    public bool SexVariant { get; set; }
    public DateTimeOffset TimestampUtc { get; set; }
    public ArenaUniversalEngineStateV01 Universal { get; set; } = new();
}
