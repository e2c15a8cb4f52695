namespace TesArenaRemake.UnityPrototype.GameStart
{
    /// <summary>
    /// One planned journey: where it goes, how far and how long, and the world time before and
    /// after it. Nothing is committed until ArenaOriginalTravelRuntimeV03.Commit.
    /// </summary>
    public sealed class ArenaOriginalTravelPlanV03
    {
        public string TransactionId { get; init; } = "";
        public string OriginLocationId { get; init; } = "";
        public string DestinationLocationId { get; init; } = "";
        public string DestinationMapId { get; init; } = "";
        public string DestinationArrivalAnchorId { get; init; } = "";
        public string DestinationSourceName { get; init; } = "";
        public int DistanceKilometers { get; init; }
        public int FinalTravelDays { get; init; }
        public int MinutesAdvanced { get; init; }
        public long ExpectedWorldMinutes { get; init; }
        public long ProjectedWorldMinutes { get; init; }
    }
}
