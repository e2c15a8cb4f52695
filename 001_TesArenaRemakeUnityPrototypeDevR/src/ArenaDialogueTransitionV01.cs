namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    /// <summary>A dialogue variable write and the variable's value after it.</summary>
    public sealed record ArenaDialogueTransitionV01(bool Committed, string CurrentValue);
}
