namespace TesArenaRemake.Foundation.RpgSystems;

/// <summary>
/// The outcome of one spell on one recipient: the resolution, the magicka the cast cost, the
/// recipient's direct health change (negative for damage), how many effects took hold, the radius
/// of a launched light (0 when none) and a telemetry code.
/// </summary>
public sealed class ArenaCastResultV01
{
    public ArenaEffectResolutionV01 Resolution { get; set; }
    public byte SpellId { get; set; }
    public int MagickaCost { get; set; }
    public int DirectHealthDelta { get; set; }
    public int EffectsApplied { get; set; }
    public ushort WorldLightRadiusSourceUnits { get; set; }
    public string Telemetry { get; set; } = "";
}
