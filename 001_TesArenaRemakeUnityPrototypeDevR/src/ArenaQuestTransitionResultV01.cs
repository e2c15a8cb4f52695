namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    /// <summary>A quest state transition; Code names the outcome.</summary>
    public sealed record ArenaQuestTransitionResultV01(bool Committed, string Code);
}
