namespace TesArenaRemake.Foundation;

/// <summary>
/// Who a normalized map package is: its map id and family, schema, display name, source kind,
/// loot table and the distant-land and encounter profiles of its environment.
/// </summary>
public sealed record ArenaNormalizedMapIdentity
{
    public string SchemaId { get; init; } = "";
    public string MapId { get; init; } = "";
    public string MapFamily { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public string SourceKind { get; init; } = "";
    public string LootTableReference { get; init; } = "";
    public ArenaNormalizedEncounterEnvironmentProfileV01 EncounterEnvironmentProfile { get; init; } = new(0);
    public ArenaSettlementDistantLandProfileV01 DistantLandProfile { get; init; }
}
