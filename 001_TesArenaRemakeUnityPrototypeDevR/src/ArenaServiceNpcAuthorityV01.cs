using System;
using TesArenaRemake.Foundation.GameStart;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    /// <summary>
    /// Which service a source NPC role offers: innkeepers and bartenders the inn, priests the
    /// temple, smiths the equipment store, mages the mages guild. Other roles (a jester, an
    /// unspecified service NPC) offer none.
    /// </summary>
    public static class ArenaServiceNpcAuthorityV01
    {
        public static bool TryResolve(string semanticRole, out ArenaServiceNpcBindingV01 binding)
        {
            binding = semanticRole switch
            {
                "INNKEEPER_OR_BARTENDER_NPC_ANCHOR" => new ArenaServiceNpcBindingV01(ArenaServiceFamilyV01.Inn, "ARENA-SERVICE-INN-V01"),
                "TEMPLE_PRIEST_NPC_ANCHOR" => new ArenaServiceNpcBindingV01(ArenaServiceFamilyV01.Temple, "ARENA-SERVICE-TEMPLE-V01"),
                "SMITH_SERVICE_NPC_ANCHOR" => new ArenaServiceNpcBindingV01(ArenaServiceFamilyV01.Equipment, "ARENA-SERVICE-EQUIPMENT-V01"),
                "MAGE_SERVICE_NPC_ANCHOR" => new ArenaServiceNpcBindingV01(ArenaServiceFamilyV01.MagesGuild, "ARENA-SERVICE-MAGES-GUILD-V01"),
                _ => null,
            };
            return binding != null;
        }
    }
}
