/*
 * Names town service modes and the dispositions of transactions, legal state and negotiation as
 * byte enums.
 */
namespace TesArenaRemake.Foundation.TownServices;

/// <summary>
/// Starts at 1, so a zero value matches no named mode.
/// </summary>
public enum ArenaServiceMode : byte
{
    EquipmentPurchase = 1,
    MagesGuildItemPurchase = 2,
    TavernRoom = 3,
    InventorySale = 4,
}

/// <summary>
/// Committed is 0, so a zero-initialized result reads as Committed.
/// </summary>
public enum ArenaServiceTransactionDisposition : byte
{
    Committed = 0,
    Cancelled = 1,
    InsufficientGold = 2,
    Rejected = 3,
    Invalid = 4,
}

public enum ArenaLegalStateDisposition : byte
{
    GuardResponseAdmissionOnly = 0,
    NoDedicatedLegalStateProven = 1,
}

/// <summary>
/// Countered takes 5 and Counteroffer 6, both apart from Counteroffered (2).
/// </summary>
public enum ArenaNegotiationDisposition : byte
{
    AskPresented = 0,
    Accepted = 1,
    Counteroffered = 2,
    Rejected = 3,
    Cancelled = 4,
    Countered,
    Counteroffer,
}
