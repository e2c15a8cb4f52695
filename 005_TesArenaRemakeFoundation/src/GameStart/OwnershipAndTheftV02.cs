/*
 * Classifies what a target's ownership permits, and names each outcome a theft, lockpick or
 * pickpocket attempt can report, as two separate int enums.
 */
namespace TesArenaRemake.Foundation.GameStart;

public enum ArenaOwnershipDispositionV01
{
    UnownedNormalInteraction,
    OwnedTheftEligible,
    ShopStockTheftEligible,
    LockpickEligible,
    KeyOnly,
    QuestOrProtected,
    NonstealableSourceBacked,
    PickpocketEligible,
    AuthorityUnresolvedFailClosed
}

/// <summary>
/// Values do not line up with ArenaOwnershipDispositionV01: casting its
/// AuthorityUnresolvedFailClosed (8) to this enum gives TheftSuccess, while the same name is 21
/// here.
/// </summary>
public enum ArenaTheftOutcomeKindV01
{
    NormalInteraction,
    NotStealable,
    NotLockpickable,
    Unlocked,
    KeyRequired,
    /// <summary>
    /// Lockpick, theft, shop theft and pickpocket outcomes each run Success, FailedUnnoticed,
    /// FailedNoticed in that order.
    /// </summary>
    LockpickSuccess,
    LockpickFailedUnnoticed,
    LockpickFailedNoticed,
    TheftSuccess,
    TheftFailedUnnoticed,
    TheftFailedNoticed,
    ShopTheftSuccess,
    ShopTheftFailedUnnoticed,
    ShopTheftFailedNoticed,
    PickpocketSuccess,
    PickpocketFailedUnnoticed,
    PickpocketFailedNoticed,
    OwnershipRestricted,
    InventoryFull,
    InvalidTarget,
    StaleState,
    AuthorityUnresolvedFailClosed,
    Open,
    InventoryUnavailable,
    Lockpicked,
    InvalidRequest,
}
