/*
 * Serializable intoxication data: a recent-drink timer and count, an effect sequence counter, and
 * a list of effect records, each with a strength, remaining minutes and whether its primary step
 * was applied.
 */
namespace TesArenaRemake.Foundation.RpgSystems;

public sealed class ArenaIntoxicationEffectV01
{
    public string InstanceId { get; set; } = "";
    public byte SourceDrinkOriginalId { get; set; }
    public byte Strength { get; set; }
    public int RemainingMinutes { get; set; }
    public int MinutesUntilPrimary { get; set; } = 1;
    public bool PrimaryApplied { get; set; }
}

public sealed class ArenaIntoxicationStateV01
{
    public byte RecentDrinkTimerMinutes { get; set; }
    public byte RecentDrinkCount { get; set; }
    public long EffectSequence { get; set; }
    public System.Collections.Generic.List<ArenaIntoxicationEffectV01> ActiveEffects { get; set; } =
        new();
    /// <summary>
    /// This value is computed from the list and skipped by JSON, so it cannot disagree with
    /// ActiveEffects after loading.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool Active => ActiveEffects.Count != 0;
}
