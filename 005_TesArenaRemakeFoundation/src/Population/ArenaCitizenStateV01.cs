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

public sealed class ArenaCitizenStateV01
{
    public string Identity { get; set; } = ""; // name
    public ArenaCitizenDispositionV01 Disposition { get; set; }
    public int X { get; set; }
    public int Y { get; set; }
    public float Angle { get; set; }
    public byte Frame { get; set; }
    public int Flags { get; set; }
    public bool HasInteracted { get; set; }
    public void Clone() { throw new NotImplementedException(); } // TODO {}
}
