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

public sealed class ArenaCommerceStateV01
{
    public Dictionary<string, ArenaServiceInstanceStateV01> Services { get; set; } = new(); // coll
    public long PlayerStateVersion { get; set; }
    public ArenaCommerceStateV01 Clone() { throw new NotImplementedException(); } // TODO {'ArenaCommerceStateV01': 2}
    public long TransactionSequence { get; set; }
    public string SchemaId { get; set; } = ""; // name
    public object ReceiptHistory { get; set; } // ??
    public object Negotiations { get; set; } // ??
}
