/*
 * Names four terrain changes: creating or destroying walls and floors.
 */
using TesArenaRemake.Foundation.GameStart;
namespace TesArenaRemake.Foundation
{
    public enum ArenaTerrainMutationKindV01 { CreateWall, CreateFloor, DestroyWall, DestroyFloor }
}
