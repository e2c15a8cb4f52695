using System;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace TesArenaRemake.Foundation.GameStart
{
    /// <summary>
    /// The small checks the compiler's validation steps share.
    /// </summary>
    internal static partial class ArenaInProcessPresentationManifestCompilerV01
    {
        /// <summary>
        /// Asset keys compare with forward slashes and no surrounding blanks; null reads as "".
        /// </summary>
        private static string Normalize(string? assetKey) => (assetKey ?? "").Trim().Replace('\\', '/');

        /// <summary>
        /// Exactly length characters, each 0-9 or a-f.
        /// </summary>
        private static bool IsLowerHex(string? value, int length) =>
            value != null && value.Length == length && value.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

        private static string Sha256Hex(byte[] bytes) => Hashing.Sha256Hex(bytes);

        /// <summary>
        /// A member named inside an archive ("…GLOBAL.BSA#NAME") becomes the bare member name; any
        /// other name is returned as it is.
        /// </summary>
        private static string StripArchivePrefix(string value)
        {
            int index = (value ?? "").IndexOf(".BSA#", StringComparison.OrdinalIgnoreCase);
            return index < 0 ? value ?? "" : value.Substring(index + 5);
        }

        private static bool TryString(JsonElement owner, string name, out string? value)
        {
            value = null;
            if (owner.ValueKind != JsonValueKind.Object || !owner.TryGetProperty(name, out JsonElement element) || element.ValueKind != JsonValueKind.String)
                return false;
            value = element.GetString();
            return true;
        }

        private static bool TryZero(JsonElement owner, string name) =>
            owner.ValueKind == JsonValueKind.Object && owner.TryGetProperty(name, out JsonElement element)
            && element.ValueKind == JsonValueKind.Number && element.TryGetInt64(out long number) && number == 0;

        /// <summary>
        /// Reads a runtime file and accepts it only when its SHA-256 equals the pinned value; a
        /// missing file or any other hash throws with the given code prefix.
        /// </summary>
        private static byte[] RequirePinnedFile(string path, string expectedSha256, string code)
        {
            if (!File.Exists(path)) throw new InvalidDataException(code + "_MISSING");
            byte[] bytes = File.ReadAllBytes(path);
            if (!string.Equals(Hashing.Sha256Hex(bytes), expectedSha256, StringComparison.Ordinal))
                throw new InvalidDataException(code + "_HASH_MISMATCH");
            return bytes;
        }
    }
}
