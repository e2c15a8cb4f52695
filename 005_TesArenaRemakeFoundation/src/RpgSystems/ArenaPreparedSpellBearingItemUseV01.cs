namespace TesArenaRemake.Foundation.RpgSystems;

/// <summary>
/// A spell-bearing item use that passed its preflight (or was refused): whether it is prepared,
/// whether the item left the owner's items, the condition and charges it has left, the spell and
/// the prepared cast to resolve, and a telemetry code.
/// </summary>
public sealed class ArenaPreparedSpellBearingItemUseV01
{
    public bool Prepared { get; set; }
    public bool ItemRemoved { get; set; }
    public int RemainingCondition { get; set; }
    public int RemainingCharges { get; set; }
    public ArenaSpellDefinitionV01 Spell { get; set; }
    public ArenaPreparedCastV01 PreparedCast { get; set; }
    public string Telemetry { get; set; } = "";
}
