namespace TesArenaRemake.Foundation.Population;

/// <summary>
/// What the street simulation knows about this tick: whether citizens move at all, the ticks a
/// panic lasts, whether the street is hostile, and whether the player holds a drawn weapon or is
/// invisible.
/// </summary>
public readonly record struct ArenaCitizenControlV01(
    bool MovementEnabled,
    int PanicTicks,
    bool Hostile,
    bool PlayerWeaponDrawn,
    bool PlayerInvisible);
