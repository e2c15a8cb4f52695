using System.Collections.Generic;

namespace TesArenaRemake.Foundation.PlayableRuntime;

/// <summary>
/// The record of one loot roll: which container, which seed, what it produced and under which
/// authority.
/// </summary>
public sealed class ArenaLootGenerationProvenanceV02
{
    public string AuthorityStatus { get; set; } = "";
    public long GameSessionGenerationId { get; set; }
    public List<string> GeneratedItemDefinitionIds { get; set; } = new();
    public List<ArenaGeneratedLootItemProvenanceV02> GeneratedItems { get; set; } = new();
    public string GeneratingTableId { get; set; } = "";
    public long MapGenerationId { get; set; }
    public ulong RngConsumptionCount { get; set; }
    public ulong RngPoststate { get; set; }
    public ulong RngPrestate { get; set; }
    public string SourceRecordId { get; set; } = "";
    public string SpawnInstanceId { get; set; } = "";
}
