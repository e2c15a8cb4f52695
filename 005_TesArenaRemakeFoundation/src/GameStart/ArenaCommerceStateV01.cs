using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using TesArenaRemake.Foundation.ItemRuntime;
using TesArenaRemake.Foundation.PlayableRuntime;
using TesArenaRemake.Foundation.RpgSystems;
using TesArenaRemake.Foundation.Population;
using TesArenaRemake.Foundation.Modding;
using TesArenaRemake.Foundation.TownServices;
using TesArenaRemake.Foundation.CombatSimulation;
using TesArenaRemake.Foundation;

namespace TesArenaRemake.Foundation.GameStart;

/// <summary>
/// The saved commerce state: every service's stock and jobs by service id, the haggles in progress
/// by service id, the ids of committed receipts and the transaction counters.
/// </summary>
public sealed class ArenaCommerceStateV01
{
    public string SchemaId { get; set; } = "ARENA_COMMERCE_STATE_V01";
    public Dictionary<string, ArenaServiceInstanceStateV01> Services { get; set; } = new(StringComparer.Ordinal);
    public Dictionary<string, ArenaNegotiationState> Negotiations { get; set; } = new(StringComparer.Ordinal);
    public List<string> ReceiptHistory { get; set; } = new();
    public long TransactionSequence { get; set; }
    public long PlayerStateVersion { get; set; }

    /// <summary>
    /// A deep copy (a JSON round trip), so a transaction can work on the copy and be dropped
    /// without touching this state.
    /// </summary>
    public ArenaCommerceStateV01 Clone()
    {
        return JsonSerializer.Deserialize<ArenaCommerceStateV01>(JsonSerializer.Serialize(this));
    }
}
