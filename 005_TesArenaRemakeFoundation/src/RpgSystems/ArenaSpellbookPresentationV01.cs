/*
 * Parses numbered description templates from text and expands one spell effect slot into readable
 * text. DescribeEffect takes the dictionary that ParseEffectTemplates builds. It resolves the
 * slot's subtype through EffectSubtype, looks up that subtype's template, and replaces percent
 * tokens with slot parameters, words chosen by spell flags, or subject names from the registry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace TesArenaRemake.Foundation.RpgSystems;

public static class ArenaSpellbookPresentationV01
{
  public static IReadOnlyDictionary<int, string> ParseEffectTemplates(string sourceText)
  {
    Dictionary<int, string> result = new();
    using StringReader reader = new(sourceText);
    int id = -1;
    for (string? line = reader.ReadLine(); line is not null; line = reader.ReadLine())
    {
      if (line.StartsWith('#'))
      {
        // A '#' line starts a new template. An unparsable or negative id sets id below zero, so
        // the lines that follow are dropped until the next valid header.
        id = int.TryParse(line[1..].Trim(), out int value) ? value : -1;
        if (id >= 0 && !result.TryAdd(id, ""))
          throw new InvalidDataException("DUPLICATE_SPELL_DESCRIPTION_TEMPLATE");
        continue;
      }
      // Continuation lines are joined with single spaces, so "Cures" followed by "%c." becomes
      // "Cures %c.".
      if (id >= 0) result[id] = (result[id] + " " + line.Trim()).Trim();
    }

    // Ids 0 through 42 must all be present, and any extra ids are kept.
    if (Enumerable.Range(0, 43).Any(id => !result.ContainsKey(id)))
      throw new InvalidDataException("INCOMPLETE_ORIGINAL_SPELL_DESCRIPTION_TEXT");
    return result;
  }

  public static string DescribeEffect(
      ArenaGlobalRpgRegistryV01 registry,
      ArenaSpellDefinitionV01 spell,
      ArenaSpellEffectSlotV01 effect,
      IReadOnlyDictionary<int, string> templates)
  {
    ArenaSpellmakerSubtypeDefinitionV01 subtype = EffectSubtype(registry, effect);
    if (!templates.TryGetValue(subtype.DescriptionTemplateId, out string? template))
      throw new InvalidDataException("ORIGINAL_SPELL_DESCRIPTION_TEMPLATE_MISSING");

    ushort[] values =
    [
      effect.P0, effect.P1, effect.P2, effect.P3, effect.P4, effect.P5
    ];

    StringBuilder result = new();
    for (int index = 0; index < template.Length; index++)
    {
      if (template[index] != '%' || index + 1 >= template.Length)
      {
        result.Append(template[index]);
        continue;
      }

      char token = template[++index];
      if (token is >= '0' and <= '5')
      {
        // For example, %2 with P2 = 15 appends "15".
        result.Append(values[token - '0']);
      }
      else
      {
        result.Append(token switch
        {
          '%' => "%",
          'a' => "1",
          'b' => (spell.BehaviorFlagsHigh & 1) is not 0 ? "not" : "",
          'c' => SelectedSubject(registry, effect, subtype),
          'e' => (spell.BehaviorFlagsLow & 64) is not 0 ? "party" : "caster",
          'f' => (spell.BehaviorFlagsLow & 128) is not 0 ? "is a projectile" : "follows the caster",
          _ => throw new InvalidDataException("UNKNOWN_ORIGINAL_SPELL_DESCRIPTION_TOKEN:" + token)
        });
      }
    }

    // Collapses runs of whitespace, such as the gap left when %b expands to an empty string.
    return Regex.Replace(result.ToString(), @"\s+", " ").Trim();
  }

  public static ArenaSpellmakerSubtypeDefinitionV01 EffectSubtype(
      ArenaGlobalRpgRegistryV01 registry,
      ArenaSpellEffectSlotV01 effect)
  {
    ArenaEffectDefinitionV01 definition = registry.Effect(effect.EffectId);
    // Subtype 255 becomes 0 only when the effect has exactly one subtype. Otherwise 255 is passed
    // on unchanged.
    byte subtype = effect.Subtype is 255 && definition.Subtypes.Count is 1
        ? (byte)0
        : effect.Subtype;
    return ArenaSpellmakerRuntimeV01.Subtype(registry, effect.EffectId, subtype);
  }

  private static string SelectedSubject(
      ArenaGlobalRpgRegistryV01 registry,
      ArenaSpellEffectSlotV01 effect,
      ArenaSpellmakerSubtypeDefinitionV01 subtype)
  {
    if (effect.EffectId == 13)
    {
      // The high nibble picks the effect that names the subject, and the low nibble picks its
      // subtype. For example, 0x25 gives subtype 5 of effect 12.
      byte effectId = (effect.AuxiliarySelector >> 4) switch
      {
        2 => 12,
        3 => 9,
        _ => 10
      };
      byte subject = (byte)(effect.AuxiliarySelector & 0x0f);
      return ArenaSpellmakerRuntimeV01.Subtype(registry, effectId, subject).OriginalName;
    }
    if (effect.EffectId == 12 && effect.Subtype == 3)
      return ArenaSpellmakerRuntimeV01.Subtype(registry, 9, (byte)(effect.AuxiliarySelector & 0x0f)).OriginalName;
    return subtype.OriginalName;
  }
}
