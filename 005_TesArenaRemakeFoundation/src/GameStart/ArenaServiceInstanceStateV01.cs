/*
 * Carries data only, with no logic: its lists start empty and its strings start blank, so a new
 * instance has no null members unless a caller assigns one.
 */
using System.Collections.Generic;

namespace TesArenaRemake.Foundation.GameStart;

/// <summary>
/// One service building's commerce state: its stock and repair jobs.
/// </summary>
public sealed class ArenaServiceInstanceStateV01
{
    public ArenaServiceFamilyV01 Family { get; set; }
    public List<byte> InnDrinkMenuOriginalIds { get; set; } = new();
    public List<ArenaCommerceRepairJobV01> RepairJobs { get; set; } = new();
    /// <summary>
    /// Stored as a byte, so this bound can only range from 0 to 255.
    /// </summary>
    public byte RoomDurationBound { get; set; }
    public uint RoomPaidUntil { get; set; }
    public string ServiceNpcStableId { get; set; } = "";
    public string ServiceStableId { get; set; } = "";
    public List<ArenaCommerceStockEntryV01> Stock { get; set; } = new();
    public int VenueValue { get; set; }
    public long Version { get; set; }
}
