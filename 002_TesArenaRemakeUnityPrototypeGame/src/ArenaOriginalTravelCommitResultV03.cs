namespace TesArenaRemake.UnityPrototype.GameStart
{
    /// <summary>Whether a journey was committed to the world state, and the code that says why not.</summary>
    public sealed class ArenaOriginalTravelCommitResultV03
    {
        public ArenaOriginalTravelCommitResultV03(bool committed, string code)
        {
            Committed = committed;
            Code = code ?? "";
        }

        public bool Committed { get; }
        public string Code { get; }
    }
}
