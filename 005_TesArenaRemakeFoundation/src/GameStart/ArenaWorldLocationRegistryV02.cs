using System;
using System.Collections.Generic;
using System.Linq;
using TesArenaRemake.Foundation.ItemRuntime;
using TesArenaRemake.Foundation.PlayableRuntime;
using TesArenaRemake.Foundation.RpgSystems;
using TesArenaRemake.Foundation.Population;
using TesArenaRemake.Foundation.Modding;
using TesArenaRemake.Foundation.P27;
using TesArenaRemake.Foundation.CombatSimulation;
using TesArenaRemake.Foundation;

namespace TesArenaRemake.Foundation.GameStart;

public sealed class ArenaWorldLocationRegistryV02
{
    public object RequireProvince(object arg0) { throw new NotImplementedException(); } // TODO {'.SourceName': 2}
    public List<string> Provinces { get; set; } = new(); // coll??
    public List<string> Locations { get; set; } = new(); // coll??
    public ArenaWorldLocationDefinitionV02 Require(object arg0) { throw new NotImplementedException(); } // TODO {'.DisplayName': 1, 'ArenaWorldLocationDefinitionV02': 6, '.ProvinceIndex': 2, '.SourceName': 1}
    public static ArenaWorldLocationRegistryV02 LoadCanonical(string arg0) { throw new NotImplementedException(); } // TODO {'ArenaWorldLocationRegistryV02': 2}
    public ArenaWorldLocationDefinitionV02[] Search(object arg0, object arg1, object arg2) { throw new NotImplementedException(); } // TODO {'ArenaWorldLocationDefinitionV02[]': 1}
}
