/*
 * Names the world map buttons Travel, Search and Exit, with None as the first value.
 */
namespace TesArenaRemake.UnityPrototype.GameStart;

public enum ArenaSourceWorldMapButtonV01
{
    None,
    Travel,
    Search,
    Exit
}
