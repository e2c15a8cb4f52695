using System;

namespace TesArenaRemake.Foundation.GameStart;

/// <summary>
/// The first-person animation family of an equipped weapon, read from its item definition id
/// (the rule the viewmodel's own ResolveFamily uses): short and long bows are Bow, war hammers
/// Hammer, war and battle axes Axe, maces and flails Mace, staffs Staff, any other weapon Sword,
/// and no weapon Unarmed.
/// </summary>
public static class ArenaFirstPersonEquipmentResolverV01
{
    public static ArenaFirstPersonFamilyV01 Resolve(string weaponId)
    {
        string id = weaponId ?? "";
        if (Has(id, "SHORT-BOW") || Has(id, "LONG-BOW")) return ArenaFirstPersonFamilyV01.Bow;
        if (Has(id, "WAR-HAMMER")) return ArenaFirstPersonFamilyV01.Hammer;
        if (Has(id, "WAR-AXE") || Has(id, "BATTLE-AXE")) return ArenaFirstPersonFamilyV01.Axe;
        if (Has(id, "MACE") || Has(id, "FLAIL")) return ArenaFirstPersonFamilyV01.Mace;
        if (Has(id, "STAFF")) return ArenaFirstPersonFamilyV01.Staff;
        return Has(id, "WEAPON-") ? ArenaFirstPersonFamilyV01.Sword : ArenaFirstPersonFamilyV01.Unarmed;
    }

    private static bool Has(string id, string token) => id.Contains(token, StringComparison.OrdinalIgnoreCase);
}
