/*
 * Holds one material row as eight immutable strings: an asset key, texture identity, source
 * member, two SHA-256 values, a transparency mode, and texture and material GUIDs.
 */
using System.Text.Encodings.Web;
using System.Text.Json;

namespace TesArenaRemake.Foundation.GameStart
{
    internal static partial class ArenaInProcessPresentationManifestCompilerV01
    {
        private sealed class MaterialRow
        {
            /// <summary>
            /// Stores each argument unchanged, with no null or format checks, so callers must pass
            /// finished values; nothing can alter them later because every property is get-only.
            /// </summary>
            internal MaterialRow(string assetKey, string textureIdentity, string sourceMember, string sourceSha256, string derivedPngSha256, string transparencyMode, string textureGuid, string materialGuid)
            {
                AssetKey = assetKey;
                TextureIdentity = textureIdentity;
                SourceMember = sourceMember;
                SourceSha256 = sourceSha256;
                DerivedPngSha256 = derivedPngSha256;
                TransparencyMode = transparencyMode;
                TextureGuid = textureGuid;
                MaterialGuid = materialGuid;
            }

            internal string AssetKey { get; }
            internal string TextureIdentity { get; }
            internal string SourceMember { get; }
            internal string SourceSha256 { get; }
            internal string DerivedPngSha256 { get; }
            internal string TransparencyMode { get; }
            internal string TextureGuid { get; }
            internal string MaterialGuid { get; }
        }
    }
}
