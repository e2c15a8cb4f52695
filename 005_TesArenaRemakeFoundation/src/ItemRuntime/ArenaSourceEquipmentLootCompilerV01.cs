using System;
using System.Collections.Generic;
using System.Linq;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.PlayableRuntime;
using TesArenaRemake.Foundation.RpgSystems;
using TesArenaRemake.Foundation.Population;
using TesArenaRemake.Foundation.Modding;
using TesArenaRemake.Foundation.P27;
using TesArenaRemake.Foundation.CombatSimulation;
using TesArenaRemake.Foundation;

namespace TesArenaRemake.Foundation.ItemRuntime;

// DRAFT ctor: C(ArenaItemCatalogV01)
public sealed class ArenaSourceEquipmentLootCompilerV01
{
    public ArenaLootGenerationResultV01 Generate(ArenaContainerInstanceV01 arg0, ArenaSourceLootZoneV01 arg1, int arg2, int arg3) { throw new NotImplementedException(); } // TODO {'ArenaLootGenerationResultV01': 1}
    public ArenaLootGenerationResultV01 GenerateCreature(ArenaContainerInstanceV01 arg0, ArenaCreatureLootProfileV01 arg1) { throw new NotImplementedException(); } // TODO {'ArenaLootGenerationResultV01': 1}
    public static void OriginalPotionEffectId(int arg0) { throw new NotImplementedException(); } // TODO {}
}
