using System;
using System.Collections.Generic;

namespace TesArenaRemake.Foundation.PlayableRuntime;

public sealed class ArenaPoint2
{
}
