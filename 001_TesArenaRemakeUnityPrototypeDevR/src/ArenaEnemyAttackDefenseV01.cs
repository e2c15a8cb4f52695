using System;
using System.Collections.Generic;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    /// <summary>
    /// What an enemy attack rolls against: the player's stored level, agility byte, full class
    /// code, armor per body region, and the temple blessing's hit threshold adjustment.
    /// </summary>
    public sealed class ArenaEnemyAttackDefenseV01
    {
        public int StoredLevel { get; }
        public byte AgilityEncoded { get; }
        public int FullClassCode { get; }
        public IReadOnlyList<int> RegionalArmor { get; }
        public int TempleBlessingAdjustment { get; }

        public ArenaEnemyAttackDefenseV01(int storedLevel, byte agilityEncoded, int fullClassCode,
            IReadOnlyList<int> regionalArmor, int templeBlessingAdjustment)
        {
            StoredLevel = storedLevel;
            AgilityEncoded = agilityEncoded;
            FullClassCode = fullClassCode;
            RegionalArmor = regionalArmor ?? throw new ArgumentNullException(nameof(regionalArmor));
            TempleBlessingAdjustment = templeBlessingAdjustment;
        }
    }
}
