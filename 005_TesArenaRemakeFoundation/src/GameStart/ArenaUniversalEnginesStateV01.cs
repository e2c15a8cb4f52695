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

public sealed class ArenaUniversalEnginesStateV01
{
    public ArenaInteractionModeStateV01 InteractionMode { get; set; } = new();
    public Dictionary<string, string> ProductRouteStates { get; set; } = new();
    public ArenaQuestRuntimeStateV01 QuestRuntime { get; set; } = new();
}
