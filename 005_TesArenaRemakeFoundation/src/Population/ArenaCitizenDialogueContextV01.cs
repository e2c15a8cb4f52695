using System;
using System.Collections.Generic;

namespace TesArenaRemake.Foundation.Population;

/// <summary>
/// Values for the %-tokens of one dialogue line: the player's name and gender, the random
/// generator of the conversation and each set token with its optional gender. %pcn and %pcf
/// (the player's full and first name) come from PlayerFullName unless set explicitly.
/// </summary>
public sealed class ArenaCitizenDialogueContextV01
{
    private readonly Dictionary<string, string> values = new(StringComparer.Ordinal);
    private readonly Dictionary<string, ArenaCitizenDialogueGenderV01> genders = new(StringComparer.Ordinal);

    public ArenaCitizenDialogueContextV01(string playerFullName, ArenaCitizenDialogueGenderV01 playerGender, ArenaCitizenRngV01 rng)
    {
        if (string.IsNullOrWhiteSpace(playerFullName)) throw new ArgumentException("Player name is required.", nameof(playerFullName));
        PlayerFullName = playerFullName;
        PlayerGender = playerGender;
        Rng = rng ?? throw new ArgumentNullException(nameof(rng));
    }

    public string PlayerFullName { get; }
    public ArenaCitizenDialogueGenderV01 PlayerGender { get; }
    public ArenaCitizenRngV01 Rng { get; }
    public ArenaCitizenDialogueGenderV01 InitialDialogueGender { get; init; } = ArenaCitizenDialogueGenderV01.Neuter;
    public IReadOnlyDictionary<string, string> Values => values;
    public IReadOnlyDictionary<string, ArenaCitizenDialogueGenderV01> Genders => genders;

    /// <summary>
    /// Sets a token such as "%cn"; a token must start with '%' and have a non-null value. A null
    /// gender removes any gender set before. Returns this context, so calls can be chained.
    /// </summary>
    public ArenaCitizenDialogueContextV01 Set(string token, string value, ArenaCitizenDialogueGenderV01? gender = null)
    {
        if (string.IsNullOrEmpty(token) || token.Length < 2 || token[0] != '%') throw new ArgumentException("Dialogue token must start with '%'.", nameof(token));
        values[token] = value ?? throw new ArgumentNullException(nameof(value));
        if (gender.HasValue) genders[token] = gender.Value;
        else genders.Remove(token);
        return this;
    }

    /// <summary>
    /// The value of a token: a set value first, then the player-name tokens.
    /// </summary>
    public bool TryGetValue(string token, out string value)
    {
        if (values.TryGetValue(token, out value)) return true;
        if (token == "%pcn")
        {
            value = PlayerFullName;
            return true;
        }
        if (token == "%pcf")
        {
            value = PlayerFullName.Split(' ', StringSplitOptions.RemoveEmptyEntries)[0];
            return true;
        }
        value = null;
        return false;
    }
}
