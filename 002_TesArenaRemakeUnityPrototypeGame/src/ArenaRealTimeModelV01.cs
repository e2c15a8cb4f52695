namespace TesArenaRemake.UnityPrototype.GameStart;

/// <summary>Game-time units of the world clock.</summary>
public static class ArenaRealTimeModelV01
{
    public const int MinutesPerHour = 60;
}
