using System;
using System.Collections.Generic;

namespace TesArenaRemake.Foundation.ItemRuntime;

public sealed class ArenaSourceLootZoneV01
{
}
