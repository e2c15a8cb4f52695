namespace TesArenaRemake.Foundation
{
    /// <summary>
    /// Summary of one composed wilderness layer (FLOR, MAP1 or MAP2).
    /// </summary>
    public sealed record ArenaWildernessCompositeLayerSummaryV01(
        string LayerTag,
        int WordCount,
        int NonZeroWordCount,
        string Sha256);
}
