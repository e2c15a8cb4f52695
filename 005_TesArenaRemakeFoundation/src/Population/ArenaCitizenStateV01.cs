using System;
using System.Collections.Generic;
using System.Linq;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.ItemRuntime;
using TesArenaRemake.Foundation.PlayableRuntime;
using TesArenaRemake.Foundation.RpgSystems;
using TesArenaRemake.Foundation.Modding;
using TesArenaRemake.Foundation.CombatSimulation;
using TesArenaRemake.Foundation;

namespace TesArenaRemake.Foundation.Population;

public sealed class ArenaCitizenStateV01
{
    public int Angle { get; set; }
    /// <summary>
    /// A copy of the citizen's own fields; the identity is shared, it does not change after
    /// generation.
    /// </summary>
    public ArenaCitizenStateV01 Clone() => (ArenaCitizenStateV01)MemberwiseClone();
    public ArenaCitizenDispositionV01 Disposition { get; set; }
    public int Flags { get; set; }
    public byte Frame { get; set; }
    public bool HasInteracted { get; set; }
    public ArenaCitizenIdentityV01 Identity { get; set; }
    public int X { get; set; }
    public int Y { get; set; }
}
