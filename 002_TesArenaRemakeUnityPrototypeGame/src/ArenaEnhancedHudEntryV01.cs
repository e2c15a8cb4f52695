namespace TesArenaRemake.UnityPrototype.GameStart;

/// <summary>
/// One row of the enhanced HUD's quick menu: an item (ItemInstanceId, no SpellId) or a spell
/// (SpellId, empty ItemInstanceId), with its label and status text. Active marks the equipped item
/// or selected spell; Available whether it can be used now.
/// </summary>
public sealed record ArenaEnhancedHudEntryV01(
    string ItemInstanceId,
    byte? SpellId,
    string Label,
    string Status,
    bool Favorite,
    bool Active,
    bool Available);
