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

public sealed class ArenaQuestRuntimeStateV01
{
    public Dictionary<string, string> OriginalLocalDungeonNames { get; set; } = new(); // coll?
    public Dictionary<string, string> QuestInstances { get; set; } = new(); // coll?
    public void ReconcileAfterLoad() { throw new NotImplementedException(); } // TODO {'void': 1}
    public List<string> RevealedLocationIds { get; set; } = new();
    public List<string> PendingTextRequests { get; set; } = new(); // coll??
    public Dictionary<string, string> QuestItems { get; set; } = new(); // coll?
    public List<string> GeneratedQuestStock { get; set; } = new(); // coll??
    public object Cinematics { get; set; } // ??
    public List<string> PendingAudioRequests { get; set; } = new(); // coll??
}
