namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    /// <summary>A service purchase or pawn credit and the player's gold after it.</summary>
    public sealed record ArenaUniversalServiceTransactionV01(bool Committed, string ResultCode, uint GoldAfter);
}
