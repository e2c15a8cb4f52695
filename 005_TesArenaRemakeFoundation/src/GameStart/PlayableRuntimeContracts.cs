
/*
 * Names the interaction modes, interaction and service kinds, and player message types of the
 * playable runtime as int enums without aliases.
 */
namespace TesArenaRemake.Foundation.GameStart;

public enum ArenaInteractionModeV01 { Normal, Steal, Choice, DirectAction, Stealth }

public enum ArenaUniversalInteractionKindV01 { Lock, Switch, Trap, Hazard, Water, Transition, Passage }

/// <summary>
/// Values differ from ArenaServiceMode, which starts at 1: InventorySale is 1 here and 4 there.
/// InnRoom and RentInnRoom, and Spellmaker and Spellcraft, are distinct values.
/// </summary>
public enum ArenaUniversalServiceKindV01
{
    ShopPurchase,
    InventorySale,
    InnRoom,
    TempleHeal,
    Repair,
    Recharge,
    Spellmaker,
    GuildService,
    Spellcraft,
    Pawn,
    RentInnRoom,
}

/// <summary>
/// Session is zero, so an unset message type reads as Session; Default is 19, not the zero value.
/// </summary>
public enum ArenaPlayerMessageTypeV03
{
    Session,
    RubyAcquired,
    RubyRequired,
    RubyUnlocksDoor,
    PlayerAttack,
    PlayerHit,
    PlayerMiss,
    EnemyAttack,
    EnemyDamagesPlayer,
    PlayerDeath,
    Item,
    Save,
    Load,
    Spell,
    Anomaly,
    Argument,
    CombatAttack,
    CombatResult,
    Consequence,
    Default,
    GameplayState,
    Information,
    Interaction,
    ItemPickup,
    KeyConsumed,
    KeyRequired,
    Notification,
    PopUp,
    PreservedSourcePage,
    Rejection,
    Self,
    System,
    SystemError,
    SystemNotice,
    SystemOfficial,
    Warning,
}
