using System;
using System.Collections.Generic;
using System.Linq;
using TesArenaRemake.Foundation.GameStart;

namespace TesArenaRemake.UnityPrototype.GameStart;

/// <summary>
/// The HUD's three vital meters and the default-palette colour each is drawn in (fatigue 26,
/// health 159, magicka or spell points 223). Validate checks that every vital has exactly one
/// channel and that no two channels share a colour.
/// </summary>
public static class ArenaVitalChannelRegistryV03
{
    public sealed record Channel(ArenaVitalIdV03 Vital, int PaletteIndex);

    public static IReadOnlyList<Channel> Channels { get; } = new[]
    {
        new Channel(ArenaVitalIdV03.Fatigue, 26),
        new Channel(ArenaVitalIdV03.Health, 159),
        new Channel(ArenaVitalIdV03.MagickaOrSpellPoints, 223),
    };

    public static void Validate()
    {
        foreach (ArenaVitalIdV03 vital in Enum.GetValues(typeof(ArenaVitalIdV03)))
        {
            if (Channels.Count(value => value.Vital == vital) != 1)
                throw new InvalidOperationException("VITAL_CHANNEL_REGISTRY_INVALID:" + vital);
        }
        if (Channels.Select(value => value.PaletteIndex).Distinct().Count() != Channels.Count)
            throw new InvalidOperationException("VITAL_CHANNEL_REGISTRY_COLOUR_SHARED");
    }
}
