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

        /// <summary>
        /// Decoded RGBA products of the asset keys, in the order asked. A key names its source member
        /// by its file name (any folder), first frame; a viewmodel key
        /// (".../Viewmodels/unarmed/unarmed_03_logical_320x200.png") names frame 3 of the family's
        /// CIF, placed at its offsets on the 320x200 logical screen with index 0 and the rest clear.
        /// </summary>
        public static IReadOnlyList<ArenaRuntimeVisualProductV01> RequireActiveVisualProducts(IReadOnlyList<string> assetKeys)
        {
            if (assetKeys == null) throw new ArgumentNullException(nameof(assetKeys));
            var products = new List<ArenaRuntimeVisualProductV01>(assetKeys.Count);
            foreach (string key in assetKeys)
            {
                string name = System.IO.Path.GetFileName(key);
                bool viewmodel = key.StartsWith(ArenaHydratedPlayerPresentationAssetsV01.ViewmodelRoot + "/", StringComparison.OrdinalIgnoreCase)
                    && name.EndsWith("_logical_320x200.png", StringComparison.OrdinalIgnoreCase);
                string member = viewmodel
                    ? ArenaHydratedPlayerPresentationAssetsV01.ViewmodelSourceMember(name.Substring(0, name.IndexOf('_')).ToUpperInvariant())
                    : name.ToUpperInvariant();
                int frameIndex = viewmodel ? int.Parse(name.Split('_')[1], System.Globalization.CultureInfo.InvariantCulture) : 0;
                var frame = Decode(member).Frames[frameIndex];
                byte[] palette = frame.PaletteRgb ?? RequireActiveOriginalSkyPalette(WorldPalette);
                int width = viewmodel ? 320 : frame.Width, height = viewmodel ? 200 : frame.Height;
                var rgba = new byte[width * height * 4];
                for (int y = 0; y < frame.Height; y++)
                    for (int x = 0; x < frame.Width; x++)
                    {
                        int value = frame.Indices[y * frame.Width + x];
                        int column = x + (viewmodel ? frame.XOffset : 0), row = y + (viewmodel ? frame.YOffset : 0);
                        if ((uint)column >= width || (uint)row >= height || (viewmodel && value == 0)) continue;
                        int target = (row * width + column) * 4, colour = value * 3;
                        rgba[target] = palette[colour];
                        rgba[target + 1] = palette[colour + 1];
                        rgba[target + 2] = palette[colour + 2];
                        rgba[target + 3] = frame.DefaultIndexZeroTransparent && value == 0 ? (byte)0 : (byte)255;
                    }
                products.Add(new ArenaRuntimeVisualProductV01(ArenaRuntimeVisualProductV01.Schema, ArenaDirectSourceRuntimeV01.SourceSessionIdentity,
                    key, member, System.IO.Path.GetExtension(member), frameIndex, width, height, rgba,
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
