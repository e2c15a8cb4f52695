namespace TesArenaRemake.Foundation.GameStart;

/// <summary>
/// One retail DOS inventory row with its collection slot, decoded fields and raw record bytes.
/// </summary>
public sealed record ArenaDosInventoryItemV01(
    int SlotIndex,
    byte SlotId,
    ushort Weight,
    byte HandsOrCharges,
    byte Parameter1,
    byte Parameter2,
    ushort Condition,
    ushort MaximumCondition,
    uint Price,
    byte Flags,
    byte X,
    byte Material,
    byte Y,
    byte Attribute,
    byte[] RawRecord)
{
    /// <summary>
    /// Flags packs single bits and two 2-bit fields; bit 0 is HasMaterial below.
    /// </summary>
    public bool Equipped => (Flags & 0x80) != 0;
    public bool InUse => (Flags & 0x40) != 0;
    public bool NotIdentified => (Flags & 0x02) != 0;
    /// <summary>
    /// Bits 2-3 give a class value of 0..3, e.g. Flags 0x0C gives 3.
    /// </summary>
    public int ItemClass => (Flags >> 2) & 0x03;
    /// <summary>
    /// Bits 4-5 give a subtype value of 0..3 that is independent of the class bits.
    /// </summary>
    public int ItemSubtype => (Flags >> 4) & 0x03;

    /// <summary>
    /// Flag bit 0 marks that the row carries a material.
    /// </summary>
    public bool HasMaterial => (Flags & 0x01) != 0;
}
