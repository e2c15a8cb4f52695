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

public sealed class ArenaStartingDungeonStateV01
{
    public ArenaRestCampStateV02 RestCamp { get; set; }
    public object Player { get; set; } // ??
    public List<ArenaActorRuntimeStateV01> Actors { get; set; } = new(); // coll
    public uint RngState { get; set; }
    public ulong RngConsumptionCount { get; set; }
    public List<string> Containers { get; set; } = new(); // coll??
    public ArenaItemRuntimeStateV01 ItemRuntime { get; set; }
    public void ApplyPlayerDamage(int arg0) { throw new NotImplementedException(); } // TODO {'void': 3}
    public List<ArenaDoorStateV01> Doors { get; set; } = new(); // coll
    public int RandomLootGenerationEvents { get; set; }
    public void Pickup(string arg0) { throw new NotImplementedException(); } // TODO {}
    public List<ArenaWorldItemStateV01> WorldItems { get; set; } = new(); // coll
    public List<ArenaLootGenerationProvenanceV02> LootGenerationProvenance { get; set; } = new(); // coll
    public bool ReviewOnlyLoadoutEnabled { get; set; }
}
