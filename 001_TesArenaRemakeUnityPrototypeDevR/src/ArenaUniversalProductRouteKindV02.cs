/*
 * Lists product route kinds. Effect follows Campaign and takes the implicit value 6.
 */
namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    public enum ArenaUniversalProductRouteKindV02
    {
        Interaction = 0,
        Service = 1,
        Dialogue = 2,
        Quest = 3,
        Cinematic = 4,
        Campaign = 5,
        Effect,
    }
}
