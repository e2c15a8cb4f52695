namespace TesArenaRemake.Foundation.TownServices;

/// <summary>
/// One round of haggling: the disposition, the price shown to the player, the price that is
/// charged on acceptance, the offers left, the score of the round and whether a random word was
/// drawn.
/// </summary>
public sealed record ArenaNegotiationOutcome(
    ArenaNegotiationDisposition Disposition,
    ushort DisplayedPrice,
    uint RestoredPrice,
    int RemainingAttempts,
    int Score,
    bool ConsumedRandomWord)
{
    /// <summary>
    /// The price the player pays: set only when the offer is accepted.
    /// </summary>
    public uint? TransactionPrice => Disposition == ArenaNegotiationDisposition.Accepted ? RestoredPrice : null;
}
