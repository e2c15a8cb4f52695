using TesArenaRemake.Foundation.RpgSystems;

namespace TesArenaRemake.Foundation.PlayableRuntime;

/// <summary>
/// What standing in water does to the player: a wet player cannot start an attack or an offensive
/// spell unless held above the water, and turns more slowly.
/// </summary>
public static class ArenaWaterPlayerAuthorityV01
{
    /// <summary>Plain choice: a wet player turns at half speed, whatever the race.</summary>
    public const float WetTurnMultiplier = 0.5f;

    /// <summary>Spells aimed at others are offensive; those on the caster alone are not.</summary>
    public static bool IsOffensiveSpellTarget(ArenaSpellTargetV01 target)
    {
        return target != ArenaSpellTargetV01.Caster
            && target != ArenaSpellTargetV01.CasterOnly
            && target != ArenaSpellTargetV01.Self
            && target != ArenaSpellTargetV01.DestroySentinel;
    }

    public static bool CanBeginPlayerOffense(bool wet, bool levitating)
    {
        return !wet || levitating;
    }

    public static float AnalogTurnMultiplier(int raceId, bool wet)
    {
        return wet ? WetTurnMultiplier : 1f;
    }

    public static float ClassicTurnMultiplier(int raceId, bool wet)
    {
        return wet ? WetTurnMultiplier : 1f;
    }
}
