using TesArenaRemake.Foundation.GameStart;

namespace TesArenaRemake.UnityPrototype.GameStart;

/// <summary>
/// One message shown to the player: its own event id, the session and transaction it belongs to,
/// who it is from and to, and the frames it starts and expires at.
/// </summary>
public sealed record ArenaPlayerMessageEventV03(
    long EventId,
    long SessionId,
    long TransactionId,
    ArenaPlayerMessageTypeV03 Type,
    string SourceActor,
    string TargetActor,
    int StartTick,
    int ExpiryTick,
    string Text);
