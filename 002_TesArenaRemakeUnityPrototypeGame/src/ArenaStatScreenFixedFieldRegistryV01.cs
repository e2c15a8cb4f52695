/*
 * Builds, at type initialization, one table from stat-screen field ids to their fields, and
 * answers lookups from it. Build first gives each attribute row's field id the row's own value
 * rectangle, then places the derived ids on nine fixed rectangles, several ids sharing each. Every
 * entry becomes a right-aligned CHARFNT field. ById and ByAttribute read the table. Validate walks
 * the whole field-id enum, so an id with no place, or a place off the screen, fails there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.RpgSystems;

namespace TesArenaRemake.UnityPrototype.GameStart;

/// <summary>
/// The value fields of the character statistics screen, all right-aligned in CHARFNT. Attribute
/// values stand in the attribute rows; each derived value stands beside the attribute it comes
/// from (first column x 66, second column x 139); several field ids name the same place.
/// </summary>
public static class ArenaStatScreenFixedFieldRegistryV01
{
    private const string Font = "CHARFNT";
    private static readonly ArenaNativeRectV01 Damage = new(66, 48, 19, 8);
    private static readonly ArenaNativeRectV01 MaximumHealthRect = new(139, 48, 25, 8);
    private static readonly ArenaNativeRectV01 Magicka = new(66, 56, 19, 8);
    private static readonly ArenaNativeRectV01 MagicDefence = new(66, 64, 19, 8);
    private static readonly ArenaNativeRectV01 ToHit = new(66, 72, 19, 8);
    private static readonly ArenaNativeRectV01 ToDefend = new(139, 72, 25, 8);
    private static readonly ArenaNativeRectV01 HealthHeal = new(66, 88, 19, 8);
    private static readonly ArenaNativeRectV01 HealModifierRect = new(139, 88, 25, 8);
    private static readonly ArenaNativeRectV01 CharismaRect = new(66, 96, 19, 8);

    /// <summary>
    /// Static initializers run in textual order, so this must stay below the rectangle fields;
    /// declared above them, Build would read default rectangles.
    /// </summary>
    private static readonly Dictionary<ArenaStatScreenFieldIdV01, ArenaStatScreenFieldV01> Fields = Build();

    /// <summary>
    /// An id that neither an attribute row nor a Place call covers has no entry and throws here.
    /// </summary>
    public static ArenaStatScreenFieldV01 ById(ArenaStatScreenFieldIdV01 id) =>
        Fields.TryGetValue(id, out var field) ? field : throw new KeyNotFoundException("STAT_SCREEN_FIELD_UNKNOWN:" + id);

    /// <summary>
    /// An attribute named X maps to the field id AttributeX; Enum.Parse throws if that id does not
    /// exist.
    /// </summary>
    public static ArenaStatScreenFieldV01 ByAttribute(ArenaAttributeIdV01 attribute) =>
        ById((ArenaStatScreenFieldIdV01)Enum.Parse(typeof(ArenaStatScreenFieldIdV01), "Attribute" + attribute));

    /// <summary>Every field id has a field, and every field fits the 320 × 200 screen.</summary>
    public static void Validate()
    {
        // Checking every enum value makes a newly added id without a place fail at validation
        // rather than at draw time.
        foreach (ArenaStatScreenFieldIdV01 id in Enum.GetValues(typeof(ArenaStatScreenFieldIdV01)))
        {
            var field = ById(id);
            var r = field.ValueRectangle;
            // For example, a rectangle at X 310 with width 19 ends at 329, past 320, and is
            // refused.
            if (r.Width <= 0 || r.Height <= 0 || r.X < 0 || r.Y < 0 || r.X + r.Width > 320 || r.Y + r.Height > 200)
                throw new InvalidOperationException("STAT_SCREEN_FIELD_OUTSIDE_SCREEN:" + id);
        }
    }

    private static Dictionary<ArenaStatScreenFieldIdV01, ArenaStatScreenFieldV01> Build()
    {
        var places = new Dictionary<ArenaStatScreenFieldIdV01, ArenaNativeRectV01>();
        // Attribute rows go in first; a later Place call for the same id would overwrite the row's
        // rectangle.
        foreach (var row in ArenaAttributeNativeRowRegistryV03.Rows)
            places[(ArenaStatScreenFieldIdV01)Enum.Parse(typeof(ArenaStatScreenFieldIdV01), "Attribute" + row.AttributeId)] = row.ValueRectangle;
        // Later assignments overwrite earlier ones, so the last Place naming an id decides its
        // rectangle.
        void Place(ArenaNativeRectV01 rectangle, params ArenaStatScreenFieldIdV01[] ids)
        {
            foreach (var id in ids) places[id] = rectangle;
        }
        Place(Damage, ArenaStatScreenFieldIdV01.DerivedDamage, ArenaStatScreenFieldIdV01.StrengthDamageModifier, ArenaStatScreenFieldIdV01.AttackValue);
        Place(MaximumHealthRect, ArenaStatScreenFieldIdV01.DerivedMaxHits, ArenaStatScreenFieldIdV01.MaximumHealth, ArenaStatScreenFieldIdV01.MaximumHits);
        Place(Magicka, ArenaStatScreenFieldIdV01.DerivedSpellPoints, ArenaStatScreenFieldIdV01.MaximumMagicka, ArenaStatScreenFieldIdV01.SpellPoints);
        Place(MagicDefence, ArenaStatScreenFieldIdV01.DerivedMagicDefense, ArenaStatScreenFieldIdV01.MagicDefence, ArenaStatScreenFieldIdV01.MagicDefense);
        Place(ToHit, ArenaStatScreenFieldIdV01.DerivedToHit, ArenaStatScreenFieldIdV01.ToHitChance, ArenaStatScreenFieldIdV01.ToHitValue);
        Place(ToDefend, ArenaStatScreenFieldIdV01.DerivedToDefend, ArenaStatScreenFieldIdV01.DefendChance, ArenaStatScreenFieldIdV01.ToDefendValue);
        Place(HealthHeal, ArenaStatScreenFieldIdV01.DerivedHealthHeal, ArenaStatScreenFieldIdV01.DamageModifier, ArenaStatScreenFieldIdV01.HealthHealValue);
        Place(HealModifierRect, ArenaStatScreenFieldIdV01.DerivedHealModifier, ArenaStatScreenFieldIdV01.HealRate, ArenaStatScreenFieldIdV01.HealModifier);
        Place(CharismaRect, ArenaStatScreenFieldIdV01.DerivedCharisma, ArenaStatScreenFieldIdV01.Charisma);
        // The key is repeated as FieldId, so each field knows its own id.
        return places.ToDictionary(pair => pair.Key,
            pair => new ArenaStatScreenFieldV01(pair.Key, pair.Value, ArenaStatScreenTextAlignmentV01.Right, Font));
    }
}
