/*
 * Serializable pending door-spell data: open chance, caster level, wizard-lock level and
 * refundable magicka.
 */
namespace TesArenaRemake.Foundation.RpgSystems;

public sealed class ArenaPendingDoorSpellV01
{
    public ushort OpenChance { get; set; }
    public ushort OpenCasterLevel { get; set; }
    public ushort WizardLockLevel { get; set; }
    public int RefundableMagicka { get; set; }
    /// <summary>
    /// This is excluded from JSON. It is true when OpenChance or WizardLockLevel is nonzero; for
    /// example, 0 and 3 give true.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool Active => OpenChance != 0 || WizardLockLevel != 0;
}
