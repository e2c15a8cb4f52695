using System;
using System.Collections.Generic;

namespace TesArenaRemake.Foundation.Modding;

public sealed class ArenaModDomainV01
{
}
