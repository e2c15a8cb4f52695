using TesArenaRemake.Foundation.Modding;
using TesArenaRemake.Foundation.PlayableRuntime;
using TesArenaRemake.Foundation.RpgSystems;

namespace TesArenaRemake.Foundation.GameStart;

/// <summary>
/// The whole state of a game in play: the character and their RPG state, the dungeon, settings,
/// automap, journal, selected spell, the game-wide universal state and the mods' save data.
/// </summary>
public sealed class ArenaNewGameStateV01
{
    public ArenaAutomapStateV01 Automap { get; set; } = new();
    public string CharacterName { get; set; } = "";
    public ArenaStartingDungeonStateV01 Dungeon { get; set; } = new();
    public ArenaJournalStateV01 Journal { get; set; } = new();
    public ArenaModSaveEnvelopeV01 ModState { get; set; } = new();
    public string PortraitId { get; set; } = "";
    public ArenaGlobalRpgStateV01 Rpg { get; set; } = new();
    public byte? SelectedSpellId { get; set; }
    public ArenaGameSettingsV01 Settings { get; set; } = new();
    public bool SexVariant { get; set; }
    public ArenaPreMapUniversalStateV01 Universal { get; set; } = new();
}
