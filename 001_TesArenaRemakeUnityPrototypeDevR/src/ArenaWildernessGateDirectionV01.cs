/*
 * Lists gate directions. ExitWilderness, WildernessEntry and WildernessExit take the implicit
 * values 2, 3 and 4.
 */
namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    public enum ArenaWildernessGateDirectionV01
    {
        SettlementToWilderness = 0,
        WildernessToSettlement = 1,
        ExitWilderness,
        WildernessEntry,
        WildernessExit,
    }
}
