using System;
using System.Collections.Generic;

namespace TesArenaRemake.Foundation.PlayableRuntime;

/// <summary>
/// The value fields of the in-game character sheet (CHARSTAT), right-aligned: the attributes in
/// their rows 8 pixels apart from y 48, the derived values beside them, and the vitals, gold,
/// experience and level in the lower block at x 39.
/// </summary>
public static class ArenaInGameCharacterSheetFieldRegistryV01
{
    public sealed record Field(
        ArenaInGameCharacterSheetFieldIdV01 FieldId,
        ArenaInGameCharacterSheetNativeRectV01 ValueRectangle,
        ArenaInGameCharacterSheetTextAlignmentV01 HorizontalAlignment);

    /// <summary>
    /// Built once, when the type is initialised. Nothing else here writes to it afterwards.
    /// </summary>
    private static readonly Dictionary<ArenaInGameCharacterSheetFieldIdV01, Field> Fields = Build();

    /// <summary>
    /// An id with no entry throws rather than returning null.
    /// </summary>
    public static Field ById(ArenaInGameCharacterSheetFieldIdV01 id) =>
        Fields.TryGetValue(id, out var field) ? field : throw new KeyNotFoundException("CHARACTER_SHEET_FIELD_UNKNOWN:" + id);

    /// <summary>Every field lies inside the 320 × 200 screen.</summary>
    public static void Validate()
    {
        foreach (var field in Fields.Values)
        {
            var r = field.ValueRectangle;
            // The right and bottom edges may equal 320 and 200, since X + Width is one past the
            // last pixel.
            if (r.Width <= 0 || r.Height <= 0 || r.X < 0 || r.Y < 0 || r.X + r.Width > 320 || r.Y + r.Height > 200)
                throw new InvalidOperationException("CHARACTER_SHEET_FIELD_OUTSIDE_SCREEN:" + field.FieldId);
        }
    }

    private static Dictionary<ArenaInGameCharacterSheetFieldIdV01, Field> Build()
    {
        var fields = new Dictionary<ArenaInGameCharacterSheetFieldIdV01, Field>();
        // Every field is 8 pixels high and right-aligned. A repeated id overwrites the earlier
        // entry instead of throwing.
        void Add(ArenaInGameCharacterSheetFieldIdV01 id, int x, int y, int width) =>
            fields[id] = new Field(id, new ArenaInGameCharacterSheetNativeRectV01(x, y, width, 8), ArenaInGameCharacterSheetTextAlignmentV01.Right);
        var attributes = new[]
        {
            ArenaInGameCharacterSheetFieldIdV01.Strength, ArenaInGameCharacterSheetFieldIdV01.Intelligence,
            ArenaInGameCharacterSheetFieldIdV01.Willpower, ArenaInGameCharacterSheetFieldIdV01.Agility,
            ArenaInGameCharacterSheetFieldIdV01.Speed, ArenaInGameCharacterSheetFieldIdV01.Endurance,
            ArenaInGameCharacterSheetFieldIdV01.Personality, ArenaInGameCharacterSheetFieldIdV01.Luck,
        };
        // Rows are 8 pixels apart: Strength at y 48, Luck at y 48 + 7 × 8 = 104.
        for (int row = 0; row < attributes.Length; row++) Add(attributes[row], 25, 48 + row * 8, 13);
        Add(ArenaInGameCharacterSheetFieldIdV01.Damage, 66, 48, 19);
        Add(ArenaInGameCharacterSheetFieldIdV01.MaximumHealth, 139, 48, 25);
        Add(ArenaInGameCharacterSheetFieldIdV01.Magicka, 66, 56, 40);
        Add(ArenaInGameCharacterSheetFieldIdV01.MagicResist, 66, 64, 19);
        Add(ArenaInGameCharacterSheetFieldIdV01.ToHit, 66, 72, 19);
        Add(ArenaInGameCharacterSheetFieldIdV01.ToDefend, 139, 72, 25);
        Add(ArenaInGameCharacterSheetFieldIdV01.RestHealthRegeneration, 66, 88, 19);
        Add(ArenaInGameCharacterSheetFieldIdV01.FatigueRecoveryAndMinimum, 139, 88, 25);
        Add(ArenaInGameCharacterSheetFieldIdV01.Charisma, 66, 96, 19);
        // In the lower block, Health, Fatigue and Gold are 8 pixels apart (127, 135, 143).
        // Experience and Level sit at 158 and 167.
        Add(ArenaInGameCharacterSheetFieldIdV01.Health, 39, 127, 43);
        Add(ArenaInGameCharacterSheetFieldIdV01.Fatigue, 39, 135, 43);
        Add(ArenaInGameCharacterSheetFieldIdV01.Gold, 39, 143, 43);
        Add(ArenaInGameCharacterSheetFieldIdV01.Experience, 39, 158, 43);
        Add(ArenaInGameCharacterSheetFieldIdV01.Level, 39, 167, 43);
        return fields;
    }
}
