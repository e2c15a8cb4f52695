using System;
using System.Collections.Generic;

namespace TesArenaRemake.Foundation.RpgSystems;

/// <summary>
/// Presentation rules of spells: which targets fly as projectiles, the twelve spell-effect
/// families (indexed like the hydrated projectile and explosion frame tables), the player overlay
/// of each element and the source timing and step lengths of a flying projectile.
/// </summary>
public static class ArenaSpellPresentationAuthorityV01
{
    /// <summary>Source units are 128 per Unity unit.</summary>
    private const double SourceUnitsPerUnityUnit = 128.0;

    /// <summary>
    /// Family codes name the hydrated folders Projectiles/CODE and Explosions/CODE. Plain choice:
    /// the codes are the family indices written as two digits, in table order.
    /// </summary>
    public static readonly IReadOnlyList<string> FamilyCodes = new[]
    {
        "00", "01", "02", "03", "04", "05", "06", "07", "08", "09", "10", "11"
    };

    /// <summary>One source frame is one PIT tick: 65536 / 1193182 s (about 18.2065 per second).</summary>
    public const double SourceFrameSeconds = 65536.0 / 1193182.0;

    /// <summary>Plain choice: a projectile moves 64 source units per substep (half a Unity unit).</summary>
    public const double ProjectileSubstepUnityUnits = 64.0 / SourceUnitsPerUnityUnit;

    /// <summary>Plain choice: a projectile starts one substep in front of the caster.</summary>
    public const double ProjectileSpawnOffsetUnityUnits = ProjectileSubstepUnityUnits;

    /// <summary>Ranged targets fly; caster, touch and whole-area targets resolve in place.</summary>
    public static bool UsesProjectile(ArenaSpellTargetV01 target)
    {
        return target == ArenaSpellTargetV01.Ranged
            || target == ArenaSpellTargetV01.AreaRanged
            || target == ArenaSpellTargetV01.AreaRangeExplosion
            || target == ArenaSpellTargetV01.TargetRange;
    }

    /// <summary>The five damage elements have a first-person overlay; the rest have none.</summary>
    public static bool HasPlayerOverlay(ArenaSpellElementV01 element)
    {
        return element == ArenaSpellElementV01.Fire
            || element == ArenaSpellElementV01.Cold
            || element == ArenaSpellElementV01.Poison
            || element == ArenaSpellElementV01.Shock
            || element == ArenaSpellElementV01.Magic;
    }

    /// <summary>
    /// The overlay is drawn over the whole 320x200 logical screen (plain choice: every overlay
    /// frame is a full logical screen).
    /// </summary>
    public static ArenaSpellOverlayGeometryV01 OverlayGeometry(ArenaSpellElementV01 element)
    {
        if (!HasPlayerOverlay(element))
            throw new ArgumentOutOfRangeException(nameof(element), element, "SPELL_ELEMENT_HAS_NO_PLAYER_OVERLAY");
        return new ArenaSpellOverlayGeometryV01(0, 0, 320, 200);
    }

    /// <summary>
    /// Picks the effect family of a cast and consumes one draw of the caster's seeded stream.
    /// Plain choice: elements without an overlay pick among all families; the five elements keep
    /// the family of their own index and draw to advance the stream like every other cast.
    /// </summary>
    public static int ConsumeFamilyIndex(ArenaSpellElementV01 element, ArenaGlobalRpgStateV01 caster)
    {
        if (caster == null) throw new ArgumentNullException(nameof(caster));
        var rng = new ArenaRpgRngV01(caster.RngState) { ConsumptionCount = caster.RngConsumptionCount };
        int drawn = rng.NextBelow(FamilyCodes.Count);
        caster.RngState = rng.State;
        caster.RngConsumptionCount = rng.ConsumptionCount;
        return HasPlayerOverlay(element) ? (int)element : drawn;
    }
}
