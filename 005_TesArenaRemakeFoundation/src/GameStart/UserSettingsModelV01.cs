/*
 * Declares enums for key-binding conflicts, control profiles, damage notification styles and
 * commerce. An unassigned enum holds its first member, so the defaults are Swap,
 * ModernMorrowindStyle, NormalRoll, Committed, Unspecified and Buy.
 */
namespace TesArenaRemake.Foundation.GameStart
{
    public enum ArenaBindingConflictDispositionV01 { Swap, Replace, Cancel }
    public enum ArenaControlProfileV01 { ModernMorrowindStyle, ClassicArena, Controller }
    public enum ArenaDamageNotificationModeV01 { NormalRoll, SevereRoll, CrossHatch }
    /// <summary>
    /// Committed is member 0, so an uninitialized disposition reads as a committed transaction.
    /// </summary>
    public enum ArenaCommerceDispositionV01
    {
        Committed, Duplicate, Cancelled, Rejected, InsufficientGold, InventoryFull,
        StalePlayerState, StaleServiceState, InvalidItem, InvalidService,
        NotReady, AuthorityPendingFailClosed,
    }

    public enum ArenaCommerceStockKindV01
    {
        Unspecified, Equipment, MagesGuildPotion, MagesGuildMagicItem
    }
    public enum ArenaCommerceTransactionKindV01
    {
        Buy, Sell, BeginRepair, RetrieveRepair, InnRoom, InnDrink,
        TempleHeal, TempleCure, TempleBless, GuildIdentify,
        GuildBuySpell, GuildCreateSpell,
    }
}
