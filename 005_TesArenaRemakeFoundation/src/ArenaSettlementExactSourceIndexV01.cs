using System;
using System.Collections.Generic;
using System.Linq;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.ItemRuntime;
using TesArenaRemake.Foundation.PlayableRuntime;
using TesArenaRemake.Foundation.RpgSystems;
using TesArenaRemake.Foundation.Population;
using TesArenaRemake.Foundation.Modding;
using TesArenaRemake.Foundation.P27;
using TesArenaRemake.Foundation.CombatSimulation;

namespace TesArenaRemake.Foundation;

public sealed class ArenaSettlementExactSourceIndexV01
{
    public void BuildSingleRecordCatalog(ArenaWorldMapSourceRecordV01 arg0) { throw new NotImplementedException(); } // TODO {}
    public bool CanProvideExterior(string arg0) { throw new NotImplementedException(); } // TODO {'bool': 2}
    public bool CanProvideInterior(string arg0) { throw new NotImplementedException(); } // TODO {'bool': 2}
    public static string ComputeCanonicalSha256(ArenaNormalizedMapPackage arg0) { throw new NotImplementedException(); } // TODO {'string': 2}
    public static ArenaSettlementExactSourceIndexV01 GetOrBuild(IArenaSourceSession arg0) { throw new NotImplementedException(); } // TODO {'ArenaSettlementExactSourceIndexV01': 2}
    public string GlobalBsaSha256 { get; set; } = ""; // name
    public ArenaSettlementCompositeResultV01 RequireComposite(string arg0) { throw new NotImplementedException(); } // TODO {'ArenaSettlementCompositeResultV01': 1}
    public ArenaSettlementLocationPlanV01 RequireExterior(object arg0) { throw new NotImplementedException(); } // TODO {'.PackedLocationSelector': 1, 'ArenaSettlementLocationPlanV01': 4}
    public ArenaWorldMapSourceRecordV01 RequireExteriorDescriptor(string arg0) { throw new NotImplementedException(); } // TODO {'ArenaWorldMapSourceRecordV01': 1}
    public object RequireInterior(string arg0) { throw new NotImplementedException(); } // TODO {'.ParentMapId': 1}
    public void RequireInteriorSlice(object arg0) { throw new NotImplementedException(); } // TODO {}
    public ArenaWorldMapSourceRecordV01 RequireSourceRecord(object arg0) { throw new NotImplementedException(); } // TODO {'ArenaWorldMapSourceRecordV01': 1}
    public string SourceSessionIdentity { get; set; } = ""; // name
    public bool TryGetInterior(object arg0, out object arg1) { throw new NotImplementedException(); } // TODO {'bool': 4}
}
