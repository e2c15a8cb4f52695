namespace TesArenaRemake.Foundation.RpgSystems;

/// <summary>
/// One subtype of a spellmaker effect: its original name and description template.
/// </summary>
public sealed class ArenaSpellmakerSubtypeDefinitionV01
{
    public int DescriptionTemplateId { get; set; }
    public string FormulaId { get; set; } = "";
    public ushort MinimumTarget { get; set; }
    public byte OriginalId { get; set; }
    public string OriginalName { get; set; } = "";
}
