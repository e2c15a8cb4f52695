using System;
using System.Collections.Generic;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.UnityPrototype.DevRoom.MapImport;

namespace TesArenaRemake.Foundation
{
    /// <summary>
    /// Visual content of the active direct-source session: sky frames and palettes, the automap
    /// palette and decoded visual products by asset key. Everything is read from the validated
    /// source session, so nothing is served before the verified start. Palettes are decoded here;
    /// frames go through ArenaRuntimeVisualCodecsV01.
    /// </summary>
    public static class ArenaRuntimeVisualContentProviderV01
    {
        private const string WorldPalette = "PAL.COL";

        public static ArenaOriginalSkyIndexedFrameV01 RequireActiveOriginalSkyFrame(string member, int frameIndex, bool indexZeroTransparent)
        {
            var visual = Decode(member);
            if (frameIndex < 0 || frameIndex >= visual.Frames.Count) throw new ArgumentOutOfRangeException(nameof(frameIndex));
            var frame = visual.Frames[frameIndex];
            return new ArenaOriginalSkyIndexedFrameV01(ArenaDirectSourceRuntimeV01.SourceSessionIdentity, member, frameIndex,
                frame.Width, frame.Height, frame.Indices, frame.PaletteRgb ?? RequireActiveOriginalSkyPalette(WorldPalette), indexZeroTransparent);
        }

        /// <summary>A COL palette as 8-bit RGB: a palette with no byte above 63 is 6-bit VGA and is scaled by 4.</summary>
        public static byte[] RequireActiveOriginalSkyPalette(string member)
        {
            byte[] palette = RequireActiveOriginalSkyPaletteRaw(member);
            bool sixBit = true;
            foreach (byte value in palette) if (value > 63) { sixBit = false; break; }
            if (sixBit) for (int index = 0; index < palette.Length; index++) palette[index] = (byte)(palette[index] * 4);
            return palette;
        }

        public static byte[] RequireActiveOriginalSkyPaletteRaw(string member)
        {
            return ArenaRuntimeVisualCodecsV01.DecodeColPalette(Open(member));
        }

        public static byte[] RequireActiveOriginalAutomapPaletteRgb()
        {
            return RequireActiveOriginalSkyPalette(WorldPalette);
        }

        /// <summary>Decoded RGBA products of the asset keys, in the order asked (keys are source members, any folder).</summary>
        public static IReadOnlyList<ArenaRuntimeVisualProductV01> RequireActiveVisualProducts(IReadOnlyList<string> assetKeys)
        {
            if (assetKeys == null) throw new ArgumentNullException(nameof(assetKeys));
            var products = new List<ArenaRuntimeVisualProductV01>(assetKeys.Count);
            foreach (string key in assetKeys)
            {
                string member = System.IO.Path.GetFileName(key).ToUpperInvariant();
                var frame = Decode(member).Frames[0];
                byte[] palette = frame.PaletteRgb ?? RequireActiveOriginalSkyPalette(WorldPalette);
                var rgba = new byte[frame.Width * frame.Height * 4];
                for (int index = 0; index < frame.Indices.Length; index++)
                {
                    int colour = frame.Indices[index] * 3;
                    rgba[index * 4] = palette[colour];
                    rgba[index * 4 + 1] = palette[colour + 1];
                    rgba[index * 4 + 2] = palette[colour + 2];
                    rgba[index * 4 + 3] = frame.DefaultIndexZeroTransparent && frame.Indices[index] == 0 ? (byte)0 : (byte)255;
                }
                products.Add(new ArenaRuntimeVisualProductV01(ArenaRuntimeVisualProductV01.Schema, ArenaDirectSourceRuntimeV01.SourceSessionIdentity,
                    key, member, System.IO.Path.GetExtension(member), 0, frame.Width, frame.Height, rgba,
                    Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(rgba)).ToLowerInvariant(), frame.DefaultIndexZeroTransparent));
            }
            return products;
        }

        public static byte[] RequireActiveOriginalQuestItemPng(string member) => RequirePng(member);
        public static byte[] RequireActiveOriginalTavernMusicianPng(string member) => RequirePng(member);
        public static byte[] RequireActiveOriginalCaptivePng(string member) => RequirePng(member);
        public static byte[] RequireActiveOriginalWorldMapIconPng(string member) => RequirePng(member);
        public static byte[] RequireActivePaperDollGarmentPng(string member) => RequirePng(member);
        /// <summary>The spellbook screen, source CHARSPEL.</summary>
        public static byte[] RequireActiveOriginalSpellbookPng() => RequirePng("CHARSPEL.IMG");
        /// <summary>The spellmaker screen, source SPELLMKR.</summary>
        public static byte[] RequireActiveOriginalSpellmakerPng() => RequirePng("SPELLMKR.IMG");

        /// <summary>
        /// The spellmaker's effect description text (source SPELLMKR.TXT, "#N" templates), decoded
        /// from code page 437.
        /// </summary>
        public static string RequireActiveOriginalSpellDescriptionText()
            => ArenaInProcessNarrativeRuntimeV01.DecodeCp437(Open("SPELLMKR.TXT").ToArray());

        /// <summary>
        /// The decoder of the original cinematic families for the active session: each call opens
        /// the family's source member and decodes its frames through ArenaRuntimeVisualCodecsV01.
        /// The session must be active when the provider is acquired and again at each decode.
        /// </summary>
        public static Func<string, ArenaIndexedVisualV01> AcquireDirectCinematicProviderV07()
        {
            var session = ArenaDirectSourceRuntimeV01.ValidatedSourceSession
                ?? throw new InvalidOperationException("DIRECT_SOURCE_SESSION_NOT_ACTIVE");
            session.VerifyStillValid();
            return familyId => Decode(familyId);
        }

        /// <summary>The first frame of the member, in its palette, as PNG bytes (8-bit RGBA, top row first).</summary>
        private static byte[] RequirePng(string member)
        {
            var product = RequireActiveVisualProducts(new[] { member })[0];
            return ArenaPngEncoderV01.EncodeRgba(product.Width, product.Height, product.Rgba32);
        }

        private static ArenaIndexedVisualV01 Decode(string member)
        {
            return ArenaRuntimeVisualCodecsV01.Decode(member, Open(member));
        }

        private static ReadOnlyMemory<byte> Open(string member)
        {
            if (string.IsNullOrWhiteSpace(member)) throw new ArgumentException("Source member is required.", nameof(member));
            var session = ArenaDirectSourceRuntimeV01.ValidatedSourceSession
                ?? throw new InvalidOperationException("DIRECT_SOURCE_SESSION_NOT_ACTIVE");
            session.VerifyStillValid();
            return session.Open(member).Memory;
        }
    }
}
