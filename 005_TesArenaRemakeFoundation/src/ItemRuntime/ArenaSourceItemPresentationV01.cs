/*
 * Builds the player-facing item name in a fixed order. A potion whose original id falls inside the
 * potion table takes a fixed name. Any other item first has a known quality swapped in for a
 * leading material word. An identified item with a magic-effect id then gets a suffix, which
 * MagicSuffix reads by parsing marker-prefixed id strings into indexes for the static tables. An
 * unrecognised or out-of-range id gives an empty suffix, so the name stays bare.
 */
using System;

namespace TesArenaRemake.Foundation.ItemRuntime;

/// <summary>
/// Player-facing item names: fixed potion names, a known quality replacing the
/// material prefix, and the suffix of an identified magic effect.
/// </summary>
public static class ArenaSourceItemPresentationV01
{
    /// <summary>True when the item carries a magic effect or is of a magical or charged family.</summary>
    public static bool HasMagicIdentity(
        ArenaItemInstanceV01 item,
        ArenaItemDefinitionV01 definition) =>
        !string.IsNullOrWhiteSpace(item.MagicEffectId) ||
        definition.Family is ArenaItemFamilyV01.MagicalItem or
            ArenaItemFamilyV01.ChargedItem;

    /// <summary>
    /// A charged or magical family counts here even when MagicEffectId is empty, so this can be
    /// true for an item that DisplayName shows with no suffix.
    /// </summary>
    public static bool IsIdentifiedMagic(
        ArenaItemInstanceV01 item,
        ArenaItemDefinitionV01 definition) =>
        item.Identified && HasMagicIdentity(item, definition);

    public static string DisplayName(
        ArenaItemInstanceV01 item,
        ArenaItemDefinitionV01 definition)
    {
        // This check runs before quality and magic, so a potion's name ignores both. For example,
        // OriginalItemId 2 gives "Potion of Healing"; a negative id or one of 15 or more falls
        // through to the general path.
        if (definition.Family == ArenaItemFamilyV01.Potion &&
            definition.OriginalItemId >= 0 &&
            definition.OriginalItemId < PotionNames.Length)
            return PotionNames[definition.OriginalItemId];
        string name = ApplyKnownQuality(definition.SourceName, item.QualityId);
        // An unidentified item still shows its quality but never its effect suffix.
        if (!item.Identified || string.IsNullOrWhiteSpace(item.MagicEffectId))
            return name;
        string suffix = MagicSuffix(item.MagicEffectId);
        // An empty suffix returns the name alone, which avoids a trailing space.
        return suffix.Length == 0 ? name : $"{name} {suffix}";
    }

    static string ApplyKnownQuality(string sourceName, string? qualityId)
    {
        // With no quality, the source name passes through unchanged, material included.
        if (string.IsNullOrWhiteSpace(qualityId)) return sourceName;
        string quality = SourceCase(qualityId);
        string baseName = sourceName;
        // The match needs the material followed by a space, and only the first match is stripped.
        // For example, quality "broken" on "Steel Sword" gives "Broken Sword". With no material
        // match, the quality is prefixed to the whole name.
        foreach (string material in MaterialNames)
            if (sourceName.StartsWith(material + " ", StringComparison.OrdinalIgnoreCase))
            {
                baseName = sourceName[(material.Length + 1)..];
                break;
            }
        return $"{quality} {baseName}";
    }

    /// <summary>
    /// This makes the first letter upper case and the rest lower case, so "bROKEN" becomes
    /// "Broken".
    /// </summary>
    static string SourceCase(string value) =>
        value.Length == 0 ? value : char.ToUpperInvariant(value[0]) + value[1..].ToLowerInvariant();

    static string MagicSuffix(string identity)
    {
        const string chargedMarker = "SOURCE-MAGIC-FAMILY-";
        if (identity.StartsWith(chargedMarker, StringComparison.OrdinalIgnoreCase))
        {
            int rowStart = identity.IndexOf(
                "-ROW-", chargedMarker.Length, StringComparison.OrdinalIgnoreCase);
            // The rowStart > marker-length test rejects an empty family token. For example,
            // "SOURCE-MAGIC-FAMILY-1-ROW-3" gives family 1 and row 3, which is "of Healing".
            if (rowStart > chargedMarker.Length &&
                int.TryParse(identity[chargedMarker.Length..rowStart], out int family) &&
                TryRow(identity, rowStart + 5, out int row) &&
                family is >= 0 and < 3 &&
                row is >= 0 && row < ChargedEffectSuffixes[family].Length)
                return ChargedEffectSuffixes[family][row];
            // Once the charged marker matches, a malformed rest gives an empty suffix, and the
            // other markers are not tried.
            return "";
        }
        // The first marker that matches with an in-range row wins.
        return TrySuffix(identity, "SOURCE-CONSTANT-EFFECT-", ConstantEffectSuffixes, out string suffix) ||
               TrySuffix(identity, "SOURCE-WEAPON-EFFECT-ROW-", WeaponEffectSuffixes, out suffix) ||
               TrySuffix(identity, "SOURCE-ALTERNATE-EFFECT-ROW-", AlternateEffectSuffixes, out suffix)
            ? suffix
            : "";
    }

    static bool TrySuffix(
        string identity,
        string marker,
        string[] suffixes,
        out string suffix)
    {
        suffix = "";
        if (!identity.StartsWith(marker, StringComparison.OrdinalIgnoreCase) ||
            !TryRow(identity, marker.Length, out int row) ||
            row < 0 ||
            row >= suffixes.Length)
            return false;
        suffix = suffixes[row];
        return true;
    }

    static bool TryRow(string identity, int start, out int row)
    {
        // The row token ends at the next hyphen or at the end of the string, so later segments are
        // ignored. An empty token fails to parse.
        int end = identity.IndexOf('-', start);
        string token = end < 0 ? identity[start..] : identity[start..end];
        return int.TryParse(token, out row);
    }

    /// <summary>
    /// The outer index is the family (0 to 2). The inner arrays have different lengths (15, 9 and
    /// 8), so the row is bounded by the chosen family's length.
    /// </summary>
    static readonly string[][] ChargedEffectSuffixes =
    {
        new[] {"of Wizard's Fire", "of Shocking", "of Curse", "of Far Silence",
               "of Poison Dart", "of Fireball", "of Ice Storm", "of Lightning",
               "of Pitfall", "of Fire Storm", "of Life Steal", "of Toxic Cloud",
               "of Paralyzation", "of Wildfire", "of Free Action"},
        new[] {"of Stamina", "of Sanctuary", "of Shielding", "of Healing",
               "of Levitation", "of Force Bolt", "of Force Wall", "of Silence",
               "of Passwall"},
        new[] {"of Light", "of Wanderlight", "of Wizard Lock", "of Opening",
               "of Healing", "of Cure Poison", "of Heal True", "of Purification"}
    };

    static readonly string[] ConstantEffectSuffixes = {
        "of Strength", "of Intelligence", "of Willpower", "of Agility",
        "of Speed", "of Endurance", "of Personality", "of Luck"
    };

    static readonly string[] WeaponEffectSuffixes = {
        "of Strength", "of Shock Resistance", "of Will", "of Agility",
        "of Speed", "of Endurance", "of Fire Resistance", "of Luck",
        "of Lightning", "of Frost Resistance", "of Passwall", "of Life Steal",
        "of Paralyzation", "of Firestorm"
    };

    static readonly string[] AlternateEffectSuffixes = {
        "of Strength", "of Intelligence", "of Willpower", "of Agility",
        "of Speed", "of Endurance", "of Personality", "of Luck",
        "of Jumping", "of Levitation", "of Passwall", "of Invisibility",
        "of Spell Reflection", "of Regeneration"
    };

    static readonly string[] PotionNames = {
        "Potion of Stamina", "Potion of Strength", "Potion of Healing",
        "Potion of Restore Power", "Potion of Resist Fire", "Potion of Resist Cold",
        "Potion of Resist Shock", "Potion of Cure Disease", "Potion of Heal True",
        "Potion of Levitation", "Potion of Resist Poison", "Potion of Free Action",
        "Potion of Cure Poison", "Potion of Invisibility", "Potion of Purification"
    };

    static readonly string[] MaterialNames = {
        "Iron", "Steel", "Silver", "Elven", "Dwarven",
        "Mithril", "Adamantium", "Ebony"
    };
}
