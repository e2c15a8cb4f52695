using System;
using System.Collections.Generic;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    /// <summary>
    /// The player's armor per body region (seven regions) with the names of the worn armor
    /// pieces and shields it comes from.
    /// </summary>
    public sealed class ArenaRegionalDefenseProjectionV02
    {
        public IReadOnlyList<int> RegionalArmor { get; }
        public IReadOnlyList<string> ArmorNames { get; }
        public IReadOnlyList<string> ShieldNames { get; }

        public ArenaRegionalDefenseProjectionV02(IReadOnlyList<int> regionalArmor,
            IReadOnlyList<string> armorNames, IReadOnlyList<string> shieldNames)
        {
            RegionalArmor = regionalArmor ?? throw new ArgumentNullException(nameof(regionalArmor));
            ArmorNames = armorNames ?? Array.Empty<string>();
            ShieldNames = shieldNames ?? Array.Empty<string>();
        }
    }
}
