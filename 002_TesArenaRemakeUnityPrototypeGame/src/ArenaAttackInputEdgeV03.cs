namespace TesArenaRemake.UnityPrototype.GameStart;

/// <summary>
/// One attack per press of the attack input. A press opens a transaction; the release is recorded
/// on it; a new press is refused while a transaction is open or while an input that was already
/// held at a safety boundary (panel, pause, load) has not been released.
/// </summary>
public sealed class ArenaAttackInputEdgeV03
{
    public sealed class AttackTransaction
    {
        public long Id { get; internal set; }
        public int BeginTick { get; internal set; }
        public int ReleaseTick { get; internal set; }
        public string WeaponId { get; internal set; } = "";
        public bool Completed { get; internal set; }
        public bool Cancelled { get; internal set; }
    }

    private bool waitingForRelease;

    public AttackTransaction ActiveTransaction { get; private set; }
    public long AcceptedAttackCount { get; private set; }

    private bool TransactionOpen => ActiveTransaction != null && !ActiveTransaction.Completed && !ActiveTransaction.Cancelled;

    public AttackTransaction TryBegin(bool pressed, bool safetyBoundaryAllowsBegin, int tick, string weaponId)
    {
        if (!pressed || !safetyBoundaryAllowsBegin || waitingForRelease || TransactionOpen)
            return null;
        ActiveTransaction = new AttackTransaction
        {
            Id = ++AcceptedAttackCount,
            BeginTick = tick,
            WeaponId = weaponId ?? ""
        };
        return ActiveTransaction;
    }

    /// <summary>Records the input state of this frame; the first frame without it is the release.</summary>
    public void Observe(bool held, int tick)
    {
        if (held) return;
        waitingForRelease = false;
        if (TransactionOpen && ActiveTransaction.ReleaseTick == 0)
            ActiveTransaction.ReleaseTick = tick;
    }

    /// <summary>
    /// Closes the open transaction. With settleHeldEdge the input must be released before the next
    /// attack can begin.
    /// </summary>
    public void Complete(bool settleHeldEdge)
    {
        if (TransactionOpen)
            ActiveTransaction.Completed = true;
        if (settleHeldEdge)
            waitingForRelease = true;
    }

    /// <summary>
    /// A safety boundary cancels the open transaction; an input held across it does not count as
    /// a new press.
    /// </summary>
    public void EnterBoundary(bool heldAtCurrentSafetyBoundary)
    {
        if (TransactionOpen)
            ActiveTransaction.Cancelled = true;
        waitingForRelease = heldAtCurrentSafetyBoundary;
    }
}
