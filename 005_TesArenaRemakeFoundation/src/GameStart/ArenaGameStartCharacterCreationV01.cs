namespace TesArenaRemake.Foundation.GameStart;

/// <summary>
/// Small, explicit, canonical Oghma adjustment result.
/// </summary>
public sealed record ArenaOghmaAdjustmentResultV01(
    bool Applied,
    bool Completed,
    string Code,
    RpgSystems.ArenaAttributeIdV01 AttributeId,
    int DisplayValue,
    int RemainingPoints);

/// <summary>
/// Outcome of a commit attempt, with its code and the points still unspent.
/// </summary>
public sealed record ArenaOghmaCommitResultV01(bool Committed, string Code, int RemainingPoints);
