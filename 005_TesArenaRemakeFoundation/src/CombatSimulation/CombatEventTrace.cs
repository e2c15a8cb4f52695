using System.Collections.Generic;

namespace TesArenaRemake.Foundation.CombatSimulation
{
    /// <summary>
    /// The events of one run in the order they happened.
    /// </summary>
    public sealed class CombatEventTrace
    {
        private readonly List<CombatEventRecord> events = new List<CombatEventRecord>();

        public IReadOnlyList<CombatEventRecord> Events => events;

        public void Add(CombatEventRecord record)
        {
            events.Add(record);
        }
    }
}
