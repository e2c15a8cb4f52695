using System;
using System.Collections.Generic;

namespace TesArenaRemake.Foundation.Modding;

public sealed class ArenaModEventArgsV01
{
}
