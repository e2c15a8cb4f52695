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

public sealed class ArenaServiceInstanceStateV01
{
    public ArenaServiceFamilyV01 Family { get; set; }
    public List<byte> InnDrinkMenuOriginalIds { get; set; } = new();
    public List<ArenaCommerceRepairJobV01> RepairJobs { get; set; } = new();
    public byte RoomDurationBound { get; set; }
    public uint RoomPaidUntil { get; set; }
    public string ServiceNpcStableId { get; set; } = "";
    public string ServiceStableId { get; set; } = "";
    public List<ArenaCommerceStockEntryV01> Stock { get; set; } = new();
    public int VenueValue { get; set; }
    public long Version { get; set; }
}
