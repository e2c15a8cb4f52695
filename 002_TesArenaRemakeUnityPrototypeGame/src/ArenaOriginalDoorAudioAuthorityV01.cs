using System;

namespace TesArenaRemake.UnityPrototype.GameStart
{
    /// <summary>
    /// The sound-table selectors a door plays, by the door's original source word ("0xB000" …):
    /// opening, closing motion and closed terminal. Null means the door plays nothing for that
    /// phase. The bindings are the validated audio registry's.
    /// </summary>
    public static class ArenaOriginalDoorAudioAuthorityV01
    {
        public static int? OpenSelector(string sourceWord) => Find(sourceWord)?.OpenSelector;

        public static int? ClosingMotionSelector(string sourceWord) => Find(sourceWord)?.ClosingSelector;

        public static int? ClosedTerminalSelector(string sourceWord) => Find(sourceWord)?.ClosedSelector;

        private static ArenaOriginalAudioRegistryV01.DoorBinding Find(string sourceWord) =>
            ArenaOriginalAudioRegistryV01.Current?.Doors.Find(value =>
                string.Equals(value.SourceWord, sourceWord, StringComparison.OrdinalIgnoreCase));
    }
}
