/*
 * Records six fixed byte amounts for the identity phase and sums them into one total; None is the
 * budget with every amount at zero.
 */
namespace TesArenaRemake.Foundation;

internal sealed record ArenaDirectCinematicIdentityPhaseBudgetV07(
    long AuthorityHashBufferBytes,
    long AuthorityHashStreamBufferBytes,
    long AuthorityHashStateBytes,
    long SelectedSourceStreamBufferBytes,
    long IdentityStringBytes,
    long LeaseAndProductStructuralBytes)
{
    /// <summary>
    /// These explicit init properties let a with-expression replace one amount while keeping the
    /// rest.
    /// </summary>
    public long AuthorityHashBufferBytes { get; init; } = AuthorityHashBufferBytes;
    public long AuthorityHashStreamBufferBytes { get; init; } = AuthorityHashStreamBufferBytes;
    public long AuthorityHashStateBytes { get; init; } = AuthorityHashStateBytes;
    public long SelectedSourceStreamBufferBytes { get; init; } = SelectedSourceStreamBufferBytes;
    public long IdentityStringBytes { get; init; } = IdentityStringBytes;
    public long LeaseAndProductStructuralBytes { get; init; } = LeaseAndProductStructuralBytes;

    /// <summary>
    /// Checked addition throws OverflowException rather than wrapping; for example, 4096 + 8192 + 0
    /// + 4096 + 0 + 0 gives 16384.
    /// </summary>
    internal long FixedBytes =>
        checked(AuthorityHashBufferBytes + AuthorityHashStreamBufferBytes + AuthorityHashStateBytes +
                SelectedSourceStreamBufferBytes + IdentityStringBytes + LeaseAndProductStructuralBytes);

    /// <summary>
    /// One shared instance whose FixedBytes is 0.
    /// </summary>
    internal static ArenaDirectCinematicIdentityPhaseBudgetV07 None { get; } = new(0, 0, 0, 0, 0, 0);
}
