namespace TesArenaRemake.Foundation.PlayableRuntime;

/// <summary>
/// Collision that blocks nothing and has no doors: every point is free and every line is clear.
/// The player's melee strike uses it once its recipients have already been chosen by range and
/// sight in the scene.
/// </summary>
public sealed class ArenaOpenCollision : IArenaRuntimeCollision
{
    public bool Blocks(ArenaPoint2 point) => false;

    public bool IsDoor(ArenaPoint2 point) => false;

    public void RequestDoorOpen(ArenaPoint2 point)
    {
    }

    public bool HasLineOfEffect(ArenaPoint2 source, ArenaPoint2 target) => true;
}
