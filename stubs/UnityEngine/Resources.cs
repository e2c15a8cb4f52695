// Stand-in for the Unity engine (not Unity's code): UnityEngine.Resources, reading the host's folder
// StandInPlayerLoop.ResourcesFolder: a .png/.jpg as a Texture2D, a PCM .wav as an
// AudioClip (other extensions, like Unity's .bytes/.txt/.json, are TextAssets). A loaded asset is kept and returned again, as Unity does.
// Host API (not Unity's): StandInPut places an asset the host built in memory (a ScriptableObject, which the folder
// cannot hold) at a Resources path; Load finds it first. The reset clears it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public static class Resources
    {
        private static readonly Dictionary<string, Object> loaded = new Dictionary<string, Object>();

        private static readonly Dictionary<string, Object> placed = new Dictionary<string, Object>();

        public static T Load<T>(string path) where T : Object
        {
            if (path != null && placed.TryGetValue(path.Replace('\\', '/'), out var put) && put is T placedAsset)
            {
                return placedAsset;
            }

            var folder = StandInPlayerLoop.ResourcesFolder;
            if (string.IsNullOrEmpty(folder) || string.IsNullOrEmpty(path))
            {
                return null;
            }

            var directory = Path.Combine(folder, Path.GetDirectoryName(path.Replace('\\', '/')) ?? string.Empty);
            var fileName = Path.GetFileName(path);
            if (!Directory.Exists(directory))
            {
                return null;
            }

            foreach (var file in Directory.GetFiles(directory, fileName + ".*").OrderBy(file => file, StringComparer.Ordinal))
            {
                if (Path.GetFileNameWithoutExtension(file) == fileName && LoadFile(file, typeof(T)) is T asset)
                {
                    return asset;
                }
            }

            return null;
        }

        public static T[] LoadAll<T>(string path) where T : Object
        {
            var folder = StandInPlayerLoop.ResourcesFolder;
            var found = new List<T>();
            if (string.IsNullOrEmpty(folder))
            {
                return found.ToArray();
            }

            var directory = Path.Combine(folder, path ?? string.Empty);
            if (!Directory.Exists(directory))
            {
                return found.ToArray();
            }

            foreach (var file in Directory.GetFiles(directory, "*", SearchOption.AllDirectories).OrderBy(file => file, StringComparer.Ordinal))
            {
                if (!file.EndsWith(".meta", StringComparison.OrdinalIgnoreCase) && LoadFile(file, typeof(T)) is T asset)
                {
                    found.Add(asset);
                }
            }

            return found.ToArray();
        }

        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            // Any path gives a new Font named after the file, a fresh object on every call. Unity
            // returns its one built-in asset, and gives nothing for a name it does not ship.
            if (typeof(T) == typeof(Font))
            {
                return (T)(Object)new Font(Path.GetFileNameWithoutExtension(path));
            }

            return null;
        }

        internal static void ResetState()
        {
            loaded.Clear();
            placed.Clear();
        }

        // ---- Stand-in host API (not part of Unity) ----

        /// <summary>Places an asset at a Resources path (without extension), as a built project's Resources would hold it.</summary>
        public static void StandInPut(string path, Object asset)
        {
            placed[path.Replace('\\', '/')] = asset;
        }

        private static Object LoadFile(string file, Type type)
        {
            var extension = Path.GetExtension(file).ToLowerInvariant();
            // The cache key includes the requested type, so Load<Texture2D> and Load<Object> on
            // the same file give two separate objects here. Unity returns the same asset object
            // for both.
            var key = type.FullName + "|" + Path.GetFullPath(file);
            if (loaded.TryGetValue(key, out var cached) && cached != null)
            {
                return cached;
            }

            Object asset = null;
            var name = Path.GetFileNameWithoutExtension(file);
            if (type.IsAssignableFrom(typeof(Texture2D)) && (extension == ".png" || extension == ".jpg" || extension == ".jpeg"))
            {
                var texture = new Texture2D(2, 2);
                if (texture.LoadImage(File.ReadAllBytes(file)))
                {
                    texture.name = name;
                    asset = texture;
                }
            }
            else if (type.IsAssignableFrom(typeof(AudioClip)) && extension == ".wav")
            {
                // Only .wav files become AudioClips here. .ogg and .mp3 files, which Unity imports
                // as AudioClips, load as nothing.
                asset = ReadWave(name, File.ReadAllBytes(file));
            }
            else if (type.IsAssignableFrom(typeof(TextAsset)) && type != typeof(Object)
                && Array.IndexOf(new[] { ".meta", ".png", ".jpg", ".jpeg", ".wav", ".ogg", ".mp3" }, extension) < 0)
            {
                // Because of the type != typeof(Object) test, Load<Object> never yields a
                // TextAsset here. Unity's Load<Object> returns whatever asset is at the path.
                asset = new TextAsset(File.ReadAllBytes(file)) { name = name };
            }

            if (asset != null)
            {
                loaded[key] = asset;
            }

            return asset;
        }

        // PCM 8/16/24/32-bit or 32-bit float RIFF WAVE.
        private static AudioClip ReadWave(string name, byte[] bytes)
        {
            if (bytes.Length < 12 || bytes[0] != 'R' || bytes[1] != 'I' || bytes[2] != 'F' || bytes[3] != 'F')
            {
                return null;
            }

            int channels = 0, frequency = 0, bits = 0, format = 0, position = 12;
            while (position + 8 <= bytes.Length)
            {
                var chunk = System.Text.Encoding.ASCII.GetString(bytes, position, 4);
                int size = BitConverter.ToInt32(bytes, position + 4);
                int body = position + 8;
                if (chunk == "fmt ")
                {
                    format = BitConverter.ToInt16(bytes, body);
                    channels = BitConverter.ToInt16(bytes, body + 2);
                    frequency = BitConverter.ToInt32(bytes, body + 4);
                    bits = BitConverter.ToInt16(bytes, body + 14);
                }
                else if (chunk == "data" && channels > 0 && bits > 0)
                {
                    int bytesPerSample = bits / 8;
                    int count = Math.Min(size, bytes.Length - body) / bytesPerSample;
                    var data = new float[count];
                    for (int i = 0; i < count; i++)
                    {
                        int at = body + i * bytesPerSample;
                        data[i] = format == 3 && bits == 32 ? BitConverter.ToSingle(bytes, at)
                            : bits == 8 ? (bytes[at] - 128) / 128f
                            : bits == 16 ? BitConverter.ToInt16(bytes, at) / 32768f
                            : bits == 24 ? ((bytes[at] | (bytes[at + 1] << 8) | ((sbyte)bytes[at + 2] << 16)) / 8388608f)
                            : BitConverter.ToInt32(bytes, at) / 2147483648f;
                    }

                    int frames = count / channels;
                    if (frames <= 0)
                    {
                        return null;
                    }

                    var clip = AudioClip.Create(name, frames, channels, frequency, false);
                    clip.SetData(data, 0);
                    return clip;
                }

                position = body + size + (size & 1);
            }

            return null;
        }
    }
}
