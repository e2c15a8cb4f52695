using System;
using System.Collections.Generic;

namespace TesArenaRemake.Foundation.CombatSimulation;

public sealed class CombatActorState
{
}
