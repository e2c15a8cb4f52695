/*
 * Reports the player's light radius from the last unexpired player-light effect in the global
 * state, or a fixed radius when there is none or the state is null.
 */
using System.Linq;

namespace TesArenaRemake.Foundation.RpgSystems;

public static class ArenaLightRuntimeV01
{
  public const int NormalEndRadiusSourceUnits = 320;

  public static bool IsActive(ArenaGlobalRpgStateV01 state)
  {
    return ActiveLight(state) is not null;
  }

  public static int EndRadiusSourceUnits(ArenaGlobalRpgStateV01 state)
  {
    ArenaActiveSpellEffectV01? light = ActiveLight(state);
    // For example, magnitude 3 gives (3 << 8) + 512 = 1280.
    return light is null
        ? NormalEndRadiusSourceUnits
        : (ushort)((light.Magnitude << 8) + 512);
  }

  private static ArenaActiveSpellEffectV01? ActiveLight(ArenaGlobalRpgStateV01? state)
  {
    return state?.ActiveEffects.LastOrDefault(value =>
        value.EffectId is 17 &&
        value.RemainingTicks > 0 &&
        value.SourceKind == "ORIGINAL_PLAYER_LIGHT");
  }
}
