using System.Collections.Generic;
using TesArenaRemake.Foundation.RpgSystems;

namespace TesArenaRemake.Foundation.GameStart;

/// <summary>
/// The state of the game's rule engines: quests, commerce, theft, interaction mode, the RPG state
/// of every actor, the awarded experience and the product routes.
/// </summary>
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
