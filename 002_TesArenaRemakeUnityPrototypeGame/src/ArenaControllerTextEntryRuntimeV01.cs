/*
 * Supplies the key lists, cursor movement and text-editing rules for an on-screen keyboard. Keys
 * picks one of three fixed lists. MoveSelection moves a cursor over that list laid out row by row
 * in a given number of columns. ApplyKey turns the chosen key string into an edit of the current
 * text, or into a submit or cancel signal. No state is kept between calls; the key arrays are
 * built once and only read afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TesArenaRemake.UnityPrototype.GameStart;

/// <summary>
/// Shared deterministic selection and mutation rules for the ported Arena
/// title text screens.
/// </summary>
public static class ArenaControllerTextEntryRuntimeV01
{
    /// <summary>
    /// Command keys sit in the same lists as the single-character keys, and ApplyKey tells them
    /// apart by exact, case-sensitive string match.
    /// </summary>
    public const string BackKey = "BACK";
    public const string SubmitKey = "DONE";
    public const string CancelKey = "CANCEL";
    public const string SpaceKey = "SPACE";

    /// <summary>
    /// Holds 26 letters, 10 digits, then SPACE, ".", "-", "'", BACK, DONE and CANCEL, which is 43
    /// entries, so CANCEL is last at index 42.
    /// </summary>
    private static readonly string[] FullKeys =
            "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789"
                .Select(static value => value.ToString()).Concat([SpaceKey, ".", "-", "'", BackKey, SubmitKey, CancelKey])
                .ToArray();

    private static readonly string[] FullKeysWithoutCancel = FullKeys.Where(static value => value != CancelKey).ToArray();
    private static readonly string[] NumericKeys = "0123456789".Select(static value => value.ToString()).Concat([BackKey, SubmitKey, CancelKey]).ToArray();

    /// <summary>
    /// The numeric list ignores canCancel and always includes CANCEL.
    /// </summary>
    public static IReadOnlyList<string> Keys(bool numeric, bool canCancel) =>
        numeric ? NumericKeys : canCancel ? FullKeys : FullKeysWithoutCancel;

    public static int MoveSelection(
        int selected,
        int horizontal,
        int vertical,
        int keyCount,
        int columns)
    {
        if (keyCount <= 0)
            throw new ArgumentOutOfRangeException(nameof(keyCount));
        if (columns <= 0)
            throw new ArgumentOutOfRangeException(nameof(columns));

        // An out-of-range cursor is first pulled back into 0..keyCount-1, so a stale index still
        // yields a valid key.
        selected = Math.Clamp(selected, 0, keyCount - 1);
        if (horizontal != 0)
            return (selected + Math.Sign(horizontal) + keyCount) % keyCount;
        if (vertical == 0)
            return selected;

        // Row count is the ceiling of keyCount/columns. For example, 43 keys in 10 columns gives 5
        // rows. Moving down from 38 (row 3, column 8) targets 48, which is clamped to 42 because
        // the last row is short. Moving up from row 0 wraps to the last row.
        var rows = (keyCount + columns - 1) / columns;
        var row = selected / columns;
        var column = selected % columns;
        var targetRow = (row + Math.Sign(vertical) + rows) % rows;
        return Math.Min(targetRow * columns + column, keyCount - 1);
    }

    public static ArenaControllerTextEntryActionV01 ApplyKey(
        string? current,
        string key,
        int maximumLength,
        bool numeric,
        bool lettersAndSpaceOnly,
        out string updated)
    {
        // Null text is treated as empty, and updated starts as the unchanged text so every early
        // return leaves it valid.
        current ??= "";
        updated = current;

        if (maximumLength < 0)
            throw new ArgumentOutOfRangeException(nameof(maximumLength));
        // Submit and cancel leave the text untouched and skip the length and character filters.
        if (key == SubmitKey)
            return ArenaControllerTextEntryActionV01.Submit;
        if (key == CancelKey)
            return ArenaControllerTextEntryActionV01.Cancel;
        if (key == BackKey)
        {
            if (current.Length == 0)
                return ArenaControllerTextEntryActionV01.None;
            // Back removes the final UTF-16 char. On empty text it reports None instead of
            // Changed.
            updated = current[..^1];
            return ArenaControllerTextEntryActionV01.Changed;
        }

        var insert = key == SpaceKey
            ? " "
            : key;
        // Any other multi-character key is ignored, and a maximumLength of 0 blocks all typing.
        if (insert.Length != 1 || current.Length >= maximumLength)
            return ArenaControllerTextEntryActionV01.None;
        var value = insert[0];
        if (numeric && (value < '0' || value > '9'))
            return ArenaControllerTextEntryActionV01.None;
        // With lettersAndSpaceOnly, digits and the ".", "-" and "'" keys are rejected.
        if (lettersAndSpaceOnly && value != ' ' && !char.IsLetter(value))
            return ArenaControllerTextEntryActionV01.None;

        updated = current + value;
        return ArenaControllerTextEntryActionV01.Changed;
    }
}
