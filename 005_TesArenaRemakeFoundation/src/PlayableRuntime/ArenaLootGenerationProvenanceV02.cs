using System;
using System.Collections.Generic;
using System.Linq;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.ItemRuntime;
using TesArenaRemake.Foundation.RpgSystems;
using TesArenaRemake.Foundation.Population;
using TesArenaRemake.Foundation.Modding;
using TesArenaRemake.Foundation.P27;
using TesArenaRemake.Foundation.CombatSimulation;
using TesArenaRemake.Foundation;

namespace TesArenaRemake.Foundation.PlayableRuntime;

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
