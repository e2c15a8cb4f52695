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

public sealed class ArenaFirstPersonStateV01
{
    public ArenaFirstPersonActionV01 Action { get; set; }
    public long CharacterGenerationId { get; set; }
    public string EquippedItemDefinitionId { get; set; } = "";
    public ArenaFirstPersonFamilyV01 Family { get; set; }
    public int Frame { get; set; }
    public long GameSessionGenerationId { get; set; }
    public byte? SelectedSpellId { get; set; }
}
