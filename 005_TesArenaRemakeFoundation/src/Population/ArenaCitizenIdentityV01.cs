using System;
using System.Collections.Generic;
using System.Linq;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.ItemRuntime;
using TesArenaRemake.Foundation.PlayableRuntime;
using TesArenaRemake.Foundation.RpgSystems;
using TesArenaRemake.Foundation.Modding;
using TesArenaRemake.Foundation.P27;
using TesArenaRemake.Foundation.CombatSimulation;
using TesArenaRemake.Foundation;

namespace TesArenaRemake.Foundation.Population;

public sealed class ArenaCitizenIdentityV01
{
    public ArenaCitizenGenderV01 Gender { get; set; }
    public ushort NameSeed { get; set; }
    public int PoolOrdinal { get; set; }
    public string PresentationSourceAssetId { get; set; } = "";
    public string StableCitizenId { get; set; } = "";
}
