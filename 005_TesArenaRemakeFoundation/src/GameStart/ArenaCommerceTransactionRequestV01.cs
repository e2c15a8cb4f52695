namespace TesArenaRemake.Foundation.GameStart;

/// <summary>
/// One commerce transaction asked of an open service: its identity, the service and the state
/// versions it was built against, the world time, the price quoted to the player and what it
/// concerns (stock entry, inventory item, inn room and days, cure mask, spell, drink).
/// </summary>
public sealed class ArenaCommerceTransactionRequestV01
{
    public string TransactionId { get; set; } = "";
    public long GameSessionGenerationId { get; set; }
    public string ServiceStableId { get; set; } = "";
    public ArenaServiceFamilyV01 ServiceFamily { get; set; }
    public ArenaCommerceTransactionKindV01 Kind { get; set; }
    public long ExpectedPlayerStateVersion { get; set; }
    public long ExpectedServiceStateVersion { get; set; }
    public uint WorldTime { get; set; }
    public uint QuotedPrice { get; set; }
    public string NegotiationId { get; set; } = "";
    public string StockEntryId { get; set; } = "";
    public string ItemInstanceId { get; set; } = "";
    public int RoomIndex { get; set; }
    public ushort DurationDays { get; set; }
    public byte CureMask { get; set; }
    public byte SpellId { get; set; }
    public byte DrinkOriginalId { get; set; }
    public bool EquippedSaleConfirmed { get; set; }
    public string CustomSpellRecordBase64 { get; set; } = "";
    public byte? ReplaceCustomSpellId { get; set; }
}
