namespace TesArenaRemake.Foundation;

/// <summary>
/// Summary of one composed settlement layer (FLOR, MAP1 or MAP2).
/// </summary>
public sealed record ArenaSettlementCompositeLayerSummaryV01(
    string LayerTag,
    int WordCount,
    int NonZeroWordCount,
    string Sha256);
