using System;
using System.Collections.Generic;

namespace TesArenaRemake.Foundation.RpgSystems;

public sealed class ArenaGlobalRpgStateV01
{
}
