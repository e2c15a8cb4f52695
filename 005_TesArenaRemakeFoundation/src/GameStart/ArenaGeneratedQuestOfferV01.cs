using System;
using System.Collections.Generic;

namespace TesArenaRemake.Foundation.GameStart;

public sealed class ArenaGeneratedQuestOfferV01
{
}
