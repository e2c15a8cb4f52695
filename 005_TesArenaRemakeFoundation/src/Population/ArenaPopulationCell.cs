using System;
using System.Collections.Generic;

namespace TesArenaRemake.Foundation.Population;

public sealed class ArenaPopulationCell
{
}
