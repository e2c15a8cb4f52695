namespace TesArenaRemake.Foundation.RpgSystems
{
    /// <summary>
    /// One original armor material quality and its name (the prefix shown before "Armor").
    /// </summary>
    public sealed record ArenaQualityDefinitionV01(
        byte OriginalId,
        string OriginalName);
}
