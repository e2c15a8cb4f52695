using System;
using TesArenaRemake.Foundation.GameStart;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    /// <summary>
    /// Fatigue spent by one action. Plain choice: each action has a base cost (run tick 1, jump 4,
    /// attack 2, swim tick 2), doubled once the carried weight exceeds the encumbrance limit;
    /// fatigue never drops below zero.
    /// </summary>
    public static class ArenaFatigueActionRuntimeV01
    {
        public static int Apply(int fatigue, ArenaFatigueActionV01 action, int carriedWeight, int encumbranceLimit)
        {
            int cost = action switch
            {
                ArenaFatigueActionV01.RunTick => 1,
                ArenaFatigueActionV01.Jump => 4,
                ArenaFatigueActionV01.SwimTick => 2,
                _ => 2
            };
            if (encumbranceLimit > 0 && carriedWeight > encumbranceLimit) cost *= 2;
            return Math.Max(0, fatigue - cost);
        }
    }
}
