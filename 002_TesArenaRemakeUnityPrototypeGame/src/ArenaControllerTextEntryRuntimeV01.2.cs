/*
 * Supplies the key lists for an on-screen keyboard used for controller text entry, moves a
 * selection around those keys as a grid, and applies the chosen key to a string. A caller takes a
 * list from Keys, passes its count to MoveSelection as the cursor moves, and then gives the
 * selected key string to ApplyKey, which reports whether the text changed or the user submitted or
 * cancelled.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TesArenaRemake.UnityPrototype.GameStart
{
    public enum ArenaControllerTextEntryActionV01 { None, Changed, Submit, Cancel }

    public static class ArenaControllerTextEntryRuntimeV01
    {
        public const string BackKey = "BACK";
        public const string SubmitKey = "DONE";
        public const string CancelKey = "CANCEL";
        public const string SpaceKey = "SPACE";

        /// <summary>
        /// Holds 36 single-character letter and digit keys, then space, three punctuation keys and
        /// the three command keys: 43 entries, or 42 once cancel is filtered out.
        /// </summary>
        private static readonly string[] FullKeys = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789"
            .Select(value => value.ToString()).Concat(new[] { SpaceKey, ".", "-", "'", BackKey, SubmitKey, CancelKey }).ToArray();
        private static readonly string[] FullKeysWithoutCancel = FullKeys.Where(value => value != CancelKey).ToArray();
        private static readonly string[] NumericKeys = "0123456789".Select(value => value.ToString())
            .Concat(new[] { BackKey, SubmitKey, CancelKey }).ToArray();

        public static IReadOnlyList<string> Keys(bool numeric, bool canCancel) =>
            numeric ? NumericKeys : canCancel ? FullKeys : FullKeysWithoutCancel;

        /// <summary>
        /// A horizontal step wraps through the flat list and wins over vertical; vertical keeps the
        /// column and wraps rows, clamping into a short last row. With 43 keys and 10 columns there
        /// are 5 rows, so moving up from key 5 gives row 4, index 45, clamped to 42.
        /// </summary>
        public static int MoveSelection(int selected, int horizontal, int vertical, int keyCount, int columns)
        {
            if (keyCount <= 0) throw new ArgumentOutOfRangeException(nameof(keyCount));
            if (columns <= 0) throw new ArgumentOutOfRangeException(nameof(columns));
            selected = Math.Clamp(selected, 0, keyCount - 1);
            if (horizontal != 0) return (selected + Math.Sign(horizontal) + keyCount) % keyCount;
            if (vertical == 0) return selected;
            var rowCount = (keyCount + columns - 1) / columns;
            var row = selected / columns;
            var column = selected % columns;
            return Math.Min((row + Math.Sign(vertical) + rowCount) % rowCount * columns + column, keyCount - 1);
        }

        public static ArenaControllerTextEntryActionV01 ApplyKey(
            string current,
            string key,
            int maximumLength,
            bool numeric,
            bool lettersAndSpaceOnly,
            out string updated)
        {
            // Submit and cancel return before any length or character check, and leave the text
            // unchanged.
            current ??= "";
            updated = current;
            if (maximumLength < 0) throw new ArgumentOutOfRangeException(nameof(maximumLength));
            if (key == SubmitKey) return ArenaControllerTextEntryActionV01.Submit;
            if (key == CancelKey) return ArenaControllerTextEntryActionV01.Cancel;
            if (key == BackKey)
            {
                if (current.Length == 0) return ArenaControllerTextEntryActionV01.None;
                updated = current[..^1];
                return ArenaControllerTextEntryActionV01.Changed;
            }

            var text = key == SpaceKey ? " " : key;
            // The space key maps to one space, and any other key name longer than one character is
            // rejected. A maximumLength of 0 blocks every addition.
            if (text.Length != 1 || current.Length >= maximumLength) return ArenaControllerTextEntryActionV01.None;
            var character = text[0];
            if (numeric && (character < '0' || character > '9')) return ArenaControllerTextEntryActionV01.None;
            // char.IsLetter also accepts non-ASCII letters, while digits and punctuation are
            // refused here.
            if (lettersAndSpaceOnly && character != ' ' && !char.IsLetter(character)) return ArenaControllerTextEntryActionV01.None;
            updated = current + character;
            return ArenaControllerTextEntryActionV01.Changed;
        }
    }
}
