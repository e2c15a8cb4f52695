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
    public ArenaAudioRuntimeStateV01 Audio { get; set; } = new();
    public IList<ArenaAutomapAnnotationV01> AutomapAnnotations { get; set; }
    public ArenaCommerceStateV01 Commerce { get; set; } = new();
    public ArenaDosImportResumeStateV01 DosImportResume { get; set; } = new();
    public ArenaDosLegacyStateV01 DosLegacy { get; set; } = new();
    public ArenaUniversalEnginesStateV01 Engines { get; set; } = new();
    public List<string> ExperienceAwardedActorIds { get; set; } = new(); // coll
    public ArenaFirstPersonStateV01 FirstPerson { get; set; } = new();
    public Dictionary<string, string> ProductRouteStates { get; set; } = new(); // coll
    public ArenaStartingDungeonShiftGateStateV01 ShiftGate { get; set; } = new();
    public ArenaTheftStateV01 Theft { get; set; } = new();
    public ArenaWorldMapRuntimeStateV01 WorldMap { get; set; } = new();
    public ArenaWorldRuntimeStateV01 WorldRuntime { get; set; } = new();
}
