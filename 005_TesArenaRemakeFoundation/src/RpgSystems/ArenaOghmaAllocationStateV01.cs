/*
 * Serializable record of a point allocation: initial and remaining points, a transaction id, the
 * consumed item's id, and baseline and draft maps of encoded attribute values.
 */
namespace TesArenaRemake.Foundation.RpgSystems;

public sealed class ArenaOghmaAllocationStateV01
{
    public int InitialPoints { get; set; }
    public int RemainingPoints { get; set; }
    public string TransactionId { get; set; } = "";
    public string ConsumedItemInstanceId { get; set; } = "";
    /// <summary>
    /// The ordinal comparer matches keys by exact, case-sensitive characters.
    /// </summary>
    public System.Collections.Generic.Dictionary<string, byte> BaselineAttributesEncoded { get; set; } =
        new(System.StringComparer.Ordinal);
    public System.Collections.Generic.Dictionary<string, byte> DraftAttributesEncoded { get; set; } =
        new(System.StringComparer.Ordinal);
}
