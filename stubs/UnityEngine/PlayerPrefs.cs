// Stand-in for the Unity engine (not Unity's code): UnityEngine.PlayerPrefs, kept in memory; Save writes them to the host's
// StandInPlayerLoop.PlayerPrefsPath (one "key<TAB>value" line each) when it is set, and first use reads that file.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        /// <summary>
        /// Only float values are kept here, unlike Unity's PlayerPrefs, which also stores ints and
        /// strings.
        /// </summary>
        private static readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        private static bool loaded;

        public static float GetFloat(string key)
        {
            return GetFloat(key, 0f);
        }

        public static float GetFloat(string key, float defaultValue)
        {
            EnsureLoaded();
            return floats.TryGetValue(key, out var value) ? value : defaultValue;
        }

        public static void SetFloat(string key, float value)
        {
            EnsureLoaded();
            floats[key] = value;
        }

        public static void Save()
        {
            EnsureLoaded();
            var path = StandInPlayerLoop.PlayerPrefsPath;
            if (string.IsNullOrEmpty(path))
            {
                return;
            }

            var text = new StringBuilder();
            foreach (var pair in floats)
            {
                text.Append(pair.Key).Append('\t').Append(pair.Value.ToString("R", CultureInfo.InvariantCulture)).Append('\n');
            }

            var folder = Path.GetDirectoryName(Path.GetFullPath(path));
            Directory.CreateDirectory(folder);
            File.WriteAllText(path, text.ToString());
        }

        internal static void ResetState()
        {
            floats.Clear();
            loaded = false;
        }

        private static void EnsureLoaded()
        {
            if (loaded)
            {
                return;
            }

            loaded = true;
            var path = StandInPlayerLoop.PlayerPrefsPath;
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return;
            }

            foreach (var line in File.ReadAllLines(path))
            {
                int tab = line.LastIndexOf('\t');
                if (tab > 0 && float.TryParse(line.Substring(tab + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
                {
                    floats[line.Substring(0, tab)] = value;
                }
            }
        }
    }
}
