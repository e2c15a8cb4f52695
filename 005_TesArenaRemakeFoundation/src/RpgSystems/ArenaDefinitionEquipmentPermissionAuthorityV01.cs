using System;
using System.Linq;
using TesArenaRemake.Foundation.ItemRuntime;

namespace TesArenaRemake.Foundation.RpgSystems;

/// <summary>
/// Equipment permission from the item definition alone: the item must be made for the slot, and
/// the character's class and race (ids as text; blank skips that check) must be allowed and not
/// forbidden by the definition's lists. An empty allowed list allows everyone.
/// </summary>
public sealed class ArenaDefinitionEquipmentPermissionAuthorityV01 : IArenaEquipmentPermissionAuthorityV01
{
    public string ClassId { get; set; } = "";
    public string RaceId { get; set; } = "";

    public bool CanEquip(ArenaItemDefinitionV01 definition, ArenaEquipmentSlotV01 slot, out string rejection)
    {
        if (definition == null) throw new ArgumentNullException(nameof(definition));
        if (slot == ArenaEquipmentSlotV01.None || definition.EquipmentSlot != slot)
        {
            rejection = "EQUIPMENT_SLOT_MISMATCH";
            return false;
        }

        if (!Allowed(ClassId, definition.AllowedClassIds, definition.ForbiddenClassIds))
        {
            rejection = "EQUIPMENT_CLASS_FORBIDDEN";
            return false;
        }

        if (!Allowed(RaceId, definition.AllowedRaceIds, definition.ForbiddenRaceIds))
        {
            rejection = "EQUIPMENT_RACE_FORBIDDEN";
            return false;
        }

        rejection = "";
        return true;
    }

    private static bool Allowed(string id, System.Collections.Generic.List<string> allowed, System.Collections.Generic.List<string> forbidden)
    {
        if (string.IsNullOrWhiteSpace(id)) return true;
        if (forbidden != null && forbidden.Contains(id, StringComparer.Ordinal)) return false;
        return allowed == null || allowed.Count == 0 || allowed.Contains(id, StringComparer.Ordinal);
    }
}
