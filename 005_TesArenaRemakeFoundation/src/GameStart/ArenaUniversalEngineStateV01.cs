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

public sealed class ArenaUniversalEngineStateV01
{
    public Dictionary<string, ArenaGlobalRpgStateV01> ActorRpgStates { get; set; } = new();
    public ArenaCommerceStateV01 Commerce { get; set; } = new();
    public HashSet<string> ExperienceAwardedActorIds { get; set; } = new();
    public ArenaInteractionModeStateV01 InteractionMode { get; set; } = new();
    public Dictionary<string, string> ProductRouteStates { get; set; } = new();
    public ArenaQuestRuntimeStateV01 QuestRuntime { get; set; } = new();
    public ArenaTheftStateV01 Theft { get; set; } = new();
}
