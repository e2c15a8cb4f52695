namespace TesArenaRemake.Foundation.RpgSystems;

/// <summary>
/// One item as the RPG rules see it: its category, type, artifact and quality, condition, armor
/// contribution and magic.
/// </summary>
public sealed class ArenaRpgItemStateV01
{
    public int ArmorContribution { get; set; }
    public int ArmorSubtype { get; set; }
    public byte? ArtifactId { get; set; }
    public bool Broken { get; set; }
    public ushort Charges { get; set; }
    public int CurrentCondition { get; set; }
    public bool Equipped { get; set; }
    public byte? ExplicitMagicEffectId { get; set; }
    public byte? ExplicitQualityId { get; set; }
    public byte Hands { get; set; }
    public bool Identified { get; set; }
    public string ItemId { get; set; } = "";
    public int? MagicEffectRowIndex { get; set; }
    public int MaximumCondition { get; set; }
    public ArenaRpgItemCategoryV01 OriginalCategory { get; set; }
    public byte OriginalTypeId { get; set; }
    public byte? ShieldType { get; set; }
    public string StableInstanceId { get; set; } = "";
}
