namespace TesArenaRemake.UnityPrototype.GameStart
{
    /// <summary>What decides whether the world map may open: where the player is and what is around.</summary>
    public sealed class ArenaWorldMapAccessContextV02
    {
        public bool SourceLocationPermitsTravel { get; init; }
        public bool HostileNearby { get; init; }
        public bool PlayerInWater { get; init; }
        public bool OnBoat { get; init; }
    }
}
