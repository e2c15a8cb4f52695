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

public sealed class ArenaWorldRuntimeStateV01
{
    public Dictionary<string, ArenaPersistentMapStateV01> Maps { get; set; } = new(); // coll
    public object Lifecycle { get; set; } // ??
    public ArenaPersistentMapStateV01 RequireCurrent() { throw new NotImplementedException(); } // TODO {'.PlayerFacing': 1, 'ArenaPersistentMapStateV01': 5, '.ExploredCellIds': 2}
    public string SchemaId { get; set; } = ""; // name
    public string CurrentMapId { get; set; } = "";
    public string CurrentLocationId { get; set; } = "";
    public string CurrentLevelId { get; set; } = "";
    public string CurrentArrivalAnchorId { get; set; } = ""; // name
    public int LoadSequence { get; set; } // name
    public Dictionary<string, ArenaMapReturnContextV01> ReturnContextByDestinationMapId { get; set; } = new(); // coll
    public void Validate() { throw new NotImplementedException(); } // TODO {'void': 3}
}
