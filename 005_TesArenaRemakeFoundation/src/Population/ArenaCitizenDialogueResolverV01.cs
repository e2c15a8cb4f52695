using System;
using System.Collections.Generic;
using System.Text;

namespace TesArenaRemake.Foundation.Population;

/// <summary>
/// Replaces the %-tokens of a dialogue line with the context's values. A token is '%' followed by
/// letters; when the letters run on (as in "%cns"), the longest known token at the start wins and
/// the rest stays text. Unknown tokens are left in the text and listed.
/// </summary>
public sealed class ArenaCitizenDialogueResolverV01
{
    public (string Text, IReadOnlyList<string> UnresolvedTokens) Resolve(string source, ArenaCitizenDialogueContextV01 context)
    {
        if (source == null) throw new ArgumentNullException(nameof(source));
        if (context == null) throw new ArgumentNullException(nameof(context));
        var text = new StringBuilder(source.Length);
        var unresolved = new List<string>();
        int index = 0;
        while (index < source.Length)
        {
            char current = source[index];
            int end = index + 1;
            while (current == '%' && end < source.Length && char.IsAsciiLetter(source[end])) end++;
            if (current != '%' || end == index + 1)
            {
                text.Append(current);
                index++;
                continue;
            }

            bool replaced = false;
            for (int length = end - index; length >= 2; length--)
            {
                if (context.TryGetValue(source.Substring(index, length), out string value))
                {
                    text.Append(value);
                    index += length;
                    replaced = true;
                    break;
                }
            }
            if (!replaced)
            {
                unresolved.Add(source.Substring(index, end - index));
                text.Append(source, index, end - index);
                index = end;
            }
        }
        return (text.ToString(), unresolved);
    }
}
