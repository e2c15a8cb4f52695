/*
 * Immutable record of one class's allowed weapons, allowed shields and minimum armor subtype.
 */
using System.Collections.Generic;

namespace TesArenaRemake.Foundation.RpgSystems
{
    /// <summary>
    /// Record equality compares the two collections by reference, not by their contents.
    /// </summary>
    public sealed record ArenaClassEquipmentPermissionV01(
        int ClassId,
        IReadOnlyCollection<byte> AllowedWeaponIds,
        bool AllWeapons,
        IReadOnlyCollection<byte> AllowedShieldIds,
        byte MinimumAllowedArmorSubtype,
        bool KnightLeatherException);
}
