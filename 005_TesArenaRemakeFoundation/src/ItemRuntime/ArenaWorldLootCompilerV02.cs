
/*
 * Thin front over ArenaSourceEquipmentLootCompilerV01. The constructor validates
 * ArenaSourceLootAuthorityV02 before building the inner compiler, so a failing authority stops
 * construction. Container loot resolves the container's LootTableId as a zone through RequireZone;
 * creature loot is forwarded unchanged.
 */
namespace TesArenaRemake.Foundation.ItemRuntime
{
    public sealed class ArenaWorldLootCompilerV02
    {
        public const string CompilerId = "ARENA_LOOT_COMPILER_V02";
        private readonly ArenaSourceEquipmentLootCompilerV01 sourceCompiler;
        public ArenaWorldLootCompilerV02(ArenaItemCatalogV01 catalog)
        {
            ArenaSourceLootAuthorityV02.Validate();
            sourceCompiler=new ArenaSourceEquipmentLootCompilerV01(catalog);
        }
        /// <summary>
        /// difficultyIndex defaults to 1 and is passed through with playerLevel unchanged.
        /// </summary>
        public ArenaLootGenerationResultV01 GenerateContainer(ArenaContainerInstanceV01 container,int playerLevel,int difficultyIndex=1)
        {
            return sourceCompiler.Generate(container,ArenaSourceLootAuthorityV02.RequireZone(container.LootTableId),playerLevel,difficultyIndex);
        }
        public ArenaLootGenerationResultV01 GenerateCreature(ArenaContainerInstanceV01 corpse,ArenaCreatureLootProfileV01 profile)
        {
            return sourceCompiler.GenerateCreature(corpse,profile);
        }
    }
}
