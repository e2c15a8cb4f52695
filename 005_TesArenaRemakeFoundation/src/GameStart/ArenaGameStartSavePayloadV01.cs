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
    public string CharacterName { get; set; } = "";
    public object SexVariant { get; set; } // ??
    public string PortraitId { get; set; } = "";
    public string RaceId { get; set; } = ""; // name
    public string ClassId { get; set; } = ""; // name
    public int DisplayLevel { get; set; } // name
    public string LocationId { get; set; } = "";
    public object HudProfile { get; set; } // ??
    public object ControlProfile { get; set; } // ??
    public string CompatibilityStatus { get; set; } = "";
    public string RpgJson { get; set; } = ""; // name
    public string DungeonJson { get; set; } = ""; // name
    public object Settings { get; set; } // ??
    public object Automap { get; set; } // ??
    public object Journal { get; set; } // ??
    public long PlayTimeSeconds { get; set; }
    public DateTimeOffset TimestampUtc { get; set; }
    public string SelectedSpellId { get; set; } = ""; // name
    public object Universal { get; set; } // ??
    public int ModState { get; set; } // name
    public string SchemaId { get; set; } = "";
    public int SchemaVersion { get; set; }
}
