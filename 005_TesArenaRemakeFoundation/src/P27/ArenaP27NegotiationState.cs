using System;
using System.Collections.Generic;

namespace TesArenaRemake.Foundation.P27;

public sealed class ArenaP27NegotiationState
{
}
