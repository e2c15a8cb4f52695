/*
 * Names the four terrain changes: creating or destroying a wall or a floor.
 */
namespace TesArenaRemake.Foundation
{
    public enum ArenaTerrainMutationKindV01
    {
        CreateWall,
        CreateFloor,
        DestroyWall,
        DestroyFloor
    }
}
